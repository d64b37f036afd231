/// <summary>
/// Holds a fixed table of quest-giver NPC placements (id, scene name, 2D position) and answers
/// lookups against it. Find returns the first entry for an id. IsNear tests whether a point in a
/// scene lies within a radius of any entry with that id and scene, so an NPC listed in several
/// scenes is accepted in each of them.
/// </summary>
public struct QuestGiverLocation
{
    public int NpcId;
    public string Scene;
    public float X;
    public float Y;

    public QuestGiverLocation(int npcId, string scene, float x, float y)
    {
        NpcId = npcId;
        Scene = scene;
        X = x;
        Y = y;
    }
}

public static class QuestGiverLocations
{
    public static readonly QuestGiverLocation[] All = new QuestGiverLocation[]
    {
        new QuestGiverLocation(1, "39_starting_zone", -44.53f, -523.9f),
        new QuestGiverLocation(1, "18_harbour", -40.9f, -485.42f),
        new QuestGiverLocation(2, "7_S1", 50.17f, -545.48f),
        new QuestGiverLocation(3, "7_S1", 76.33f, -548.36f),
        new QuestGiverLocation(4, "7_S1", 106.8f, -554.02f),
        new QuestGiverLocation(5, "5_desert_dungeon", 322.84f, -686.83f),
        new QuestGiverLocation(6, "2_big_laby_cave", 257.76f, -647.06f),
        new QuestGiverLocation(7, "8_snow_labyrinth_novendors", 387.46f, -518.59f),
        new QuestGiverLocation(8, "8_snow_labyrinth_novendors", 411.39f, -524.99f),
        new QuestGiverLocation(10, "21_v2_new_rynthia", 279.61f, -529.96f),
        new QuestGiverLocation(15, "21_v2_new_rynthia", 277.6f, -529.9f),
        new QuestGiverLocation(11, "39_starting_zone", -44.53f, -523.9f),
        new QuestGiverLocation(12, "18_harbour", -39.65f, -498.95f),
        new QuestGiverLocation(13, "18_harbour", -36f, -499.2f),
    };

    public static QuestGiverLocation Find(int npcId)
    {
        for (int i = 0; i < All.Length; i++)
        {
            // The first match wins: NPC 1 appears in two scenes, and Find returns its
            // starting-zone entry.
            if (All[i].NpcId == npcId) return All[i];
        }

        // No match yields the default struct: NpcId 0, Scene null, and X and Y both 0.
        return new QuestGiverLocation();
    }

    public static bool IsNear(int npcId, string scene, float x, float y, float range)
    {
        for (int i = 0; i < All.Length; i++)
        {
            QuestGiverLocation it = All[i];
            if (it.NpcId != npcId || it.Scene != scene) continue;
            float dx = it.X - x;
            float dy = it.Y - y;
            // Squared distances are compared, so no square root is taken. With a range of 5, a
            // point 3 and 4 units away passes because 9 + 16 <= 25.
            if (dx * dx + dy * dy <= range * range) return true;
        }

        return false;
    }
}
