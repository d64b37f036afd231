/*
 * Turns a player's facts and a view configuration into an ordered list of tag panels, then gives
 * each panel a vertical position around the player. Build uses the slot stack and the View.Above
 * bitmask to decide whether the title and crown join the main name panel or get panels of their
 * own. It fills the main panel in part order, then walks the stack to emit the remaining panels in
 * stack order. PanelTops takes that list and assigns each panel a top edge, stacking panels below
 * from the feet and above from the head. TierBand and VipTier are standalone helpers that clamp a
 * tier into five bands and map a plan name to a VIP level or -1.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class PlayerTagLayout
{
    public enum Item { Crown, Title, Name, Afk, Jewel, Arrows, Chip, GuildName, TapText }
    public enum Kind { Main, Guild, Tap, Title, Vip }
    public enum Part { Vip, Title, Name, Jewel, Arrows }
    /// <summary>
    /// Each slot's numeric value is its bit position in View.Above; for example Above = 6 (bits 1
    /// and 2) puts the Name and Guild panels above the head.
    /// </summary>
    public enum Slot { Title, Name, Guild, Detail, Vip }

    public const int MainH = 26; public const int MainPad = 8; public const int Gap = 5; public const int Frame = 2;
    public const int HpY = 3; public const int HpH = 3; public const int HpInset = 5;
    public const int Baseline = 19; public const int NameCap = 12;
    public const int CapBandMid = 13;
    public const int SubH = 20; public const int SubPad = 6; public const int SubGap = 5;
    public const int SubBaseline = 15; public const float TapBaseline = 14.5f;
    public const int ChipH = 14; public const int ChipPad = 5; public const int ChipCap = 8;
    public const int StackGap = 2;
    public const int FeetGap = 3, HeadGap = 3;

    public static readonly Slot[] DefaultStack = { Slot.Vip, Slot.Title, Slot.Name, Slot.Guild, Slot.Detail };
    public static readonly Part[] DefaultOrder = { Part.Vip, Part.Title, Part.Name, Part.Jewel, Part.Arrows };

    public struct Facts
    {
        public string Name, Title, GuildAcro, GuildName;
        /// <summary>
        /// A negative VipTier or Tier means none: Build shows the crown or jewel only at zero or
        /// above, and shows arrows only when Arrows is positive.
        /// </summary>
        public int VipTier, Tier, Arrows;
        public bool Afk;
    }

    public struct View
    {
        public Part[] Order;
        public bool Jewel, Arrows, Tapped, HideTag, GuildInitialsOnly, DimPanel;
        public Slot[] Stack;
        /// <summary>
        /// Bitmask read through IsAbove, one bit per Slot.
        /// </summary>
        public int Above;
    }

    public sealed class Panel
    {
        public Kind Kind;
        public bool Above;
        public readonly List<Item> Items = new List<Item>();
        /// <summary>
        /// PanelTops spaces panels by this height.
        /// </summary>
        public int Height => Kind == Kind.Main ? MainH : SubH;
    }

    public static List<Panel> Build(Facts f, View v)
    {
        Slot[] stack = v.Stack ?? DefaultStack;
        // The title joins the main panel when the stack has no Title slot, or when Title is the
        // nearest earlier entry on Name's side; with the default stack and Above 0, Title directly
        // precedes Name, so this is true.
        bool stacked = Array.IndexOf(stack, Slot.Title) < 0 || TitleJoinsName(stack, v.Above);
        // The crown joins likewise, but it must sit just before the merged title when there is
        // one, otherwise just before Name; in the default stack Vip precedes Title, so this is
        // true as well.
        bool crownStacked = Array.IndexOf(stack, Slot.Vip) < 0 || ImmediatelyBefore(stack, v.Above, Slot.Vip,
            stacked && Array.IndexOf(stack, Slot.Title) >= 0 ? Slot.Title : Slot.Name);
        var panels = new List<Panel>();
        var main = new Panel { Kind = Kind.Main, Above = IsAbove(v.Above, Slot.Name) };
        foreach (var p in v.Order ?? DefaultOrder)
            switch (p)
            {
                case Part.Vip:
                    if (f.VipTier >= 0 && crownStacked) main.Items.Add(Item.Crown);
                    break;
                case Part.Title:
                    if (stacked && Has(f.Title)) main.Items.Add(Item.Title);
                    break;
                case Part.Name:
                    main.Items.Add(Item.Name);
                    if (f.Afk) main.Items.Add(Item.Afk);
                    break;
                case Part.Jewel:
                    if (v.Jewel && f.Tier >= 0) main.Items.Add(Item.Jewel);
                    break;
                case Part.Arrows:
                    if (v.Arrows && f.Arrows > 0) main.Items.Add(Item.Arrows);
                    break;
            }
        // Guarantee the tag's core survives a custom stack or order — Name always, the trophy
        // with a Vip plan, the title while the title stays on the plate.
        if (!main.Items.Contains(Item.Name))
        {
            main.Items.Add(Item.Name);
            if (f.Afk) main.Items.Add(Item.Afk);
        }
        // Puts the crown back at the front when the order omitted Part.Vip.
        if (crownStacked && f.VipTier >= 0 && !main.Items.Contains(Item.Crown))
            main.Items.Insert(0, Item.Crown);
        if (stacked && Has(f.Title) && !main.Items.Contains(Item.Title))
            main.Items.Insert(main.Items.IndexOf(Item.Name), Item.Title);

        foreach (var slot in stack)
        {
            // The Name slot reuses main, so the main panel takes its list position from the stack.
            // Every other slot gets a fresh panel whose Kind stays at the Main default until a
            // case sets it, and each case that adds an item also sets the Kind.
            var band = slot == Slot.Name ? main : new Panel { Above = IsAbove(v.Above, slot) };
            switch (slot)
            {
                case Slot.Vip:
                    if (f.VipTier >= 0 && !crownStacked) { band.Kind = Kind.Vip; band.Items.Add(Item.Crown); }
                    break;
                case Slot.Title:
                    if (Has(f.Title) && !stacked) { band.Kind = Kind.Title; band.Items.Add(Item.Title); }
                    break;
                case Slot.Guild:
                    band.Kind = Kind.Guild;
                    bool chip = Has(f.GuildAcro);
                    if (chip) band.Items.Add(Item.Chip);
                    if (Has(f.GuildName) && (!chip || !v.GuildInitialsOnly)) band.Items.Add(Item.GuildName);
                    break;
                case Slot.Detail:
                    if (v.Tapped) { band.Kind = Kind.Tap; band.Items.Add(Item.TapText); }
                    break;
            }
            // Empty panels are dropped, and Contains keeps main listed once if Name repeats in the
            // stack.
            if (band.Items.Count > 0 && !panels.Contains(band)) panels.Add(band);
        }
        // Without a Name slot the loop never reaches main, so it goes first.
        if (!panels.Contains(main)) panels.Insert(0, main);
        return panels;
    }

    /// <summary>
    /// For example, above = 2 with Slot.Name (1) tests bit 1 and gives true.
    /// </summary>
    public static bool IsAbove(int above, Slot slot) => (above & (1 << (int)slot)) != 0;

    // Holds only where the Title panel is the nearest panel before the Name panel on its side.
    public static bool TitleJoinsName(Slot[] stack, int above) => ImmediatelyBefore(stack, above, Slot.Title, Slot.Name);

    static bool ImmediatelyBefore(Slot[] stack, int above, Slot first, Slot second)
    {
        // If second is missing, j is -1, the loop never runs and the result is false. Entries on
        // the other side are skipped, and only stack position counts, not whether the earlier slot
        // ends up with items.
        int j = Array.IndexOf(stack, second);
        bool steel = IsAbove(above, second);
        for (int i = j - 1; i >= 0; i--)
            if (IsAbove(above, stack[i]) == steel) return stack[i] == first;
        return false;
    }

    public static float[] PanelTops(List<Panel> panels, float feetY, float headY = 0, float size = 1)
    {
        // Each panel's `top` is the y of its line box's TOP edge.
        var tops = new float[panels.Count];
        // Y grows upward here: below-panels start under the feet and move down, and above-panels
        // start over the head and move up. The two gaps are not multiplied by size.
        float below = feetY - FeetGap, above = headY + HeadGap;
        for (int i = 0; i < panels.Count; i++)
            if (!panels[i].Above) { tops[i] = below; below -= (panels[i].Height + StackGap) * size; }
        for (int i = panels.Count - 1; i >= 0; i--)
            if (panels[i].Above) { above += panels[i].Height * size; tops[i] = above; above += StackGap * size; }
        return tops;
    }

    /// <summary>
    /// Integer division truncates, so 37 gives 3, 55 clamps to 4 and -5 gives 0.
    /// </summary>
    public static int TierBand(int tier) => Math.Max(0, Math.Min(4, tier / 10));

    public static int VipTier(string plan)
    {
        // Matching is by case-sensitive ordinal prefix, so "Gold Annual" gives 1 and "gold" gives
        // -1, the no-VIP value Build checks for.
        if (string.IsNullOrEmpty(plan)) return -1;
        if (plan.StartsWith("Silver", StringComparison.Ordinal)) return 0;
        if (plan.StartsWith("Gold", StringComparison.Ordinal)) return 1;
        if (plan.StartsWith("Platinum", StringComparison.Ordinal)) return 2;
        return -1;
    }

    static bool Has(string value) => !string.IsNullOrEmpty(value);
}
