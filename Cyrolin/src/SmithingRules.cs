/// <summary>
/// Rules for smithing work on items: which actions need which skill level, bar grade and bar count,
/// their success and lock chances, experience, kit items, and the JSON records stored in an item's
/// metadata. A caller typically finds an item's tier with ItemTier, then feeds it to Grade and
/// NeededLevel, picks a bar with BarMaterialFor and prices it with BarCost using the count of
/// earlier works. Every chance curve is built on Line and clamped afterwards. The metadata path is
/// ReadMark, then SeenAttempt and RememberAttempt on the mark, then TryWithMark to write it back.
/// The XP tables at the bottom are built from the crafting database when the type is first used,
/// and LatePolishTopOn is shared mutable state.
/// </summary>
[System.Serializable]
public class SmithMark
{
    /// <summary>
    /// IsLocked treats the value 1 as locked.
    /// </summary>
    public int l;
    public int w;
    public int m;
    /// <summary>
    /// Kept by RememberAttempt as a rolling window of the most recent attempt strings, and searched
    /// by SeenAttempt.
    /// </summary>
    public System.Collections.Generic.List<string> r = new System.Collections.Generic.List<string>();
}

[System.Serializable]
public class SmithKit
{
    /// <summary>
    /// KitFits requires this to be at least Grade of the gear tier.
    /// </summary>
    public int g;
    /// <summary>
    /// KitFits requires this to reach NeededLevel for the gear tier, and KitFirstLockChance uses it
    /// as the skill level.
    /// </summary>
    public int lv;
}

public static class SmithingRules
{
    public const string MARK_KEY = "smith";
    public const int SMITHING_MIN_CLIENT_BUILD = 400290;
    public const int SMITH_ACTIONS_MIN_CLIENT_BUILD = 400292;
    public const string GRADE_BARS_FLAG = "smith_grade_bars_v1";
    /// <summary>
    /// Parsed in place of the table entry for grades FIRST_STOPGAP_GRADE through
    /// LAST_STOPGAP_GRADE, inclusive, when sheet bars are off.
    /// </summary>
    private const string STOPGAP_BAR = "mangan_ingot";
    private const int FIRST_STOPGAP_GRADE = 8;
    private const int LAST_STOPGAP_GRADE = 9;
    public const bool REROLLS_SKIP_OWN_MODS = true;
    public const int REMEMBERED_ATTEMPTS = 16;
    public const int REROLL_ALL_LEVEL = 60;
    public const int REROLL_ONE_LEVEL = 75;
    public const int THIRD_MOD_NORMAL_MODS = 2;
    public const int THIRD_MOD_MIN_QUALITY = 35;
    public const double SALVAGE_BAR_CHANCE = 0.65;
    /// <summary>
    /// Also used as the item-level threshold above which equipment is tiered by rebirths, and as
    /// the far end of the Polish and lock chance curves.
    /// </summary>
    public const int SALVAGE_BAR_ITEM_LEVEL = 100;
    public const int SALVAGE_BARS = 1;
    public const string ORE_PIECES_FLAG = "smith_ore_pieces_v1";
    public const int SALVAGE_ORE_PIECES = 1;
    /// <summary>
    /// Also divides item level to give the raw tier in ItemTier.
    /// </summary>
    public const int ORE_PIECES_PER_ORE = 10;
    /// <summary>
    /// Added to the lock chance once per earlier work. It is also Temper's end value and
    /// EnchantMove's starting lock chance.
    /// </summary>
    public const double LOCK_STEP = 0.05;
    public const int COST_MULTIPLIER = 2;
    /// <summary>
    /// Levels past the requirement over which the salvage, reroll and kit chance curves reach their
    /// end value.
    /// </summary>
    private const int LEVELS_TO_CAP = 20;

    /// <summary>
    /// Only has an effect in ClientPolishTier, and only when DifficultyTable.LateTiersOn is also
    /// set.
    /// </summary>
    public static bool LatePolishTopOn;

