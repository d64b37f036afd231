/*
 * Two constructors and one factory each fill a different result field and leave the other results
 * at their defaults. So readers tell the kinds apart by ItemID_crafted_result, which stays -1
 * unless an item is made, and by IsLureRecipe.
 */
using System.Collections.Generic;

/// <summary>
/// One crafting recipe. It makes an item (ItemID_crafted_result), or, when that is -1, a material
/// (material_crafted_result) or, for a lure recipe, fishing hooks (lure_crafted_result).
/// </summary>
[System.Serializable]
public class craftingRecipe
{
    public int ID;
    /// <summary>
    /// Constructors replace this empty dictionary with the caller's own instance, and a null
    /// argument is kept as null.
    /// </summary>
    public Dictionary<material.material_translation, int> materials_required = new Dictionary<material.material_translation, int>();
    public int gold_required;
    public int player_level_required;
    public craftingType.profession profession_required;
    public int profession_level_required;
    /// <summary>
    /// The value -1 means no item is made; the material constructor and the lure factory both leave
    /// it there.
    /// </summary>
    public int ItemID_crafted_result = -1;
    public material.material_translation material_crafted_result;
    /// <summary>
    /// The default of 0 means this is not a lure recipe.
    /// </summary>
    public int lure_crafted_result;
    public int lure_amount_crafted;
    /// <summary>Crafting hub tab, for example 2 jewels, 11 fishing hooks.</summary>
    public int UI_category;

    /// <summary>
    /// This leaves materials empty and ItemID_crafted_result at -1; CreateLureRecipe builds on it.
    /// </summary>
    public craftingRecipe() { }

    /// <summary>A recipe that makes a material.</summary>
    public craftingRecipe(int ID, Dictionary<material.material_translation, int> materials_required, int gold_required,
        int player_level_required, craftingType.profession profession_required, int profession_level_required,
        material.material_translation material_crafted_result, int UI_category)
    {
        this.ID = ID;
        // This is the same dictionary the caller passed, so later edits made by the caller show up
        // in this recipe.
        this.materials_required = materials_required;
        this.gold_required = gold_required;
        this.player_level_required = player_level_required;
        this.profession_required = profession_required;
        this.profession_level_required = profession_level_required;
        this.material_crafted_result = material_crafted_result;
        this.UI_category = UI_category;
    }

    /// <summary>A recipe that makes an item.</summary>
    public craftingRecipe(int ID, Dictionary<material.material_translation, int> materials_required, int gold_required,
        int player_level_required, craftingType.profession profession_required, int profession_level_required,
        int ItemID_crafted_result, int UI_category)
    {
        this.ID = ID;
        this.materials_required = materials_required;
        this.gold_required = gold_required;
        this.player_level_required = player_level_required;
        this.profession_required = profession_required;
        this.profession_level_required = profession_level_required;
        // material_crafted_result stays at its enum default, the first member, empty.
        this.ItemID_crafted_result = ItemID_crafted_result;
        this.UI_category = UI_category;
    }

    /// <summary>A recipe that makes lure_amount_crafted hooks of one lure kind.</summary>
    public static craftingRecipe CreateLureRecipe(int ID, Dictionary<material.material_translation, int> materials_required,
        int gold_required, int player_level_required, int lure_crafted_result, int UI_category, int lure_amount_crafted)
    {
        // The profession and profession level fields are not set, so they stay at their defaults:
        // the first profession value and 0.
        return new craftingRecipe
        {
            ID = ID,
            materials_required = materials_required,
            gold_required = gold_required,
            player_level_required = player_level_required,
            lure_crafted_result = lure_crafted_result,
            UI_category = UI_category,
            lure_amount_crafted = lure_amount_crafted
        };
    }

    /// <summary>
    /// For example, lure_crafted_result 3 gives true, while 0 or a negative value gives false.
    /// </summary>
    public bool IsLureRecipe() => lure_crafted_result > 0;
}
