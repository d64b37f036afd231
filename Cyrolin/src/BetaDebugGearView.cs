/*
 * Builds a scrollable debug panel for picking equipment plus its quality, upgrade, temper,
 * modifiers and enchantment, and sends one obtain request through the callback given to the
 * constructor. Any change to class, slot, maximum level, search text or the full-set toggle runs
 * Filter, which rebuilds the item list from the item database and then runs Summary to recompute
 * the selected IDs, the quality cap and whether Obtain is enabled. Accept supplies the server
 * state that sets the quality limits and enchantment availability, and on the first call picks the
 * default class. Modifier dropdowns show names and hold only positions, so parallel ID lists map
 * each position back to a modifier ID, and RefreshMods rebuilds both together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public sealed class BetaDebugGearView
{
    private readonly Action<BetaDebugRequest> _send;
    private readonly DropdownField _class, _slot, _item;
    private readonly TextField _search;
    private readonly IntegerField _maxLevel,_quality,_upgrade,_temper;
    private readonly Toggle _fullSet;
    private readonly Label _summary, _limits;
    private readonly Button _obtain;
    private readonly DropdownField _enchant,_enchantRank;
    private readonly Label _enchantHint;
    private List<enchant>_enchants=new();
    private readonly List<DropdownField>_normal=new();
    private readonly List<DropdownField>_damage=new();
    private readonly List<DropdownField>_resist=new();
    /// <summary>
    /// Mod IDs for the normal and resistance dropdowns, in choice order, with 0 at position 0 for
    /// None. They stay null until the first RefreshMods.
    /// </summary>
    private List<int>_normalIds,_resistIds;
    /// <summary>
    /// _enchantsOn records whether the server can apply enchantments. _initialized makes Accept set
    /// the class dropdown only once.
    /// </summary>
    private bool _enchantsOn,_initialized;
    private BetaDebugState _state;
    private List<Item> _matches=new();
    public ScrollView Root { get; private set; }

    public BetaDebugGearView(VisualElement parent,Action<BetaDebugRequest> send)
    {
        _send=send;
        Root=new ScrollView();
        Root.style.flexGrow=1;
        parent.Add(Root);
        _limits=BetaDebugPanel.Text(Root,"gear.hint","Items go to your bag. Equip them after you obtain them.");
        _class=Choice("class","Class",new[]{"Any","Hunter","Wizard","Paladin","Warrior"}.Select(x=>BetaDebugPanel.L("class."+x.ToLowerInvariant(),x)).ToList());
        _slot=Choice("slot","Slot",Enumerable.Range(0,10).Select(i=>SlotName((Item.UseAs)i)).ToList());
        _maxLevel=BetaDebugPanel.Number(Root,"maxlevel","Maximum item level",150);
        _search=new TextField(BetaDebugPanel.L("search","Search items"));
        BetaDebugPanel.Field(Root,_search);
        BetaDebugPanel.Bind(Root,_search.labelElement,"search","Search items");
        _fullSet=new Toggle(BetaDebugPanel.L("fullset","Obtain a full equipment set"));
        BetaDebugPanel.Field(Root,_fullSet);
        BetaDebugPanel.Bind(Root,_fullSet.labelElement,"fullset","Obtain a full equipment set");
        _item=Choice("item","Item",new List<string>{BetaDebugPanel.L("noitems","No matching items")});
        _summary=BetaDebugPanel.Text(Root,"noitems","No matching items");
        _quality=BetaDebugPanel.Number(Root,"quality","Quality",80);
        _upgrade=BetaDebugPanel.Number(Root,"upgrade","Upgrade (0–15)",0);
        _temper=BetaDebugPanel.Number(Root,"temper","Temper (0–3)",0);
        AddMods(_normal,"normalmods","Normal modifiers");
        AddMods(_damage,"damagemods","Weapon elemental damage");
        AddMods(_resist,"resistmods","Armor and jewelry resistance");
        BetaDebugPanel.Text(Root,"enchant","Enchantment").AddToClassList("ll-section-title");
        _enchant=Choice("enchant.type","Type",new List<string>{BetaDebugPanel.L("none","None")});
        _enchant.name="beta-enchant";
        _enchantRank=Choice("enchant.rank","Rank",new List<string>{BetaDebugPanel.L("none","None")});
        _enchantRank.name="beta-enchant-rank";
        _enchantHint=BetaDebugPanel.Text(Root,"enchant.hint","One enchantment per item. The bonus needs 2 to 4 worn items with the same type and rank.");
        _enchantHint.name="beta-enchant-hint";
        BetaDebugPanel.Bind(Root,_enchantHint,EnchantHintText);
        // Changing the enchant type rebuilds the rank choices, because the number of ranks comes
        // from the chosen type.
        _enchant.RegisterValueChangedCallback(_=>RefreshEnchants());
        BetaDebugPanel.Text(Root,"mods.hint","Choose up to three different modifiers per section. Weapon and armor modifiers apply only to compatible slots.");
        _obtain=BetaDebugPanel.Button(Root,"obtain","Obtain",Obtain);
        BetaDebugPanel.Bind(Root,_limits,LimitsText);
        BetaDebugPanel.Bind(Root,_summary,SummaryText);
        _class.RegisterValueChangedCallback(_=>Filter());
        _slot.RegisterValueChangedCallback(_=>Filter());
        _maxLevel.RegisterValueChangedCallback(_=>Filter());
        _search.RegisterValueChangedCallback(_=>Filter());
        _fullSet.RegisterValueChangedCallback(_=>Filter());
        _item.RegisterValueChangedCallback(_=>Summary());
        // With quality ranges on, edited=true forces RefreshMods even when the value is already
        // inside the cap. Otherwise the modifier pools simply follow the new quality.
        _quality.RegisterValueChangedCallback(_ =>
        {
            if (TierRewardRules.QualityRangesOn)
                ApplyQualityLimit(SelectionCap(SelectedIds()),true);
            else
                RefreshMods();
        });
        // Runs last because Filter calls Summary, which uses _obtain and the modifier fields, so
        // every control must already exist.
        RefreshMods();RefreshEnchants();Filter();
    }
    public void RefreshLanguage()
    {
        BetaDebugPanel.Choices(_class,new[]{"Any","Hunter","Wizard","Paladin","Warrior"}.Select(x=>BetaDebugPanel.L("class."+x.ToLowerInvariant(),x)).ToList());
        BetaDebugPanel.Choices(_slot,Enumerable.Range(0,10).Select(i=>SlotName((Item.UseAs)i)).ToList());
        BetaDebugPanel.Choices(_item,_matches.Count>0?_matches.Select(ItemLabel).ToList():new List<string>{BetaDebugPanel.L("noitems","No matching items")});
        RefreshMods();RefreshEnchants();
    }
    public void Accept(BetaDebugState state)
    {
        _state=state;SetEnchants(ObjectHelper.Current?.enchantsDB,BetaDebugPanel.ServerGearEnchants());
        if(!TierRewardRules.QualityRangesOn)
        {
            _quality.value=Math.Min(_quality.value,state.qualityCap);
            _limits.text=LimitsText();
        }
        if(!_initialized)
        {
            // Clamps the server's class number to the five class choices, 0 to 4. Later calls
            // leave the user's choice alone.
            _class.index=Math.Max(0,Math.Min(4,state.playerClass));
            _initialized=true;
        }
        Filter();
    }
    public void SetEnchants(enchantsDB database,bool serverReads)
    {
        _enchants=database!=null?database.enchant_db:new List<enchant>();_enchantsOn=serverReads;RefreshEnchants();
    }
    /// <summary>
    /// Position 0 of the type dropdown is None, so position i maps to _enchants[i-1]. Rank labels
    /// use the legacy key rank+6 and fall back to rank+1, so ranks show as 1, 2, 3 when no key is
    /// found.
    /// </summary>
    private void RefreshEnchants()
    {
        BetaDebugPanel.Choices(_enchant,new List<string>{BetaDebugPanel.L("none","None")}
            .Concat(_enchants.Select(EnchantTypeName)).ToList());
        enchant type=SelectedEnchantType();
        BetaDebugPanel.Choices(_enchantRank,type!=null?Enumerable.Range(0,type.IDs.Count).Select(rank=>ArmoryLocalizationHelper.LocalizeWithFallback("generic.legacy."+(rank+6),(rank+1).ToString())).ToList():new List<string>{BetaDebugPanel.L("none","None")});
        // Both dropdowns are disabled unless the server reads enchantments. Rank also needs a
        // chosen type.
        _enchant.SetEnabled(_enchantsOn&&_enchants.Count>0);_enchantRank.SetEnabled(_enchantsOn&&type!=null);
        _enchantHint.text=EnchantHintText();
    }
    private enchant SelectedEnchantType()
    {
        return _enchant.index>0&&_enchant.index<=_enchants.Count?_enchants[_enchant.index-1]:null;
    }
    private int SelectedEnchant()
    {
        enchant type=SelectedEnchantType();
        // Returns 0 when enchanting is off, no type is chosen or the type has no IDs. The rank
        // position is clamped into range: with 3 IDs, position 5 gives IDs[2].
        return !_enchantsOn||type==null||type.IDs.Count==0?0:type.IDs[Math.Max(0,Math.Min(_enchantRank.index,type.IDs.Count-1))];
    }
    private static string EnchantText(enchant type)
    {
        return type.IDs.Count>0?ArmoryLocalizationHelper.LocalizeWithFallback(PotionPercentHeal.EnchantDescKey(type.IDs[0]),type.ench_base.ToString()):type.ench_base.ToString();
    }

    private static string EnchantTypeName(enchant type)
    {
        // Keeps only the text before the first colon as the type name. A negative first ID marks
        // the type as corrupted and adds a prefix.
        string name=EnchantText(type).Split(':')[0].Trim();
        return type.IDs.Count>0&&type.IDs[0]<0?BetaDebugPanel.L("enchant.corrupted","Corrupted")+" "+name:name;
    }
    private string EnchantHintText()
    {
        // The server-limit message appears only after Accept has supplied state, so the panel
        // shows the normal rule before any state arrives.
        if(!_enchantsOn&&_state!=null) return BetaDebugPanel.L("enchant.server","This server cannot add enchantments yet.");
        string rule=BetaDebugPanel.L("enchant.hint","One enchantment per item. The bonus needs 2 to 4 worn items with the same type and rank.");
        enchant type=SelectedEnchantType();
        return type!=null?EnchantText(type)+"\n"+rule:rule;
    }
    private DropdownField Choice(string key,string fallback,List<string> choices)
    {
        var field=new DropdownField(BetaDebugPanel.L(key,fallback),choices,0);
        BetaDebugPanel.Field(Root,field);
        BetaDebugPanel.Bind(Root,field.labelElement,key,fallback);
        return field;
    }

    /// <summary>
    /// Adds a section title and three "Modifier n" dropdowns to target, each starting with only
    /// None.
    /// </summary>
    private void AddMods(List<DropdownField> target,string key,string fallback)
    {
        BetaDebugPanel.Text(Root,key,fallback).AddToClassList("ll-section-title");
        for(int slot=0;slot<3;slot++)
        {
            var field=new DropdownField(
                string.Format(BetaDebugPanel.L("modifier.slot","Modifier {0}"),slot+1),
                new List<string>{BetaDebugPanel.L("none","None")},0);
            // The loop variable is shared by every iteration, so the label closure captures this
            // per-iteration copy. Otherwise every label would read the final value.
            int captured=slot+1;
            BetaDebugPanel.Field(Root,field);target.Add(field);
            BetaDebugPanel.Bind(Root,field.labelElement,()=>string.Format(BetaDebugPanel.L("modifier.slot","Modifier {0}"),captured));
        }
    }

    /// <summary>
    /// The normal pool comes from the current quality. Resistance IDs are 31 to 36, plus 37 at
    /// quality 50 or more. Damage IDs are a fixed list.
    /// </summary>
    private void RefreshMods()
    {
        var normal=ItemModDefinitions.GetNormalModCandidatePool(_quality.value);normal.Insert(0,0);
        var resist=Enumerable.Range(31,_quality.value>=50?7:6).ToList();resist.Insert(0,0);
        // These must run before the assignments below, because ReplaceMods reads the old ID lists
        // to find each field's current selection.
        ReplaceMods(_normal,_normalIds,normal);ReplaceMods(_resist,_resistIds,resist);
        var damage=new List<int>{0,25,26,27,28,29,30};ReplaceMods(_damage,damage,damage);
        _normalIds=normal;_resistIds=resist;
    }

    /// <summary>
    /// Keeps each field's selection by mod ID rather than by position across a rebuild. If the ID
    /// is missing from the new list, IndexOf gives -1 and the field falls back to None.
    /// </summary>
    private static void ReplaceMods(List<DropdownField> fields,List<int> oldIds,List<int> newIds)
    {
        foreach(DropdownField f in fields)
        {
            // Example: old resistance list [0,31..37] at position 7 gives ID 37. If quality drops
            // below 50, 37 is gone and the field resets to None.
            int selected=oldIds!=null&&f.index>=0&&f.index<oldIds.Count?oldIds[f.index]:0;
            f.choices=newIds.Select(ModName).ToList();
            f.SetValueWithoutNotify(f.choices[Math.Max(0,newIds.IndexOf(selected))]);
        }
    }
    private static string ModName(int id)
    {
        if(id==0)return BetaDebugPanel.L("none","None");
        // Resolves the text with the fixed arguments 150, 80 and 0. Any exception is swallowed and
        // the generic "Modifier id" label is used instead.
        try{if(ArmoryModTextHelper.TryResolveModValueAndDescription(id,150,80,0,out _,out string text))return text;}catch(Exception){}
        return BetaDebugPanel.L("modifier","Modifier")+" "+id;
    }

    private void Filter()
    {
        // Stores the selected ItemID, not its position, so the selection survives the list being
        // rebuilt and reordered.
        int previous=_item.index>=0&&_item.index<_matches.Count?_matches[_item.index].ItemID:-1;
        var items=ObjectHelper.Current?.ItemDatabase?.items??new List<Item>();
        // The slot test compares the item's useAs number with the slot dropdown position, which
        // holds the same ten enum values in order. Results are sorted by level, highest first,
        // then by ascending ID.
        _matches=items.Where(i=>Matches(i,(PlayerStats.PlayerClass)_class.index,_maxLevel.value))
            .Where(i=>(int)i.useAs==_slot.index
                && ItemName(i).IndexOf(_search.value??"",StringComparison.OrdinalIgnoreCase)>=0)
            .OrderByDescending(i=>i.ItemLevel).ThenBy(i=>i.ItemID).ToList();
        _item.choices=_matches.Count>0?_matches.Select(ItemLabel).ToList():new List<string>{BetaDebugPanel.L("noitems","No matching items")};
        // FindIndex gives -1 when the previous item is gone, so the selection falls back to the
        // first match.
        _item.index=Math.Max(0,_matches.FindIndex(i=>i.ItemID==previous));
        // In full-set mode the set is chosen per slot automatically, so item, slot and search are
        // locked.
        _item.SetEnabled(!_fullSet.value&&_matches.Count>0);_slot.SetEnabled(!_fullSet.value);_search.SetEnabled(!_fullSet.value);
        Summary();
    }

    private void Summary()
    {
        int[] ids=SelectedIds();
        // Quality is capped by the selection only when server state exists and quality ranges are
        // on. Accept handles the other case.
        if(_state!=null&&TierRewardRules.QualityRangesOn)
        {
            int cap=SelectionCap(ids);
            ApplyQualityLimit(cap);
            _limits.text=LimitsText(cap);
        }
        _obtain.SetEnabled(ids.Length>0);
        _summary.text=SummaryText();
    }

    /// <summary>
    /// Returns int.MaxValue with no state and the server cap when ranges are off. Otherwise it
    /// takes the minimum over every selected item, and with no items it is the server cap.
    /// </summary>
    private int SelectionCap(int[] ids)
    {
        if(_state==null)return int.MaxValue;
        if(!TierRewardRules.QualityRangesOn)return _state.qualityCap;
        ItemDatabase database=ObjectHelper.Current?.ItemDatabase;
        int cap=_state.qualityCap,lowMaxCap=Math.Min(cap,TierRewardRules.QualityDropMax(50));
        foreach(int id in ids)
        {
            Item item=database?.FetchItemByID(id);
            // Items below level 100 start from the lower of the server cap and QualityDropMax(50).
            // The rest start from the server cap, and ItemQualityCap then narrows each one.
            int normal=item!=null&&item.ItemLevel<100?lowMaxCap:_state.qualityCap;
            cap=Math.Min(cap,BetaDebugRules.ItemQualityCap(normal,item));
        }
        return cap;
    }
    private string LimitsText() { return LimitsText(SelectionCap(SelectedIds())); }

    private string LimitsText(int cap)
    {
        return _state!=null
            ?string.Format(BetaDebugPanel.L("gear.limits","Quality 0–{0}. Temper requires item level {1} or higher. Items go to your bag."),cap,_state.temperMinLevel)
            :BetaDebugPanel.L("gear.hint","Items go to your bag. Equip them after you obtain them.");
    }

    /// <summary>
    /// Clamps quality into 0..cap. SetValueWithoutNotify keeps the quality callback from firing
    /// again, so RefreshMods is called here directly when the value changed or the caller asks for
    /// it.
    /// </summary>
    private void ApplyQualityLimit(int cap,bool edited=false)
    {
        int clamped=Math.Max(0,Math.Min(_quality.value,cap));
        if(clamped!=_quality.value){_quality.SetValueWithoutNotify(clamped);edited=true;}
        if(edited)RefreshMods();
    }

    private string SummaryText()
    {
        int[] ids=SelectedIds();
        // A full set needs a concrete class, because the Any entry at position 0 yields no IDs in
        // SelectedIds.
        if(_fullSet.value&&_class.index==0)
            return BetaDebugPanel.L("chooseclass","Choose a player class for a full equipment set.");
        string text=string.Format(BetaDebugPanel.L("selection","Selected items: {0}"),ids.Length);
        // Ten is the number of slots in the slot dropdown, so fewer IDs means some slot had no
        // matching item.
        if(_fullSet.value&&ids.Length<10)
            text+=" "+BetaDebugPanel.L("partialset","Some slots have no matching item at this level.");
        return text;
    }

    private int[] SelectedIds()
    {
        if(_fullSet.value&&_class.index==0)return new int[0];
        if(_fullSet.value)
            return SelectSet(ObjectHelper.Current?.ItemDatabase?.items,(PlayerStats.PlayerClass)_class.index,_maxLevel.value);
        return _item.index>=0&&_item.index<_matches.Count?new[]{_matches[_item.index].ItemID}:new int[0];
    }

    /// <summary>
    /// Clamps quality again just before sending, so the request never carries a value above the
    /// current selection's cap.
    /// </summary>
    private void Obtain()
    {
        int[] ids=SelectedIds();
        if(TierRewardRules.QualityRangesOn)ApplyQualityLimit(SelectionCap(ids));
        _send(new BetaDebugRequest{action=BetaDebugAction.Obtain,itemIds=ids,
            quality=_quality.value,upgrade=_upgrade.value,temper=_temper.value,
            enchant=SelectedEnchant(),
            normalMods=SelectedMods(_normal,_normalIds),
            elementMods=SelectedMods(_damage,new List<int>{0,25,26,27,28,29,30}).Concat(SelectedMods(_resist,_resistIds)).ToArray()});
    }

    private static int[] SelectedMods(List<DropdownField> fields,List<int> ids)
    {
        // Skips None at position 0 and any out-of-range position. Distinct sends a modifier once
        // even if it is chosen in two fields.
        return fields.Where(f=>f.index>0&&f.index<ids.Count).Select(f=>ids[f.index]).Distinct().ToArray();
    }

    /// <summary>
    /// Picks one item per slot among those that pass Matches: the highest level, with ties going to
    /// the highest ID, unlike Filter's ascending ID order. Slots follow their numeric order, and a
    /// null item list gives an empty array.
    /// </summary>
    public static int[] SelectSet(IEnumerable<Item> items,PlayerStats.PlayerClass playerClass,int maxLevel)
    {
        if(items==null)return new int[0];
        return items.Where(i=>Matches(i,playerClass,maxLevel)).GroupBy(i=>i.useAs).OrderBy(g=>(int)g.Key)
            .Select(g=>g.OrderByDescending(i=>i.ItemLevel).ThenByDescending(i=>i.ItemID).First().ItemID).ToArray();
    }

    /// <summary>
    /// An item qualifies only in a quality gear slot, at or below maxLevel and with a positive ID.
    /// Class passes when Any is chosen, the item has no class requirement, or its requirement lists
    /// Any or the chosen class.
    /// </summary>
    private static bool Matches(Item item,PlayerStats.PlayerClass playerClass,int maxLevel)
    {
        return item!=null && Item.IsQualityGearSlot(item.useAs)
            && item.ItemLevel<=maxLevel
            && item.ItemID>0 && (playerClass==PlayerStats.PlayerClass.Any || item.requiredClass==null || item.requiredClass.Length==0
                || item.requiredClass.Contains(PlayerStats.PlayerClass.Any) || item.requiredClass.Contains(playerClass));
    }

    private static string ItemName(Item item)
    { return ArmoryLocalizationHelper.LocalizeWithFallback("item.name."+item.ItemID,BetaDebugPanel.L("item","Item")+" "+item.ItemID); }
    private static string ItemLabel(Item item) {
        return ItemName(item)+" — "+string.Format(BetaDebugPanel.L("itemlevel","Level {0}"),item.ItemLevel);
    }
    /// <summary>
    /// The localization key uses the lowercase enum name, and the enum name itself is the fallback
    /// text.
    /// </summary>
    private static string SlotName(Item.UseAs slot){ return BetaDebugPanel.L("slot."+slot.ToString().ToLowerInvariant(),slot.ToString()); }
}