    public const string KITS_FLAG = "smith_kits_v1";
    public const int SMITH_KITS_MIN_CLIENT_BUILD = 400293;
    public const string KIT_KEY = "kit";
    public const int KIT_COST_MULTIPLIER = 2;
    /// <summary>
    /// Upper clamp for the level-based tier and the loop bound in KitTopTier.
    /// </summary>
    private const int MAX_ITEM_RAW_TIER = 50;

    /// <summary>
    /// Integer-divides each mining grade's Item6 by the divisor, with a floor of 1, so Item6 = 5
    /// with divisor 10 gives 1 rather than 0.
    /// </summary>
    private static int[] XpPerGrade(int divisor)
    {
        var grades = craftingRecipesDatabase.MiningGrades;
        var xp = new int[grades.Count];
        for (int grade = 0; grade < xp.Length; grade++)
            xp[grade] = System.Math.Max(1, grades[grade].Item6 / divisor);
        return xp;
    }

    /// <summary>
    /// Clamps the grade into the MiningGrades index range before reading Item2, so -3 reads the
    /// first grade.
    /// </summary>
    public static material.material_translation GradeOre(int grade) =>
        craftingRecipesDatabase.MiningGrades[
            System.Math.Max(0, System.Math.Min(craftingRecipesDatabase.MiningGrades.Count - 1, grade))].Item2;

    /// <summary>
    /// Adds one piece to the held count, treating negatives as zero, and splits off whole ores.
    /// With held 9 there are 10 pieces, giving wholeOre 1 and a return of 0. With held 23 there are
    /// 24 pieces, giving wholeOre 2 and a return of 4.
    /// </summary>
    public static int AddOrePieces(int held, out int wholeOre)
    {
        int pieces = System.Math.Max(0, held) + 1;
        wholeOre = pieces / ORE_PIECES_PER_ORE;
        return pieces % ORE_PIECES_PER_ORE;
    }

    /// <summary>
    /// Only these five actions have their bar cost doubled per earlier work in BarCost.
    /// </summary>
    public static bool Corrupting(SmithAction action) =>
        action == SmithAction.RerollAll
        || action == SmithAction.RerollOne
        || action == SmithAction.Polish
        || action == SmithAction.AddMod
        || action == SmithAction.EnchantMove;
    /// <summary>
    /// Equipment of item level 100 or more is tiered by the rebirths its quality needs to equip.
    /// Everything else uses item level / 10 clamped to 0..50, so level 57 gives 5, and a null item
    /// gives 0.
    /// </summary>
    public static int ItemTier(Item item, int quality)
    {
        if (item != null && item.ItemLevel >= SALVAGE_BAR_ITEM_LEVEL && TierRewardRules.IsEquipment(item.useAs))
            return TierRewardRules.RebirthTier(TierRewardRules.RebirthRequiredToEquip(item, quality));

        return System.Math.Max(0,
            System.Math.Min(MAX_ITEM_RAW_TIER, item == null ? 0 : item.ItemLevel / ORE_PIECES_PER_ORE));
    }

    /// <summary>
    /// Upgrade, Temper and EnchantMove need level 1 at any tier. The rerolls are raised to fixed
    /// floors, so a profession requirement of 20 becomes 60 for RerollAll.
    /// </summary>
    public static int NeededLevel(SmithAction action, int tier)
    {
        if (action == SmithAction.Upgrade || action == SmithAction.Temper || action == SmithAction.EnchantMove)
            return 1;

        var level = System.Math.Max(1, ProfessionRules.NeededLevel(tier));
        if (action == SmithAction.RerollAll) return System.Math.Max(level, REROLL_ALL_LEVEL);
        if (action == SmithAction.RerollOne) return System.Math.Max(level, REROLL_ONE_LEVEL);
        return level;
    }

