using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Tables keyed by mob id and filled once in Awake. Without a clientconfig object they stay empty,
/// so every lookup falls back: nameplate 1, scale 1 (own art still 2), speed 0.3.
/// </summary>
public class SpriteManager : MonoBehaviour
{
    /// <summary>
    /// Searched linearly by GetAnimationSpeed.
    /// </summary>
    private List<MonsterAnimationSpeeds> monsterSpeeds = new List<MonsterAnimationSpeeds>();
    /// <summary>
    /// About 0.667.
    /// </summary>
    private const float TotemIdleSpeedMultiplier = 2f / 3f;

    private Dictionary<int, float> nameplatePositions;
    private Dictionary<int, float> spriteScales;

    public ObjectHelper ObjectHelper;
    public const float OWN_ART_SCALE = 2f;

    void Awake()
    {
        nameplatePositions = new Dictionary<int, float>();
        spriteScales = new Dictionary<int, float>();

        ObjectHelper = GameObject.FindGameObjectWithTag("clientconfig")
            ?.GetComponent<ObjectHelper>();
        if (ObjectHelper == null)
        {
            Debug.LogWarning("[WARNING][" + gameObject.scene.name
                + "][SpriteManager][Awake] no clientconfig/ObjectHelper in scene; skipping initialization.");
            return;
        }
        ObjectHelper.SpriteManager = this;

        InitializeNameplatePositions();
        InitializeSpriteScales();
        InitializeAnimationSpeeds();
    }

    /// <summary>
    /// Since statue and art share the IsOwnArt test, own art gets idle 0.5, walk 2/3, attack 0.83
    /// and death 0.83. The other ids here (306-329, 349, 362-365, 373-379) get 1 throughout.
    /// </summary>
    void InitializeAnimationSpeeds()
    {
        // Own art in 300..390: idle 0.5, walk at the totem speed, attack and
        // death at 0.83. Other monsters in that range play at normal speed.
        for (int i = 300; i <= 390; i++)
        {
            // Totems leave attack and death at the default 1.
            if (i == 310 || i == 311)
            {
                // Village totems: idle and walk at the totem speed.
                monsterSpeeds.Add(new MonsterAnimationSpeeds
                {
                    MobID = i,
                    IdleSpeedMultiplier = TotemIdleSpeedMultiplier,
                    WalkSpeedMultiplier = TotemIdleSpeedMultiplier
                });
                continue;
            }

            bool statue = IsOwnArt(i);
            float art = IsOwnArt(i) ? 0.83f : 1f;
            monsterSpeeds.Add(new MonsterAnimationSpeeds
            {
                MobID = i,
                IdleSpeedMultiplier = statue ? 0.5f : art,
                WalkSpeedMultiplier = statue ? TotemIdleSpeedMultiplier : art,
                AttackSpeedMultiplier = art,
                DeathSpeedMultiplier = statue ? art : 1f
            });
        }

        // The remade old sprites slow down the same way.
        for (int i = 1; i <= 103; i++)
        {
            // Only remade ids get entries; 32-56, 59 and 77-98 have none and get 0.3 from
            // GetAnimationSpeed.
            if (!IsRemadeOldMonster(i))
                continue;

            monsterSpeeds.Add(new MonsterAnimationSpeeds
            {
                MobID = i,
                IdleSpeedMultiplier  = 0.5f,
                WalkSpeedMultiplier  = TotemIdleSpeedMultiplier,
                AttackSpeedMultiplier = 0.83f,
                DeathSpeedMultiplier = 0.83f
            });
        }
    }

