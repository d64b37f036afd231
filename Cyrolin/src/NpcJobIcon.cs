using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A badge over an NPC's head saying what the NPC does. It lives on its own child object, so it
/// can be hidden without the NPC. It shows while the npc_job_icons_v1 switch is on, and steps
/// aside while a quest marker stands over the same NPC.
/// </summary>
public class NpcJobIcon : MonoBehaviour
{
    private const string CHILD_NAME = "JobIcon";
    private static readonly Vector3 OverHead = new Vector3(0f, 1.2f, 0f);

    /// <summary>NPCs that show a quest marker, and whose marker it is.</summary>
    private static readonly Dictionary<GameObject, PlayerQuestInfo> waiting = new Dictionary<GameObject, PlayerQuestInfo>();

    private NpcJob job;
    private SpriteRenderer badge;

    public NpcJob Job => job;

    /// <summary>The NPC's badge, made on first use. Null for a missing NPC or no job.</summary>
    public static NpcJobIcon Attach(GameObject npc, NpcJob job)
    {
        if (npc == null || job == NpcJob.None) return null;
        NpcJobIcon icon = npc.GetComponentInChildren<NpcJobIcon>(true);
        if (icon == null)
        {
            var child = new GameObject(CHILD_NAME);
            child.transform.SetParent(npc.transform, false);
            child.transform.localPosition = OverHead;
            icon = child.AddComponent<NpcJobIcon>();
            icon.badge = child.AddComponent<SpriteRenderer>();
            icon.badge.sortingOrder = 40;
        }
        icon.job = job;
        icon.badge.sprite = list_of_resourcesDB.instance?.getSpriteFromAllAtlas("npc_job_" + job.ToString().ToLowerInvariant());
        icon.Refresh();
        return icon;
    }

    /// <summary>The job of an NPC by its type in the NPC data.</summary>
    public static NpcJob JobFor(string npcType)
    {
        if (string.IsNullOrEmpty(npcType)) return NpcJob.None;
        if (npcType == "Bank") return NpcJob.Bank;
        if (npcType == "Broker") return NpcJob.Broker;
        if (npcType == "Tempering") return NpcJob.Tempering;
        if (npcType == TownQuestRoster.QuestRole) return NpcJob.Quests;
        return NPCdetails.IsVendorType(npcType) ? NpcJob.Vendor : NpcJob.None;
    }

    /// <summary>The job of an NPC that hands out quests.</summary>
    public static NpcJob GiverJob(int npcId) => NpcJob.Quests;

    /// <summary>A quest marker went up (by set) or down (null) over the NPC.</summary>
    public static void SetQuestWaiting(GameObject npc, PlayerQuestInfo by)
    {
        if (npc == null) return;
        if (by == null) waiting.Remove(npc);
        else waiting[npc] = by;
        npc.GetComponentInChildren<NpcJobIcon>(true)?.Refresh();
    }

    /// <summary>Every marker set by this player is gone.</summary>
    public static void ClearQuestWaiting(PlayerQuestInfo by)
    {
        var gone = new List<GameObject>();
        foreach (KeyValuePair<GameObject, PlayerQuestInfo> pair in waiting)
            if (pair.Value == by || pair.Key == null) gone.Add(pair.Key);
        foreach (GameObject npc in gone)
        {
            waiting.Remove(npc);
            if (npc != null) npc.GetComponentInChildren<NpcJobIcon>(true)?.Refresh();
        }
    }

    private void Update()
    {
        Refresh();
    }

    private void Refresh()
    {
        if (badge == null) return;
        Transform npc = transform.parent;
        badge.enabled = CodeSwitches.NpcJobIconsOn && badge.sprite != null
            && (npc == null || !waiting.ContainsKey(npc.gameObject));
    }
}