    /// <summary>
    /// Picks the highest index whose GRADE_LEVELS entry is at or below the required level. For a
    /// requirement of 15 the scan passes 14 at index 5 and stops before 16, giving 5. The scan
    /// relies on GRADE_LEVELS ascending.
    /// </summary>
    public static int Grade(int tier)
    {
        int needed = System.Math.Max(1, ProfessionRules.NeededLevel(tier));
        int grade = 0;
        while (grade + 1 < GRADE_LEVELS.Length && GRADE_LEVELS[grade + 1] <= needed)
            grade++;
        return grade;
    }

    /// <summary>
    /// Always asks for sheet bars, so the stopgap bar never applies here.
    /// </summary>
    public static bool BarMaterial(int grade, out material.material_translation bar)
    {
        return BarMaterialFor(grade, true, out bar);
    }

    /// <summary>The bar for a grade. Without sheet bars, grades eight and nine use the stopgap bar.</summary>
    public static bool BarMaterialFor(int grade, bool sheetBars, out material.material_translation bar)
    {
        // Assigned first because the range check can short-circuit past TryParse, leaving bar as
        // eventA with a false result.
        bar = material.material_translation.eventA;
        // TryParse matches enum member names case-sensitively, so every entry and STOPGAP_BAR must
        // equal a material_translation name exactly.
        return grade >= 0 && grade < BAR_GRADES.Length &&
            System.Enum.TryParse(!sheetBars && grade >= FIRST_STOPGAP_GRADE && grade <= LAST_STOPGAP_GRADE
                ? STOPGAP_BAR : BAR_GRADES[grade], out bar);
    }

    public static int BaseBars(SmithAction action, int upgradeLevel)
    {
        switch (action)
        {
            // Upgrades below level 6 cost no bars, levels 6 to 8 cost 2, and level 9 and above
            // cost 4.
            case SmithAction.Upgrade: return upgradeLevel >= 6 ? (upgradeLevel >= 9 ? 4 : 2) : 0;
            case SmithAction.Temper: return 1;
            case SmithAction.RerollAll: case SmithAction.Polish: case SmithAction.EnchantMove: return 2;
            case SmithAction.RerollOne: case SmithAction.AddMod: return 4;
            default: return 0;
        }
    }

    /// <summary>
    /// Doubles the base once per earlier work for corrupting actions, treating negative works as 0.
    /// RerollOne with 3 works costs 4 × 2 × 2 × 2 = 32. The result is -1 once the cost passes
    /// int.MaxValue.
    /// </summary>
    public static long BarCost(SmithAction action, int upgradeLevel, int works)
    {
        long cost = BaseBars(action, upgradeLevel);
        if (!Corrupting(action)) return cost;
        for (int i = 0; i < System.Math.Max(0, works); i++)
        {
            cost *= COST_MULTIPLIER;
            if (cost > int.MaxValue) return -1;
        }
        return cost;
    }

    /// <summary>
    /// Gives 0 below the required level. From there it moves linearly from start to end over steps
    /// levels and then holds at end; a steps value below 1 counts as 1. With needed 10, level 20,
    /// start 0.60, end 0.95 and 20 steps, the result is 0.60 + 0.35 × 0.5 = 0.775. End may be below
    /// start for falling curves.
    /// </summary>
    public static double Line(int level, int needed, double start, double end, int steps)
    {
        if (level < needed) return 0;
        return start + (end - start)
            * System.Math.Min(1, (level - needed) / (double)System.Math.Max(1, steps));
    }

    /// <summary>
    /// EnchantMove and Temper measure from level 1 and ignore needed. Polish spreads its curve up
    /// to item level 100. The result is clamped to 0..0.99.
    /// </summary>
    public static double SuccessChance(SmithAction action, int level, int needed, bool sameSlot = true)
    {
        double value;
        switch (action)
        {
            case SmithAction.Salvage: value = Line(level, needed, 0.50, 0.95, LEVELS_TO_CAP); break;
            case SmithAction.Polish: value = Line(level, needed, 0.50, 0.61, SALVAGE_BAR_ITEM_LEVEL - needed); break;
            case SmithAction.EnchantMove: value = sameSlot ? Line(level, 1, 0.90, 0.95, 99) : Line(level, 1, 0.36, 0.60, 99); break;
            // Without the level check, Line would return 0 and Temper would come out as 1. From
            // level 1 the chance rises from 1 − 1/3 ≈ 0.667 toward 0.95.
            case SmithAction.Temper: value = level < 1 ? 0 : 1 - Line(level, 1, 1.0 / 3, LOCK_STEP, 99); break;
            case SmithAction.RerollAll:
            case SmithAction.RerollOne:
            case SmithAction.AddMod: value = Line(level, needed, 0.60, 0.95, LEVELS_TO_CAP); break;
            default: value = 0; break;
        }
        return System.Math.Max(0, System.Math.Min(0.99, value));
    }

