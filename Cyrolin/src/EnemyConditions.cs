using System;
using Mirror;
using UnityEngine;

public class EnemyConditions : NetworkBehaviour
{
    [NonSerialized] public SyncList<int> buffs = new SyncList<int>();
    [NonSerialized] public SyncList<int> de_buffs = new SyncList<int>();

    EnemySettings EnemySettings;

    // Shows the buff/debuff VFX for the synced conditions. Created on first use.
    VfxStatusView _status;
    /// <summary>
    /// Teardown below reads _status directly, so clearing never creates a view just to clear it.
    /// </summary>
    VfxStatusView Status => _status ?? (_status = new VfxStatusView(transform, true));

    void Awake()
    {
        EnemySettings = GetComponent<EnemySettings>();
        // These callbacks fire only for later changes. The state present at spawn is applied in
        // OnStartClient.
        buffs.Callback += buffChange;
        de_buffs.Callback += de_buffChange;
    }

    void OnDestroy() { _status?.Clear(); }

    public override void OnStopClient() { _status?.Clear(); base.OnStopClient(); }

    // OnStartClient runs after the synced state is applied, so a late joiner
    // sees the enemy's existing conditions here.
    public override void OnStartClient()
    {
        ApplyVisibility();
        Status.Refresh(buffs, de_buffs);
    }

    void buffChange(SyncList<int>.Operation op, int itemIndex, int oldBuff, int newBuff)
    {
        Status.Refresh(buffs, de_buffs);
        // Visibility is re-applied on every buff operation, since ID 14 can be added, removed or
        // cleared by any of them.
        ApplyVisibility();
    }

    // Invisibility (ID 14): hide/show the enemy locally from the synced buff
    // list. EnemySettings.InvisibleToggleObjects lists the gameobjects to toggle.
    void ApplyVisibility()
    {
        bool show = !buffs.Contains(14);
        for (int x = 0; x < EnemySettings.InvisibleToggleObjects.Length; x++)
            EnemySettings.InvisibleToggleObjects[x].SetActive(show);
    }

    void de_buffChange(SyncList<int>.Operation op, int itemIndex, int oldBuff, int newBuff)
    {
        // Debuffs never affect visibility, so only the status view is refreshed.
        Status.Refresh(buffs, de_buffs);
    }
}
