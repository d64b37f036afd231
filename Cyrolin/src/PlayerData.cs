/*
 * Keeps a player's completed tutorial IDs in a serializable object, together with a returning-hero
 * update flag and a flag that is set only when the object comes back from deserialization. A
 * static set lists the IDs that count as valid, and IsPermanentMarker picks out the two marker IDs
 * within it. TutorialProgressResponse carries an API reply as a success flag, a data string and an
 * error string.
 */
using System;

// Tutorial progress tracking for new players
[Serializable]
public class TutorialProgress
{
    public const string NewHeroId = "tutorial_new_hero";
    public const string ReturningHeroUpdateId = "tutorial_returning_hero_update";
    public const string CalendarShownId = "tutorial_calendar_shown";
    /// <summary>
    /// NonSerialized keeps this false on any instance built by the constructor or CreateDefault;
    /// only OnRestored sets it, so IsRestored tells a deserialized object from a fresh one.
    /// </summary>
    [NonSerialized] private bool restored;
    /// <summary>
    /// OptionalField lets serialized data that lacks this field still deserialize, leaving the flag
    /// false.
    /// </summary>
    [System.Runtime.Serialization.OptionalField]
    private bool returningHeroUpdateReady;
    public bool ReturningHeroUpdateReady
    {
        get => returningHeroUpdateReady;
        set => returningHeroUpdateReady = value;
    }
    public bool IsRestored => restored;
    public System.Collections.Generic.List<string> completedTutorials = new();

    /// <summary>
    /// The formatter calls this after it has filled every serialized field, which is the only point
    /// where restored becomes true.
    /// </summary>
    [System.Runtime.Serialization.OnDeserialized]
    private void OnRestored(System.Runtime.Serialization.StreamingContext context)
    {
        restored = true;
    }

    // Valid tutorial IDs
    public static readonly System.Collections.Generic.HashSet<string> VALID_TUTORIAL_IDS = new System.Collections.Generic.HashSet<string>
    {
        "tutorial_inventory", "tutorial_chat", "tutorial_quest", "tutorial_guild", "tutorial_npc_store",
        "tutorial_npc_shop", "tutorial_crafting", "tutorial_pet_menu", "tutorial_pet_book", "tutorial_bank",
        "tutorial_closesttarget", "tutorial_skills", "tutorial_upgrade", "tutorial_enchant",
        "tutorial_smith", "tutorial_dungeons", "tutorial_refill", "tutorial_party_trade", "tutorial_trade_post",
        "tutorial_pvp_basics", "tutorial_pvp_karma", "tutorial_pvp_penalties", "tutorial_pkmode", "tutorial_volcano_gate",
        "tutorial_death", "tutorial_skill_equip", "tutorial_stat_points", "tutorial_armory",
        // Map 39_starting_zone
        "tutorial_welcome_1001", "tutorial_welcome_1002", "tutorial_welcome_1003", "tutorial_welcome_1004",
        "tutorial_welcome_1005", "tutorial_welcome_1006", "tutorial_welcome_1007", "tutorial_welcome_1008",
        "tutorial_welcome_1009", "tutorial_welcome_1010", "tutorial_welcome_1011", "tutorial_welcome_1012",
        "tutorial_welcome_health", "tutorial_welcome_mana", "tutorial_welcome_exit", "tutorial_welcome_bag",
        "tutorial_welcome_move", "tutorial_welcome_stats",
        // Map 18_harbour
        "tutorial_harbour_1", "tutorial_harbour_2", "tutorial_harbour_3", "tutorial_harbour_4",
        "tutorial_harbour_5", "tutorial_harbour_6",
        // Map 21_v2_new_rynthia
        "tutorial_harbour_7", "tutorial_harbour_8",
        // NOT a quest! Don't miss this when you do backend quest completion! only for npcs. this means we show rynthia npcs in case player did harbour quests
        "tutorial_rynthia_hint",
        "tutorial_calendar_shown", NewHeroId, ReturningHeroUpdateId,
    };

    /// <summary>
    /// Only NewHeroId and ReturningHeroUpdateId count; CalendarShownId is declared alongside them
    /// but is not a permanent marker.
    /// </summary>
    public static bool IsPermanentMarker(string id) => id == NewHeroId || id == ReturningHeroUpdateId;

    public TutorialProgress()
    {
        completedTutorials = new System.Collections.Generic.List<string>();
    }

    /// <summary>
    /// The result has an empty list, IsRestored false and ReturningHeroUpdateReady false.
    /// </summary>
    public static TutorialProgress CreateDefault()
    {
        return new TutorialProgress();
    }
}

// Response wrapper for tutorial progress API
[Serializable]
public class TutorialProgressResponse
{
    public bool success;
    public string data;
    public string error;
}