    /// <summary>Each earlier work adds <see cref="LOCK_STEP" /> to the chance.</summary>
    public static double LockChance(SmithAction action, int level, int needed, int works)
    {
        double start, end;
        switch (action)
        {
            case SmithAction.EnchantMove: start = LOCK_STEP; end = 0.01; break;
            case SmithAction.RerollAll: start = 0.30; end = 0.08; break;
            case SmithAction.RerollOne:
            case SmithAction.Polish: start = 0.40; end = 0.12; break;
            case SmithAction.AddMod: start = 0.50; end = 0.20; break;
            default: return 0;
        }
        // The curve falls from start to end, and each earlier work adds 0.05 with the total capped
        // at 1. RerollAll at exactly the needed level with 2 works gives 0.30 + 0.10 = 0.40. Below
        // the needed level only the works term remains.
        return System.Math.Min(1, Line(level, needed, start, end, SALVAGE_BAR_ITEM_LEVEL - needed)
            + LOCK_STEP * System.Math.Max(0, works));
    }

    /// <summary>
    /// Rises from 0 at level 1 to 0.50 at level 100.
    /// </summary>
    public static double ShardReturnChance(int level) => Line(level, 1, 0, 0.50, 99);

    public static int Xp(SmithAction action, int grade, int upgradeLevel)
    {
        // The clamp against WORK_XP also bounds SALVAGE_XP, since both are built from the same
        // grade list.
        grade = System.Math.Max(0, System.Math.Min(WORK_XP.Length - 1, grade));
        if (action == SmithAction.Salvage) return SALVAGE_XP[grade];
        // Cheap upgrades below level 6, which cost no bars, always pay grade 0 experience.
        if (action == SmithAction.Upgrade && upgradeLevel < 6) return WORK_XP[0];
        return WORK_XP[grade];
    }

    /// <summary>
    /// Uses the same equipment and item-level test as ItemTier. Such items take the drop quality
    /// cap of the owner's highest tier, and all others take LowerQualityMax of their item level.
    /// </summary>
    public static int PolishTop(Item item, int ownerHighestTier)
    {
        if (item != null && item.ItemLevel >= SALVAGE_BAR_ITEM_LEVEL && TierRewardRules.IsEquipment(item.useAs))
            return TierRewardRules.QualityDropMax(ownerHighestTier);
        return TierRewardRules.LowerQualityMax(item != null ? item.ItemLevel : 0);
    }

    /// <summary>
    /// When both late flags are set, the larger of the sent tier and the late limit wins.
    /// </summary>
    public static int ClientPolishTier(int sentTier, int lateLimit) =>
        DifficultyTable.LateTiersOn && LatePolishTopOn ? System.Math.Max(sentTier, lateLimit) : sentTier;

    /// <summary>Kit item ids are 29800-29804, one per kit action in order.</summary>
    public static bool KitAction(SmithAction action) =>
        action >= SmithAction.RerollAll && action <= SmithAction.EnchantMove;

    /// <summary>
    /// Needs RerollAll through EnchantMove to be five consecutive enum values in KIT_ITEM_IDS order.
    /// </summary>
    public static int KitItemId(SmithAction action) =>
        KitAction(action) ? KIT_ITEM_IDS[(int)action - (int)SmithAction.RerollAll] : -1;

