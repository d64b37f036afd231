/*
 * Holds a networked orb count on a player and turns changes to it into local notices. The synced
 * _count runs a hook that compares the old and new values. A first pickup shows a hint, a partial
 * loss reports theft, and a drop to zero schedules a check for death. Notice is public and static
 * so that other code can send localized timed messages through a player's notification handler.
 */
using Mirror;
using UnityEngine;

public class PlayerOrbCarry : NetworkBehaviour
{
    public const int MAX_COUNT = 40;

    [SyncVar(hook = nameof(OnCountChanged))]
    private int _count;

    [SerializeField]
    private OrbPickup floorPrefab;

    /// <summary>
    /// Static, so the hint appears once per running game instead of once per character.
    /// </summary>
    static bool _pickupHintShown;

    public int Count => _count;
    public bool HasOrbs => _count > 0;

    void OnCountChanged(int previous, int current)
    {
        // Hooks also run on remote copies of the player, and only the owning client should see
        // these messages.
        if (!isLocalPlayer) return;
        if (previous == 0 && current > 0 && !_pickupHintShown)
        {
            _pickupHintShown = true;
            Notice(this, "ui.orb.hint.pickup",
                "You picked up orbs. Take them to the orb altar. You drop them if you die.");
        }
        else if (current < previous && current > 0)
        {
            // The count fell but stays above zero, for example from 10 to 4, which is reported as
            // theft.
            Notice(this, "ui.orb.lost.stolen",
                "A monster stole your orbs. Kill it to get them back.");
        }
        else if (current < previous)
        {
            // A drop to zero, for example from 4 to 0, can arrive before the death state syncs.
            // The check therefore waits 0.5 seconds and notifies only if the player is dead by
            // then.
            Invoke(nameof(NoticeDeathDrop), 0.5f);
        }
    }

    void NoticeDeathDrop()
    {
        PlayerStats stats = GetComponent<PlayerStats>();
        PlayerDeath death = GetComponent<PlayerDeath>();
        if ((stats != null && stats.CurrentHP <= 0f)
            || (death != null && death.isPlayerDead))
            Notice(this, "ui.orb.lost.death",
                "Your orbs fell where you died. They stay on the ground for 60 seconds.");
    }

    /// <summary>
    /// If the player, PlayerGeneral, ObjectHelper or handler is missing, the notice is dropped. The
    /// lambda is passed unevaluated, and the message shows for 6 seconds.
    /// </summary>
    public static void Notice(Component player, string key, string fallback)
    {
        PlayerGeneral general = player == null ? null : player.GetComponent<PlayerGeneral>();
        UIWarningsHandlers handler = (general != null && general.ObjectHelper != null)
            ? general.ObjectHelper.NotificationHandler : null;
        if (handler != null)
            handler.UpdateLocalizedInfoTimed(
                () => ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback), 6f);
    }
}
