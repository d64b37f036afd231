/*
 * Holds a serializable snapshot of what the HUD draws, from player vitals and currencies to party,
 * quest, chat, ability, pet, invite and layout records. Fields hold ready-formatted strings or
 * plain numbers and flags. Sprites, items, delegates and chat sender data are marked
 * NonSerialized, so they stay runtime-only and are absent from a serialized copy. Most array
 * fields start as empty arrays so readers can iterate them without a null check. SetPlace is the
 * one piece of logic: it composes the place line from the map name and the area under the player.
 */
using System;
using UnityEngine;

namespace Cyrolin.UI.Hud
{
    [Serializable]
    public sealed class HudPresentationData
    {
        public string playerName, gold, gems;
        public string recoveringGold = "";
        public string vipPlan = "";
        public string vipEnd = "";
        public string coordinates;
        public string mapName;
        // The MapArea under the player, as a stable id and its localized name.
        // The id is the change signal: a crossing shows its name once, after
        // the map's own.
        public string placeId = "";
        public string areaName = "";
        // The full place line: the map name, or "Area - Map" while the area has
        // its own name.
        public string placeName = "";
        /// <summary>
        /// This reads mapName, so the map name must be set before it is called. Area "Harbor" on
        /// map "Port" gives "Harbor - Port". An area whose name is also "Port" is dropped, leaving
        /// "Port". With no map name the line is the area name alone. A null area clears the id and
        /// the area name and leaves the bare map name.
        /// </summary>
        internal void SetPlace(MapArea area)
        {
            // No area is marked by an empty string rather than null, so change checks compare
            // plain strings.
            placeId = area?.Id ?? "";
            areaName = area == null
                ? ""
                : ArmoryLocalizationHelper.LocalizeWithFallback(area.Key, area.English);
            // An area named like its map falls back to the bare map name, so the
            // banner never paints the same word twice.
            if (areaName == mapName) { areaName = ""; }
            placeName = string.IsNullOrEmpty(areaName) ? mapName
                : string.IsNullOrEmpty(mapName) ? areaName
                : areaName + " - " + mapName;
        }
        public string targetName;
        public string notice;
        public int level, rebirth, targetLevel, skillSet, tier;
        public bool sixSkills;
        public int questId;
        public string questIdentity;
        public bool questReady;
        public int mailUnread;
        public bool instanceLeave;
        public string[] instanceLines = new string[0];
        public string instanceTitle;
        public string instanceSubtitle;
        public float hp, maxHp, mp, maxMp, experience, targetHp, targetMaxHp;
        public long expInLevel, expForLevel;
        public bool minionWindowAvailable;
        public int minionSheet;
        public int expBarPosition = 1;
        public bool expNumbers;
        public bool maxLevel;
        public float chatOpacity = 1f;
        public float expBuffSeconds;
        public int mealSeconds;
        public string mode = "Hunt";
        public bool pkEligible;
        public bool alive = true, minimapVisible = true;
        public bool reducedMotion;
        public bool warningOff;
        public string movement = "joystick";
        // The stick's direction bits (1, 2, 4, 8) and whether a finger holds the pad.
        public int movingdir;
        public bool sendstop;
        public int unlockedTier = 10;
        public int partyPaidTier = -1;
        public bool canTransferLeadership;
        public bool leader;
        public bool inCombat;
        public bool outlaw;
        public long karma;
        public bool spectator;
        public bool pvpModeLocked;
        public bool pvpAvailable = true;
        /// <summary>
        /// The mode control is shown when PvP is available, and also when the mode is locked even
        /// though PvP is unavailable.
        /// </summary>
        public bool ShowPvpMode => pvpAvailable || pvpModeLocked;
        public bool raid;
        public string guideId, guideTitle, guideText, guideHint;
        public bool guideCardOpen;
        public HudPartyMember[] party = new HudPartyMember[0];
        public HudQuestTask[] tasks = new HudQuestTask[0];
        public HudChatLine[] chat = new HudChatLine[0];
        public HudAbility[] skills = new HudAbility[0], potions = new HudAbility[0];
        public HudPet[] pets = new HudPet[0];
        public HudInfusion[] infusions = new HudInfusion[0];
        public string[] hiddenMenu = new string[0];
        public string[] effects = new string[0];
        public HudInvite[] invites = new HudInvite[0];
        public string[] disabledMenu = new string[0];
    }

    // One party member's card fields.
    [Serializable] public sealed class HudPartyMember
    {
        public string name;
        public int level, rebirth, tier;
        public float health;
        public bool leader, self, low, outlaw;
    }

    [Serializable] public sealed class HudQuestTask
    {
        public string name;
        public int current,
                   required;
        /// <summary>
        /// The resolver is preferred when one is attached. resolveName is not serialized, so a
        /// deserialized task falls back to the stored name.
        /// </summary>
        public string DisplayName { get { return resolveName?.Invoke() ?? name; } }
        [NonSerialized] public Func<string> resolveName;
    }

    [Serializable] public sealed class HudChatLine
    {
        public string name, role, message, raw;
        [NonSerialized] public ChatSenderPresentation.Message sender;
        public string[] badges = new string[0];
    }

    [Serializable] public sealed class HudInfusion
    {
        public int type, sourceItemId;
        public long expiresAt;
        [NonSerialized] public UnityEngine.Sprite sprite;
    }

    [Serializable] public sealed class HudAbility
    {
        /// <summary>
        /// The sprite, item, name and nameId are NonSerialized, so a serialized copy keeps only
        /// icon, the timers, count and the flags.
        /// </summary>
        [NonSerialized] public UnityEngine.Sprite sprite;
        [NonSerialized] public InventoryItem item;
        public string icon;
        public float duration;
        public float remaining;
        public int count;
        public bool blocked;
        public bool locked;
        [NonSerialized] public string name;
        [NonSerialized] public int nameId;
        /// <summary>
        /// Defaults to true, so an ability counts as available unless it is set otherwise.
        /// </summary>
        public bool available = true;
    }

    [Serializable] public sealed class HudPet
    {
        [NonSerialized] public UnityEngine.Sprite sprite;
        /// <summary>
        /// actionKeys has no default and may be null, unlike actions, which starts empty.
        /// </summary>
        public string id, name, species, speciesKey, role, icon;
        public string[] actionKeys;
        public bool service;
        public bool townTravelLocked;
        public string[] actions = new string[0];
    }

    [Serializable] public sealed class HudInvite
    {
        public string id, kind, from, detail;
        public string detailKey;
        /// <summary>
        /// detailArgs has no default and may be null.
        /// </summary>
        public string[] detailArgs;
        public float remaining, duration;
    }

    [Serializable] public sealed class HudLayoutEntry
    {
        public string id;
        public float x, y;
        /// <summary>
        /// Entries start at a scale of 1 unless it is set.
        /// </summary>
        public float scale = 1;
    }

    [Serializable] public sealed class HudLayoutData
    {
        public float width, height;
        /// <summary>
        /// shortcuts has no default and may be null, unlike entries.
        /// </summary>
        public string[] shortcuts;
        public string preset;
        public float presetPixels;
        /// <summary>
        /// Newly created layouts start at version 2.
        /// </summary>
        public int version = 2;
        public HudLayoutEntry[] entries = new HudLayoutEntry[0];
    }
}