    /// <summary>
    /// Inverts KitItemId. An id that is not a kit gives enum value 0, so IsKit is what tells the
    /// two cases apart.
    /// </summary>
    public static SmithAction KitActionOf(int itemId)
    {
        int slot = System.Array.IndexOf(KIT_ITEM_IDS, itemId);
        return slot >= 0 ? (SmithAction)(slot + (int)SmithAction.RerollAll) : 0;
    }

    public static bool IsKit(int itemId) => System.Array.IndexOf(KIT_ITEM_IDS, itemId) >= 0;

    /// <summary>Twice the base bars of the action.</summary>
    public static int KitBars(SmithAction action) => KitAction(action)
        ? KIT_COST_MULTIPLIER * BaseBars(action, 0)
        : 0;

    /// <summary>
    /// Clamps the grade into GRADE_LEVELS, then applies the same reroll floors as NeededLevel.
    /// RerollOne at grade 3 gives max(10, 75) = 75.
    /// </summary>
    public static int KitCraftLevel(SmithAction action, int grade)
    {
        int level = GRADE_LEVELS[System.Math.Max(0, System.Math.Min(GRADE_LEVELS.Length - 1, grade))];
        if (action == SmithAction.RerollAll) return System.Math.Max(level, REROLL_ALL_LEVEL);
        if (action == SmithAction.RerollOne) return System.Math.Max(level, REROLL_ONE_LEVEL);
        return level;
    }

    /// <summary>
    /// Uses the same curve as reroll success, clamped to 0..0.99.
    /// </summary>
    public static double KitCraftChance(int level, int needed) =>
        System.Math.Max(0, System.Math.Min(0.99, Line(level, needed, 0.60, 0.95, LEVELS_TO_CAP)));

    /// <summary>
    /// A null kit never fits. The kit must meet both the gear tier's grade and its action level.
    /// </summary>
    public static bool KitFits(SmithAction action, SmithKit kit, int gearTier) =>
        kit != null
        && kit.g >= Grade(gearTier)
        && kit.lv >= NeededLevel(action, gearTier);

    /// <summary>The highest tier the kit fits; -1 if none.</summary>
    public static int KitTopTier(SmithAction action, SmithKit kit)
    {
        // Scans every tier from 0 to 50 and keeps the last one that fits, without assuming that
        // fitting tiers are contiguous.
        int top = -1;
        for (int tier = 0; tier <= MAX_ITEM_RAW_TIER; tier++)
            if (KitFits(action, kit, tier)) top = tier;
        return top;
    }

    public static double KitFirstLockChance(SmithAction action, SmithKit kit)
    {
        var top = KitTopTier(action, kit);
        // Evaluated at the kit's own level against the requirement of its top tier, with no
        // earlier works.
        return top < 0 ? 0 : LockChance(action, kit.lv, NeededLevel(action, top), 0);
    }

    public static SmithKit ReadKit(string metaData)
    {
        // The quoted-key substring test skips parsing for metadata that cannot hold a kit. Missing
        // or empty metadata gives null.
        if (string.IsNullOrEmpty(metaData) || metaData.IndexOf('"' + KIT_KEY + '"', System.StringComparison.Ordinal) < 0)
            return null;

        try
        {
            if (SeasonalItemTokenEnvelope.ExtractUnknownTopLevelFields(
                    metaData, NO_KEYS).TryGetValue(KIT_KEY, out string json))
                return UnityEngine.JsonUtility.FromJson<SmithKit>(json);
        }
        catch (System.Exception)
        {
            // A table this build does not recognise is an unmarked item, not a broken one.
        }
        return null;
    }

    /// <summary>
    /// The output contains only the kit field.
    /// </summary>
    public static string KitMeta(SmithKit kit) =>
        SeasonalItemTokenEnvelope.RebuildWithUnknownFields(string.Empty, new System.Collections.Generic.Dictionary<string, string> { { KIT_KEY, UnityEngine.JsonUtility.ToJson(kit) } });

