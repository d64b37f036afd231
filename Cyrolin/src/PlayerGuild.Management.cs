/*
 * Client-side guild handling for a networked player object: Mirror hooks and target RPCs turn
 * synced guild state into C# events that the guild UI subscribes to, and commands carry guild
 * actions from the client to the server. Town overview JSON is parsed into rows and announced
 * through its own event. Guild creation input is checked locally, and only input with no errors
 * reaches the create command. Gold and premium-currency prices for bonuses and upgrades come from
 * fixed formulas over guild level and member count. Guild logs are mirrored into a raw list and a
 * localized list whenever the synced list changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Firebase.Auth;
using Mirror;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

public partial class PlayerGuild : NetworkBehaviour
{
    [TargetRpc]
    public void TargetReceiveGuildGvGBreakdown(NetworkConnection conn, string json)
    {
        _ = json;
    }

    [TargetRpc]
    public void TargetGuildKillsDirty(NetworkConnection conn)
    {
    }

    [TargetRpc]
    public void TargetReceiveGuildStatsMemberDetail(NetworkConnection conn, string accountId, string json)
    {
        _ = accountId;
        _ = json;
    }

    /// <summary>Latest town totem overview JSON for guild UI.</summary>
    public string TownsOverviewJson { get; private set; } = "";

    public event Action TownsOverviewChanged;

    [Command] public void CmdRequestTownsOverview() { }

    [TargetRpc]
    public void TargetReceiveTownsOverview(NetworkConnection target, string jsonBundle)
    {
        // An empty bundle leaves the previous rows, JSON and listeners untouched.
        if (string.IsNullOrEmpty(jsonBundle))
        {
            return;
        }

        TownsOverviewWire wire;
        try
        {
            wire = JsonUtility.FromJson<TownsOverviewWire>(jsonBundle);
        }
        catch (ArgumentException)
        {
            UnityEngine.Debug.LogWarning("[WARNING][Client][PlayerGuild][ApplyTownsOverview] invalid town overview");
            return;
        }

        // A bundle that parses but has no rows array is ignored, so the stored JSON and TownRows
        // always describe the same data.
        if (wire?.rows == null)
        {
            return;
        }

        TownRows = wire.rows;
        TownsOverviewJson = jsonBundle;

        // The delegate is copied to a local before the null check, so a listener that unsubscribes
        // between the check and the call cannot cause a null invocation.
        System.Action handler = TownsOverviewChanged;
        if (handler == null)
        {
            return;
        }

        handler();
    }

    /// <summary>Applies town overview rows from a JSON bundle.</summary>
    public void ApplyTownsOverview(string json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return;
        }

        TownsOverviewWire wire;
        try
        {
            wire = JsonUtility.FromJson<TownsOverviewWire>(json);
        }
        catch (ArgumentException)
        {
            UnityEngine.Debug.LogWarning("[WARNING][Client][PlayerGuild][ApplyTownsOverview] invalid town overview");
            return;
        }

        if (wire?.rows == null)
        {
            return;
        }

        TownRows = wire.rows;
        TownsOverviewJson = json;

        System.Action handler = TownsOverviewChanged;
        if (handler == null)
        {
            return;
        }

        handler();
    }

    public event Action GuildBankChanged;
    public event Action GuildMotdChanged;
    public event Action GuildDiscordInviteChanged;
    public event Action GuildUpgradeStateChanged;

    public event Action GuildInfoListReceived;

    private void UpdatePlayerScene(string _old, string _new)
    {
        // This log reads PlayerGeneral before the null check on the next line.
        Debug.Log($"[SCENE_DEBUG] PlayerGuild.UpdatePlayerScene HOOK FIRED: old='{_old}' new='{_new}' isLocalPlayer={isLocalPlayer} isOwned={isOwned} server_load_finish={PlayerGeneral.server_load_finish} frame={Time.frameCount}");
        // NoteMapChanged runs on every instance whenever the scene name actually changes, but
        // scene loading and unloading only runs for the local player.
        if (_old != _new && PlayerGeneral != null)
        {
            PlayerGeneral.NoteMapChanged();
        }

        if (isLocalPlayer == false)
            return;

        PlayerGeneral.ObjectHelper.scene_load_unload(_old, _new);
    }

    private void UpdateDiscordInvite(string _old, string _new)
    {
        GuildDiscordInviteChanged?.Invoke();
    }

    //*UPDATES*//
    private void UpdateGuildRole(int _old, int _new)
    {
    }

    public void UpdateMembersOnServer(int _old, int _new)
    {
    }

    public void UpdateGuildLevel(float _old, float _new)
    {
        GuildUpgradeStateChanged?.Invoke();
    }

    public void UpdateGuildName(string _old, string _new)
    {
    }

    public void UpdateGuildMOTD(string _old, string _new)
    {
        GuildMotdChanged?.Invoke();
    }

    [TargetRpc]
    public void TargetGuildMotdChanged(NetworkConnection target, int guildID)
    {
        GuildMotdChanged?.Invoke();
    }

    public void UpdateGuildIAP(int _old, int _new)
    {
        GuildBankChanged?.Invoke();
    }

    public void UpdateGuildGold(long _old, long _new)
    {
        GuildBankChanged?.Invoke();
    }

    public void UpdateGuildOcupation(int _old, int _new)
    {
        GuildUpgradeStateChanged?.Invoke();
    }

    public void UpdateGuilSize(int _old, int _new)
    {
        GuildUpgradeStateChanged?.Invoke();
    }

    /// <summary>
    /// Returns {amount, gold cost, premium cost, time, amount limit} as floats, and callers read
    /// the values by index. For example, exp_player with 20 members costs 500000 + 71250*20 =
    /// 1,925,000 gold and 250 + 25*20 = 750 premium, which are both under their caps. Any other
    /// bonus type gets cost 0, time .2 and limit 0.
    /// </summary>
    private float[] bonus_calculations(Guild.bonus _bonus_type, int Guild_level, int current_members)
    {
        float amount = GuildBenefitTable.CalculateBonus(_bonus_type, Guild_level, current_members);
        int cost = default;
        int iapCost = default;
        float time = .2f;

        int amountLimit = 0;
        switch (_bonus_type)
        {
            case Guild.bonus.exp_player:
                amountLimit = 72;
                time = .1f;
                cost = Mathf.RoundToInt((500000 + (71250 * current_members)));
                iapCost = Mathf.RoundToInt((250 + (25 * current_members)));
                if (cost > 7500000)
                    cost = 7500000;
                if (iapCost > 2250)
                    iapCost = 2250;
                break;
            case Guild.bonus.exp_training:
                amountLimit = 72;
                time = .2f;
                cost = Mathf.RoundToInt((500000 + (77750 * current_members)));
                iapCost = Mathf.RoundToInt((250 + (27 * current_members)));
                // The gold cap here is low, so exp_training is capped from 4 members on (500000 +
                // 77750*4 = 811,000, which becomes 750,000).
                if (cost > 750000)
                    cost = 750000;
                if (iapCost > 525)
                    iapCost = 525;
                break;
            case Guild.bonus.walking_speed:
                amountLimit = 24;
                time = .05f;
                cost = Mathf.RoundToInt((125000 + (77750 * current_members)));
                iapCost = Mathf.RoundToInt((250 + (5 * current_members)));
                if (cost > 2250000)
                    cost = 2250000;
                if (iapCost > 1250)
                    iapCost = 1250;
                break;
        }

        return new float[] { amount, cost, iapCost, time, amountLimit };
    }

    /// <summary>
    /// Returns {amount, gold cost, premium cost, time}. For member upgrades the gold cost reaches
    /// the 38,000,000 cap at 38 members, and the premium cost reaches the 3,950 cap at 50 members.
    /// Any other upgrade returns zeros.
    /// </summary>
    private float[] upgrade_calculations(Guild.upgrades _upgrade, int Guild_level, int current_members)
    {
        float amount = 0;
        int cost = default;
        int iapCost = default;
        float time = 0;
        switch (_upgrade)
        {
            case Guild.upgrades.member:
                cost = Mathf.RoundToInt((1000000 * current_members));
                iapCost = 2950 + (current_members * 20);
                // The amount is random, from 0.30 to 0.50, so two calls with the same inputs can
                // give different amounts. The costs do not depend on it.
                amount = .25f + UnityEngine.Random.Range(.05f, .25f);
                if (cost > 38000000)
                    cost = 38000000;
                if (iapCost > 3_950)
                    iapCost = 3950;
                break;
            case Guild.upgrades.boost_exp:
                time = .5f;
                // Level 5 with 25 members gives 3,590,000 + 5,000,000 + 250,000*6 = 10,090,000.
                // Guilds under 19 members get this term subtracted instead.
                cost = Mathf.RoundToInt((3590000 + (1000000 * Guild_level) + (250000 * (current_members - 19))));
                amount = .5f + UnityEngine.Random.Range(.1f, .45f);
                iapCost = 2050;
                if (cost > 88000000)
                    cost = 88000000;
                break;
        }

        // The amount is rounded to two decimals through decimal, so an amount like 0.4371 is
        // stored as 0.44.
        return new float[] { (float)Math.Round((decimal)amount, 2), cost, iapCost, time };
    }

    public int GetUpgradeCost(Guild.upgrades upgrade, Guild.bonus_currency currency)
    {
        // The fractional guild level is floored before pricing, so level 5.7 is priced as level 5.
        float[] values = upgrade_calculations(upgrade, Mathf.FloorToInt(Guild_level), PlayerGuildSize_v2);
        if (values == null || values.Length < 3)
            return 0;
        // The iap currency reads the premium cost; any other currency reads the gold cost.
        if (currency != Guild.bonus_currency.iap)
            return Mathf.RoundToInt(values[1]);
        return Mathf.RoundToInt(values[2]);
    }

    // The raw list mirrors the synced logs; the localized one has the "$$" keys resolved.
    private void OnGuildLogsUpdated(SyncList<Guild.logs>.Operation op, int index, Guild.logs oldLog, Guild.logs newLog)
    {
        // Both lists are rebuilt in full from guildLogs on every change, whatever the operation or
        // index, so they stay in the synced order.
        Raw_guild_logs = guildLogs.ToList();
        // Only texts that contain "$$" go through Localize_auto and have trailing whitespace
        // trimmed. Null and plain texts are copied as they are.
        Localized_guild_logs = Raw_guild_logs.Select(log => new Guild.logs(log.ID, log.date,
            log.log_text != null && log.log_text.Contains("$$") ? LocalizationManager.Localize_auto(log.log_text).TrimEnd() : log.log_text)).ToList();
    }

    private void OnGuildBonusUpdated(SyncList<Guild.bonuses>.Operation op, int index, Guild.bonuses oldlog,
        Guild.bonuses newLog)
    {
    }

    #region Start & Stop

    void Awake()
    {
        // These are sibling components on the same GameObject; GetComponent gives null for any
        // that is missing.
        PlayerGeneral = GetComponent<PlayerGeneral>();
        PlayerInventory = GetComponent<PlayerInventory>();
        PlayerStats = GetComponent<PlayerStats>();
        PlayerAccountInfo = GetComponent<PlayerAccountInfo>();

        // The sync-list callbacks are attached once per instance here, before any local-player
        // setup runs.
        guildLogs.Callback += OnGuildLogsUpdated;
        guildBonuses.Callback += OnGuildBonusUpdated;
    }

    public override void OnStartLocalPlayer()
    {
        StartClientMembershipLifecycle();
        // An empty old value is passed so the invite-changed event fires once for the value that
        // was already synced.
        UpdateDiscordInvite(string.Empty, Guild_discord_invite_link);
    }

    public bool ServerNamesGuildRoom { get; private set; }

    [TargetRpc]
    private void TargetGuildChatRoom(NetworkConnection target, string room)
    {
        ChatPanelController.TryOpen(PlayerGeneral.ObjectHelper.IRC_UI);
    }

    /// <summary>
    /// Syncronize guilds
    /// </summary>
    public void UpdateGuild(int oldID, int newID)
    {
        ResetNewGuildCreateAfterMembershipEnds(newID);
    }

    #endregion

    #region Commands

    [Command] public void CmdDeclineGuildInvitation(string hashInvite, string playerInviting) { }

    [Command] public void CmdJoinGuild(string hashInvite, string PlayerInviting) { }

    [Command] public void CmdLeaveGuild() { }

    [Command] public void CmdLeaderLeaveGuild(string newOwner) { }

    [Command] public void CmdPlantTownTotem() { }

    [Command] public void CmdInteractTownTotem(uint totemNetId) { }

    [Command] public void CmdTownsInfo() { }

    [Command]
    public void CmdPromotePlayerGuild(string player)
    {
    }

    [Command]
    public void CmdDemotePlayerGuild(string player)
    {
    }

    [Command]
    public void CmdKickPlayerGuild(string player)
    {
    }

    [Command]
    public void CmdInvitePlayerGuild(string player)
    {
    }

    [Command]
    public void CmdCreateNewGuild(string guildTag, string guildName)
    {
    }

    [Command]
    public void CmdGetguildInfo(float delay)
    {
    }

    [Command]
    public void CmdDonateToGuild(int gold, int iap, int mat_a, int mat_b)
    {
    }

    [Command]
    public void CmdActivateGuildBonusGold(int bonus_id)
    {
    }

    [Command]
    public void CmdActivateGuildBonusIAP(int bonus_id)
    {
    }

    [Command]
    public void CmdSaveMotd(string motd)
    {
    }

    [Command]
    public void CmdBuyGuildUpgrade(int currency, int upgradeID)
    {
    }

    [Command]
    public void CmdSaveDwhook(string input)
    {
    }

    [Command]
    public void CmdSaveDkillwh(string input)
    {
    }

    [Command]
    public void CmdSaveDinvite(string input)
    {
    }

    [TargetRpc]
    private void TargetShowGuildInvite(NetworkConnection target, string guildInvite, string guild, string guildAcro,
        int guildMem, string hashInvite)
    {
    }

    /// <summary>
    /// Returns the plain text of a refusal reply, or null when the reply is not a refusal.
    /// </summary>
    public static string GuildRefusalToast(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        // Ordinal comparison matches the tag exactly, independent of culture.
        if (!text.StartsWith("<color=red>", StringComparison.Ordinal) &&
            !text.Contains("unconfirmed"))
        {
            return null;
        }

        return Regex.Replace(text, "<[^>]+>", "").Trim();
    }

    static string LocalizeGuildResponse(string reply)
    {
        // Only this one key is turned into a red, localized message; every other reply comes back
        // unchanged.
        if (reply == "ui.guild.members.refresh.failed")
        {
            return "<color=red>" + ArmoryLocalizationHelper.LocalizeWithFallback(
                       reply,
                       "Could not refresh guild members. Please try again.") + "</color>";
        }

        return reply;
    }

    /// <summary>
    /// Checks the input for a new guild, then asks the server to create it.
    /// </summary>
    public void preCreateNewGuild(string guildTag, string guildName)
    {
        if (NewGuildCreatePending || PlayerGuildID != 0)
        {
            return;
        }

        List<(string key, string fallback)> errors = new List<(string key, string fallback)>();
        // The level and gold checks come first and exclude each other, and failing either one
        // skips the tag and name checks, so at most one of these two errors is ever shown.
        if (PlayerStats.PlayerLevel < NewGuildRequiredLevel)
        {
            errors.Add(("ui.guild.new.error.level", "You are not level 50 yet"));
        }
        else if (PlayerInventory.Gold < NewGuildRequiredGold)
        {
            errors.Add(("ui.guild.new.error.gold", "You dont have enough gold (100k)"));
        }
        else
        {
            // The tag and the name must be non-null; only "" counts as empty here.
            if (guildTag != "")
            {
                if (IsAllLettersOrDigit(guildTag) == true)
                {
                    // Character rules are checked before length, so "A!" reports bad characters,
                    // while "AB" reports a length error.
                    if (guildTag.Length != 3)
                        errors.Add(("ui.guild.new.error.tag.length", "Guild TAG must have 3 characters"));
                }
                else
                {
                    errors.Add(("ui.guild.new.error.tag.characters", "Guild TAG can only have letters and numbers"));
                }
            }
            else
                errors.Add(("ui.guild.new.error.tag.empty", "Guild TAG can not be empty"));

            if (guildName != "")
            {
                if (IsAllLettersNumbersOrWhiteSpace(guildName) == true)
                {
                    // Spaces count toward the 3 to 18 limit, so "My Guild" (8 characters) passes.
                    if (guildName.Length < 3 || guildName.Length > 18)
                        errors.Add(("ui.guild.new.error.name.length", "Guild name must have 3 to 18 characters"));
                }
                else
                {
                    errors.Add(("ui.guild.new.error.name.characters", "Guild name can only have letters, numbers and spaces"));
                }
            }
            else
                errors.Add(("ui.guild.new.error.name.empty", "Guild name can not be empty"));
        }

        if (errors.Count == 0)
        {
            // Localized text is passed as delegates rather than fixed strings, together with two
            // flags that differ between the sending state and the error state.
            SetNewGuildCreateLocalizedState(
                () => LocalizationManager.Localize("ui.sending-data-to-server.warning"),
                true,
                false);
            CmdCreateNewGuild(guildTag, guildName);
            return;
        }

        SetNewGuildCreateLocalizedState(
            () => "<color=red>" + string.Join("\n", errors.Select(error =>
                ArmoryLocalizationHelper.LocalizeWithFallback(error.key, error.fallback))) + "</color>",
            false,
            true);
    }

    /// <summary>
    /// An empty string has no characters to reject, so it returns true. The name rules rely on the
    /// separate empty check in preCreateNewGuild.
    /// </summary>
    public static bool IsAllLettersNumbersOrWhiteSpace(string s)
    {
        foreach (char c in s)
        {
            if (!Char.IsLetterOrDigit(c) && !Char.IsWhiteSpace(c)) return false;
        }

        return true;
    }

    public static bool IsAllLettersOrDigit(string s)
    {
        foreach (char c in s)
        {
            if (!Char.IsLetterOrDigit(c)) return false;
        }

        return true;
    }

    // Deserialize
    List<GuildMembersInfo> deserializeList(byte[] list)
    {
        // The bytes are written into a memory stream, which has to be rewound to position 0 before
        // Deserialize can read from the start.
        MemoryStream memStream = new MemoryStream();
        BinaryFormatter binForm = new BinaryFormatter { Binder = new GameDataBinder() };
        memStream.Write(list, 0, list.Length);
        memStream.Position = 0;
        // If the deserialized object is not a List<GuildMembersInfo>, "as" gives null rather than
        // throwing, so callers must handle a null list.
        List<GuildMembersInfo> members =
            binForm.Deserialize(memStream) as List<GuildMembersInfo>;

        return members;
    }

    public void whispToPlayer(string friend)
    {
        ChatPanelController.TryOpen(PlayerGeneral.ObjectHelper.IRC_UI);
        // The draft ends with a space so the player can type the message right after the name, for
        // example "/w Name ".
        ChatPanelController.Instance?.SetDraft("/w " + friend + " ", false);
        PlayerGeneral.ObjectHelper._s_chat(true);
    }

    #endregion
}