    /// <summary>
    /// Only this loop uses Add; every later entry goes through the indexer, which adds or
    /// overwrites. Ids never set, such as 32-56, get 1 from GetNameplatePosition.
    /// </summary>
    void InitializeNameplatePositions()
    {
        // Every monster in 300..390 starts at the same default height;
        // the ones below override it.
        float remade = 0.648f;
        for (int i = 300; i <= 390; i++)
        {
            nameplatePositions.Add(i, remade);
        }

        nameplatePositions[300] = 0.78f;
        nameplatePositions[304] = 0.78f; // silver slime
        nameplatePositions[301] = 1.1f;  // squishy mushroom
        nameplatePositions[303] = 1.1f;  // poison mushroom
        nameplatePositions[302] = 0.72f; // orange mushroom

        nameplatePositions[380] = 0.78f; // blue slime
        nameplatePositions[381] = 0.78f; // burgundy slime
        nameplatePositions[382] = 0.78f; // red slime
        nameplatePositions[383] = 0.78f; // white slime
        nameplatePositions[384] = 1.04f; // blue spore
        nameplatePositions[385] = 1.2f;  // spore
        nameplatePositions[386] = 1.02f; // burgundy spore
        nameplatePositions[387] = 1.04f; // red spore
        nameplatePositions[388] = 0.72f; // blue shroom
        nameplatePositions[389] = 0.72f; // red shroom
        nameplatePositions[305] = 1.92f; // abstract idol
        nameplatePositions[390] = 0.78f; // gold slime


        nameplatePositions[306] = 0.65f; // fairy cat
        nameplatePositions[307] = 0.89f; // rabid hog
        nameplatePositions[308] = 0.71f; // blue mushroom
        nameplatePositions[309] = 0.65f; // angry cat

        nameplatePositions[312] = 0.73f; // blue ghost slime
        nameplatePositions[315] = 1.36f; // rotten ghost slime

        nameplatePositions[320] = 0.7f;  // blue spore
        nameplatePositions[321] = 0.72f; // spore
        nameplatePositions[322] = 0.69f; // burgundy spore
        nameplatePositions[323] = 0.7f;  // red spore
        nameplatePositions[324] = 0.74f; // blue shroom
        nameplatePositions[325] = 1.3f;  // Shroom

        nameplatePositions[330] = 0.8f;   // blue slime
        nameplatePositions[331] = 0.8f;   // burgundy slime
        nameplatePositions[332] = 0.8f;   // red slime
        nameplatePositions[333] = 0.8f;   // white slime
        nameplatePositions[334] = 0.96f;  // blue spore
        nameplatePositions[335] = 0.96f;  // spore
        nameplatePositions[336] = 0.96f;  // burgundy spore
        nameplatePositions[337] = 0.96f;  // red spore
        nameplatePositions[338] = 0.88f;  // blue shroom
        nameplatePositions[339] = 0.86f;  // shroom
        nameplatePositions[340] = 1.02f;  // burgundy shroom
        nameplatePositions[341] = 0.84f;  // red shroom
        nameplatePositions[342] = 0.84f;  // white shroom
        nameplatePositions[343] = 0.64f;  // black shroom
        nameplatePositions[344] = 0.58f;  // Cold Eye
        nameplatePositions[345] = 1.44f;// Tanjo
        nameplatePositions[346] = 1.54f;  // crossbones
        nameplatePositions[347] = 0.5f;   // EvilLeaf
        nameplatePositions[348] = 0.5f;   // ArmoredLeaf
        nameplatePositions[350] = 0.92f;  // arcane spore
        nameplatePositions[351] = 0.92f;  // arcane shroom
        nameplatePositions[352] = 0.92f;  // Arcane Lump
        nameplatePositions[353] = 0.82f;  // arcane mushroom
        nameplatePositions[354] = 0.82f;  // arcane quartz
        nameplatePositions[355] = 0.82f;  // arcane gem
        nameplatePositions[356] = 0.92f;  // arcane slime
        nameplatePositions[357] = 0.92f;  // molten shroom
        nameplatePositions[358] = 0.92f;  // orange spore
        nameplatePositions[359] = 1.04f;  // ash guardian
        nameplatePositions[360] = 1.04f;  // ash plant
        nameplatePositions[361] = 1.04f;  // golem ashes
        nameplatePositions[366] = 1f;      // ice blue mushroom
        nameplatePositions[367] = 1f;      // ice mushroom
        nameplatePositions[368] = 1f;      // ice slime
        nameplatePositions[369] = 0.76f;      // Whirly
        nameplatePositions[370] = 0.78f;      // faerie
        nameplatePositions[371] = 0.84f; // shadow fiend
        nameplatePositions[372] = 0.86f;  // shadow crawler


        nameplatePositions[1] = 0.42f;   // blue eye
        nameplatePositions[2] = 0.48f;   // green eye
        nameplatePositions[3] = 0.8f;    // orange eye
        nameplatePositions[4] = 0.5f;    // violet eye
        nameplatePositions[5] = 0.52f;   // blue bubble
        nameplatePositions[6] = 0.64f;   // green bubble
        nameplatePositions[7] = 0.54f;   // orange bubble
        nameplatePositions[8] = 0.66f;   // violet bubble
        nameplatePositions[9] = 0.7f;    // blue slime
        nameplatePositions[10] = 0.84f;  // green slime
        nameplatePositions[11] = 0.78f;  // orange slime
        nameplatePositions[12] = 0.56f;  // black slime
        nameplatePositions[13] = 0.72f;  // blue spore
        nameplatePositions[14] = 0.76f;  // spore
        nameplatePositions[15] = 0.76f;  // burgundy spore
        nameplatePositions[16] = 0.6f;   // orange spore
        nameplatePositions[17] = 0.56f;  // black spore
        nameplatePositions[18] = 0.52f;  // blue shroom
        nameplatePositions[19] = 0.62f;  // shroom
        nameplatePositions[20] = 1.16f;  // burgundy shroom
        nameplatePositions[21] = 0.9f;   // red shroom
        nameplatePositions[22] = 0.62f;  // water shroom
        nameplatePositions[23] = 0.9f;   // dark purple shroom
        nameplatePositions[24] = 0.78f;  // tree man
        nameplatePositions[25] = 0.82f;  // black blue mushroom
        nameplatePositions[26] = 0.98f;  // red mushroom
        nameplatePositions[27] = 0.64f;  // crimson mushroom
        nameplatePositions[28] = 0.88f;  // lunar hog
        nameplatePositions[29] = 0.68f;  // swine
        nameplatePositions[30] = 0.98f;  // hog
        nameplatePositions[31] = 0.7f;   // Goblin

        nameplatePositions[60] = 0.58f;
        nameplatePositions[61] = 0.76f;
        nameplatePositions[62] = 0.54f;
        nameplatePositions[63] = 0.8f;
        nameplatePositions[64] = 0.64f;
        nameplatePositions[65] = 0.62f;
        nameplatePositions[66] = 0.58f;
        nameplatePositions[67] = 0.62f;
        nameplatePositions[68] = 0.62f;
        nameplatePositions[69] = 0.62f;
        nameplatePositions[70] = 0.84f;
        nameplatePositions[71] = 0.82f;
        nameplatePositions[72] = 0.86f;
        nameplatePositions[73] = 0.64f;
        nameplatePositions[74] = 0.64f;
        nameplatePositions[75] = 0.86f;
        nameplatePositions[76] = 0.86f;

        nameplatePositions[57] = 1.4f; // First snowball
        nameplatePositions[58] = 1.34f; // Snowball
        nameplatePositions[99] = 1.46f;// Turtlez
        nameplatePositions[100] = 1.36f; // Cold Leg
        nameplatePositions[101] = 1.82f;
        nameplatePositions[102] = 1.76f;
        nameplatePositions[103] = 1.68f;

        // Village totems get their own height instead of the default.
        nameplatePositions[310] = -0.1f;
        nameplatePositions[311] = -0.1f;
    }

