/*
 * Builds pieces of the guild quest view's UI and holds the static tables and change-detection
 * types it reads. MoveAction moves existing named buttons into the footer and records each row's
 * old parent and index in movedActions, and RestoreActions puts them back from that list. Home
 * switches the shown section and re-renders, while the small factories build labels, icons, stat
 * rows and footer buttons. Several arrays are parallel tables read by index. EggSignatureInputs,
 * SnapshotInputs and Snapshot capture guild and egg state so that a later state can be compared
 * with it or kept as a copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;
using Mirror;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public partial class GuildQuestView
{
    /// <summary>
    /// Undoes every MoveAction in reverse order, so each recorded index is valid again when it is
    /// used. For example, with children A,B,C, moving A records index 0, then moving B also records
    /// 0; reinserting B at 0 gives B,C, then A at 0 gives A,B,C.
    /// </summary>
    public void RestoreActions()
    {
        for (int index = movedActions.Count - 1; index >= 0; index--)
        {
            var item = movedActions[index];
            // Removes inline height and minHeight from each button inside the row, so the row's
            // original styling applies again after it leaves the footer.
            foreach (VisualElement button in item.Row.Query<Button>().ToList())
            {
                button.style.height = StyleKeyword.Null;
                button.style.minHeight = StyleKeyword.Null;
            }
            // Covers a row that is itself the button, as recorded when MoveAction runs without
            // withCooldown.
            if (item.Row is Button actionButton)
            {
                actionButton.style.height = StyleKeyword.Null;
                actionButton.style.minHeight = StyleKeyword.Null;
            }
            // The clamp keeps Insert in range if the parent lost children since the move: a
            // recorded index of 5 in a parent that now has 3 children inserts at position 3, the
            // end.
            item.Parent.Insert(Math.Min(item.Index, item.Parent.childCount), item.Row);
        }
        // Emptying the list stops a second call from reinserting rows that are already back in
        // place.
        movedActions.Clear();
    }
    /// <summary>
    /// A button that is not found is skipped and not recorded. With withCooldown the button's
    /// parent is moved instead of the button. The index is read before footer.Add takes the row out
    /// of its parent.
    /// </summary>
    private void MoveAction(string name, bool withCooldown = false)
    {
        Button button = Root.Q<Button>(name);
        if (button == null) return;
        button.AddToClassList("ll-btn");
        button.AddToClassList("ll-v3-button");
        button.AddToClassList("gq-button");
        VisualElement row = withCooldown ? button.parent : button;
        movedActions.Add((row, row.parent, row.parent.IndexOf(row)));
        footer.Add(row);
    }
    /// <summary>
    /// "eggs" falls back to "home" while ShowGuildEggPresentation is off. A pending egg
    /// confirmation is dropped only when the section actually changes, but buffPage goes back to 0
    /// on every call, even for the same section.
    /// </summary>
    private void Home(string next)
    {
        if (next == "eggs" && !ShowGuildEggPresentation) next = "home";
        if (section != next)
            _eggConfirmation = null;
        if (!IsHome)
            controller.SwitchTab(GuildPanelController.GuildTab.Dashboard);

        section = next;
        buffPage = 0;
        Render();
    }
    private void Heading(string tag, string title, string meta)
    {
        Set("Tag", tag);
        Set("Title", title);
        Set("Meta", meta);
    }
    /// <summary>
    /// Rich text is off so markup in the text shows literally, and picking is ignored so the label
    /// takes no pointer events.
    /// </summary>
    private static Label Text(string text, string css)
    {
        var label = new Label(text);
        label.enableRichText = false;
        label.pickingMode = PickingMode.Ignore;
        label.AddToClassList(css);
        return label;
    }
    /// <summary>
    /// Names starting with "guild_buff_totem_" are looked up with the cached UI2 atlas call and all
    /// other names with the all-atlas call. If the resources instance is missing, the sprite is
    /// null but an icon element is still returned.
    /// </summary>
    private static VisualElement Icon(string name, string elementName = null)
    {
        list_of_resourcesDB resources = list_of_resourcesDB.instance;
        var sprite = resources == null ? null
            : name != null && name.StartsWith("guild_buff_totem_", StringComparison.Ordinal)
                ? resources.getCachedSpriteFromUi2Atlas(name)
                : resources.getSpriteFromAllAtlas(name);
        return SpriteIcon(sprite, elementName);
    }
    private static VisualElement SpriteIcon(Sprite sprite, string elementName)
    {
        var icon = new VisualElement { name = elementName, pickingMode = PickingMode.Ignore };
        icon.AddToClassList("gq-icon");
        AtlasIcon.Set(icon, sprite, true);
        return icon;
    }
    private static void Section(VisualElement parent, string text) => parent.Add(Text(text, "gq-section"));
    /// <summary>
    /// Adds a row with a muted key label that also has the gq-grow class, followed by a value
    /// label.
    /// </summary>
    private static void Stat(VisualElement parent, string key, string value)
    {
        var row = new VisualElement();
        row.AddToClassList("gq-data-row");
        var keyLabel = Text(key, "gq-muted");
        keyLabel.AddToClassList("gq-grow");
        row.Add(keyLabel);
        row.Add(Text(value, "gq-value"));
        parent.Add(row);
    }
    /// <summary>
    /// Unlike MoveAction, the new button is not recorded in movedActions, so RestoreActions leaves
    /// it in the footer.
    /// </summary>
    private void Action(string name, string text, Action action)
    {
        var button = new Button(action) { name = $"Guild/{name}", text = text };
        button.AddToClassList("ll-btn");
        button.AddToClassList("ll-v3-button");
        button.AddToClassList("gq-button");
        footer.Add(button);
    }

    /// <summary>
    /// Static, so it is shared by every view; while false, Home redirects "eggs" to "home".
    /// </summary>
    internal static bool ShowGuildEggPresentation = false;
    private static readonly Guild.bonus[] BuffTypes = new Guild.bonus[]
    {
        Guild.bonus.exp_player, Guild.bonus.exp_training, Guild.bonus.walking_speed
    };
    private static readonly string[] MemberRanks = new string[] { "7", "3", "2", "1", "0" };
    private static readonly string[] MemberColumns = new string[]
    {
        "class", "name", "role", "level", "rebirth", "lastseen", "server"
    };
    /// <summary>
    /// Index-aligned with MemberColumns and MemberColumnCaptions: "lastseen" pairs with
    /// "ui.guild.sheet.presence" and the caption "Online / last seen".
    /// </summary>
    private static readonly string[] MemberColumnKeys = new string[]
    {
        "ui.guild.members.sort.class", "ui.guild.members.col.name", "ui.guild.sheet.rank",
        "ui.guild.quest.level", "ui.guild.members.col.rebirth",
        "ui.guild.sheet.presence", "ui.guild.members.col.server"
    };
    private static readonly string[] MemberColumnCaptions = new string[]
    {
        "Class", "Name", "Rank", "Level", "Rebirth", "Online / last seen", "Server"
    };
    private static readonly string[] PermKeys = new string[]
    {
        "invite", "capacity", "level", "notice", "buybuffs", "egg", "war", "discord", "webhooks", "danger"
    };
    private static readonly string[] PermCaptions = new string[]
    {
        "Invite", "Capacity", "Level", "Notice", "Buy buffs", "Egg", "War", "Discord", "Webhooks", "Danger Zone"
    };
    /// <summary>
    /// Index-aligned with PermKeys and PermCaptions: "invite" pairs with 1, "notice" with 3 and
    /// "danger" with 7. The three arrays must stay the same length and order.
    /// </summary>
    private static readonly int[] PermMinRole = new int[] { 1, 7, 7, 3, 3, 3, 7, 7, 7, 7 };
    private static readonly string[] HonorBoards = new string[]
    {
        "honor-board-weekly-recv", "honor-board-weekly-given", "honor-board-monthly-recv"
    };
    private static readonly GuildPanelController.GuildTab[] RecordTabs = new GuildPanelController.GuildTab[]
    {
        GuildPanelController.GuildTab.Statistics, GuildPanelController.GuildTab.Achievements,
        GuildPanelController.GuildTab.Honor, GuildPanelController.GuildTab.RecentDeaths
    };
    /// <summary>
    /// Each tuple holds a label, a tooltip localization key, a caption and the bonus. Here speed
    /// comes before training, while BuffTypes lists training before speed.
    /// </summary>
    private static readonly (string, string, string, Guild.bonus)[] LevelBenefits = new (string, string, string, Guild.bonus)[]
    {
        ("Experience", "ui.guild.buffs.tooltip.exp_player", "Player EXP", Guild.bonus.exp_player),
        ("Speed", "ui.guild.buffs.tooltip.walk_spd", "Walking SPD", Guild.bonus.walking_speed),
        ("Training", "ui.guild.buffs.tooltip.exp_training", "Training EXP", Guild.bonus.exp_training)
    };
    /// <summary>
    /// Captures the guild, inventory, feature flag and date, role and egg state so that Matches can
    /// tell whether the egg display needs rebuilding.
    /// </summary>
    private struct EggSignatureInputs
    {
        private PlayerGuild guild;
        private PlayerInventory inventory;
        private bool enabled;
        private string date;
        private int role;
        private int revision;
        public bool CanPurchase;
        public bool CanPlace;
        public bool CanSelect;
        public bool HasInventory;
        public bool HasNext;
        public string Status;
        public string PlacementReason;
        public string PlacementStatus;
        public string SelectedId;
        public long Expiry;
        public long Hours;
        public int Page;
        public IReadOnlyList<GuildEggInventoryView.Row> Rows;
        public EggSignatureInputs(PlayerGuild source, PlayerInventory eggs, bool featureOn, string featureDate)
        {
            // Resetting the whole struct first gives every field a value before the early return,
            // so with a null inventory all egg fields keep their defaults. The source guild must
            // not be null, because its role is read before that check.
            this = default(EggSignatureInputs);
            guild = source;
            inventory = eggs;
            enabled = featureOn;
            date = featureDate;
            role = source.PlayerGuildRole;
            if (eggs == null) return;
            revision = eggs.GuildEggReplyRevision;
            CanPurchase = eggs.CanPurchaseGuildEgg;
            CanPlace = eggs.CanPlaceGuildEgg;
            Status = eggs.GuildEggStatusKey;
            PlacementReason = eggs.GuildEggPlacementReason;
            PlacementStatus = eggs.GuildEggPlacementStatus;
            Expiry = eggs.GuildEggLatestExpiry;
            // Hours is computed from Expiry here, so Matches compares both the raw expiry and the
            // derived hours.
            Hours = GuildQuestView.EggHours(Expiry);
            SelectedId = eggs.GuildEggSelectedId;
            Page = eggs.GuildEggPage;
            HasNext = eggs.GuildEggHasNext;
            CanSelect = eggs.CanSelectGuildEgg;
            HasInventory = eggs.HasGuildEggInventory;
            Rows = eggs.GuildEggRows;
        }
        /// <summary>
        /// Guild, inventory and Rows are compared by reference, so a new rows list counts as a
        /// change even if its contents are equal. Strings are compared by value.
        /// </summary>
        public bool Matches(EggSignatureInputs other)
        {
            return ReferenceEquals(guild, other.guild) && ReferenceEquals(inventory, other.inventory)
                && enabled == other.enabled && date == other.date && role == other.role && revision == other.revision
                && CanPurchase == other.CanPurchase && CanPlace == other.CanPlace && Status == other.Status
                && PlacementReason == other.PlacementReason && PlacementStatus == other.PlacementStatus
                && Expiry == other.Expiry && Hours == other.Hours && SelectedId == other.SelectedId
                && Page == other.Page && HasNext == other.HasNext && CanSelect == other.CanSelect
                && HasInventory == other.HasInventory && ReferenceEquals(Rows, other.Rows);
        }
    }
    private sealed class WarRow { public int Guild; public long Invitation; public string Kind, Expiry, Name; }
    /// <summary>
    /// Holds the values seen at the last Update so that the caller can learn whether anything
    /// relevant has changed since then.
    /// </summary>
    internal sealed class SnapshotInputs
    {
        private PlayerGuild guild;
        private string name, notice, towns, discord, totems, eggs;
        private float level;
        private long gold, gems, minute;
        private int count, capacity, role, memberCount;
        private int? statistics, achievements, honor;
        private List<PlayerGuild.GuildMembersInfo> members;
        private readonly List<Guild.bonuses> buffs = new List<Guild.bonuses>();
        private readonly List<Guild.GuildKillLogEntry> deaths = new List<Guild.GuildKillLogEntry>();
        public bool Update(PlayerGuild next, int? nextStatistics, int? nextAchievements, int? nextHonor, string nextTotems, string nextEggs)
        {
            // Unix seconds divided by 60 gives a minute count, for example 125 s becomes 2. Update
            // therefore reports a change each time the minute rolls over, even when nothing else
            // differs.
            long currentMinute = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60;
            bool changed = !ReferenceEquals(next, guild) || nextStatistics != statistics || nextAchievements != achievements || nextHonor != honor
                || nextTotems != totems || nextEggs != eggs || currentMinute != minute;
            guild = next;
            statistics = nextStatistics;
            achievements = nextAchievements;
            honor = nextHonor;
            totems = nextTotems;
            eggs = nextEggs;
            minute = currentMinute;
            // With no guild, only the top-level inputs are compared and stored. The cached guild
            // fields keep their previous values.
            if (next == null) return changed;
            // The string fields are compared by reference, so a fresh string with the same text
            // still counts as a change. memberCount catches a member list that grows or shrinks in
            // place under the same reference, and it is -1 when the list is null.
            if (!ReferenceEquals(name, next.PlayerGuildName) || !ReferenceEquals(notice, next.Guild_motd) || !ReferenceEquals(towns, next.TownsOverviewJson)
                || !ReferenceEquals(discord, next.Guild_discord_invite_link) || level != next.Guild_level || gold != next.Guild_bank_gold
                || gems != next.Guild_bank_IAP_gems || count != next.PlayerGuildMembers || capacity != next.PlayerGuildSize_v2
                || role != next.PlayerGuildRole || !ReferenceEquals(members, next.GuildInfoList) || memberCount != (next.GuildInfoList?.Count ?? -1))
            {
                changed = true;
                name = next.PlayerGuildName; notice = next.Guild_motd; towns = next.TownsOverviewJson; discord = next.Guild_discord_invite_link;
                level = next.Guild_level; gold = next.Guild_bank_gold; gems = next.Guild_bank_IAP_gems; count = next.PlayerGuildMembers;
                capacity = next.PlayerGuildSize_v2; role = next.PlayerGuildRole; members = next.GuildInfoList; memberCount = next.GuildInfoList?.Count ?? -1;
            }
            // guildBonuses is read without a null check, so it must exist whenever a guild is
            // given.
            if (!SameBuffs(next.guildBonuses))
            {
                changed = true;
                buffs.Clear();
                // The entries are copied into the class's own list so that later changes in the
                // source list's length or order are noticed by SameBuffs.
                for (int index = 0; index < next.guildBonuses.Count; index++) buffs.Add(next.guildBonuses[index]);
            }
            if (!SameDeaths(next.recent_kills_sync))
            {
                changed = true;
                deaths.Clear();
                for (int index = 0; index < next.recent_kills_sync.Count; index++) deaths.Add(next.recent_kills_sync[index]);
            }
            return changed;
        }
        /// <summary>
        /// Compares the bonuses position by position on ID and expiry_date only. A reordered list
        /// or a different count counts as a change.
        /// </summary>
        private bool SameBuffs(IList<Guild.bonuses> current)
        {
            if (current.Count != buffs.Count) return false;
            for (int index = 0; index < current.Count; index++)
            {
                if (current[index].ID != buffs[index].ID || current[index].expiry_date != buffs[index].expiry_date) return false;
            }
            return true;
        }
        /// <summary>
        /// Compares the entries position by position on every listed field. Any single difference,
        /// or a different count, counts as a change.
        /// </summary>
        private bool SameDeaths(IList<Guild.GuildKillLogEntry> current)
        {
            if (current.Count != deaths.Count) return false;
            for (int index = 0; index < current.Count; index++)
            {
                var entry = current[index];
                var known = deaths[index];
                if (entry.victimGuildId != known.victimGuildId || entry.victimGuildName != known.victimGuildName || entry.victimGuildAcro != known.victimGuildAcro || entry.victimAccountId != known.victimAccountId || entry.victimNickname != known.victimNickname || entry.victimLevel != known.victimLevel || entry.victimRebirth != known.victimRebirth || entry.killerGuildId != known.killerGuildId || entry.killerGuildName != known.killerGuildName || entry.killerGuildAcro != known.killerGuildAcro || entry.killerAccountId != known.killerAccountId || entry.killerNickname != known.killerNickname || entry.killerLevel != known.killerLevel || entry.killerRebirth != known.killerRebirth || entry.mapSceneName != known.mapSceneName || entry.worldX != known.worldX || entry.worldY != known.worldY || entry.timestampUtc != known.timestampUtc) return false;
            }
            return true;
        }
    }
    /// <summary>
    /// Copies the guild's values and lists into arrays when it is built, and minute stamps the
    /// construction time in whole minutes. members stays null when GuildInfoList is null, while
    /// guildBonuses and recent_kills_sync must not be null.
    /// </summary>
    [Serializable] private class Snapshot
    {
        public string name, notice, towns, discord; public float level; public long gold, gems, minute = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60; public int count, capacity, role;
        public PlayerGuild.GuildMembersInfo[] members; public Guild.bonuses[] buffs; public Guild.GuildKillLogEntry[] deaths;
        public Snapshot(PlayerGuild guild) { name = guild.PlayerGuildName; notice = guild.Guild_motd; towns = guild.TownsOverviewJson; discord = guild.Guild_discord_invite_link; level = guild.Guild_level; gold = guild.Guild_bank_gold; gems = guild.Guild_bank_IAP_gems; count = guild.PlayerGuildMembers; capacity = guild.PlayerGuildSize_v2; role = guild.PlayerGuildRole; members = guild.GuildInfoList?.ToArray(); buffs = guild.guildBonuses.ToArray(); deaths = guild.recent_kills_sync.ToArray(); }
    }
}
