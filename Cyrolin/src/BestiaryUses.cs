using System;
using System.Collections.Generic;
using System.Linq;

// What a material is used for: every smelting row, kit, recipe and infusion
// that asks for it, with the skill and level it needs and what it yields.
public static class BestiaryUses
{
	public struct Use
	{
		public string Skill;
		public int Level;
		public material.material_translation Result;
		public int ItemId;
		public int Lure;
		public PotionInfusionRecipe Infusion;
		public int HookAmount;
	}

	/// <summary>
	/// Every use of the material: smelting, kits, the cage, catalogue recipes, tailoring, cooking,
	/// then infusions. The helper may be null.
	/// </summary>
	public static List<Use> Of(material.material_translation kind)
	{
		var helper = ObjectHelper.Current;
		var general = helper?.PlayerGeneral;
		var data = CraftingData.ReadRecipeAvailability(helper);
		var uses = new List<Use>();

		foreach (var recipe in craftingRecipesDatabase.SmeltRecipes)
		{
			// A smelting row whose grade's own material is this one is no
			// use of it.
			var grade = craftingRecipesDatabase.MiningGrades[
				craftingRecipesDatabase.SmeltGrade(recipe.ID)];
			if (grade.Item2 != kind
				&& recipe.materials_required.ContainsKey(kind)
				&& data.ShowsSmelt(recipe))
			{
				uses.Add(new Use { Skill = "smithing", Level = grade.Item4, Result = grade.Item3 });
			}
		}

		// Smithing kits, for a bar grade, while the server has them on.
		var smithIndex = System.Array.IndexOf(SmithingRules.BAR_GRADES, kind.ToString());
		if (smithIndex >= 0 && helper != null
			&& helper.Inventory?.PlayerInventory?.SmithKitsServerOn == true)
		{
			// One line per action from RerollAll to CraftAll inclusive, so this relies on the
			// enum's order.
			for (var act = SmithAction.RerollAll; act <= SmithAction.CraftAll; act += 1)
			{
				uses.Add(new Use { Skill = "smithing",
					Level = SmithingRules.KitCraftLevel(act, smithIndex),
					Result = material.material_translation.eventA,
					ItemId = SmithingRules.KitItemId(act) });
			}
		}
		// The minion cage kit, crafted at level 30 where the feature is on.
		if (general?.FeatureOn("minion_cage") == true
			&& craftingRecipesDatabase.MINION_CAGE_COST.ContainsKey(kind))
		{
			uses.Add(new Use { Skill = "smithing", Level = 30,
				Result = material.material_translation.eventA,
				ItemId = 29814 });
		}

		var catalogue = helper?.craftingRecipesDatabase?.craftingRecipes_list;
		if (catalogue != null)
		{
			foreach (var recipe in catalogue)
			{
				if (recipe == null)
				{
					continue;
				}
				// Boxes are settled here and skip the recipe-bar check. They carry no skill and
				// level 0.
				if (CraftingData.IsBox(recipe))
				{
					if (!data.BoxesGone
						&& data.Requirements(recipe).Any(cost => cost.Key == kind))
					{
						AddRow(uses, null, recipe, 0);
					}
					continue;
				}
				// A recipe listed among the recipe bars for this material
				// counts only while recipe bars are on; any other counts when
				// it asks for the material.
				if (craftingRecipesDatabase.RecipeBars.Any(
					row => row.Item1 == recipe.ID && row.Item2 == kind)
					? !data.RecipeBarsOn
					: !recipe.materials_required.ContainsKey(kind))
				{
					continue;
				}
				if (recipe.IsLureRecipe())
				{
					// Hooks made at the forge take the forge's level.
					var forge = data.HooksAtForge
						? craftingRecipesDatabase.HookSmithingLevels.FirstOrDefault(
							row => row.Item1 == recipe.ID).Item2
						: 0;
					AddRow(uses, "smithing", recipe, forge);
				}
				else if (CraftingData.IsEssence(recipe))
				{
					// An essence at the alchemy table needs level 48.
					AddRow(uses,
						data.EssenceAtTable ? "alchemy" : null,
						recipe,
						data.EssenceAtTable ? 48 : 0);
				}
				else
				{
					// Any profession but alchemy is listed as smithing.
					AddRow(uses,
						CraftingData.Profession(recipe) == CraftingProfession.Alchemy ? "alchemy" : "smithing",
						recipe, recipe.profession_level_required);
				}
			}
		}

		// Tailoring: the loom rows shown that ask for the material.
		if (data.StationsOn && data.TailoringOn)
		{
			foreach (var recipe in CraftingData.LoomRows)
			{
				if (!data.ShowsLoomItem(recipe))
				{
					continue;
				}
				if (data.Requirements(recipe).Any(cost => cost.Key == kind))
				{
					AddRow(uses, "tailoring", recipe, recipe.profession_level_required);
				}
			}
		}

		// Cooking: stocks made from the material.
		foreach (var recipe in CraftingData.StockRows)
		{
			if (data.ShowsCookingRecipe(recipe)
				&& Array.IndexOf(
					CraftingData.StockParts(recipe.material_crafted_result), kind) >= 0)
			{
				AddRow(uses, "cooking", recipe, recipe.profession_level_required);
			}
		}

		// Draughts: soul ash, or the stock or herb of the draught's colour.
		foreach (var recipe in CraftingData.DraughtRows)
		{
			if (!data.ShowsCookingRecipe(recipe))
			{
				continue;
			}
			// The row is the recipe ID less 9400, e.g. ID 9403 reads row 3, so draught IDs run on
			// from 9400.
			var colour = craftingRecipesDatabase.DraughtRecipes(data.CookingOn)[
				recipe.ID - 9400].Item1;
			// Soul ash counts for every shown draught, whatever its colour.
			if (kind == material.material_translation.soul_ash
				|| craftingRecipesDatabase.IsStockOf(kind, colour)
				|| craftingRecipesDatabase.IsHerbOf(kind, colour))
			{
				AddRow(uses, "cooking", recipe, recipe.profession_level_required);
			}
		}

		foreach (var recipe in CraftingData.MealRows.Concat(CraftingData.TreatRows))
		{
			// Meals and treats name their ingredients in the product derived
			// from the recipe's ID.
			if (data.ShowsCookingRecipe(recipe)
				&& craftingRecipesDatabase.CookingProduct(
					recipe.ID, data.CookingOn, out var product)
				&& (product.Item2 == kind || product.Item4 == kind))
			{
				AddRow(uses, "cooking", recipe, recipe.profession_level_required);
			}
		}

		if (data.InfusionsEnabled)
		{
			// Known, open infusions that ask for the material, or, with the
			// alchemy feature on, whose tier's extract it is.
			var features = general != null && general.FeatureOn("alchemy_v1");
			foreach (var recipe in PotionInfusionRecipeDatabase.GetAllRecipes())
			{
				if (!PotionInfusionPresentation.Known(data.InfusionKnowledge, recipe)
					|| !AlchemyRules.Open(recipe, features))
				{
					continue;
				}
				if (recipe.materials.ContainsKey(kind)
					|| (features && AlchemyRules.Extract(recipe.tier) == kind))
				{
					uses.Add(new Use { Skill = "alchemy",
						Level = features ? AlchemyRules.LevelForTier(recipe.tier) : 0,
						Infusion = recipe });
				}
			}
		}
		return uses;
	}

	// A recipe's line: the lure it yields, else its item, else its material.
	private static void AddRow(List<Use> uses, string skill, craftingRecipe recipe, int level)
	{
		// A recipe yielding both a lure and an item is listed as the lure.
		if (recipe.lure_crafted_result > 0)
		{
			uses.Add(new Use { Skill = skill, Level = level,
				Result = material.material_translation.eventA,
				Lure = recipe.lure_crafted_result,
				HookAmount = recipe.lure_amount_crafted });
			return;
		}
		if (recipe.ItemID_crafted_result > 0)
		{
			uses.Add(new Use { Skill = skill, Level = level,
				Result = material.material_translation.eventA,
				ItemId = recipe.ItemID_crafted_result });
			return;
		}
		uses.Add(new Use { Skill = skill, Level = level, Result = recipe.material_crafted_result });
	}
}
