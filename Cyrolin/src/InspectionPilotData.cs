/*
 * Serializable view data for inspecting a player: section titles and messages, action labels and
 * ids, tiles for equipment, skills and supplies, and stat rows. Fields marked NonSerialized, such
 * as sprites, item references, rune lists and the callback, are skipped by Unity's serializer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public sealed class InspectionPilotData
{
    /// <summary>
    /// Marked NonSerialized because Unity cannot serialize delegates.
    /// </summary>
    [NonSerialized] public Action RefreshLocalization;

    public string playerName;
    public string equipmentTitle;
    public string jewelleryTitle;
    public string mainTitle;
    public string secondaryTitle;
    public string suppliesTitle;
    public string statsTitle;
    public string statsMessage;
    public string comparisonMessage;
    public bool comparisonAvailable;
    public string[] actionLabels;
    public string[] actionIds;
    [NonSerialized] public Sprite classSprite;
    [NonSerialized] public bool ownsClassSprite;
    public string identity;
    public Tile[] equipment;
    public Tile[] mainSkills;
    public Tile[] secondarySkills;
    public Tile[] supplies;
    public Stat[] stats;

    [Serializable]
    public sealed class Tile
    {
        public string icon;
        [NonSerialized] public InventoryItem instance;
        [NonSerialized] public Item definition;
        public bool unavailable;
        [NonSerialized] public Sprite sprite;
        [NonSerialized] public bool ownsSprite;
        public string label;
        public string emptyLabel;
        public string upgrade;
        public bool rare;
        /// <summary>
        /// Created with the tile so callers can add to it without a null check; as a NonSerialized
        /// field, its contents are not saved.
        /// </summary>
        [NonSerialized] public List<SkillModifierId> runes = new();
        [NonSerialized] public List<Sprite> runeSprites = new();
    }

    [Serializable]
    public sealed class Stat
    {
        public string key;
        public string group;
        public string label;
        public string value;
        public string difference;
        public int advantage;
        public bool known;
        public float total;
        public string icon;
    }
}
