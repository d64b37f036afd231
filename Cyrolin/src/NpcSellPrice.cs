/*
 * Works out the gold an NPC pays for an item and whether the seller stands close enough to sell.
 * Set, ApplyPayload and ApplySnapshot all feed two shared static values: the first qualifying copy
 * uid and a multiplier from 1 to 4. Snapshot writes those two values back out. Price and
 * ShownPrice choose between the old rate of 4 gold per item level and the multiplier rate. Gear
 * only gets the multiplier rate when it is a quality gear slot above item level 10 and its copy
 * uid is at or above that first uid.
 */
using UnityEngine;
using Newtonsoft.Json.Linq;

public static class NpcSellPrice
{
    public const string FLAG = "npc_sell_price_v1";
    public const string SNAPSHOT_KEY = "npc_sell_price";
    public const string REMOTE_PERCENT_KEY = "npc_remote_sale_percent";
    public const int OLD_GOLD_PER_LEVEL = 4;
    public const int OLD_PRICE_MAX_ITEM_LEVEL = 10;
    public const int DEFAULT_MULTIPLIER = 1;
    public const float SALE_RANGE = 6f;
    public const float SERVER_SALE_TOLERANCE = 0.25f;

    /// <summary>
    /// Compares squared distances, so no square root is needed. A client passes at up to 6, which
    /// is 36 squared. The server passes at up to 6.25, which is 39.0625 squared, so a sale shown as
    /// in range on the client still passes on the server.
    /// </summary>
    public static bool InSaleRange(float distanceSq, bool server)
    {
        float range = SALE_RANGE + (server ? SERVER_SALE_TOLERANCE : 0f);
        return distanceSq <= range * range;
    }

    // First qualifying item copy created after the promotion began.
    public static int FirstNewUid { get; private set; }
    public static int Multiplier { get; private set; } = 1;

    public static void Set(int firstNewUid, int multiplier)
    {
        // Any value of 0 or below is stored as 0, and NewPriceKind treats 0 as the promotion being
        // off.
        FirstNewUid = firstNewUid > 0 ? firstNewUid : 0;
        Multiplier = multiplier >= 1 && multiplier <= 4 ? multiplier : 1;
    }

    public static void ApplyPayload(bool on, string payload)
    {
        // When the switch is off, the first uid is forced to 0, which turns new pricing off. The
        // multiplier is still read from the payload.
        Set(on ? CodeSwitches.ReadInt(payload, "first_new_uid", 1, int.MaxValue, 0) : 0,
            CodeSwitches.ReadInt(payload, "multiplier", 1, 4, DEFAULT_MULTIPLIER));
    }

    public static JObject Snapshot()
    {
        return FirstNewUid > 0
            ? new JObject { ["first_new_uid"] = FirstNewUid, ["multiplier"] = Multiplier }
            : null;
    }

    public static void ApplySnapshot(JToken value)
    {
        // A null or non-object token leaves payload null, which goes through ApplyPayload's off
        // path and resets the first uid to 0.
        string payload = value is JObject ? value.ToString() : null;
        ApplyPayload(payload != null, payload);
    }

    private static bool NewPriceKind(Item item)
    {
        return FirstNewUid > 0 && item != null
            && item.ItemLevel > OLD_PRICE_MAX_ITEM_LEVEL
            && Item.IsQualityGearSlot(item.useAs);
    }

    public static bool IsNewGear(Item item, InventoryItem instance)
    {
        return instance != null && instance.itemUniqueID >= FirstNewUid
            && NewPriceKind(item);
    }

    public static int Price(Item item, InventoryItem instance = null)
    {
        return Pay(item, IsNewGear(item, instance));
    }

    // A pending sale has no unique copy yet, so give the player the new gear's promotional price.
    public static int ShownPrice(Item item, InventoryItem instance)
    {
        return instance == null || instance.itemUniqueID == 0
            ? Pay(item, NewPriceKind(item))
            : Price(item, instance);
    }

    public static int DiscountedPrice(int traderPrice, int percent)
    {
        // Multiplies in long so a large price times the percent cannot overflow int, then
        // truncates. For example, 7 at 30 percent gives 2. The result is never below 1, so 1 at 10
        // percent gives 1 instead of 0.
        return System.Math.Max(1, (int)((long)traderPrice * percent / 100L));
    }

    private static int Pay(Item item, bool newGear)
    {
        // One item id always pays 0. Otherwise a level 12 item pays 48 at the old rate, and 36 as
        // new gear with a multiplier of 3.
        return item == null || item.ItemID == 29322 ? 0
            : item.ItemLevel * (newGear ? Multiplier : OLD_GOLD_PER_LEVEL);
    }
}
