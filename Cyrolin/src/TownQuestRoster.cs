// Which NPC hands out a quest, and where, once the town quest roster or
// the story NPC roster is switched on.
public static class TownQuestRoster
{
    public const string Feature = "town_quest_roster_v1";
    public const string StoryFeature = "story_npc_roster_v1";
    public const string BrannPierFeature = "brann_pier_v1";
    public const string StarterHarbourFeature = "starter_harbour_v1";
    public const string QuestRole = "Quest Giver";

    public const int Maren = 11;
    public const int Orsen = 12;
    public const int Brann = 13;
    public const int Halvek = 14;
    public const string HalvekName = "Warden Halvek";
    public const int FirstArrivalTalk = 20011;

    /// <summary>
    /// Mutable global switches. IsNearGiver reads BrannOldSpotOnly, and StarterAtHarbour reads
    /// StarterMarenOnly.
    /// </summary>
    public static bool BrannOldSpotOnly;
    public static bool StarterMarenOnly;

    public static readonly QuestGiverLocation HarbourWarden = new QuestGiverLocation(Halvek, "18_harbour", -39.04f, -485.28f);
    public static readonly QuestGiverLocation Karina = new QuestGiverLocation(3, "7_S1", 65.2f, -559.6f);
    public static readonly QuestGiverLocation Sigreag = new QuestGiverLocation(10, "21_v2_new_rynthia", 296.2f, -504.6f);
    public static readonly QuestGiverLocation BrannOldSpot = new QuestGiverLocation(Brann, "18_harbour", -38.5f, -503.5f);

    /// <summary>
    /// True when starter quests keep their legacy giver: StarterMarenOnly is off, the scene is
    /// non-empty, and it differs from Maren's scene as recorded in QuestGiverLocations.
    /// </summary>
    public static bool StarterAtHarbour(string scene)
        => !StarterMarenOnly && !string.IsNullOrEmpty(scene) && scene != QuestGiverLocations.Find(Maren).Scene;

    /// <summary>
    /// Only the exact role "Quest Giver" combined with one of three exact names yields a roster ID;
    /// every other combination returns 0.
    /// </summary>
    public static int NpcId(string name, string role)
    {
        if (role != QuestRole) return 0;
        switch (name)
        {
            case "Warden Maren": return Maren;
            case "Captain Orsen": return Orsen;
            case "Old Brann": return Brann;
            default: return 0;
        }
    }

    public static bool Contains(int npc) => npc == Maren || npc == Orsen || npc == Brann;

    /// <summary>
    /// Roster NPCs (Maren, Orsen, Brann) are placed only while the roster is on. Every other NPC,
    /// Halvek included, is placed unless the roster is on and it is NPC 1 standing in Maren's
    /// scene.
    /// </summary>
    public static bool PlacementAvailable(int npc, string scene, bool rosterOn)
    {
        if (!Contains(npc))
            return !rosterOn || npc != 1 || scene != QuestGiverLocations.Find(Maren).Scene;
        return rosterOn;
    }

    /// <summary>
    /// Checks run in a fixed order: story giver, then Brann's old spot, then the general location
    /// lookup. A story-giver match decides the result at once. Example: storyOn, Halvek,
    /// "18_harbour", (-39,-484), range 2 gives dx=-0.04 and dy=-1.28; 0.0016+1.6384=1.64 ≤ 4, so
    /// the result is true.
    /// </summary>
    public static bool IsNearGiver(int npc, string scene, float x, float y, float range, bool rosterOn, bool storyOn)
    {
        if (storyOn)
        {
            QuestGiverLocation giver = npc == Karina.NpcId ? Karina : npc == Sigreag.NpcId ? Sigreag : HarbourWarden;
            if (giver.NpcId == npc)
            {
                float dx = giver.X - x;
                float dy = giver.Y - y;
                return giver.Scene == scene && dx * dx + dy * dy <= range * range;
            }
        }
        if (npc == Brann && PlacementAvailable(npc, scene, rosterOn))
        {
            float dx = BrannOldSpot.X - x;
            float dy = BrannOldSpot.Y - y;
            if (BrannOldSpot.Scene == scene && dx * dx + dy * dy <= range * range) return true;
            // A miss at the old spot ends the check here, so the generic lookup cannot match Brann
            // anywhere else.
            if (BrannOldSpotOnly) return false;
        }
        return npc != Halvek && PlacementAvailable(npc, scene, rosterOn) && QuestGiverLocations.IsNear(npc, scene, x, y, range);
    }

    /// <summary>
    /// Story ranges win over roster rules, and the roster is ignored when it is off. Example: quest
    /// 1710 with storyOn returns Halvek (14) whatever rosterOn is; quest 1331 with the roster on
    /// and the story off returns Orsen.
    /// </summary>
    public static int Giver(int quest, int legacyGiver, bool rosterOn, bool storyOn = false, string scene = null)
    {
        if (storyOn)
        {
            // && binds tighter than ||, so each pair of bounds forms its own inclusive range.
            if (quest >= 1701 && quest <= 1740 || quest >= 1951 && quest <= 2100) return Halvek;
            if (quest >= 1161 && quest <= 1164 || quest >= 1181 && quest <= 1184) return 2;
            if (quest == 1282) return 8;
            if (quest >= 1283 && quest <= 1286) return Sigreag.NpcId;
        }
        if (!rosterOn) return legacyGiver;
        if (quest >= 1001 && quest <= 1005)
            return StarterAtHarbour(scene) ? legacyGiver : Maren;
        if (quest >= 1601 && quest <= 1605 || quest == 1331 || quest == 1332 || quest == 1373 || quest == 1381)
            return Orsen;
        if (quest == 1102 || quest == 1103 || quest == 1128 || quest == 1205 || quest == 1246)
            return Brann;
        return legacyGiver;
    }
}
