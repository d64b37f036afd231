/*
 * Opens the pets shop and the skin book, and builds the pet catalogue from the item database.
 * do_not_show_any_of_this starts with fixed ids plus the golden pet ids. Awake then appends
 * seasonal ids according to the current UTC month. PetsShopCatalog passes that list to the item
 * lookup as exceptions and filters the rest. Because the month is read once in Awake, a session
 * that spans a month change keeps the set it started with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>In-app store entry points. Awake hides seasonal bundles outside their months. The
/// pets shop and the skin book are opened from here.</summary>
public class IAP_store : MonoBehaviour
{
    public UnityEngine.UIElements.VisualTreeAsset PetsShopLayout;

    [SerializeField] private ObjectHelper ObjectHelper;
    [SerializeField] private SkinBookPanelController skinBook;

    private void Awake()
    {
        // Shown in December only.
        if (DateTime.UtcNow.Month != 12)
        {
            // DateTime months run from 1 to 12, so every month but the twelfth adds these ids.
            do_not_show_any_of_this.Add(251032); do_not_show_any_of_this.Add(251033);
            do_not_show_any_of_this.Add(252032); do_not_show_any_of_this.Add(252033);
            do_not_show_any_of_this.Add(253032); do_not_show_any_of_this.Add(253033);
            do_not_show_any_of_this.Add(254032); do_not_show_any_of_this.Add(254033);
            do_not_show_any_of_this.Add(26118); do_not_show_any_of_this.Add(26218);
            do_not_show_any_of_this.Add(26318); do_not_show_any_of_this.Add(26418);
            do_not_show_any_of_this.Add(27101); do_not_show_any_of_this.Add(27102);
            do_not_show_any_of_this.Add(27201); do_not_show_any_of_this.Add(27202);
            do_not_show_any_of_this.Add(27301); do_not_show_any_of_this.Add(27302);
            do_not_show_any_of_this.Add(27401); do_not_show_any_of_this.Add(27402);
            do_not_show_any_of_this.Add(28101); do_not_show_any_of_this.Add(28201);
            do_not_show_any_of_this.Add(28301); do_not_show_any_of_this.Add(28401);
        }
        // Shown in October and November only.
        if (DateTime.UtcNow.Month < 10 || DateTime.UtcNow.Month > 11)
        {
            // The test uses UtcNow, so near a month change the local month can differ from the one
            // checked here.
            do_not_show_any_of_this.Add(251038); do_not_show_any_of_this.Add(251039);
            do_not_show_any_of_this.Add(252038); do_not_show_any_of_this.Add(252039);
            do_not_show_any_of_this.Add(253038); do_not_show_any_of_this.Add(253039);
            do_not_show_any_of_this.Add(254038); do_not_show_any_of_this.Add(254039);
            do_not_show_any_of_this.Add(26121); do_not_show_any_of_this.Add(26221);
            do_not_show_any_of_this.Add(26321); do_not_show_any_of_this.Add(26421);
        }
        // Never shown.
        do_not_show_any_of_this.Add(27103); do_not_show_any_of_this.Add(27203);
        do_not_show_any_of_this.Add(27303); do_not_show_any_of_this.Add(27403);
        do_not_show_any_of_this.Add(28102); do_not_show_any_of_this.Add(28202);
        do_not_show_any_of_this.Add(28302); do_not_show_any_of_this.Add(28402);
    }

    /// <summary>The pets on sale. These are untradeable summons that are released and are not
    /// legacy loot pets, minus the excluded ids. Highest id comes first.</summary>
    public List<Item> PetsShopCatalog() => ObjectHelper.ItemDatabase
        .FetchItembyItemType_with_exceptions(Item.UseAs.Summon, do_not_show_any_of_this)
        .FindAll(x => x.restrictions.Contains(Item.Restrictions.NOT_tradeable)
                      && LaunchRelease.IsReleasedPet(x.ItemID)
                      && !MinionRules.IsLegacyLootPet(x))
        .OrderByDescending(x => x.ItemID).ToList();

    public void OpenPetsShop()
    {
        show_pets_by_ability(0);
    }

    public void show_pets_by_ability(int pet_ability)
    {
        // A retired shop returns without logging. Only a failed TryOpen is reported as an error.
        if (PetsShopController.IsRetired(ObjectHelper)) return;

        // This passes the store itself and a fixed 0 as the last argument.
        if (!PetsShopController.TryOpen(ObjectHelper, this, pet_ability, 0))
        {
            Debug.LogError("[ERROR][" + gameObject.scene.name +
                           "][IAP_store][show_pets_by_ability] Pets Shop dependencies unavailable.");
        }
    }

    public void show_armor_skins(int player_class)
    {
        OpenSkins(player_class, SkinType.Body);
    }

    public void show_weapon_skins(int player_class)
    {
        OpenSkins(player_class, SkinType.Weapon);
    }

    private void OpenSkins(int playerClass, SkinType type)
    {
        if (skinBook == null)
        {
            Debug.LogError("[ERROR][" + gameObject.scene.name +
                           "][IAP_store][OpenSkins] SkinBook unavailable.");
            return;
        }

        // The int is cast straight to PlayerClass, so UI callers must pass the enum's underlying
        // value.
        skinBook.Browse((PlayerStats.PlayerClass)playerClass, type);
    }

    public int skin_price = 365;
    public int pet_price = 949;

    /// <summary>
    /// The field initializer runs when the component is created, before Awake, so the seasonal ids
    /// are appended to this list. The list may hold duplicates if an id is added twice.
    /// </summary>
    List<int> do_not_show_any_of_this = new[]
    {
        508,
        26114, 26214, 26314, 26414, 251024, 251025, 252024, 252025, 253024, 253025, 254024, 254025,
        517, 518, 519, 520
    }.Concat(CrownReliquary.GOLDEN_PET_IDS).ToList();
}
