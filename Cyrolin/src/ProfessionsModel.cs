/*
 * Builds the rows and unlock lists for the professions page from save snapshots, with no engine
 * types involved. RowFor sends fishing to FishingRow and every other id to SkillRow, which turn
 * stored XP into a level, a cap and progress within the current level. TotalLevel adds these rows
 * up over Ids. Unlocks builds a per-profession list of what each profession opens, with its
 * success chances, and sorts it for display. LevelUps, NoXp and FirstXp compare two saves so the
 * page can react to progress.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// Pure view-model for the professions page. Unity-free: the view sends a
/// snapshot in and gets rows out.
/// </summary>
public static class ProfessionsModel
{
    /// <summary>
    /// One display row. XpInLevel and XpForLevel are progress inside the current level, not totals.
    /// </summary>
    public struct Row
    {
        public string Id;
        public int Level;
        public int Cap;
        public int MaxLevel;
        public long XpInLevel;
        public long XpForLevel;

        /// <summary>
        /// Cap can sit below MaxLevel, so either of these can end progress.
        /// </summary>
        public bool AtMax => Level >= MaxLevel;
        public bool AtCap => Level >= Cap;

        /// <summary>Progress within the current level; full when there is nothing to gain.</summary>
        public float Fill
        {
            get
            {
                if (AtMax || AtCap)
                {
                    return 1f;
                }
                // A zero-length level reads as empty, not full. Example: 30 of 120 XP gives 0.25.
                // The clamp keeps a negative or overshooting ratio inside 0..1.
                return XpForLevel > 0 ? Math.Max(0f, Math.Min(1f, (float)XpInLevel / XpForLevel)) : 0f;
            }
        }
    }

    public const string Fishing = "fishing";

    /// <summary>
    /// Material id shown next to the "Upgrade gear" unlock.
    /// </summary>
    private const int UpgradeShard = 72;

    /// <summary>
    /// Order of the professions for TotalLevel and for any caller that lays out one row per id.
    /// </summary>
    public static readonly string[] Ids =
    {
        "mining", "smithing", "herbalism", "alchemy", "fishing", "tailoring", "cooking",
    };

    /// <summary>
    /// Whether a profession can be played now. Fishing is always live. Mining and herbalism need
    /// gathering open, and each other profession needs its own flag. Unknown ids give false.
    /// </summary>
    public static bool Live(string id, bool gatheringOpen, bool smithingOn = false,
        bool alchemyOn = false, bool tailoringOn = false, bool cookingOn = false)
    {
        if (tailoringOn && id == "tailoring")
        {
            return true;
        }
        if (cookingOn && id == "cooking")
        {
            return true;
        }
        if (id == Fishing)
        {
            return true;
        }
        if (gatheringOpen && (id == "mining" || id == "herbalism"))
        {
            return true;
        }
        if (smithingOn && id == "smithing")
        {
            return true;
        }
        return alchemyOn && id == "alchemy";
    }

    /// <summary>The skill behind a profession kept in ProfessionData.</summary>
    public static ProfessionSkill? Skill(string id)
    {
        switch (id)
        {
            case "mining": return ProfessionSkill.Mining;
            case "smithing": return ProfessionSkill.Smithing;
            case "herbalism": return ProfessionSkill.Herbalism;
            case "alchemy": return ProfessionSkill.Alchemy;
            case "tailoring": return ProfessionSkill.Tailoring;
            case "cooking": return ProfessionSkill.Cooking;
            // Fishing and unknown ids have no entry in ProfessionData, so they give null.
            default: return null;
        }
    }

    public static Row SkillRow(string id, ProfessionData data, int highestTier = 0)
    {
        // Precondition: id must be one of the six skill ids. For fishing or an unknown id, .Value
        // on the null result throws.
        var skill = Skill(id).Value;
        var entry = data?.Skills?.Find(s => s.Skill == (int)skill);
        // A skill missing from the save counts as zero XP.
        var xp = entry != null ? entry.Xp : 0L;
        var level = ProfessionRules.LevelForXp(xp);
        var floor = ProfessionRules.TotalXpForLevel(level);
        // At level 100 next equals floor, so XpForLevel becomes 0 and the row reads as full
        // through AtMax.
        var next = level >= 100
            ? floor : ProfessionRules.TotalXpForLevel(level + 1);
        return new Row
        {
            Id = id,
            Level = level,
            Cap = ProfessionRules.SkillCap(highestTier),
            MaxLevel = 100,
            XpInLevel = level >= 100 ? 0L : xp - floor,
            XpForLevel = next - floor,
        };
    }

    /// <summary>
    /// True when a fisher who had already fished moved from the old fishing
    /// system to the skill system between the two saves.
    /// </summary>
    public static bool FishingConverted(FishingData before, FishingData after)
    {
        // Needs skill rules on, both saves present, the earlier save still on version 0 with
        // fishing history, and the later save on a skill version.
        return FishingSkillRules.On && before != null && after != null
            && before.SkillVersion == 0 && after.SkillVersion > 0 && before.FishedBefore();
    }

    /// <summary>
    /// Under skill rules fishing reads its level from the profession skill schedule.
    /// Off, the page shows the old 25-level fishing system.
    /// </summary>
    public static Row FishingRow(FishingData fishing, int highestTier = 0)
    {
        // Same arithmetic as SkillRow, but with fishing's own skill XP total in place of a
        // ProfessionData entry.
        if (FishingSkillRules.On && fishing != null)
        {
            var xp = fishing.SkillTotalXp();
            var level = ProfessionRules.LevelForXp(xp);
            var floor = ProfessionRules.TotalXpForLevel(level);
            var next = level >= 100
                ? floor : ProfessionRules.TotalXpForLevel(level + 1);
            return new Row
            {
                Id = Fishing,
                Level = level,
                Cap = ProfessionRules.SkillCap(highestTier),
                MaxLevel = 100,
                XpInLevel = level >= 100 ? 0L : xp - floor,
                XpForLevel = next - floor,
            };
        }

        // Old system: the level is clamped to 1..25 and the cap equals the maximum. A missing save
        // shows level 1 with no XP.
        var max = 25;
        var lvl = Math.Max(1, Math.Min(max, fishing != null ? fishing.FishingLevel : 1));
        var atMax = lvl >= max;
        return new Row
        {
            Id = Fishing,
            Level = lvl,
            Cap = max,
            MaxLevel = max,
            XpInLevel = atMax || fishing == null ? 0 : fishing.FishingXP,
            XpForLevel = atMax ? 0 : FishingConfig.GetXPRequiredForLevel(lvl + 1),
        };
    }

    /// <summary>Any profession, from wherever it keeps its level.</summary>
    public static Row RowFor(string id, ProfessionData data, int highestTier, FishingData fishing)
    {
        if (id == Fishing)
        {
            return FishingRow(fishing, highestTier);
        }
        return SkillRow(id, data, highestTier);
    }

    /// <summary>
    /// Sum of the displayed levels over every id in Ids, fishing included. Under old fishing rules,
    /// fishing adds at most 25.
    /// </summary>
    public static int TotalLevel(ProfessionData data, int highestTier, FishingData fishing)
    {
        var total = 0;
        foreach (var id in Ids)
        {
            total += RowFor(id, data, highestTier, fishing).Level;
        }
        return total;
    }

    public static int TierForCap(int level)
    {
        // Ceiling of level / 2. For example, level 5 gives 6 / 2 = 3, and level 4 gives 5 / 2 = 2.
        return (level + 2 - 1) / 2;
    }

    /// <summary>
    /// What a profession opens, with the success chance where one applies.
    /// </summary>
    public sealed class Unlock
    {
        public string Name;
        public int Level;
        public double? Chance;
        public bool Open;
        public bool Soon;
        public bool UpTo;
        public string Progress;
        public int ItemId; // >0 for kit items
        public int Tier;
        public string FishIcon;
        public string Short;
        public string Place;  // where it drops
        /// <summary>
        /// -1 means no material icon.
        /// </summary>
        public int Material = -1;
    }

    /// <summary>
    /// Public and writable, so the gathering list can be swapped out. Unlocks reads it together
    /// with the fibre kinds.
    /// </summary>
    public static GatheringNodeKind[] NodeKinds = GatheringNodeKinds.All;

    public static List<Unlock> Unlocks(string id, int level, FishingData fishing = null,
        bool gatheringOpen = false, bool infusionOn = false, PotionInfusionData known = null,
        bool smithingOn = false, bool alchemyOn = false, bool tailoringOn = false, bool cookingOn = false)
    {
        // Chance at the player's current level against the level needed for tier 0. Null hides the
        // chance while smithing is off.
        double? Smith(SmithAction action)
        {
            if (!smithingOn)
            {
                return null;
            }
            return SmithingRules.SuccessChance(action, level, SmithingRules.NeededLevel(action, 0), true);
        }
        var list = new List<Unlock>();
        var skill = Skill(id);
        if (id == "mining" || id == "herbalism")
        {
            foreach (var kind in NodeKinds.Concat(GatheringNodeKinds.Fibres))
            {
                // Only node kinds of this profession's skill that can spawn under the current
                // alchemy and tailoring flags appear in the list.
                if (kind.Skill != skill.Value || !GatheringNodeKinds.Spawns(kind, alchemyOn, tailoringOn))
                {
                    continue;
                }
                var open = gatheringOpen && level >= kind.NeededLevel;
                list.Add(new Unlock
                {
                    Name = Where(MaterialName(kind.Item), kind),
                    Level = kind.NeededLevel,
                    Open = open,
                    Short = MaterialName(kind.Item),
                    Place = Places(kind),
                    Material = (int)kind.Item,
                    Chance = ProfessionRules.SuccessChance(
                        open ? level : kind.NeededLevel, kind.NeededLevel,
                        kind.ChanceAtNeeded, kind.ChancePerLevel, kind.ChanceMax),
                });
            }
        }
        else if (id == "alchemy")
        {
            // Every tier found among all recipes, in ascending order, and the tiers in which the
            // player has discovered at least one available recipe.
            var tiers = new SortedSet<int>();
            var known_ = new HashSet<int>();
            foreach (var recipe in PotionInfusionRecipeDatabase.GetAllRecipes())
            {
                tiers.Add(recipe.tier);
                if (recipe.Available && known != null && known.HasDiscovered(recipe.ID))
                {
                    known_.Add(recipe.tier);
                }
            }
            foreach (var tier in tiers)
            {
                // Tiers become available only with infusion on and only up to tier 2. An available
                // tier opens once a recipe of that tier is known. Otherwise it asks the player to
                // learn one.
                var soon = infusionOn && tier <= 2;
                var open = soon && known_.Contains(tier);
                list.Add(new Unlock
                {
                    Name = string.Format(ProfessionsView.T("unlock.infusion", "Infusion tier {0}"), tier),
                    Open = open,
                    Soon = !soon,
                    Tier = tier,
                    Progress = soon && !open ? ProfessionsView.T("unlock.learnRecipe", "Learn a recipe") : null,
                });
            }
        }
        else if (id == "smithing")
        {
            // Upgrading and tempering are listed as open even while smithing is off. Only their
            // chances depend on the flag.
            list.Add(new Unlock { Name = ProfessionsView.T("unlock.upgrade", "Upgrade gear"), Open = true, Material = UpgradeShard });
            list.Add(new Unlock
            {
                Name = ProfessionsView.T("unlock.temper", "Temper gear"),
                Open = true,
                Chance = Smith(SmithAction.Temper),
                Material = 193,
            });
            list.Add(new Unlock
            {
                Name = ProfessionsView.T("unlock.enchant", "Move an enchant"),
                Open = true,
                Chance = Smith(SmithAction.EnchantMove),
                UpTo = smithingOn,
                ItemId = SmithingRules.KitItemId(SmithAction.EnchantMove),
            });
            list.Add(new Unlock
            {
                Name = ProfessionsView.T("unlock.salvage", "Salvage gear"),
                Open = smithingOn,
                Soon = !smithingOn,
                Chance = Smith(SmithAction.Salvage),
                UpTo = smithingOn,
                Material = 140,
            });
            // Each tuple holds a localisation key suffix, fallback text and action. Needed levels
            // and kit items come from SmithingRules at tier 0.
            foreach (var pair in new[]
            {
                ("rerollAll", "Reroll all mods", SmithAction.RerollAll),
                ("rerollOne", "Reroll one mod", SmithAction.RerollOne),
                ("polish", "Polish quality", SmithAction.Polish),
                ("thirdMod", "Add a third mod", SmithAction.AddMod),
            })
            {
                var action = pair.Item3;
                var needed = SmithingRules.NeededLevel(action, 0);
                list.Add(new Unlock
                {
                    Name = ProfessionsView.T("unlock." + pair.Item1, pair.Item2),
                    Level = smithingOn ? needed : 0,
                    Open = smithingOn && level >= needed,
                    Soon = !smithingOn,
                    ItemId = SmithingRules.KitItemId(action),
                    Chance = smithingOn
                        ? SmithingRules.SuccessChance(action, Math.Max(level, needed), needed, true)
                        : (double?)null,
                    UpTo = smithingOn,
                });
            }
        }
        else if (id == "tailoring" || id == "cooking")
        {
            var tailoring = id == "tailoring";
            var on = tailoring ? tailoringOn : cookingOn;
            // Both sources are normalised to (item, required level) pairs. Cooking's list itself
            // depends on cookingOn.
            var rows = tailoring
                ? craftingRecipesDatabase.TailoringGrades.Select(g => (g.Item3, g.Item4))
                : craftingRecipesDatabase.StockRecipes(cookingOn).Select(g => (g.Item2, g.Item3));
            foreach (var (item, required) in rows)
            {
                list.Add(new Unlock
                {
                    Name = MaterialName(item),
                    Material = (int)item,
                    Level = required,
                    Open = on && level >= required,
                    Chance = ProfessionRules.SuccessChance(Math.Max(level, required),
                        required, 0.6, 0.0175, 0.95),
                });
            }
        }
        else if (id == Fishing)
        {
            // One entry per rarity that has fish. It counts species caught at least once, not the
            // number of fish.
            foreach (FishRarity rarity in System.Enum.GetValues(typeof(FishRarity)))
            {
                var fish = FishingConfig.GetFishByRarity(rarity);
                if (fish == null || fish.Count == 0)
                {
                    continue;
                }
                var fished = 0;
                foreach (var f in fish)
                {
                    if (fishing != null && fishing.FishCaught != null
                        && fishing.FishCaught.TryGetValue(f.ID, out var amount) && amount > 0)
                    {
                        fished++;
                    }
                }
                list.Add(new Unlock
                {
                    Name = ProfessionsView.T("fish." + rarity.ToString().ToLowerInvariant(), rarity + " fish"),
                    Open = true,
                    FishIcon = fish[0].IconReference,
                    Progress = string.Format(ProfessionsView.T("fish.caught", "{0} of {1} caught"), fished, fish.Count),
                });
            }
            if (FishingSkillRules.On)
            {
                var band = FishingSkillRules.BarLevel(level);
                // Bars come in steps of four levels. For example, band 3 gives a next step at 16.
                // Nothing is added once the next step would pass 100.
                var nextBand = (band + 1) * 4;
                if (nextBand <= 100)
                {
                    list.Add(new Unlock { Name = ProfessionsView.T("unlock.catchBar", "Bigger catch bar"), Level = nextBand });
                }
            }
            else if (level < 25)
            {
                // Old rules widen the bar every level up to 25.
                list.Add(new Unlock { Name = ProfessionsView.T("unlock.catchBar", "Bigger catch bar"), Level = level + 1 });
            }
        }
        // Open entries first, then entries that are not marked Soon, then ascending level. Entries
        // without a level count as 0.
        list.Sort((a, b) => a.Open != b.Open
            ? (a.Open ? -1 : 1)
            : (a.Soon != b.Soon ? (a.Soon ? 1 : -1) : a.Level.CompareTo(b.Level)));
        return list;
    }

    private static string MaterialName(material.material_translation item)
    {
        // The localised name falls back to the enum name, and rich-text tags such as <b> are
        // stripped.
        return System.Text.RegularExpressions.Regex.Replace(
            ArmoryLocalizationHelper.LocalizeWithFallback("material.name." + (int)item, item.ToString()), "<[^>]*>", "");
    }

    /// <summary>
    /// Returns "Every map" when the kind lists no maps. Otherwise it lists distinct non-empty map
    /// names in first-seen order, or null when none resolve to a name.
    /// </summary>
    private static string Places(GatheringNodeKind kind)
    {
        if (kind.Maps == null || kind.Maps.Length == 0)
        {
            return ProfessionsView.T("unlock.everyMap", "Every map");
        }
        var seen = new List<string>();
        foreach (var scene in kind.Maps)
        {
            var name = MapName(scene);
            if (!string.IsNullOrEmpty(name) && !seen.Contains(name))
            {
                seen.Add(name);
            }
        }
        return seen.Count > 0 ? string.Join(", ", seen) : null;
    }

    private static string Where(string name, GatheringNodeKind kind)
    {
        var where = Places(kind);
        // With no resolvable place, only the material name is shown.
        return where == null ? name : name + " · " + where;
    }

    public static string MapName(string scene)
    {
        return NewMapsMapNames.MapName(scene);
    }

    /// <summary>
    /// Levels gained between two saves, per profession, in bar order and
    /// through any number of levels.
    /// </summary>
    public static List<(ProfessionSkill Skill, int Level)> LevelUps(ProfessionData before, ProfessionData after)
    {
        // Only skills present in the later save are checked. A skill absent before counts as level
        // 1. Each entry reports the new level, not the number of levels gained.
        var ups = new List<(ProfessionSkill, int)>();
        if (before == null || after == null)
        {
            return ups;
        }
        foreach (var entry in after.Skills)
        {
            var old = before.Skills.Find(s => s.Skill == entry.Skill);
            var oldLevel = old != null ? old.Level : 1;
            if (entry.Level > oldLevel)
            {
                ups.Add(((ProfessionSkill)entry.Skill, entry.Level));
            }
        }
        return ups;
    }

    /// <summary>
    /// True when neither any profession nor fishing has any progress yet.
    /// </summary>
    public static bool NoXp(ProfessionData skills, FishingData fishing)
    {
        foreach (var entry in skills.Skills)
        {
            if (entry.Xp > 0)
            {
                return false;
            }
        }
        // Fishing counts as untouched when its skill XP is zero under skill rules, or when it is
        // at level 1 with no XP under the old rules.
        if (FishingSkillRules.On)
        {
            return fishing.SkillTotalXp() <= 0;
        }
        return fishing.FishingLevel <= 1 && fishing.FishingXP <= 0;
    }

    /// <summary>
    /// True when there was no progress at all before and there is some after.
    /// </summary>
    public static bool FirstXp(ProfessionData skillsBefore, FishingData fishingBefore,
        ProfessionData skillsAfter, FishingData fishingAfter)
    {
        // False whenever any snapshot is missing, so the "first progress" moment fires only with
        // complete data on both sides.
        return skillsBefore != null && fishingBefore != null
            && skillsAfter != null && fishingAfter != null
            && NoXp(skillsBefore, fishingBefore)
            && !NoXp(skillsAfter, fishingAfter);
    }

    public static string Number(long value)
    {
        // Invariant grouping, for example 1234567 becomes "1,234,567".
        return value.ToString("N0", CultureInfo.InvariantCulture);
    }

    public static string Percent(double chance)
    {
        // Whole percent with no decimals, for example 0.874 becomes 87.4, then "87%".
        return (Math.Round(chance * 100d)).ToString(CultureInfo.InvariantCulture) + "%";
    }
}
