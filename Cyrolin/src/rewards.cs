/*
 * Serializable reward definition where the constructor overload you call decides rewards_type:
 * materials only, items only, materials and items, a gem range, or a premium gem range. Fields
 * that an overload does not set keep their defaults: empty lists, zero gem bounds and false flags.
 * The two nested classes hold min–max ranges, one per material and one for gems.
 */
using System.Collections.Generic;

[System.Serializable]
public class rewards {

	public int ID;
	public reward_type rewards_type;
    public iap_amounts IAP_gems_amounts = new iap_amounts();

    public List<int> items_inside = new List<int>();
    public List<mat_amounts> mat_Amounts = new List<mat_amounts>();

    public rewards() {

	}

    /// <summary>
	/// For mats only rewards
	/// </summary>
    public rewards(int iD, List<mat_amounts> mat_Amounts)
    {
        this.ID = iD;
        this.mat_Amounts = mat_Amounts;
        
        // items_inside stays as the empty default list for this reward type.
        rewards_type = reward_type.mats_only;
	}

    /// <summary>
	/// For item only rewards
	/// </summary>
    public rewards(int iD, List<int> items_inside, bool _randomize_single_reward, bool _lock_to_class_openning_chest)
    {
        this.ID = iD;
        this.items_inside = items_inside;
        // This is the only overload that sets either flag, so the other reward types always have
        // both flags false.
        this.randomize_single_reward = _randomize_single_reward;
        this.rewards_type = reward_type.items_only;

        this.lock_to_class_openning_chest = _lock_to_class_openning_chest;

    }

    /// <summary>
	/// For both mats and items
	/// </summary>
    public rewards(int iD, List<int> items_inside, List<mat_amounts> mat_Amounts)
    {
        this.ID = iD;
        this.items_inside = items_inside;
        this.mat_Amounts = mat_Amounts;

        // Both flags stay false here, even though this reward also holds items.
        this.rewards_type = reward_type.mixed;
    }

    /// <summary>
	/// For iap only rewards
	/// </summary>
    public rewards(int iD, int iap_gems_min, int iap_gems_max)
    {

        this.ID = iD;
        // The bounds are stored exactly as given; nothing checks that min is not greater than max.
        IAP_gems_amounts.min = iap_gems_min;
        IAP_gems_amounts.max = iap_gems_max;
        this.rewards_type = reward_type.iap_only;
    }

    /// <summary>
    /// For premium iap only rewards
    /// </summary>
    public rewards(int iD, int iap_gems_min, int iap_gems_max, reward_type reward_type)
    {

        this.ID = iD;
        IAP_gems_amounts.min = iap_gems_min;
        IAP_gems_amounts.max = iap_gems_max;
        // The name reward_type here refers to the enum type, not the parameter, so the value
        // passed in is never read. The parameter only separates this overload from the gem-only
        // one, and the result is always premium_iap_only.
        this.rewards_type = reward_type.premium_iap_only;
    }



    /// <summary>
    /// One material entry, with a quantity range from min to max. The constructor arguments come in
    /// the order min, material, max.
    /// </summary>
    public class mat_amounts
    {
        public int min;
        public material.material_translation materials_inside;
        public int max;

        public mat_amounts(int min, material.material_translation materials_inside, int max)
        {

            this.min = min;
            this.materials_inside = materials_inside;
            this.max = max;
        }
    }

    public class iap_amounts
    {
        public int min;
        public int max;

        /// <summary>
        /// The field initializer uses this constructor, and the gem overloads then fill in min and
        /// max.
        /// </summary>
        public iap_amounts()
        {

        }

        public iap_amounts(int min, int max)
        {
            this.min = min;
            this.max = max;
        }
    }


    public enum reward_type
	{
		mats_only,
		items_only,
		mixed,
		iap_only,
        premium_iap_only,
	}

    /// <summary>
    /// Both flags default to false and are set only by the item-only constructor.
    /// </summary>
    public bool randomize_single_reward = false;
    public bool lock_to_class_openning_chest = false;
}
