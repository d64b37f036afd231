/*
 * Client-side half of the player's inventory networking: TargetRpc handlers take server replies
 * about bank moves, guild egg state, the minion book, smithing and station work, and pass them on
 * to notices, window controllers and local fields. The Command methods are the requests the client
 * sends to the server, with authority checks turned off. The guild egg handler keeps the page
 * cursors, permission flags and revision counter that the guild egg view reads between replies.
 */
using System;
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;

public partial class PlayerInventory : NetworkBehaviour
{
    [TargetRpc]
    protected void TargetBankMoveResult(global::Mirror.NetworkConnection target, int oper, int itemUID, int itemId, bool accepted, string reasonKey)
    {
        // Marks the outstanding bank move as answered; negative infinity makes any later
        // elapsed-time comparison against this timestamp exceed every finite limit.
        bankMoveSentAt = float.NegativeInfinity;
        UIWarningsHandlers handler = PlayerGeneral.ObjectHelper.NotificationHandler;
        if (accepted)
        {
            // After an accepted operation 2 the bank may have room again, so the bank-full notice
            // is unsuppressed and can show the next time the bank fills.
            if (oper == 2 && Inventory.BankList.Count < bankSize)
                handler.Notices.ResetSuppression("ui.bank.full");
            handler.UpdateLocalizedInfo(() => BankMoveText(oper, itemId, true, reasonKey));
        }
        else
        {
            handler.UpdateLocalizedWarnings(() => BankMoveText(oper, itemId, false, reasonKey));
        }
        // The tutorial is only told about accepted operation 1; the null-conditional call does
        // nothing when no tutorial popup exists.
        if (accepted && oper == 1)
            PlayerGeneral.ObjectHelper.tutorialPopup?.NoteHarbourSignal(TutorialPopupController.HarbourSignal.Deposited);
        // Only the no-access rejection closes the vendor and clears a pending bank-deposit action;
        // other reasons leave the window open.
        if (reasonKey != "ui.bank.no-access")
            return;
        NpcVendorController.Leave(PlayerGeneral.ObjectHelper);
        if (Inventory.actionToLoad == global::Inventory.itemLocation.bankDeposit)
            Inventory.resetInventoryAction();
    }

    [Command(requiresAuthority = false)]
    public void CmdSetBossJewelBoost(int uid, bool enabled)
    {
    }

    [TargetRpc]
    protected void TargetGuildEggState(int controls, string payload, string status)
    {
        if (!isLocalPlayer) return;
        GuildEggInventoryView view;
        // JsonUtility throws ArgumentException on malformed JSON; such a reply is dropped and
        // every cached guild egg field keeps its old value.
        try { view = JsonUtility.FromJson<GuildEggInventoryView>(payload); }
        catch (ArgumentException) { return; }
        PlayerGuild guild = GetComponent<PlayerGuild>();
        // Replies for another guild, players with a guild role below 3, or a null parse are
        // ignored entirely.
        if (view == null || guild == null || guild.PlayerGuildID != view.guild ||
            guild.PlayerGuildRole < 3)
            return;
        // A page restart happens when guild or season changes, or on a confirmed reply (bit 16)
        // whose after cursor is empty. For example, controls 17 with after "" clears the cursors.
        bool newPage = _guildEggView.guild != view.guild ||
            _guildEggView.season != view.season ||
            ((controls & 16) != 0 && view.after == "");
        // A pending action survives page changes within the same guild and season; only a guild or
        // season switch here, or bit 4 below, clears it.
        if (_guildEggView.guild != view.guild || _guildEggView.season != view.season)
            _guildEggActionPending = false;
        if (newPage) _guildEggCursors.Clear();
        // Cursors are recorded once each, in arrival order, and only from confirmed replies, so
        // repeated pages add no duplicates.
        if ((controls & 16) != 0 && !_guildEggCursors.Contains(view.after))
            _guildEggCursors.Add(view.after);
        _guildEggView = view;
        // A reply without rows becomes an empty array so readers can iterate without a null check.
        _guildEggView.rows ??= new GuildEggInventoryView.Row[0];
        _guildEggStateReceived = true;
        // Control bits: 1 purchase allowed, 2 place allowed, 4 clears the pending action, 8
        // reading, 16 inventory confirmed. For example, controls 19 (16+2+1) sets confirmed, can
        // place and can purchase, leaves the pending action unchanged and clears reading.
        _guildEggInventoryConfirmed = (controls & 16) != 0;
        if ((controls & 4) != 0)
            _guildEggActionPending = false;
        _guildEggLastReply = Time.unscaledTime;
        _guildEggCanPurchase = (controls & 1) != 0;
        _guildEggCanPlace = (controls & 2) != 0;
        _guildEggReading = (controls & 8) != 0;
        _guildEggStatus = status;
        // Incremented on every reply that passes the guards, so readers can detect a new reply by
        // comparing revisions.
        GuildEggReplyRevision++;
    }