    // 313 reuses 302's sprites, banking and scale.
    public static int VisualProfile(int enemyID) => enemyID == 313 ? 302 : enemyID;

    // Whether the village totems (310/311) are drawn at the large own-art scale.
    internal bool UsesLargeTotemArt(int enemyID) => (enemyID == 310 || enemyID == 311)
        && GetSpriteScale(enemyID) == 2f;

    /// <summary>
    /// An entry for the id itself wins over its visual profile; with neither, the height is 1.
    /// </summary>
    public float GetNameplatePosition(int enemyID)
    {
        if (nameplatePositions.TryGetValue(enemyID, out float pos)
            || nameplatePositions.TryGetValue(VisualProfile(enemyID), out pos))
        {
            return pos;
        }
        return 1f;
    }

    /// <summary>
    /// The Add loops cover disjoint ranges, and adding an id twice would throw. The 306..325
    /// overrides come next, and the own-art loops then set 2 on own-art ids; none of the overridden
    /// ids is own art.
    /// </summary>
    void InitializeSpriteScales()
    {
        float scale = 1f;

        for (int i = 1; i <= 31; i++)
        {
            spriteScales.Add(i, scale);
        }

        for (int i = 57; i <= 58; i++)
        {
            spriteScales.Add(i, scale);
        }

        for (int i = 60; i <= 76; i++)
        {
            spriteScales.Add(i, scale);
        }

        for (int i = 99; i <= 103; i++)
        {
            spriteScales.Add(i, scale);
        }

        for (int i = 300; i <= 390; i++)
        {
            spriteScales.Add(i, scale);
        }

        spriteScales[306] = 2.2f;
        spriteScales[307] = 1f;
        spriteScales[308] = 1.3f;
        spriteScales[309] = 2.2f;
        spriteScales[310] = spriteScales[311] = OWN_ART_SCALE;
        spriteScales[312] = 1.35f;
        spriteScales[315] = 1.6f;
        spriteScales[320] = 1.3f;
        spriteScales[321] = 1.35f;
        spriteScales[322] = 1.9f;
        spriteScales[323] = 1.95f;
        spriteScales[324] = 1.4f;
        spriteScales[325] = 2.6f;

        // Own art in the 300..390 range uses the own-art scale.
        for (int i = 300; i <= 390; i++)
        {
            if (IsOwnArt(i))
            {
                spriteScales[i] = OWN_ART_SCALE;
            }
        }

        // Remade versions of the 1-103 monsters use the own-art scale as well.
        for (int i = 1; i <= 103; i++)
        {
            if (IsRemadeOldMonster(i))
            {
                spriteScales[i] = OWN_ART_SCALE;
            }
        }
    }

