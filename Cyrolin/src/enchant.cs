/*
 * Serializable enchant record that pairs a base gem type with a list of IDs, per-set bonus arrays
 * and a drop chance, all set together by the full constructor.
 */
using System.Collections.Generic;

[System.Serializable]
public class enchant
{
    public List<int> IDs = new List<int>();
    public List<float[]> set_bonuses = new List<float[]>();
    public enchant_base ench_base;
    public float chance_to_drop;

    public enchant() { }

    /// <summary>
    /// Both lists are stored by reference, so a caller that later changes a list it passed in also
    /// changes this enchant.
    /// </summary>
    public enchant(enchant_base ench_base, List<int> ds, List<float[]> set_bonuses, float chance_to_drop)
    {
        this.ench_base = ench_base;
        IDs = ds;
        this.set_bonuses = set_bonuses;
        this.chance_to_drop = chance_to_drop;
    }


    /// <summary>
    /// Values come in pairs, each plain base followed by its corrupted variant.
    /// </summary>
    public enum enchant_base
    {
        lazuli,
        corrupted_lazuli,
        jade,
        corrupted_jade,
        saphire,
        corrupted_saphire,
        siderite,
        corrupted_siderite,
        gypsum,
        corrupted_gypsum
    }
}
