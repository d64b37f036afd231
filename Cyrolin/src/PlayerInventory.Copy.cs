using System;
using Mirror;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using System.Runtime.CompilerServices;
#if UNITY_EDITOR
using UnityEditor;
#endif
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Firebase.Auth;
using System.Linq;
using UnityEngine.UI;

public partial class PlayerInventory : NetworkBehaviour
{
    [TargetRpc]
    private void TargetGuildEggState(int controls, string payload, string status)
    {
        if (!GuildEggInventoryPolicy.RestrictedKnown(controls))
            return;
        _guildEggInventoryConfirmed =
            GuildEggInventoryPolicy.RestrictedEnabled(controls);
        _guildEggCanPurchase =
            GuildEggInventoryPolicy.RestrictedCanPurchase(controls);
        _guildEggCanPlace = GuildEggInventoryPolicy.RestrictedCanPlace(controls);
        if (!_guildEggInventoryConfirmed) {
            status = "ui.egg.unconfirmed";
            _guildEggStateReceived = true;
        } else if (GuildEggInventoryPolicy.RestrictedReplyArrived(
                _guildEggStateReceived)) {
            _guildEggView = GuildEggInventoryPolicy.Decode(payload);
            _guildEggView.state = status;
            _guildEggLastReply = Time.unscaledTime;
            _guildEggStateReceived = true;
        }
        _guildEggActionPending = false;
        _guildEggReading = false;
        _guildEggStatus = status;
        GuildEggReplyRevision = unchecked(GuildEggReplyRevision + 1);
    }

    [Command]
    public void CmdCraftMinionCageOrder(int amount)
    {
    }

    private static readonly Item Level100Gear = new Item(100, 0);

    public static readonly int[] KIT_BAND_TIERS = { 1, 4, 7 };

    public static System.Func<int> FrameNow;

    public static System.Func<float> TradeAnswerClock;

    [TargetRpc]
    public void TargetMinionCageOrderComplete(NetworkConnection target, string key)
    {
        NotificationManager n = GetComponent<PlayerGeneral>()?.ObjectHelper?.NotificationHandler;
        if (n != null) n.ShowLocalizedSuccessForKey(key,
            "Brenna finished the order. Bring the extra cages when you are ready.");
    }

    /// <summary>Reads follow the book rate, not the minute-long save barrier.</summary>
    [TargetRpc]
    public void TargetMinionBook(NetworkConnection target, string json)
    {
        MinionBookGate g = GetComponent<MinionBookGate>();
        if (g == null) g = gameObject.AddComponent<MinionBookGate>();
        ((MinionBookUI)g).Show(json);
        NotificationManager notices = GetComponent<PlayerGeneral>()?.ObjectHelper?.NotificationHandler;
        if (notices != null) notices.RpcRemoveLocalizedWarning(connectionToClient, "ui.ratelimit.minion-book");
    }

    // The receiving client rebuilds the whole atomic string only after a
    // contiguous transfer. Mirror's byte cap is documented as > 64 KiB and
    // below 2 GiB. Book limits must be below that absolute cap; do not assume
    // a host MirrorTransport's configurable cap.
    [TargetRpc]
    public void TargetMinionBookPart(NetworkConnection target, int part, int parts, string text)
    {
        MinionBookGate g = GetComponent<MinionBookGate>();
        if (g == null) g = gameObject.AddComponent<MinionBookGate>();
        ((MinionBookUI)g).AcceptPart(part, parts, text);
    }

    [TargetRpc]
    public void TargetSmithingState(NetworkConnection target, bool on, int smithingLevel)
    {
        SetSmithingState(on, smithingLevel);
    }

    [TargetRpc]
    private void TargetBankMoveResult(NetworkConnection target, int oper, int itemUID, int itemId,
        bool accepted, string reasonKey)
    {
    }
}
