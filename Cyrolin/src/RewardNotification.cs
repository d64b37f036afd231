/*
 * Queues reward popups on one lazily created UI Toolkit host and builds the reward rows they show.
 * ShowLocalized creates the host and its RewardNotificationView on the first non-empty call, then
 * hands every batch to the view. The material and quest builders turn game data into
 * RewardNotificationEntry rows whose names are resolved only when read. OnEnable and OnDisable
 * pair suspend and resume with Escape registration. Update keeps the view's viewport current and
 * raises the host's sorting order above every other active document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// UI Toolkit presentation for queued player rewards.
/// </summary>
public sealed class RewardNotification : MonoBehaviour
{
    /// <summary>
    /// The single shared host; set when first created in ShowLocalized and cleared in OnDestroy
    /// only when it still points at this object.
    /// </summary>
    static RewardNotification instance;
    PanelSettings settings;
    RewardNotificationView view;
    /// <summary>
    /// Set by OnDisable and cleared by OnEnable; ShowLocalized reads it so a batch queued while
    /// disabled goes into a suspended view.
    /// </summary>
    bool suspended;
    /// <summary>
    /// Unscaled time before which Update skips the sorting-order scan, limiting it to once every
    /// 0.25 seconds.
    /// </summary>
    float nextOrderCheck;

    public static bool IsShowing =>
        instance != null && instance.view != null && instance.isActiveAndEnabled && instance.view.IsVisible;

    public static void Show(string source,
        IReadOnlyList<RewardNotificationEntry> entries)
    {
        // Wraps the fixed string in a lambda so both entry points share the localized queue.
        ShowLocalized(() => source, entries);
    }

    public static void ShowLocalized(Func<string> source,
        IReadOnlyList<RewardNotificationEntry> entries)
    {
        // Null or empty batches return before any host exists, so an empty reward creates nothing.
        if (entries == null || entries.Count == 0)
            return;
        if (instance == null)
        {
            // Panel scale uses phone density on mobile platforms and UiScale.Factor elsewhere.
            GameObject host = new GameObject("RewardNotification");
            instance = host.AddComponent<RewardNotification>();
            instance.settings = ItemsUiHost.CreateSettings();
            ItemsUiHost.ConfigurePhonePanel(instance.settings,
                Application.isMobilePlatform ? ItemsUiHost.PhoneDensity() : UiScale.Factor);
            UIDocument document = host.AddComponent<UIDocument>();
            document.panelSettings = instance.settings;
            // The root element itself is not a pointer target.
            document.rootVisualElement.pickingMode = PickingMode.Ignore;
            instance.view = new RewardNotificationView(document.rootVisualElement);
        }
        // A disabled or suspended host still accepts the batch, but the view is suspended first so
        // the entries wait until OnEnable resumes it.
        if (instance.suspended || !instance.isActiveAndEnabled)
            instance.view.Suspend();
        instance.view.EnqueueLocalized(source, entries);
    }

    public static List<RewardNotificationEntry> MaterialEntries(int[] ids, int[] amounts,
        list_of_resourcesDB art)
    {
        List<RewardNotificationEntry> entries = new List<RewardNotificationEntry>();
        if (ids == null || amounts == null)
            return entries;
        // Walks only the shorter array, so ids of length 3 with amounts of length 2 give at most
        // two rows; amounts of zero or less are skipped.
        for (int i = 0; i < Mathf.Min(ids.Length, amounts.Length); i++)
        {
            if (amounts[i] <= 0)
                continue;
            material stack = new material((material.material_translation)ids[i], amounts[i]);
            // The key is also the fallback, so a missing translation shows the key itself rather
            // than a blank name.
            string materialNameKey = "material.name." + ids[i];
            entries.Add(RewardNotificationEntry.FromMaterial(() =>
                ArmoryLocalizationHelper.LocalizeWithFallback(materialNameKey, materialNameKey),
                stack, art == null ? null : art.getItemIcon(stack.Material_name)));
        }
        return entries;
    }

    internal static Item StarterWeaponFor(ItemDatabase itemDatabase, PlayerStats.PlayerClass? playerClass)
    {
        if (itemDatabase == null || !playerClass.HasValue)
            return null;
        // Takes the first level-1 right-hand item for the class whose requiredClass list includes
        // that class.
        return itemDatabase.FetchItemBy_class_part_level(playerClass.Value, 1).Find(item =>
            item.useAs == Item.UseAs.RightHand &&
            System.Array.IndexOf(item.requiredClass, playerClass.Value) >= 0);
    }

    internal static bool IsCrateRewardItem(ItemDatabase itemDatabase, int itemId)
    {
        // Id 0 or a missing database counts as not a crate.
        if (itemId == 0 || itemDatabase == null)
            return false;
        Item item = itemDatabase.FetchItemByID(itemId);
        return item != null && item.useAs == Item.UseAs.RewardChest;
    }

    internal static string QuestItemRewardLabelKey(ItemDatabase itemDatabase, int itemId)
    {
        // Crate items get the crate label key and all other items the generic item key;
        // QuestItemRewardLabelFallback maps the crate key back to its English text.
        return IsCrateRewardItem(itemDatabase, itemId) ?
            "generic.legacy.47" :
            "ui.quests.reward.item";
    }

    internal static string QuestItemRewardLabelFallback(string labelKey)
    {
        return labelKey == "generic.legacy.47" ? "Item Crate" : "Item Reward";
    }

    public static List<RewardNotificationEntry> BuildQuestEntries(Quest quest,
        list_of_resourcesDB art, int ds = 0, ItemDatabase itemDatabase = null,
        PlayerStats.PlayerClass? playerClass = null,
        int totalRebirths = 0)
    {
        List<RewardNotificationEntry> entries = new List<RewardNotificationEntry>();
        if (quest == null)
            return entries;
        // Rows are added in a fixed order: experience, gold, crates, gear-up weapon, title.
        // Experience depends on ds and totalRebirths, and a non-positive result adds no row.
        long expReward = quest.ExpFor(ds, totalRebirths);
        if (expReward > 0)
            entries.Add(RewardNotificationEntry.Localized(
                () => ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.autogen.Experience", "Experience"),
                expReward,
                art == null ? null : art.getSpriteFromAllAtlas("quest_exp_reward_icon")));
        if (quest.gold_awarded > 0)
            entries.Add(RewardNotificationEntry.Localized(
                () => ArmoryLocalizationHelper.LocalizeWithFallback(
                    "item.name.7700", "Gold"),
                quest.gold_awarded,
                art == null ? null : art.getSpriteFromAllAtlas("quest_gold_reward_icon")));
        // Crate ids of 0 are skipped, and each crate is one unit with an empty name fallback.
        if (quest.crates_IDs_awarded != null)
            foreach (int id in quest.crates_IDs_awarded)
                if (id != 0)
                    entries.Add(RewardNotificationEntry.FromItem(
                        () => ArmoryLocalizationHelper.LocalizeWithFallback("item.name." + id, ""), id, 1,
                        art == null ? null : art.getItemIcon(id)));
        // The gear-up quest also grants the class starter weapon, but only when both itemDatabase
        // and playerClass are supplied.
        if (quest._quest_ID == GearUpQuestId)
        {
            Item weapon = StarterWeaponFor(itemDatabase, playerClass);
            if (weapon != null)
            {
                int weaponId = weapon.ItemID;
                entries.Add(RewardNotificationEntry.FromItem(
                    () => ArmoryLocalizationHelper.LocalizeWithFallback("item.name." + weaponId, ""), weaponId, 1,
                    art == null ? null : art.getItemIcon(weaponId)));
            }
        }
        if (quest.title_awarded > 0)
        {
            TitleData title = TitleDefinitions.GetTitle(quest.title_awarded);
            if (title != null)
            {
                // The title icon is looked up in the all-atlas first, then in the cached UI atlas,
                // then in the UI2 atlas. The title row carries an amount of 0.
                Sprite icon = art == null ? null :
                    art.all_atlas == null ? null : art.getSpriteFromAllAtlas("menu_v3_titles");
                icon ??= art?.getCachedSpriteFromUiAtlas("menu_v3_titles") ??
                    art?.getCachedSpriteFromUi2Atlas("menu_v3_titles");
                entries.Add(RewardNotificationEntry.Localized(
                    () => string.Format(ArmoryLocalizationHelper.LocalizeWithFallback(
                        "ui.rebirth.preview.title", "Title: {0}"),
                        TitleCollectionText.Name(title)),
                    0, icon));
            }
        }
        return entries;
    }

    /// <summary>
    /// Queue a completed quest's concrete rewards with the quest title as the source.
    /// </summary>
    public static void ShowQuest(Quest quest, list_of_resourcesDB art, int ds = 0,
        ItemDatabase itemDatabase = null, PlayerStats.PlayerClass? playerClass = null)
    {
        if (quest == null)
            return;
        // The rebirth count comes from PlayerStatsCache here; BuildQuestEntries uses 0 when called
        // directly.
        List<RewardNotificationEntry> entries = BuildQuestEntries(quest, art, ds,
            itemDatabase, playerClass, PlayerStatsCache.Instance.TotalRebirths);
        ShowLocalized(() => ArmoryLocalizationHelper.LocalizeWithFallback(
            "quest.title." + quest._quest_ID, ""), entries);
    }

    internal const int GearUpQuestId = 1004;

    /// <summary>
    /// Reverses OnEnable: the Escape handler is removed and the view is suspended until the host is
    /// enabled again.
    /// </summary>
    void OnDisable()
    {
        MenuEscape.Unregister(this);
        suspended = true;
        view?.Suspend();
    }

    void OnEnable()
    {
        suspended = false;
        view?.Resume();
        // The Escape handler is active only while the view is visible and sorts by this host's
        // panel order.
        MenuEscape.Register(this, EscapeLayer.Overlay, () => view != null && view.IsVisible,
            () =>
            {
                view?.Dismiss();
                // Clears input after dismissing so the same press is not read again elsewhere in
                // this frame.
                UnityEngine.Input.ResetInputAxes();
            }, () => MenuEscape.SortingOrderOf(settings));
    }

    void Update()
    {
        // Refreshed every frame so changes to the safe area or screen size reach the view.
        view?.SetViewport(Screen.safeArea, new Vector2(Screen.width, Screen.height));
        if (view != null && view.IsVisible && UnityEngine.Input.GetKeyDown(KeyCode.Escape)
            && MenuEscape.TryTakeEscape(this, EscapeLayer.Overlay))
        {
            // Consume the frame so a panel opened this same frame (its toggle's own
            // Escape branch) cannot also read the key in Update.
            view.Dismiss();
            UnityEngine.Input.ResetInputAxes();
        }
        if (settings == null || !view.IsVisible || Time.unscaledTime < nextOrderCheck)
            return;
        nextOrderCheck = Time.unscaledTime + 0.25f;
        // The reward host composites above every other visible UI Toolkit document.
        float highest = 0;
        // Inactive documents and documents without panel settings are ignored. With other orders
        // of 5 and 12 this host gets 13; with none, highest stays 0 and the host gets 1.
        foreach (UIDocument document in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            if (document.gameObject != gameObject && document.isActiveAndEnabled && document.panelSettings != null)
                highest = Mathf.Max(highest, document.panelSettings.sortingOrder);
        settings.sortingOrder = highest + 1;
    }

    void OnDestroy()
    {
        // Disposes the view and destroys the runtime-created panel settings. The static reference
        // is cleared only if it still names this host.
        view?.Dispose();
        if (instance == this)
            instance = null;
        if (settings != null)
            Destroy(settings);
    }
}

/// <summary>One reward row. Provide an item/material, or a resolved localized name.</summary>
public sealed class RewardNotificationEntry
{
    /// <summary>
    /// An entry holds either a fixed name or a resolver. Name calls the resolver on every read, so
    /// it follows the current language.
    /// </summary>
    readonly string name;
    readonly Func<string> resolveName;
    public string Name => resolveName != null ? resolveName() : name;
    public readonly long Amount;
    public readonly Sprite Icon;
    /// <summary>
    /// Set only for non-gold item rewards. Material is set only by FromMaterial, and the public
    /// constructor leaves both null.
    /// </summary>
    internal readonly InventoryItem Item;
    internal readonly material Material;
    /// <summary>
    /// The same id whose "item.name.7700" key labels quest gold.
    /// </summary>
    const int GoldItemId = 7700;

    public RewardNotificationEntry(string name, long amount, Sprite icon)
    {
        this.name = name;
        Amount = amount;
        Icon = icon;
    }

    public static RewardNotificationEntry Localized(Func<string> resolve, long amount, Sprite icon) =>
        new RewardNotificationEntry(resolve, amount, icon, null, null);

    /// <summary>
    /// Shared by the factories; the item and material arguments default to null, which is how
    /// Localized creates a row with no preview.
    /// </summary>
    RewardNotificationEntry(Func<string> resolve, long amount, Sprite icon,
        InventoryItem item = null, material material = null)
    {
        resolveName = resolve;
        Amount = amount;
        Icon = icon;
        Item = item;
        Material = material;
    }

    /// <summary>
    /// The int amount widens to the long Amount; the preview instance is built from the same id and
    /// amount.
    /// </summary>
    internal static RewardNotificationEntry FromItem(Func<string> resolve, int id,
        int amount, Sprite icon)
    {
        // Gold is the one non-inventory item reward, so it carries no item preview.
        // Any real reward item keeps its item preview instance.
        return id == GoldItemId
            ? Localized(resolve, amount, icon)
            : new RewardNotificationEntry(resolve, amount, icon,
                RewardItemPresentation.PreviewInstance(id, amount), null);
    }

    /// <summary>
    /// The row amount is taken from the stack's Amount_held, and the stack itself is kept for the
    /// material preview.
    /// </summary>
    internal static RewardNotificationEntry FromMaterial(Func<string> resolve,
        material stack, Sprite icon) =>
        new RewardNotificationEntry(resolve, stack.Amount_held, icon, null, stack);
}
