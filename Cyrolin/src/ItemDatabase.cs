using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Every item definition, on the LootManager object. Awake adds the definitions shipped in
/// Resources/Data/items after whatever this already holds.
/// </summary>
public class ItemDatabase : MonoBehaviour
{
    public List<Item> items = new List<Item>();

    /// <summary>
    /// Item ids of the old level-100 sets, in L100Slot order. The Paladin arrays keep the off-hand
    /// last, as LevelHundredSets reads them.
    /// </summary>
    public static readonly int[] War_Lvl_100_SET_A = { 30000, 30001, 30002, 30003, 30004, 30005, 30006, 30007 };
    public static readonly int[] War_Lvl_100_SET_B = { 30010, 30011, 30012, 30013, 30014, 30015, 30016, 30017 };
    public static readonly int[] War_Lvl_100_SET_C = { 30020, 30021, 30022, 30023, 30024, 30025, 30026, 30027 };
    public static readonly int[] War_Lvl_100_SET_D = { 30030, 30031, 30032, 30033, 30034, 30035, 30036, 30037 };
    public static readonly int[] Wiz_Lvl_100_SET_A = { 30100, 30101, 30102, 30103, 30104, 30105, 30106, 30107 };
    public static readonly int[] Wiz_Lvl_100_SET_B = { 30110, 30111, 30112, 30113, 30114, 30115, 30116, 30117 };
    public static readonly int[] Wiz_Lvl_100_SET_C = { 30120, 30121, 30122, 30123, 30124, 30125, 30126, 30127 };
    public static readonly int[] Wiz_Lvl_100_SET_D = { 30130, 30131, 30132, 30133, 30134, 30135, 30136, 30137 };
    public static readonly int[] Hun_Lvl_100_SET_A = { 30200, 30201, 30202, 30203, 30204, 30205, 30206, 30207 };
    public static readonly int[] Hun_Lvl_100_SET_B = { 30210, 30211, 30212, 30213, 30214, 30215, 30216, 30217 };
    public static readonly int[] Hun_Lvl_100_SET_C = { 30220, 30221, 30222, 30223, 30224, 30225, 30226, 30227 };
    public static readonly int[] Hun_Lvl_100_SET_D = { 30230, 30231, 30232, 30233, 30234, 30235, 30236, 30237 };
    public static readonly int[] Pal_Lvl_100_SET_A = { 30300, 30302, 30303, 30304, 30305, 30306, 30307, 30301 };
    public static readonly int[] Pal_Lvl_100_SET_B = { 30310, 30312, 30313, 30314, 30315, 30316, 30317, 30311 };
    public static readonly int[] Pal_Lvl_100_SET_C = { 30320, 30322, 30323, 30324, 30325, 30326, 30327, 30321 };
    public static readonly int[] Pal_Lvl_100_SET_D = { 30330, 30332, 30333, 30334, 30335, 30336, 30337, 30331 };

    /// <summary>The Karma Reset Potion: level 1 with the karma_reset_level_one switch, else its old level.</summary>
    public const int KARMA_RESET_POTION = 7705;
    public const int KARMA_RESET_POTION_LEGACY_LEVEL = 10;

    private void Awake() => LoadData("items", items);

    /// <summary>Adds the list shipped in Resources/Data/name, when there is one, after what the list holds.</summary>
    internal static void LoadData<T>(string name, List<T> list)
    {
        TextAsset data = Resources.Load<TextAsset>("Data/" + name);
        if (data != null) list.AddRange(JsonConvert.DeserializeObject<List<T>>(data.text));
    }

    /// <summary>
    /// A linear scan returning the first item with the id, or null when none has it.
    /// </summary>
    public Item FetchItemByID(int id)
    {
        for (int i = 0; i < items.Count; i++)
            if (items[i].ItemID == id) return items[i];
        return null;
    }

    /// <summary>Items of the given level that the class, or any class, may use.</summary>
    public List<Item> FetchItemBy_class_part_level(PlayerStats.PlayerClass playerClass, int level)
    {
        return items.FindAll(item => item.ItemLevel == level && item.requiredClass != null
            && (System.Array.IndexOf(item.requiredClass, playerClass) >= 0
                || System.Array.IndexOf(item.requiredClass, PlayerStats.PlayerClass.Any) >= 0));
    }

    /// <summary>Items used as the given type, leaving out the listed ids.</summary>
    public List<Item> FetchItembyItemType_with_exceptions(Item.UseAs type, List<int> exceptions)
    {
        return items.FindAll(item => item.useAs == type && (exceptions == null || !exceptions.Contains(item.ItemID)));
    }

    public void SetLegacyKarmaResetPotionLevel(bool legacy)
    {
        Item potion = FetchItemByID(KARMA_RESET_POTION);
        if (potion != null) potion.ItemLevel = legacy ? KARMA_RESET_POTION_LEGACY_LEVEL : 1;
    }
}
