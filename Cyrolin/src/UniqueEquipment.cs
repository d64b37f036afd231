/*
 * Defines the six unique equipment powers: their display names, slots, attack fractions, cooldowns
 * and a capped control-duration reduction. It also builds a unique item definition from an
 * approved ID and a level-100 stat family. UniqueEquipmentArt maps elements to follower sprite
 * names.
 */
using System;

// Shared definitions for the six unique equipment powers.
public static class UniqueEquipment
{
    public const float TARGET_RANGE = 6f, FOLLOW_DISTANCE = 2f;
    // The largest combined unique-plus-ordinary control reduction.
    public const float CONTROL_CAP = 0.16f;
    public static string Name(UniqueEquipmentPower power)
    {
        switch (power)
        {
            case UniqueEquipmentPower.WatchersGloves: return "Watcher's Gloves";
            case UniqueEquipmentPower.ShelterBoots: return "Shelter Boots";
            case UniqueEquipmentPower.ClearMindHelmet: return "Clear Mind Helmet";
            case UniqueEquipmentPower.PursuersGloves: return "Pursuer's Gloves";
            case UniqueEquipmentPower.DefendersBoots: return "Defender's Boots";
            case UniqueEquipmentPower.SteadfastHelmet: return "Steadfast Helmet";
            default: return string.Empty;
        }
    }

    public static bool IsUnique(Item definition)
        => definition != null && definition.uniquePower != UniqueEquipmentPower.None;

    /// <summary>
    /// Relies on enum declaration order: everything from PursuersGloves through SteadfastHelmet
    /// inclusive counts, so reordering the enum changes the result.
    /// </summary>
    public static bool IsPlayerOnly(UniqueEquipmentPower power)
        => power >= UniqueEquipmentPower.PursuersGloves && power <= UniqueEquipmentPower.SteadfastHelmet;

    /// <summary>
    /// None, or any power not listed, throws instead of returning a slot.
    /// </summary>
    public static Item.UseAs Slot(UniqueEquipmentPower power)
    {
        switch (power)
        {
            case UniqueEquipmentPower.WatchersGloves:
            case UniqueEquipmentPower.PursuersGloves:
                return Item.UseAs.Gloves;
            case UniqueEquipmentPower.ShelterBoots:
            case UniqueEquipmentPower.DefendersBoots:
                return Item.UseAs.Boots;
            case UniqueEquipmentPower.ClearMindHelmet:
            case UniqueEquipmentPower.SteadfastHelmet:
                return Item.UseAs.Helmet;
        }
        throw new ArgumentOutOfRangeException(nameof(power));
    }

    // Reuses the ordinary grade multiplier.
    public static float Grade(int quality)
        => ItemModDefinitions.GetGradeMultiplier(10, quality);

    /// <summary>
    /// Only the two glove powers carry an attack fraction; every other power gets 0.
    /// </summary>
    public static float AttackFraction(UniqueEquipmentPower power)
    {
        switch (power)
        {
            case UniqueEquipmentPower.PursuersGloves: return 0.15f;
            case UniqueEquipmentPower.WatchersGloves: return 0.20f;
        }
        return 0f;
    }
    /// <summary>
    /// The two glove powers have their own cooldowns; every other power, None included, gets 20
    /// seconds.
    /// </summary>
    public static float Cooldown(UniqueEquipmentPower power)
    {
        switch (power)
        {
            case UniqueEquipmentPower.PursuersGloves:
                return 8f;
            case UniqueEquipmentPower.WatchersGloves: return 6f;
        }
        return 20f;
    }
    /// <summary>
    /// Negative inputs clamp to 0, so resistance can never lengthen the effect. Example: 10 s with
    /// unique 0.1 and other 0.1 sums to 0.2, which is capped at 0.16, giving 8.4 s.
    /// </summary>
    public static float ControlDuration(float seconds, float uniqueResistance, float otherResistance = 0f)
        => Math.Max(0f, seconds) * (1f - Math.Min(CONTROL_CAP, Math.Max(0f, uniqueResistance) + Math.Max(0f, otherResistance)));

    // Builds a unique item from an approved new ID and a matching
    // level-100 stat family of the power's slot.
    public static Item CreateDefinition(UniqueEquipmentPower power, int approvedItemId, Item approvedStatFamily)
    {
        // The stat family must be level 100, fit this power's slot, carry exactly 9 stats and have
        // an ID different from the new one; otherwise the call throws.
        if (approvedItemId <= 0 || approvedStatFamily == null || approvedStatFamily.ItemLevel != 100 ||
            approvedItemId == approvedStatFamily.ItemID || approvedStatFamily.useAs != Slot(power) ||
            approvedStatFamily.ItemStats == null || approvedStatFamily.ItemStats.Length != 9)
            throw new ArgumentException("An approved new ID and matching level-100 stat family are required.");
        // Cloning gives the new item its own stat array. Player-only powers become untradeable,
        // and every unique item is also marked non-droppable, seasonal and ten-day expiring.
        return new Item(approvedItemId, Slot(power), new PlayerStats.PlayerClass[1],
            (float[])approvedStatFamily.ItemStats.Clone(), 100,
            IsPlayerOnly(power) ? Item.Restrictions.NOT_tradeable : Item.Restrictions.tradeable,
            Item.Restrictions.NOT_monster_dropable,
            Item.Restrictions.seasonal_item, Item.Restrictions.ten_day_expiry)
        { uniquePower = power };
    }
}

public static class UniqueEquipmentArt
{
    /// <summary>
    /// Elements outside the five-entry table return null.
    /// </summary>
    public static string FollowerSprite(ElementType element)
        => APPROVED_FOLLOWER_SPRITES.TryGetValue(element, out string sprite) ? sprite : null;

    private static readonly System.Collections.Generic.Dictionary<ElementType, string> APPROVED_FOLLOWER_SPRITES
        = new System.Collections.Generic.Dictionary<ElementType, string>
    {
        { ElementType.Fire, "unique_equipment_orb_fire" }, { ElementType.Ice, "unique_equipment_orb_ice" },
        { ElementType.Poison, "unique_equipment_orb_poison" }, { ElementType.Blood, "unique_equipment_orb_blood" },
        { ElementType.Neutral, "unique_equipment_orb_neutral" }
    };
}
