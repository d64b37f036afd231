using System;
using UnityEngine;

/// <summary>
/// Asks the server for the bank list when the armory opens, so saved items kept in the bank are
/// told apart from missing ones. The answer arrives through
/// ArmoryPanelController.RevalidateLoadoutStatuses(true), which calls CompleteSync.
/// </summary>
public class ArmoryBankSyncHelper
{
    private MonoBehaviour _owner;
    private string _sceneName;
    private Action _refresh;

    public bool HasSyncedBank { get; private set; }
    public bool IsWaitingForBankSync { get; private set; }

    public void Configure(MonoBehaviour owner, string sceneName)
    {
        _owner = owner;
        _sceneName = string.IsNullOrWhiteSpace(sceneName) ? "UnknownScene" : sceneName;
    }

    /// <summary>True when the bank list request went out.</summary>
    public bool TrySyncBankOnPanelOpen(ObjectHelper helper, ArmorySpinnerHelper spinner, Action refresh)
    {
        PlayerGeneral player = ArmoryIconHelper.FindLocalPlayer(helper);
        PlayerInventory inventory = player != null ? player.PlayerInventory : null;
        if (_owner == null || inventory == null)
        {
            Debug.LogWarning($"[WARNING][{_sceneName}][ArmoryBankSyncHelper][TrySyncBankOnPanelOpen] no local inventory");
            return false;
        }
        _refresh = refresh;
        IsWaitingForBankSync = true;
        spinner?.StartFeedback(ArmoryLocalizationHelper.LocalizeWithFallback("ui.armory.bank.checking", "Checking bank..."));
        inventory.CmdGetBankList();
        return true;
    }

    public void CompleteSync(ArmorySpinnerHelper spinner)
    {
        if (!IsWaitingForBankSync) return;
        IsWaitingForBankSync = false;
        HasSyncedBank = true;
        spinner?.StopFeedback();
        _refresh?.Invoke();
    }

    public void CancelPendingSync()
    {
        IsWaitingForBankSync = false;
        _refresh = null;
    }
}