    /// <summary>
    /// Own art is 300-305, 330-348, 350-361, 366-372, 380-390 and every remade old monster.
    /// </summary>
    public static bool IsOwnArt(int mobId)
    {
        if (mobId >= 300 && mobId <= 305) return true;
        if (mobId >= 380 && mobId <= 390) return true;
        // 330-372 are own art, except 349 and 362-365.
        if (mobId >= 330 && mobId <= 372 && mobId != 349 && !(mobId >= 362 && mobId <= 365)) return true;
        return IsRemadeOldMonster(mobId);
    }

    /// <summary>
    /// These are exactly the 1..103 ranges that get table entries in InitializeSpriteScales.
    /// </summary>
    public static bool IsRemadeOldMonster(int mobId)
    {
        if (mobId >= 1 && mobId <= 31) return true;
        if (mobId >= 60 && mobId <= 76) return true;
        if (mobId == 57 || mobId == 58) return true;
        return mobId >= 99 && mobId <= 103;
    }

    /// <summary>
    /// Own art is tested on the raw id and wins over the table. 313 is not own art, but it maps to
    /// 302, whose entry is 2. Ids outside the table get 1.
    /// </summary>
    public float GetSpriteScale(int enemyID)
    {
        if (IsOwnArt(enemyID))
        {
            return OWN_ART_SCALE;
        }
        if (spriteScales.TryGetValue(VisualProfile(enemyID), out float scale))
        {
            return scale;
        }
        return 1f;
    }

    /// <summary>
    /// Returns null when the loader has no set for the id or no animation of that name, even for a
    /// totem with town sprites.
    /// </summary>
    public Sprite[] GetEnemyAnimation(int enemyID, string animationName, string town = null) // Kept the animation name as string for flexibility
    {
        var animations = MonsterArtLoader.Animations(enemyID);
        if (animations == null)
            return null;

        // The village totems (310/311) may have per-town animations.
        bool townTotem = (enemyID == 310 || enemyID == 311) && !string.IsNullOrEmpty(town);
        // A dedicated "<town>_<animation>" set wins for totems.
        if (townTotem && animations.TryGetValue(town + "_" + animationName, out Sprite[] carved))
            return carved;

        if (!animations.TryGetValue(animationName, out Sprite[] sprites))
            return null;

        // Falls back to the plain animation unless the id is a totem, the town is known and the
        // town set is non-empty.
        if (!townTotem
            || !TownTotems.IsTown(town)
            || !animations.TryGetValue(town, out Sprite[] banked)
            || banked.Length == 0)
            return sprites;

        // Otherwise every frame shows the town's first sprite, cached per town and animation.
        string key = town + ":" + animationName;
        // The "<town>:<animation>" cache is stored in the loader's own dictionary. Copies keep the
        // frame count, so a 6-frame idle becomes six copies of banked[0].
        if (!animations.TryGetValue(key, out Sprite[] shared))
        {
            shared = new Sprite[sprites.Length];
            for (int i = 0; i < shared.Length; i++)
                shared[i] = banked[0];
            animations[key] = shared;
        }
        return shared;
    }


    public float GetAnimationSpeed(int mobId, EnemyAnimator.AnimationType animationType)
    {
        // Matches on the visual profile, so 313 takes 302's speeds; a missing entry gives 0.3.
        MonsterAnimationSpeeds speeds = monsterSpeeds.Find(x => x.MobID == VisualProfile(mobId));

        if (speeds == null)
            return 0.3f;

        switch (animationType)
        {
            case EnemyAnimator.AnimationType.Idle:
                return speeds.IdleSpeedMultiplier;
            case EnemyAnimator.AnimationType.WalkRight:
            case EnemyAnimator.AnimationType.WalkLeft:
            case EnemyAnimator.AnimationType.WalkUp:
            case EnemyAnimator.AnimationType.WalkDown:
                return speeds.WalkSpeedMultiplier;
            case EnemyAnimator.AnimationType.Attack1:
            case EnemyAnimator.AnimationType.Attack2:
            case EnemyAnimator.AnimationType.AttackLoop1Starter:
            case EnemyAnimator.AnimationType.AttackLoop1Loop:
            case EnemyAnimator.AnimationType.AttackLoop1Return:
                return speeds.AttackSpeedMultiplier;
            case EnemyAnimator.AnimationType.Death:
                return speeds.DeathSpeedMultiplier;
            default:
                return 0.3f; // Default speed if no specific rule
        }
    }

}