    public static SmithMark ReadMark(string metaData)
    {
        // Unlike ReadKit, this never returns null. An absent, unreadable or null-parsing mark
        // yields a fresh empty SmithMark.
        if (string.IsNullOrEmpty(metaData) || metaData.IndexOf("\"" + MARK_KEY + "\"", System.StringComparison.Ordinal) < 0)
            return new SmithMark();

        try
        {
            if (SeasonalItemTokenEnvelope.ExtractUnknownTopLevelFields(
                    metaData, NO_KEYS).TryGetValue(MARK_KEY, out string json))
                return UnityEngine.JsonUtility.FromJson<SmithMark>(json) ?? new SmithMark();
        }
        catch (System.Exception)
        {
            // A table this build does not recognise is an unmarked item, not a broken one.
        }
        return new SmithMark();
    }

    public static bool IsLocked(string metaData) => ReadMark(metaData).l == 1;

    /// <summary>
    /// Returns false for a null mark, a null list, or a null or empty attempt.
    /// </summary>
    public static bool SeenAttempt(SmithMark mark, string attempt) =>
        mark?.r != null && attempt is { Length: >0 } && mark.r.Contains(attempt);

    /// <summary>
    /// The mark must be non-null. Duplicates are appended too, and the oldest entries are dropped
    /// from the front until at most 16 remain.
    /// </summary>
    public static void RememberAttempt(SmithMark mark, string attempt)
    {
        if (mark.r == null) mark.r = new System.Collections.Generic.List<string>();
        mark.r.Add(attempt);
        while (mark.r.Count > REMEMBERED_ATTEMPTS) mark.r.RemoveAt(0);
    }

    /// <summary>
    /// Writes the mark under its key while keeping the other top-level fields, replacing any
    /// earlier mark. Null or blank metadata becomes an object holding only the mark. On false,
    /// result stays null.
    /// </summary>
    public static bool TryWithMark(string metaData, SmithMark mark, out string result)
    {
        result = null;
        var entries = new System.Collections.Generic.Dictionary<string, string>();
        string text = (metaData ?? string.Empty).Trim();
        if (text.Length > 0)
        {
            if (!text.StartsWith("{")) return false;
            entries = SeasonalItemTokenEnvelope.ExtractUnknownTopLevelFields(
                    text, NO_KEYS);
            // An empty extraction is accepted only for an empty object, so "{ }" passes but
            // unparsable text starting with "{" fails.
            if (entries.Count == 0 && text.Replace(" ", string.Empty) != "{}") return false;
        }

        entries[MARK_KEY] = UnityEngine.JsonUtility.ToJson(mark);
        result = SeasonalItemTokenEnvelope.RebuildWithUnknownFields(string.Empty, entries);
        return true;
    }

    /// <summary>
    /// Indexed by grade and parsed as enum names; it has the same 17 entries as GRADE_LEVELS.
    /// </summary>
    public static readonly string[] BAR_GRADES = new string[]
    {
        "b_bar", "s_ingot", "tita_sbar", "c_ingot", "c_bar", "gold_ingot", "ancsto_block", "mangan_ingot", "silver_bar",
        "cobalt_bar", "bronz_ing", "bism_ingot", "runite_sbar", "m_cube", "magm_drag", "antimo_ingo", "palladium_ing"
    };
    /// <summary>
    /// Must stay ascending for Grade's scan.
    /// </summary>
    public static readonly int[] GRADE_LEVELS = new int[] { 1, 2, 8, 10, 12, 14, 16, 18, 20, 22, 24, 28, 36, 48, 64, 74, 84 };
    public static readonly int[] SALVAGE_XP = XpPerGrade(10);
    public static readonly int[] WORK_XP = XpPerGrade(2);
    /// <summary>
    /// Order must follow SmithAction from RerollAll onward.
    /// </summary>
    public static readonly int[] KIT_ITEM_IDS = new int[] { 29800, 29801, 29802, 29803, 29804 };
    private static readonly System.Collections.Generic.HashSet<string> NO_KEYS = new System.Collections.Generic.HashSet<string>();
}