    [Command(requiresAuthority = false)]
    public void CmdRenameMinion(int number, string name)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdMinionBook()
    {
    }
    [Command(requiresAuthority = false)]
    public void CmdMinionBookClosed()
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdSetMinionsOut(int[] uids)
    {
    }
    [TargetRpc]
    protected void TargetMinionBook(global::Mirror.NetworkConnection target, string json)
    {
        MinionWindowController.Receive(json);
    }
    [TargetRpc]
    protected void TargetMinionBookPart(global::Mirror.NetworkConnection target, int part, int parts, string text)
    {
        // Part index and part count go straight to the window controller, which receives the book
        // text piece by piece.
        MinionWindowController.ReceivePart(part, parts, text);
    }
    [TargetRpc]
    protected void TargetSmithingState(global::Mirror.NetworkConnection target, bool on, int smithingLevel)
    {
        SetSmithingState(on, smithingLevel);
    }
    [TargetRpc]
    protected void TargetSmithUpgradeState(global::Mirror.NetworkConnection target, bool on)
    {
        // An unchanged state returns early so list listeners are not notified needlessly.
        if (SmithUpgradeServerOn == on) return;
        SmithUpgradeServerOn = on;
        global::Inventory.NotifyListsChanged();
    }

    [Command(requiresAuthority = false)]
    public void CmdCarryMinion(int carryUid, int bankUid)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdCraftMinionCage()
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdCraftMinionCageOrder(int amount)
    {
    }

    [TargetRpc]
    void TargetMinionCageOrderComplete(global::Mirror.NetworkConnection target, string key)
    {
        MinionWindowController.CageOrderComplete(this, key);
    }

    [Command(requiresAuthority = false)]
    public void CmdCageMinion(int minionUid)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdOpenMinionCage(int itemUid)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdPlantMinionSeed(int itemUid)
    {
    }
    [Command(requiresAuthority = false)]
    public void CmdBreakMinionSeed(int uid)
    {
    }
    [Command(requiresAuthority = false)]
    public void CmdInfuseMinion(int uid, int draught)
    {}
    [Command(requiresAuthority = false)]
    public void CmdUnbindMinion(int uid)
    {
    }
    [Command(requiresAuthority = false)]
    public void CmdCookStock(int recipeId, int attempts, int firstMaterial, int secondMaterial)
    {}
    [Command(requiresAuthority = false)]
    public void CmdCookDraught(int recipeId, int attempts, int stock, int herb)
    {}
    [Command(requiresAuthority = false)]
    public void CmdUseMinionTreat(int itemUid, int minionUid, int stat)
    {}
    [Command(requiresAuthority = false)]
    public void CmdCookTreat(int itemId, int attempts)
    {}
    [Command(requiresAuthority = false)]
    public void CmdEatWorkMeal(int itemUid)
    {}
    [Command(requiresAuthority = false)]
    void CmdRequestGuildEggState()
    {}

    [Command(requiresAuthority = false)]
    void CmdRequestGuildEggPage(string after)
    {}

    [Command(requiresAuthority = false)]
    void CmdSelectGuildEgg(string eggId)
    {}
    [Command(requiresAuthority = false)]
    void CmdPurchaseGuildEgg(string payment)
    {}

    [Command(requiresAuthority = false)]
    void CmdPlaceGuildEgg()
    {}

    [TargetRpc]
    void TargetSmeltReplyOrder(NetworkConnection target, string orderId)
    {
        // Skipped when PlayerGeneral or its ObjectHelper is null, so the reply is dropped rather
        // than throwing.
        if (PlayerGeneral?.ObjectHelper != null)
            CraftingController.SmeltReplyOrder(PlayerGeneral.ObjectHelper, orderId);
    }

    [TargetRpc]
    void TargetSmithResult(NetworkConnection target, string attemptID, int action, int targetUID, string outcome, string messageKey)
    {
        PublishSmithResult(attemptID, action, targetUID, outcome, messageKey);
    }

    [TargetRpc]
    protected void TargetOwnTradeItemOffered(global::Mirror.NetworkConnection target, byte[] offeredItem)
    {
    }

    [TargetRpc]
    protected void TargetStationWork(global::Mirror.NetworkConnection target, int station, int kind, double start, double end, int stop)
    {
        CraftingStations.Station s = (CraftingStations.Station)station;
        CraftingStations.Stop reason = (CraftingStations.Stop)stop;
        GatheringFeel.StationWork(PlayerGeneral, s, start, end, reason);
        // The third argument is true only when end is later than start; start 10 and end 10 gives
        // false.
        StationWorkReceived?.Invoke(s, kind, end > start, reason);
    }
}
