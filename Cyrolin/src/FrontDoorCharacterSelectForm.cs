/*
 * Builds the hero-selection screen and keeps it in step with the shared creation state. It shows
 * four slot buttons, a gem balance, a status line, a notice, a contact-support button and an enter
 * button. The constructor creates every element once. Each slot click either selects a hero, opens
 * the creation form or confirms a slot purchase, and then calls the caller's refresh callback.
 * Refresh rereads the state and rewrites texts, visibility, enabled flags, font sizes and per-slot
 * hero previews. While its root is attached to a panel, the form keeps Refresh subscribed to
 * FeatureStateReader.Changed.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public sealed class FrontDoorCharacterSelectForm
{
  readonly FrontDoorCharacterCreate state;
  readonly VisualElement root;
  readonly Button[] slots = new Button[4];
  readonly ComingSoonView[] slotNotices = new ComingSoonView[4];
  readonly Label[] slotNames = new Label[4], slotStatuses = new Label[4], slotLeagues = new Label[4];
  readonly FrontDoorHeroPreview[] heroes = new FrontDoorHeroPreview[4];
  /// <summary>
  /// These arrays remember what each slot's preview currently shows, so Refresh rebuilds a preview
  /// only when the class or a skin changes. A class of -1 means no preview is shown.
  /// </summary>
  readonly int[] shownClasses = { -1, -1, -1, -1 };
  readonly int[] shownBodies = new int[4], shownWeapons = new int[4];
  readonly Label notice, gems, refusal;
  readonly Image firstIcon;
  readonly Button enter, contactSupport;
  readonly ObjectHelper owner;
  bool featureSubscribed;
  public FrontDoorCharacterSelectForm(
    FrontDoorSource source,
    VisualElement parent,
    Assets.SimpleLocalization.LocalizedVisualTree localization,
    Action refresh)
  {
    state = source.Creation;
    owner = source.Owner;
    root = FrontDoorForms.Box(parent, "entry-character-select", "character-select");
    gems = FrontDoorForms.Label(root, "", "entry-character-gems", "character-gems");
    var grid = FrontDoorForms.Box(root, "entry-character-slots", "character-slots");
    for (var index = 0; index < slots.Length; index++)
    {
      // The copy is needed because a for-loop variable is shared across iterations, and the
      // closure would otherwise see the final index.
      var slotIndex = index;
      var slot = new Button(() =>
      {
        // The choice goes by index. With 2 heroes and 3 unlocked slots, slots 0–1 select a hero,
        // slot 2 opens the creation form and slot 3 asks to buy a slot.
        if (slotIndex < state.Heroes.Count) state.Select(slotIndex);
        else if (slotIndex < state.UnlockedSlots) state.OpenForm();
        else state.ConfirmSlotPurchase();
        refresh();
      }) { name = "character-slot-" + index };
      slots[index] = slot;
      slot.AddToClassList("entry-button"); slot.AddToClassList("entry-character-slot");
      grid.Add(slot);
      FrontDoorForms.Decorate(slot, false);
      // Only slot 0 gets the icon. Its sprite is looked up in three atlases in turn, and the first
      // non-null result is used.
      if (index == 0)
      {
        firstIcon = new Image { name = "character-slot-icon-0", scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
        firstIcon.AddToClassList("entry-slot-icon"); slot.Add(firstIcon);
        firstIcon.sprite = owner.list_of_resourcesDB?.getSpriteFromAllAtlas("menu_v3_classchange")
          ?? owner.list_of_resourcesDB?.getCachedSpriteFromUiAtlas("menu_v3_classchange")
          ?? owner.list_of_resourcesDB?.getCachedSpriteFromUi2Atlas("menu_v3_classchange");
      }
      slotNames[index] = FrontDoorForms.Label(slot, "", "entry-card-name", "character-slot-name-" + index);
      // Rich text is off so a hero name is shown literally and not parsed as markup.
      slotNames[index].enableRichText = false;
      slotStatuses[index] = FrontDoorForms.Label(slot, "", "entry-card-status", "character-slot-status-" + index);
      slotLeagues[index] = FrontDoorForms.Label(slot, "", "entry-character-league", "character-slot-league-" + index);
    }
    refusal = FrontDoorForms.Label(root, "", "entry-status entry-status-error entry-character-refusal", "character-refusal");
    refusal.enableRichText = false;
    var actions = FrontDoorForms.Box(root, "entry-character-actions", null);
    notice = FrontDoorForms.Label(actions, "", "entry-copy", null);
    // The key and fallback text are chosen from HasHero each time the binding evaluates.
    localization.Bind(notice, () => state.HasHero
      ? FrontDoorSource.L(EnterNoticeKey(true), "One hero online at a time")
      : FrontDoorSource.L(EnterNoticeKey(false), "Create a hero to enter the world."));
    contactSupport = new Button(() =>
    {
      // A click does nothing unless support is offered. Otherwise it passes the return refusal
      // code and the refusal text currently shown.
      if (!state.ShowContactSupport) return;
      SupportContact.StartSupportFlow(owner, "account_banned", state.ReturnRefusalCode, refusal.text, null, true, state.HeroName);
    }) { name = "character-contact-support" };
    contactSupport.AddToClassList("entry-button");
    contactSupport.AddToClassList("entry-character-contact-support");
    // The button stays hidden until Refresh finds ShowContactSupport true.
    contactSupport.style.display = DisplayStyle.None;
    actions.Add(contactSupport);
    FrontDoorForms.Decorate(contactSupport, false);
    localization.Bind(contactSupport, () => contactSupport.tooltip = SupportContact.ButtonLabel());
    enter = new Button(() => { state.Enter(); refresh(); }) { name = "character-enter" };
    enter.AddToClassList("entry-button"); actions.Add(enter);
    FrontDoorForms.Decorate(enter, true);
    localization.Bind(enter, () => FrontDoorSource.L("ui.frontdoor.character.enter", "Enter world"));
    root.RegisterCallback<AttachToPanelEvent>(evt =>
    {
      // Only attach and detach of the root itself are handled. The featureSubscribed flag keeps at
      // most one Refresh handler on the static event, however often the root is reattached.
      if (evt.target != root) return;
      if (!featureSubscribed) FeatureStateReader.Changed += Refresh;
      featureSubscribed = true;
      Refresh();
    });
    root.RegisterCallback<DetachFromPanelEvent>(evt =>
    {
      if (evt.target != root) return;
      if (featureSubscribed) FeatureStateReader.Changed -= Refresh;
      featureSubscribed = false;
    });
    // A root that is already on a panel will not raise the attach event again, so it subscribes
    // here. Refresh is not called at this point.
    if (root.panel != null)
    {
      FeatureStateReader.Changed += Refresh;
      featureSubscribed = true;
    }
  }
  public void Refresh()
  {
    // Density falls back to 1 without a panel and is clamped to at least 0.01, which prevents
    // division by zero. For example, density 2 gives a detail font of ceil(16/2) = 8, and density
    // 0.5 gives 32.
    var density = Mathf.Max(0.01f, root.panel?.scaledPixelsPerPoint ?? 1f);
    var detailFont = Mathf.Ceil(16f / density);
    root.style.display = state.FormOpen ? DisplayStyle.None : DisplayStyle.Flex;
    gems.text = string.Format(FrontDoorSource.L("ui.frontdoor.character.gems.balance", "{0} gems"), state.HeroGems);
    // The message is picked by priority: the waiting message first, then the slot refusal, then
    // the general refusal, else empty. An empty message hides the line.
    refusal.text = state.Pending
      ? FrontDoorSource.L("ui.difficulty.status.waiting", "Waiting for server...")
      : !string.IsNullOrEmpty(state.SlotRefusal) ? FrontDoorCharacterCreate.RefusalText(state.SlotRefusal)
      : !string.IsNullOrEmpty(state.Refusal) ? FrontDoorCharacterCreate.RefusalText(state.Refusal) : "";
    refusal.style.display = string.IsNullOrEmpty(refusal.text) ? DisplayStyle.None : DisplayStyle.Flex;
    // While a request is pending the error class is removed, so the waiting message is not styled
    // as an error.
    refusal.EnableInClassList("entry-status-error", !state.Pending);
    for (var index = 0; index < slots.Length; index++)
    {
      var occupied = index < state.Heroes.Count;
      // A slot is locked when it has no hero and lies at or beyond UnlockedSlots. It is
      // capacity-locked when no more hero slots are available either, and then its status is
      // hidden. With 1 hero and 2 unlocked slots, slot 1 reads "New hero" and slots 2–3 are
      // locked.
      var locked = !occupied && index >= state.UnlockedSlots;
      var capacityLocked = locked && !state.HeroSlotsAvailable;
      // Each locked slot gets one coming-soon notice. The notice is disposed and removed as soon
      // as the slot unlocks.
      if (locked && slotNotices[index] == null)
        slots[index].Add(slotNotices[index] = new ComingSoonView("hero_slots_v1", () => state.FeatureMessage, null));
      else if (!locked && slotNotices[index] != null)
      {
        slotNotices[index].Dispose(); slotNotices[index].RemoveFromHierarchy(); slotNotices[index] = null;
      }
      slotNotices[index]?.Refresh();
      var hero = occupied ? state.Heroes[index] : null;
      slotNames[index].text = occupied
        ? (string.IsNullOrEmpty(hero.Name) ? FrontDoorSource.L("ui.frontdoor.character.yours", "Your hero") : hero.Name)
        : FrontDoorSource.L(locked ? "ui.frontdoor.character.locked" : "ui.frontdoor.character.new", locked ? "Locked" : "New hero");
      var slotState = occupied
        ? (hero.Class.HasValue ? ClassName(hero.Class.Value) : FrontDoorSource.L("ui.frontdoor.character.ready", "Ready"))
        : capacityLocked ? ""
        : locked ? (state.HasHero
        ? string.Format(FrontDoorSource.L(LockedDetailKey(true), "Unlock for {0} gems"), state.SlotPrice)
        : FrontDoorSource.L(LockedDetailKey(false), "Create a hero first."))
        : FrontDoorSource.L("ui.frontdoor.character.create", "Create hero");
      // The level is appended after the class or "Ready" text.
      if (occupied && hero.Level.HasValue) slotState += " · " + ProgressionFormat.Level(hero.Level.Value);
      slotStatuses[index].text = slotState;
      slotStatuses[index].style.display = capacityLocked ? DisplayStyle.None : DisplayStyle.Flex;
      // Only the low two bits of League count: 1 shows SF, 2 shows HC and 3 shows both. For
      // example, League 7 masks to 3 and shows "SF·HC". An empty slot counts as 0, which hides the
      // label.
      var league = (hero?.League ?? 0) & 3;
      slotLeagues[index].text = league == 3 ? "SF·HC" : league == 2 ? "HC" : league == 1 ? "SF" : "";
      slotLeagues[index].style.display = league == 0 ? DisplayStyle.None : DisplayStyle.Flex;
      slots[index].EnableInClassList("entry-character-locked", locked);
      slots[index].EnableInClassList("entry-create-selected", occupied && state.SelectedIndex == index);
      // An unlocked slot needs only CanChoose. A locked slot also needs free hero slots, at least
      // one hero and a selected hero with a positive Id.
      slots[index].SetEnabled(state.CanChoose && (!locked || state.HeroSlotsAvailable && state.HasHero && state.Heroes[state.SelectedIndex].Id > 0));
      MenuTextStyles.SetFontSize(slotNames[index], 24f, detailFont);
      MenuTextStyles.SetFontSize(slotStatuses[index], 16f, detailFont);
      MenuTextStyles.SetFontSize(slotLeagues[index], 16f, detailFont);
      int? selectedClass = hero?.Class;
      int slotClass = selectedClass ?? -1;
      // A preview appears only for occupied slots whose class indexes into ClassesCatalog.Names.
      // Slot 0's icon follows the same rule.
      var showHero = occupied && slotClass >= 0 && slotClass < ClassesCatalog.Names.Length;
      if (index == 0)
        firstIcon.style.display = showHero ? DisplayStyle.Flex : DisplayStyle.None;
      if (!showHero)
      {
        heroes[index]?.RemoveFromHierarchy(); heroes[index] = null; shownClasses[index] = -1;
      }
      else if (heroes[index] == null || shownClasses[index] != slotClass || shownBodies[index] != hero.BodySkin || shownWeapons[index] != hero.WeaponSkin)
      {
        heroes[index]?.RemoveFromHierarchy();
        // The new preview is inserted as the first child, so the labels added later stay above it
        // in drawing order.
        heroes[index] = new FrontDoorHeroPreview(owner, slotClass, hero.BodySkin, hero.WeaponSkin) { name = index == 0 ? "character-hero" : "character-hero-" + index };
        heroes[index].AddToClassList("entry-slot-hero"); slots[index].Insert(0, heroes[index]);
        shownClasses[index] = slotClass; shownBodies[index] = hero.BodySkin; shownWeapons[index] = hero.WeaponSkin;
      }
    }
    MenuTextStyles.SetFontSize(gems, 24f, detailFont);
    MenuTextStyles.SetFontSize(refusal, 16f, detailFont);
    MenuTextStyles.SetFontSize(notice, 22f, detailFont);
    MenuTextStyles.SetFontSize(enter, 24f, detailFont);
    var touchFloor = UiScale.TouchFloor(density);
    var showContactSupport = state.ShowContactSupport;
    contactSupport.style.display = showContactSupport ? DisplayStyle.Flex : DisplayStyle.None;
    if (showContactSupport)
    {
      MenuTextStyles.SetFontSize(contactSupport, 22f, detailFont);
      contactSupport.style.minHeight = Mathf.Max(56f, touchFloor);
      contactSupport.style.minWidth = touchFloor;
      contactSupport.SetEnabled(true);
    }
    // The enter button is at least 56 high, or ceil(49/density) when that is larger; density 0.5
    // gives 98.
    enter.style.minHeight = Mathf.Max(56f, Mathf.Ceil(49f / density));
    enter.SetEnabled(state.CanChoose && state.HasHero);
  }
  /// <summary>
  /// The key is "class." plus the lowercased catalog name. ClassName falls back to the raw catalog
  /// name when no translation exists.
  /// </summary>
  public static string ClassKey(int index) => "class." + ClassesCatalog.Names[index].ToLowerInvariant();
  public static string ClassName(int index) => FrontDoorSource.L(ClassKey(index), ClassesCatalog.Names[index]);
  public static string EnterNoticeKey(bool hasHero) => hasHero
    ? "ui.frontdoor.character.one.online"
    : "ui.frontdoor.character.enter.first";
  public static string LockedDetailKey(bool hasHero) => hasHero
    ? "ui.frontdoor.character.unlock"
    : "ui.frontdoor.character.unlock.first";
}
public sealed class FrontDoorHeroPreview : VisualElement
{
  /// <summary>
  /// Stacks three images in child order: left weapon, body and right weapon. The catalog name must
  /// match a SkinBookClass member or Enum.Parse throws. The level table covers class indices 0–3. A
  /// skin of 0 or less is replaced by a negative default: class 1 maps to level 3, giving armor
  /// -301 and weapon -302.
  /// </summary>
  public FrontDoorHeroPreview(ObjectHelper owner, int selectedClass, int armorSkin = 0, int weaponSkin = 0)
  {
    pickingMode = PickingMode.Ignore;
    var resolver = new SkinBookSpriteResolver(owner);
    var skinClass = (SkinBookClass)Enum.Parse(typeof(SkinBookClass), ClassesCatalog.Names[selectedClass]);
    var level = new[] { 1, 3, 2, 4 }[selectedClass];
    var armor = armorSkin > 0 ? armorSkin : -(level * 100 + 1);
    var weapon = weaponSkin > 0 ? weaponSkin : -(level * 100 + 2);
    Sprite[] sprites =
    {
      resolver.GetWeaponLeftSprite(weapon, skinClass),
      resolver.GetBodyPreviewSprite(armor),
      resolver.GetWeaponRightSprite(weapon, skinClass)
    };
    for (var part = 0; part < sprites.Length; part++)
    {
      var image = new Image { name = "hero-layer-" + part, sprite = sprites[part], scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
      image.AddToClassList("entry-create-hero-layer"); Add(image);
    }
  }
}
