/*
 * Builds and drives the skills screen as a UI Toolkit view: a level-ordered unlock path of the
 * player's class skills and every rune, where tapping a node opens a popup to equip, move, unequip
 * or attach runes. New state arrives through Apply, which stores it, advances any running move and
 * rebuilds everything with Render. Edits are checked first, most by validating a copied build with
 * SkillBuildCatalog.ValidateBuild, and are then sent as requests through the SkillsScreenActions
 * callbacks rather than applied here. The open popup is tracked as a node key in _open, so it
 * survives rebuilds. Moving a skill chains requests across Apply calls: unequip, equip in the
 * target slot, then restore its rune.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Owns the handlers it registers on the document, so call Dispose before dropping the view to
/// remove the close, refresh, popup and root handlers.
/// </summary>
public sealed class SkillsPanelView : IDisposable
{
    public VisualElement Root { get; }
    public VisualElement Window { get; }

    /// <summary>
    /// Horizontal space in pixels that the level marker math sets aside at the left of the tree,
    /// before the first level column; see PlaceMarker in RenderPath.
    /// </summary>
    private const float UnlockLabelWidth = 190f;

    /// <summary>
    /// Undo actions for handlers bound in BindClick and Setup; Dispose runs them and then clears
    /// the list.
    /// </summary>
    private readonly List<Action> _release = new List<Action>();
    /// <summary>
    /// Key of the path node whose popup is open, in PathNode.Key form such as "skill-12", or null.
    /// It is kept across rebuilds and dropped by RenderPath when no node matches it.
    /// </summary>
    private string _open;
    /// <summary>
    /// Positions the current popup card. AddPopup rebuilds it, and every RenderPath first sets it
    /// to null, so geometry callbacks from older elements do nothing.
    /// </summary>
    private Action _placePopup;
    private readonly SkillsScreenActions _actions;
    /// <summary>
    /// Starts as an empty state, so Apply can compare PlayerClass before the first real state
    /// arrives.
    /// </summary>
    private SkillsScreenState _state = new SkillsScreenState();
    /// <summary>
    /// Skill being moved between slots, or 0 when no move is running. _moveSlot is its target, and
    /// _moveRune is the rune to put back once the skill lands.
    /// </summary>
    private int _moveSkill;
    private int _moveSlot;
    /// <summary>
    /// State revision seen when the last move request was sent; ContinueMove waits until a
    /// different revision arrives.
    /// </summary>
    private int _moveRevision;
    private SkillModifierId _moveRune;
    /// <summary>
    /// Minimum width and height for buttons this view creates. SetViewport replaces it with
    /// UiScale.TouchFloor for the current scale.
    /// </summary>
    private float _minimumTarget = 52f;
    /// <summary>
    /// Negative until the first Refit, so that call only records the scale and text factor without
    /// rebuilding.
    /// </summary>
    private float _fitScale = -1f;
    private float _fitText;

    /// <summary>
    /// Expects the document to contain skills-screen with skills-window, skills-header,
    /// skills-title, skills-close, skills-refresh, skills-unlock-content, skills-legend,
    /// skills-status and skills-summary. It renders once with the empty initial state, before any
    /// Apply.
    /// </summary>
    public SkillsPanelView(VisualElement document, SkillsScreenActions actions)
    {
        Root = document.Q<VisualElement>("skills-screen");
        Window = Root.Q<VisualElement>("skills-window");
        _actions = actions;
        BindClick(B("close"), () => _actions.Close?.Invoke());
        BindClick(B("refresh"), () => _actions.Refresh?.Invoke());
        Setup();
        InventoryPresentation.BindFlowClose(B("close"), null);
        PanelWindowSizing.Header(Root.Q("skills-header"));
        PanelWindowSizing.HeaderHelp(Root.Q<Label>("skills-title"), "tutorial_skills");
        MenuTextStyles.Attach(Root);
        // Every pointer, click and key event that reaches Root stops there, so elements above the
        // screen in the hierarchy never receive input meant for it. Dispose removes these four
        // handlers.
        Root.RegisterCallback<PointerDownEvent>(StopPointerDownEvent);
        Root.RegisterCallback<PointerUpEvent>(StopPointerUpEvent);
        Root.RegisterCallback<ClickEvent>(StopClickEvent);
        Root.RegisterCallback<KeyDownEvent>(StopKeyDownEvent);
        Render();
    }

    /// <summary>
    /// Registers the window-wide click that closes the popup and the content geometry callback that
    /// re-places it, recording an undo for each in _release.
    /// </summary>
    private void Setup()
    {
        Window.RegisterCallback<ClickEvent>(ClosePopup);
        _release.Add(() => Window.UnregisterCallback<ClickEvent>(ClosePopup));
        VisualElement host = Root.Q("skills-unlock-content");
        host.RegisterCallback<GeometryChangedEvent>(PlaceOpenPopup);
        _release.Add(() => host.UnregisterCallback<GeometryChangedEvent>(PlaceOpenPopup));
    }

    /// <summary>
    /// Any click in the window that reaches this handler closes an open popup, except clicks on
    /// buttons: a path stone toggles _open itself, and choice buttons act on their own. Clicks
    /// inside the card never arrive, because AddPopup stops them.
    /// </summary>
    private void ClosePopup(ClickEvent evt)
    {
        if (_open == null || evt.target is UnityEngine.UIElements.Button)
        {
            return;
        }
        _open = null;
        Render();
    }

    /// <summary>
    /// Rebuilds the whole screen from _state and the local fields, with no partial update, so every
    /// change to _open, a move or the fit calls this. FinishText runs last so it also covers the
    /// labels just created.
    /// </summary>
    private void Render()
    {
        RenderStatus(SkillsScreenText.L("screen.hint"));
        VisualElement legend = Root.Q("skills-legend");
        // Clearing first keeps the three legend entries from piling up on each render.
        legend.Clear();
        AddLegend(legend, true, true, SkillsScreenText.L("screen.equipped"));
        AddLegend(legend, false, true, SkillsScreenText.L("screen.readyToEquip"));
        AddLegend(legend, false, false, SkillsScreenText.L("v3.filter.locked"));
        RenderPath();
        FinishText();
    }

    private static void AddLegend(VisualElement legend, bool equipped, bool ready, string text)
    {
        VisualElement item = Box("skills-legend-item");
        legend.Add(item);
        VisualElement swatch = Box("skills-legend-swatch");
        Mark(swatch, equipped, ready);
        item.Add(swatch);
        item.Add(Text(text, "skills-legend-text"));
    }

    /// <summary>
    /// Short caption under a path stone. Locked nodes show their unlock level. Ready runes show the
    /// skill they sit on, or a ready text. Ready skills show their slot name (slot 4 gives the
    /// second support slot), or ready.
    /// </summary>
    private string StateText(PathNode node)
    {
        if (!node.Ready)
        {
            return SkillsScreenText.Format("screen.level", node.Level);
        }
        if (node.SkillId == 0)
        {
            return node.Equipped ? SkillsScreenText.SkillName(node.Owner) : SkillsScreenText.L("screen.ready");
        }
        return node.Equipped ? SlotName(node.Slot) : SkillsScreenText.L("screen.ready");
    }

    /// <summary>
    /// Entry point for new state. A change of player class drops the open popup and any move, since
    /// their keys and skill ids belong to the old class. ContinueMove runs before Render, so the
    /// status and close button reflect whether a move is still going.
    /// </summary>
    public void Apply(SkillsScreenState state)
    {
        bool changed = _state.PlayerClass != state.PlayerClass;
        _state = state;
        if (changed) ResetLocal();
        ContinueMove();
        Render();
    }

    /// <summary>
    /// Only the move id is cleared. _moveSlot, _moveRune and _moveRevision keep old values, which
    /// are read only while _moveSkill is non-zero.
    /// </summary>
    private void ResetLocal()
    {
        _open = null;
        _moveSkill = 0;
    }

    /// <summary>
    /// Six slots: three attack slots (0-2), then three support slots (3-5). Without a build this
    /// returns a new array of six zeros, so every slot reads as empty and writes to that array go
    /// nowhere.
    /// </summary>
    private int[] Slots => _state.HasBuild ? _state.Build.SkillIds : new int[6];

    /// <summary>
    /// One stone on the unlock path. It is either a skill (SkillId non-zero, Branch 0 attack or 1
    /// support) or a rune (SkillId 0, Branch 2, Owner is the skill carrying it or 0).
    /// </summary>
    private sealed class PathNode
    {
        public int Level;
        public int SkillId;
        public int Branch;
        public int Owner;
        public SkillModifierId Rune;
        public string Name;
        public bool Ready;
        /// <summary>
        /// -1 means the skill is in no slot; rune nodes leave it at -1.
        /// </summary>
        public int Slot = -1;
        /// <summary>
        /// A skill counts as equipped when it sits in a slot, and a rune when some skill owns it.
        /// </summary>
        public bool Equipped => SkillId == 0 ? Owner != 0 : Slot >= 0;
        /// <summary>
        /// Identity used for _open and the stone button name, kept distinct for skills and runes,
        /// for example "skill-12" or "modifier-Area".
        /// </summary>
        public string Key => SkillId == 0 ? "modifier-" + Rune : "skill-" + SkillId;
    }

    private bool SkillReady(int id)
    {
        return SkillBuildCatalog.IsSkillUnlocked(id, _state.Context);
    }

    private bool RuneReady(SkillModifierId id)
    {
        return SkillBuildCatalog.IsModifierUnlocked(id, _state.Context);
    }

    /// <summary>
    /// Id 0 is excluded because 0 marks empty slots, and IndexOf would otherwise return the first
    /// empty slot.
    /// </summary>
    private int SlotOf(int id)
    {
        return id != 0 ? Array.IndexOf(Slots, id) : -1;
    }

    /// <summary>
    /// Slots below 3 are attack slots; FirstSlot gives the first index of each group.
    /// </summary>
    private static bool MainSlot(int slot) { return slot < 3; }
    private static bool MainSkill(int id)
    {
        return SkillBuildCatalog.TryGetSkill(id, out SkillBuildEntry skill) && skill.Category == SkillBarCategory.Main;
    }
    private static int FirstSlot(bool main) { return main ? 0 : 3; }

    private IEnumerable<SkillBuildEntry> ClassSkills => SkillBuildCatalog.Skills
        .Where(s => s.PlayerClass == _state.PlayerClass)
        .OrderBy(s => s.UnlockLevel);

    private int EquippedCount => Slots.Count(id => id != 0);
    /// <summary>
    /// Counts bindings with a rune set; the summary and the rune lane show it against a cap of 3.
    /// </summary>
    private int RuneCount => _state.HasBuild ? _state.Build.Modifiers.Count(b => b.ModifierId != 0) : 0;

    /// <summary>
    /// Numbers slots within their group: slot 0 is attack 1, and slot 5 is support 3 (5 % 3 + 1).
    /// </summary>
    private string SlotName(int slot)
    {
        return SkillsScreenText.Format("screen.slotName", SkillsScreenText.L(MainSlot(slot) ? "screen.attack" : "screen.support"), slot % 3 + 1);
    }

    /// <summary>
    /// Unknown runes report level 0.
    /// </summary>
    private static int RuneLevel(SkillModifierId id)
    {
        return SkillBuildCatalog.TryGetModifier(id, out SkillModifierDefinition rune) ? rune.UnlockLevel : 0;
    }

    /// <summary>
    /// The rune bound to an equipped skill, or None when the skill has no binding or sits in no
    /// slot.
    /// </summary>
    private SkillModifierId AcceptedRune(int id)
    {
        return TryExistingBinding(id, out int slot) ? _state.Build.Modifiers[slot].ModifierId : SkillModifierId.None;
    }

    /// <summary>
    /// Returns the skill id of the first binding holding this rune, or 0 when no binding holds it
    /// or there is no build.
    /// </summary>
    private int RuneOwner(SkillModifierId rune)
    {
        if (!_state.HasBuild || rune == SkillModifierId.None)
        {
            return 0;
        }

        foreach (SkillModifierBinding binding in _state.Build.Modifiers)
        {
            if (binding.ModifierId == rune)
            {
                return binding.SkillId;
            }
        }
        return 0;
    }

    /// <summary>
    /// Finds the binding index already carrying a rune for this skill. Only equipped skills
    /// qualify. On failure slot is 0, so callers must check the result.
    /// </summary>
    private bool TryExistingBinding(int skillId, out int slot)
    {
        slot = 0;
        if (!_state.HasBuild || skillId == 0 || !_state.Build.SkillIds.Contains(skillId))
        {
            return false;
        }

        for (int i = 0; i < _state.Build.Modifiers.Length; i++)
        {
            if (_state.Build.Modifiers[i].SkillId == skillId && _state.Build.Modifiers[i].ModifierId != SkillModifierId.None)
            {
                slot = i;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Index where a rune for this skill would go: its existing binding if it has one, otherwise
    /// the first binding with neither a rune nor a skill set. A binding that holds a skill id but
    /// no rune is not treated as free.
    /// </summary>
    private bool TryBindingSlot(int skillId, out int slot)
    {
        if (TryExistingBinding(skillId, out slot))
        {
            return true;
        }
        if (!_state.HasBuild || skillId == 0 || !_state.Build.SkillIds.Contains(skillId))
        {
            return false;
        }

        for (int i = 0; i < _state.Build.Modifiers.Length; i++)
        {
            if (_state.Build.Modifiers[i].ModifierId == SkillModifierId.None && _state.Build.Modifiers[i].SkillId == 0)
            {
                slot = i;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Rejects a null copy and any validation error.
    /// </summary>
    private bool Valid(SkillBuildData candidate)
    {
        return candidate != null && SkillBuildCatalog.ValidateBuild(candidate, _state.Context) == SkillBuildValidationError.None;
    }

    /// <summary>
    /// Dry run of putting id in slot on a copy of the build; id 0 unequips. Bindings of the skill
    /// being replaced are cleared first, since its rune cannot stay on a skill that leaves the
    /// slot, and the copy must then validate. Returns false when edits are blocked or the slot
    /// already holds id.
    /// </summary>
    private bool CanEquip(int slot, int id)
    {
        if (!_state.CanChange || Slots[slot] == id)
        {
            return false;
        }

        SkillBuildData candidate = _state.CopyBuild();
        int old = candidate.SkillIds[slot];
        candidate.SkillIds[slot] = id;
        for (int i = 0; i < candidate.Modifiers.Length; i++)
        {
            if (candidate.Modifiers[i].SkillId == old)
            {
                candidate.Modifiers[i] = default(SkillModifierBinding);
            }
        }
        return Valid(candidate);
    }

    /// <summary>
    /// Checks again at click time, because the state may have changed since the popup was drawn.
    /// </summary>
    private void Equip(int slot, int id)
    {
        if (CanEquip(slot, id))
        {
            _actions.ChangeSkill?.Invoke(slot, id);
        }
    }

    /// <summary>
    /// True from Move until ContinueMove ends the chain; the close button stays disabled meanwhile.
    /// </summary>
    public bool Moving => _moveSkill != 0;

    /// <summary>
    /// Abandons the chain locally only. Requests already sent are not undone, so a skill that was
    /// already unequipped stays out of its slot.
    /// </summary>
    public void CancelMove()
    {
        if (_moveSkill == 0)
        {
            return;
        }
        _moveSkill = 0;
        Render();
    }

    /// <summary>
    /// Validates the final build of a move as one step: the skill leaves its old slot and lands in
    /// the target, and the bindings of both the displaced and the moved skill are cleared.
    /// ContinueMove adds the rune back later. Only one move may run at a time, and only equipped
    /// skills can move.
    /// </summary>
    private bool CanMove(int slot, int id)
    {
        int from = SlotOf(id);
        if (!_state.CanChange || _moveSkill != 0 || from < 0 || from == slot)
        {
            return false;
        }

        SkillBuildData candidate = _state.CopyBuild();
        int old = candidate.SkillIds[slot];
        candidate.SkillIds[from] = 0;
        candidate.SkillIds[slot] = id;
        for (int i = 0; i < candidate.Modifiers.Length; i++)
        {
            if (candidate.Modifiers[i].SkillId == old || candidate.Modifiers[i].SkillId == id)
            {
                candidate.Modifiers[i] = default(SkillModifierBinding);
            }
        }
        return Valid(candidate);
    }

    /// <summary>
    /// Starts a move as separate requests. It records the target, the rune the skill carries and
    /// the current revision, then asks to empty the source slot; ContinueMove does the rest when
    /// newer state arrives. For example, skill 12 in slot 0 moving to slot 2 sends ChangeSkill(0,
    /// 0) now.
    /// </summary>
    private void Move(int slot, int id)
    {
        if (!CanMove(slot, id))
        {
            return;
        }

        _moveSkill = id;
        _moveSlot = slot;
        _moveRune = AcceptedRune(id);
        _moveRevision = _state.Revision;
        // SlotOf is read before the request is sent, while the skill still sits in its source
        // slot.
        _actions.ChangeSkill?.Invoke(SlotOf(id), 0);
        Render();
    }

    /// <summary>
    /// Advances a move one step per new accepted revision. It waits while a request is pending or
    /// the revision is unchanged, and a rejected result or a missing build ends the move. If the
    /// skill is out of every slot, it is equipped in the target slot and _moveSkill is set again,
    /// so the next revision finds it slotted and restores the remembered rune. Continuing the
    /// example, it sends ChangeSkill(2, 12), then on the next revision SetRune(12, rune).
    /// </summary>
    private void ContinueMove()
    {
        if (_moveSkill == 0 || _state.Pending)
        {
            return;
        }
        bool accepted = _state.HasBuild &&
                        (_state.Result == "ready" || _state.Result == "saved" || _state.Result == "unchanged");
        if (accepted && _state.Revision == _moveRevision)
        {
            return;
        }

        int skill = _moveSkill;
        _moveSkill = 0;
        // Recording the revision here makes the next wait compare against the state this request
        // is sent from.
        _moveRevision = _state.Revision;
        if (!accepted)
        {
            return;
        }
        if (SlotOf(skill) < 0)
        {
            // If the target slot can no longer take the skill, the move ends with the skill
            // unequipped.
            if (!CanEquip(_moveSlot, skill))
            {
                return;
            }
            _moveSkill = skill;
            _actions.ChangeSkill?.Invoke(_moveSlot, skill);
            return;
        }
        if (_moveRune != SkillModifierId.None && CanRune(skill, _moveRune))
        {
            SetRune(skill, _moveRune);
        }
    }

    /// <summary>
    /// Dry run for attaching rune to skillId, or for removing it when rune is None. Removal only
    /// needs an existing binding. Attaching needs a binding slot and a candidate build that
    /// validates. Picking the rune already on the skill returns false.
    /// </summary>
    private bool CanRune(int skillId, SkillModifierId rune)
    {
        if (!_state.CanChange || AcceptedRune(skillId) == rune)
        {
            return false;
        }
        if (rune == SkillModifierId.None)
        {
            return TryExistingBinding(skillId, out _);
        }
        if (!TryBindingSlot(skillId, out int slot))
        {
            return false;
        }

        SkillBuildData candidate = _state.CopyBuild();
        candidate.Modifiers[slot] = new SkillModifierBinding(rune, skillId);
        return Valid(candidate);
    }

    /// <summary>
    /// Sends one modifier change. Removal clears the binding to (None, 0). Attaching writes (rune,
    /// skillId) into the slot chosen by TryBindingSlot, which replaces the skill's current rune if
    /// it has one.
    /// </summary>
    private void SetRune(int skillId, SkillModifierId rune)
    {
        if (!CanRune(skillId, rune))
        {
            return;
        }

        if (rune == SkillModifierId.None)
        {
            if (TryExistingBinding(skillId, out int slot))
            {
                _actions.ChangeModifier?.Invoke(slot, SkillModifierId.None, 0);
            }
            return;
        }

        if (TryBindingSlot(skillId, out int target))
        {
            _actions.ChangeModifier?.Invoke(target, rune, skillId);
        }
    }

    /// <summary>
    /// Text explaining why a rune cannot go on a skill, or an empty string when it can. Checks run
    /// in order: not unlocked, not allowed for the skill, already on this skill, on another skill,
    /// no free binding. Callers compare the result with the empty string.
    /// </summary>
    private string RuneBlock(int skillId, SkillModifierId rune)
    {
        if (!RuneReady(rune))
        {
            return SkillsScreenText.Format("screen.level", RuneLevel(rune));
        }
        if (!SkillBuildCatalog.AllowsModifier(skillId, rune))
        {
            return SkillsScreenText.L("screen.notForSkill");
        }
        int owner = RuneOwner(rune);
        if (owner == skillId)
        {
            return SkillsScreenText.L("screen.equipped");
        }
        if (owner != 0)
        {
            return SkillsScreenText.Format("screen.onSkill", SkillsScreenText.SkillName(owner));
        }
        return TryBindingSlot(skillId, out _) ? "" : SkillsScreenText.L("screen.runesFull");
    }

    // States use text plus a check/lock, not colour alone.
    // Path nodes stay compact; detail and actions open in a local popup.
    private void RenderStatus(string hint)
    {
        // State counts as success only with no pending request, a build, and one of the three
        // accepted result strings, the same test ContinueMove uses. Success shows the hint;
        // anything else shows SkillsScreenText.Status.
        bool success = !_state.Pending && _state.HasBuild &&
                       (_state.Result == "ready" || _state.Result == "saved" || _state.Result == "unchanged");
        string text = success ? hint : SkillsScreenText.Status(_state);
        if (success && _state.Rebirth > 0)
        {
            text = SkillsScreenText.Format("screen.rebirthAll", _state.Rebirth) + " " + hint;
        }
        Set("status", text);
        // The error style appears only for a settled failure, not while a request is pending.
        Root.Q("skills-status").EnableInClassList("skills-error", !success && !_state.Pending);
        B("refresh").text = SkillsScreenText.L("refresh");
        B("refresh").SetEnabled(true);
        B("close").tooltip = SkillsScreenText.L("close");
        // Closing is blocked mid-move, so the chain of requests is not left halfway.
        B("close").SetEnabled(!Moving);

        Set("title", SkillsScreenText.L("v3.title"));
        // The caps shown are fixed: six skill slots and three runes.
        Set("summary", SkillsScreenText.Format("screen.summary", EquippedCount, 6, RuneCount, 3));
    }

    /// <summary>
    /// Element lookups add the skills- prefix, so B("close") finds skills-close.
    /// </summary>
    private Button B(string name) { return Root.Q<Button>("skills-" + name); }
    private void Set(string name, string text) { Root.Q<Label>("skills-" + name).text = text; }
    private static void Show(VisualElement element, bool visible) { element.EnableInClassList("skills-hidden", !visible); }
    /// <summary>
    /// Sprites come from a shared atlas cache. When its instance is null these return null, and
    /// Icon leaves the element without art.
    /// </summary>
    private static Sprite SkillGlyph() { return list_of_resourcesDB.instance?.getCachedSpriteFromUi2Atlas("items_glyph_skill"); }
    private static Sprite LockGlyph() { return list_of_resourcesDB.instance?.getCachedSpriteFromUi2Atlas("inventory_pilot_lock"); }
    private static Sprite CheckGlyph() { return list_of_resourcesDB.instance?.getCachedSpriteFromUi2Atlas("inventory_pilot_check"); }

    /// <summary>
    /// Maps each listed rune to its atlas sprite; any other id gets no icon.
    /// </summary>
    private static Sprite RuneIcon(SkillModifierId rune)
    {
        string atlas = rune == SkillModifierId.Area ? "rune_area" : rune == SkillModifierId.Chain ? "rune_chain" :
            rune == SkillModifierId.Lingering ? "rune_lingering" : rune == SkillModifierId.Heavy ? "rune_heavy" :
            rune == SkillModifierId.Long ? "rune_long" : rune == SkillModifierId.Leech ? "rune_leech" : rune == SkillModifierId.Pulse ? "rune_pulse" : null;
        return atlas == null ? null : list_of_resourcesDB.instance?.getCachedSpriteFromUi2Atlas(atlas);
    }

    /// <summary>
    /// Labels ignore picking, so taps on a stone or choice land on the enclosing button.
    /// </summary>
    private static Label Text(string text, string css)
    {
        Label label = new Label(text) { enableRichText = false, pickingMode = PickingMode.Ignore };
        label.AddToClassList(css);
        return label;
    }

    private static VisualElement Icon(Sprite sprite, string css)
    {
        VisualElement element = new VisualElement { pickingMode = PickingMode.Ignore };
        element.AddToClassList(css);
        if (sprite != null)
        {
            AtlasIcon.Set(element, sprite);
        }
        return element;
    }

    private static VisualElement Box(string css, string name = null)
    {
        VisualElement element = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
        element.AddToClassList(css);
        return element;
    }

    /// <summary>
    /// Every button created here gets the current touch floor as its minimum size; SetViewport
    /// updates existing buttons when the floor changes.
    /// </summary>
    private Button Button(string name, string text, Action action, string css)
    {
        Button element = new Button(action) { name = "skills-" + name, text = text, enableRichText = false };
        element.style.minWidth = element.style.minHeight = _minimumTarget;
        element.AddToClassList("ll-btn"); element.AddToClassList("ll-v3-button"); element.AddToClassList("skills-button"); element.AddToClassList(css);
        return element;
    }

    /// <summary>
    /// Sets the equipped, ready (unlocked and not equipped) and locked classes and adds a check or
    /// lock badge; ready, unequipped elements get no badge. It adds a child on each call, so it
    /// suits freshly built elements.
    /// </summary>
    private static void Mark(VisualElement element, bool equipped, bool ready)
    {
        element.EnableInClassList("skills-state-equipped", equipped);
        element.EnableInClassList("skills-state-ready", ready && !equipped);
        element.EnableInClassList("skills-state-locked", !ready);
        if (equipped) element.Add(Icon(CheckGlyph(), "skills-badge-check"));
        else if (!ready) element.Add(Icon(LockGlyph(), "skills-badge-lock"));
    }

    /// <summary>
    /// Turns off rich text on every label and button under Root, including those from the document
    /// itself, so markup in localized or skill text shows literally.
    /// </summary>
    private void FinishText()
    {
        foreach (Label label in Root.Query<Label>().ToList())
        {
            label.enableRichText = false;
        }
        foreach (Button button in Root.Query<Button>().ToList())
        {
            button.enableRichText = false;
        }
    }

    /// <summary>
    /// Places the window in the safe area and raises the touch floor for the scale. It then
    /// rebuilds if the fit changed, applies the floor to all existing buttons, and lays out the
    /// close button and header again.
    /// </summary>
    public void SetViewport(Vector2 pixels, Rect safe, float scale)
    {
        PanelWindowSizing.PlacePixels(Window, safe, pixels, scale);
        // Buttons that Refit creates during a rebuild already pick up the new floor through
        // _minimumTarget.
        float floor = _minimumTarget = UiScale.TouchFloor(scale);
        Refit(scale, UiScale.TextFactor);
        foreach (Button button in Root.Query<Button>().ToList())
        {
            button.style.minWidth = button.style.minHeight = floor;
        }
        float close = InventoryPresentation.LayoutClose(B("close"), scale, 0f);
        VisualElement header = Root.Q("skills-header");
        PanelWindowSizing.Header(header, close);
    }

    /// <summary>
    /// Rebuilds only when the scale or text factor differs from the last call; the first call just
    /// records them and returns false. A rebuild recreates captions at their base size, so
    /// FitPathText measures them again.
    /// </summary>
    public bool Refit(float scale, float text)
    {
        bool changed = _fitScale >= 0f && (scale != _fitScale || text != _fitText);
        _fitScale = scale;
        _fitText = text;
        if (changed) Render();
        return changed;
    }

    public void ResetSelection()
    {
        ResetLocal();
    }

    /// <summary>
    /// Reports whether a popup was open and clears its key without re-rendering; the card stays
    /// drawn until the next Render.
    /// </summary>
    public bool ClosePopups()
    {
        if (_open == null)
        {
            return false;
        }
        _open = null;
        return true;
    }

    /// <summary>
    /// Rebuilds the unlock tree: a level axis of distinct unlock levels, three lanes (attack,
    /// support, runes) with one cell per level column, the player's level marker, the next-unlock
    /// footer and the open popup. A rebirth count above zero marks every level as passed and hides
    /// the marker and footer.
    /// </summary>
    private void RenderPath()
    {
        VisualElement content = Root.Q("skills-unlock-content");
        content.Clear();
        List<PathNode> nodes = new List<PathNode>();
        // Class skills go to lane 0 or 1 by category; runes all go to lane 2, whatever the class.
        foreach (SkillBuildEntry skill in ClassSkills)
            nodes.Add(new PathNode { Level = skill.UnlockLevel, SkillId = skill.SkillId, Branch = skill.Category == SkillBarCategory.Main ? 0 : 1, Name = SkillsScreenText.SkillName(skill.SkillId), Ready = SkillReady(skill.SkillId), Slot = SlotOf(skill.SkillId) });
        foreach (SkillModifierDefinition rune in SkillBuildCatalog.Modifiers)
            nodes.Add(new PathNode { Level = rune.UnlockLevel, Rune = rune.Id, Branch = 2, Name = SkillsScreenText.ModifierName(rune.Id), Ready = RuneReady(rune.Id), Owner = RuneOwner(rune.Id) });
        // Each distinct level is one column shared by all lanes; for example, unlock levels 1, 3,
        // 3 and 8 give columns [1, 3, 8].
        int[] levels = nodes.Select(n => n.Level).Distinct().OrderBy(l => l).ToArray();
        bool master = _state.Rebirth > 0;
        // The lowest-level locked node; nodes tied with it at that level all appear together in
        // the footer.
        PathNode next = nodes.Where(n => !n.Ready).OrderBy(n => n.Level).FirstOrDefault();
        Button openStone = null;
        PathNode open = null;

        VisualElement tree = Box("skills-unlock-tree", "skills-unlock-tree");
        content.Add(tree);
        VisualElement axis = Box("skills-unlock-axis");
        tree.Add(axis);
        foreach (int level in levels)
        {
            Label marker = Text(SkillsScreenText.Format("path.level", level), "skills-unlock-level");
            marker.EnableInClassList("skills-unlock-passed", master || level <= _state.Level);
            axis.Add(marker);
        }
        VisualElement lanes = Box("skills-unlock-lanes");
        tree.Add(lanes);
        for (int branch = 0; branch < 3; branch++)
        {
            List<PathNode> laneNodes = nodes.Where(n => n.Branch == branch).ToList();
            VisualElement lane = Box("skills-unlock-lane", "skills-unlock-lane-" + branch);
            lanes.Add(lane);
            VisualElement heading = Box("skills-unlock-heading");
            lane.Add(heading);
            Label header = Text(SkillsScreenText.L(branch == 0 ? "path.attack" : branch == 1 ? "path.support" : "v3.runes"),
                "skills-unlock-heading-title");
            header.AddToClassList("skills-unlock-branch-" + branch);
            heading.Add(header);
            // The rune lane counts runes in use, and skill lanes count equipped nodes, each
            // against a cap of 3.
            int inUse = branch == 2 ? RuneCount : laneNodes.Count(n => n.Equipped);
            int max = branch == 2 ? 3 : 3;
            Label count = Text(SkillsScreenText.Format("screen.inUse", inUse, max), "skills-unlock-count");
            count.name = "skills-unlock-count-" + branch;
            heading.Add(count);
            VisualElement track = Box("skills-unlock-track");
            lane.Add(track);
            // Column range of the lane's connecting line. Nodes at levels 3 and 8 with columns [1,
            // 3, 5, 8] give first 1 and last 3, so cells 1 to 3 get a line and cell 0 gets none.
            // An empty lane gets -1 and no line.
            int first = laneNodes.Count == 0 ? -1 : Array.IndexOf(levels, laneNodes.Min(n => n.Level));
            int last = laneNodes.Count == 0 ? -1 : Array.IndexOf(levels, laneNodes.Max(n => n.Level));
            for (int i = 0; i < levels.Length; i++)
            {
                VisualElement cell = Box("skills-unlock-cell");
                track.Add(cell);
                if (first >= 0 && i >= first && i <= last)
                {
                    VisualElement line = Box("skills-unlock-line");
                    line.EnableInClassList("skills-unlock-line-first", i == first);
                    line.EnableInClassList("skills-unlock-line-last", i == last);
                    line.EnableInClassList("skills-unlock-line-passed", master || levels[i] <= _state.Level);
                    cell.Add(line);
                }
                foreach (PathNode node in laneNodes.Where(n => n.Level == levels[i]))
                {
                    string key = node.Key;
                    // Tapping a stone toggles its popup and rebuilds. The key is a per-node local,
                    // so each lambda keeps its own.
                    Button stone = Button("unlock-" + key, "", () => { _open = _open == key ? null : key; Render(); }, "skills-node");
                    stone.tooltip = node.Name;
                    stone.Add(Icon(node.SkillId != 0 ? SkillsScreenText.SkillIcon(node.SkillId) : RuneIcon(node.Rune), "skills-node-art"));
                    Mark(stone, node.Equipped, node.Ready);
                    // An equipped skill carrying a rune shows that rune's icon as a small overlay.
                    SkillModifierId granted = node.SkillId != 0 ? AcceptedRune(node.SkillId) : SkillModifierId.None;
                    if (granted != SkillModifierId.None) stone.Add(Icon(RuneIcon(granted), "skills-node-rune"));
                    stone.EnableInClassList("skills-node-open", key == _open);
                    // The stone and node for the open key are kept for AddPopup after the loop.
                    if (key == _open) { openStone = stone; open = node; }
                    cell.Add(stone);
                    Label name = Text(node.Name, "skills-unlock-caption");
                    cell.Add(name);
                    FitPathText(name, 2);
                    Label state = Text(StateText(node), "skills-node-state");
                    state.EnableInClassList("skills-node-state-equipped", node.Equipped);
                    state.EnableInClassList("skills-node-state-locked", !node.Ready);
                    cell.Add(state);
                    FitPathText(state, 1);
                }
            }
        }

        if (!master)
        {
            VisualElement marker = Box("skills-unlock-marker", "skills-unlock-marker");
            tree.Add(marker);
            Label flag = Text(SkillsScreenText.Format("path.you", _state.Level), "skills-unlock-flag");
            tree.Add(flag);
            // reached counts columns at or below the player's level, and the marker sits that
            // fraction of the way across the area right of UnlockLabelWidth. For example, width
            // 790 with 4 columns and 2 reached gives 190 + 600 * 2 / 4 = 490.
            int reached = levels.Count(l => l <= _state.Level);
            void PlaceMarker(GeometryChangedEvent a)
            {
                float width = tree.layout.width;
                float usable = width - UnlockLabelWidth;
                float x = UnlockLabelWidth + (usable * reached / Math.Max(1, levels.Length));
                marker.style.left = x - 2;
                // The flag is placed only once it has a measured width; its own geometry callback
                // runs this again when it does.
                if (flag.layout.width > 0) flag.style.left = FlagLeft(x, flag.layout.width, width);
            }
            tree.RegisterCallback<GeometryChangedEvent>(PlaceMarker);
            flag.RegisterCallback<GeometryChangedEvent>(PlaceMarker);
        }

        // The footer names every locked node at the next level and shows how many levels remain,
        // never below 0.
        if (!master && next != null)
        {
            VisualElement footer = Box("skills-unlock-footer", "skills-unlock-next");
            content.Add(footer);
            footer.Add(Text(SkillsScreenText.L("path.next"), "skills-unlock-next-label"));
            footer.Add(Text(string.Join(" + ", nodes.Where(n => !n.Ready && n.Level == next.Level).Select(n => n.Name)),
                "skills-unlock-next-value"));
            footer.Add(Text(SkillsScreenText.Format("path.remaining", next.Level, Math.Max(0, next.Level - _state.Level)),
                "skills-unlock-remaining"));
        }
        // Cleared before building, so a closure from a previous popup never moves a detached card.
        _placePopup = null;
        if (open != null)
        {
            AddPopup(content, openStone, open);
            tree.RegisterCallback<GeometryChangedEvent>(PlaceOpenPopup);
        }
        else
        {
            // No node matched the key, for example after the class changed, so the popup state is
            // dropped.
            _open = null;
        }
    }

    /// <summary>
    /// Centres the flag on x but keeps it inside the tree. With x 490, flag 80 and tree 790 it
    /// returns 450; x 20 gives -20, clamped to 0. A flag wider than the tree is pinned to 0.
    /// </summary>
    public static float FlagLeft(float x, float flagWidth, float treeWidth) { return Mathf.Clamp(x - flagWidth / 2, 0f, Mathf.Max(0f, treeWidth - flagWidth)); }
    /// <summary>
    /// Puts the card 8 px below the icon when it fits in the room height, otherwise 8 px above,
    /// centres it on the icon horizontally, then clamps both axes inside the room. For example,
    /// icon yMax 300, card height 150 and room height 400 give 458 &gt; 400, so the card goes above
    /// at yMin - 158.
    /// </summary>
    public static Vector2 PopupPlace(Rect icon, Vector2 size, Vector2 room)
    {
        float y = icon.yMax + 8f + size.y <= room.y ? icon.yMax + 8f : icon.yMin - 8f - size.y;
        return new Vector2(Mathf.Clamp(icon.center.x - size.x / 2, 0f, Mathf.Max(0f, room.x - size.x)), Mathf.Clamp(y, 0f, Mathf.Max(0f, room.y - size.y)));
    }

    /// <summary>
    /// Shared handler for every geometry change that may move the popup; it does nothing when no
    /// popup is open.
    /// </summary>
    private void PlaceOpenPopup(GeometryChangedEvent evt)
    {
        _placePopup?.Invoke();
    }

    /// <summary>
    /// After each layout of the caption, shrinks its font in 0.5 px steps, not below 11 px, until
    /// the words wrap into at most lines rows and those rows fit between the label top and the lane
    /// bottom, leaving room for the siblings below. Text is measured at the current font size and
    /// scaled by s / size. The font is changed only when the result is smaller than the current
    /// size.
    /// </summary>
    private static void FitPathText(Label label, int lines)
    {
        label.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            float size = label.resolvedStyle.fontSize;
            float width = label.contentRect.width;
            // Skips layouts with no font size or width yet, and empty text; a later geometry event
            // tries again.
            if (float.IsNaN(size) || size <= 0f || !(width > 0f) || string.IsNullOrEmpty(label.text)) return;
            // Keeps a 4% margin inside the content width.
            float room = width * .96f;
            VisualElement lane = label.parent;
            while (lane != null && !lane.ClassListContains("skills-unlock-lane")) lane = lane.parent;
            // below adds up the height and top margin of every sibling after the label, such as
            // the state line under a caption.
            float below = 0;
            bool after = false;
            foreach (VisualElement child in label.parent.Children())
            {
                if (after) below += child.layout.height + child.resolvedStyle.marginTop;
                after |= child == label;
            }
            // Without an enclosing lane, the height limit is unbounded.
            float tall = lane == null ? float.MaxValue : lane.worldBound.yMax - label.worldBound.yMin - below;
            float line = label.MeasureTextSize("Ag", 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).y;
            // An unbreakable visible unit may shrink this bounded caption only to 11 px.
            float widest = label.text.Split(' ').Max(word => label.MeasureTextSize(word, 0, VisualElement.MeasureMode.Undefined,
                0, VisualElement.MeasureMode.Undefined).x);
            float target = size;
            // Greedy word wrap at size s: a word starts a new row when adding it to the current
            // row would exceed room. The first word on a row is always accepted, so a word that is
            // too wide still counts as one row.
            int Wrapped(float s)
            {
                int wrapped = 1;
                string rowText = "";
                foreach (string word in label.text.Split(' '))
                {
                    string candidate = rowText.Length == 0 ? word : rowText + " " + word;
                    if (rowText.Length == 0 || label.MeasureTextSize(candidate, 0, VisualElement.MeasureMode.Undefined,
                        0, VisualElement.MeasureMode.Undefined).x * s / size <= room) rowText = candidate;
                    else { wrapped++; rowText = word; }
                }
                return wrapped;
            }
            // Too many rows, or rows taller than the space left, counts as overflow.
            bool Overflows(float s) { int wrapped = Wrapped(s); return wrapped > lines || wrapped * line * s / size > tall; }
            while (target > 11 && (widest * target / size > room || Overflows(target))) target = Mathf.Max(11, target - .5f);
            // When even 11 px leaves the widest word too wide and the caption may wrap, long words
            // are broken with a hyphen and a 13 px size is used instead.
            if (widest * target / size > room && lines > 1)
            {
                // wide is the room expressed in current-size units for a 13 px font, so a word
                // measuring no more than that fits at 13 px.
                float wide = room * size / 13f;
                label.text = string.Join(" ", label.text.Split(' ').Select(word =>
                {
                    if (label.MeasureTextSize(word, 0, VisualElement.MeasureMode.Undefined,
                        0, VisualElement.MeasureMode.Undefined).x <= wide) return word;
                    // The split starts three characters before the end and moves left while the
                    // prefix plus hyphen is too wide, stopping at 3. The space after the hyphen
                    // lets Wrapped put the rest on the next row.
                    int split = word.Length - 3;
                    while (split > 3 && label.MeasureTextSize(word.Substring(0, split) + "-",
                        0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x > wide) split--;
                    return word.Substring(0, split) + "- " + word.Substring(split);
                }));
                target = 13;
            }
            if (target >= size - .01f) return;
            MenuTextStyles.SetFontSize(label, target / UiScale.TextFactor);
        });
    }

    /// <summary>
    /// Builds the popup card for a node: art with state marks, name, state line and description,
    /// then actions that depend on the node. Locked nodes get no actions, ready runes list target
    /// skills, and ready skills list slots plus rune choices once equipped. _placePopup positions
    /// the card and runs again whenever the card, anchor, tree or content geometry changes.
    /// </summary>
    private void AddPopup(VisualElement host, VisualElement anchor, PathNode node)
    {
        VisualElement card = new VisualElement { name = "skills-pop" };
        card.AddToClassList("skills-pop");
        // Stops clicks inside the card from reaching the window handler that would close it.
        card.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());
        VisualElement head = Box("skills-pop-head");
        card.Add(head);
        VisualElement frame = Box("skills-pop-frame");
        Mark(frame, node.Equipped, node.Ready);
        head.Add(frame);
        frame.Insert(0, Icon(node.SkillId != 0 ? SkillsScreenText.SkillIcon(node.SkillId) : RuneIcon(node.Rune), "skills-node-art"));
        VisualElement copy = Box("skills-grow");
        head.Add(copy);
        Label title = Text(node.Name, "skills-pop-title");
        title.AddToClassList("ll-font-bold");
        copy.Add(title);
        Label state = Text(!node.Ready ? SkillsScreenText.Format("unlockLevel", node.Level) :
            node.SkillId != 0 ? node.Equipped ? SkillsScreenText.Format("screen.equippedIn", SlotName(node.Slot)) : SkillsScreenText.L("screen.readyToEquip") :
            node.Equipped ? SkillsScreenText.Format("screen.equippedOn", SkillsScreenText.SkillName(node.Owner)) : SkillsScreenText.L("screen.readyToEquip"),
            "skills-pop-state");
        state.name = "skills-pop-state";
        state.EnableInClassList("skills-node-state-equipped", node.Equipped);
        state.EnableInClassList("skills-node-state-locked", !node.Ready);
        copy.Add(state);
        card.Add(Text(node.SkillId != 0 ? SkillsScreenText.Description(node.SkillId) :
            SkillsScreenText.L("modifier." + node.Rune + ".description"), "skills-pop-copy"));
        if (node.Ready && node.SkillId == 0) SkillChoices(card, node.Rune);
        else if (node.Ready) { EquipChoices(card, node.SkillId); if (node.Equipped) RuneChoices(card, node.SkillId); }
        host.Add(card);
        _placePopup = () =>
        {
            // Skips placement once the card or its stone has left the panel.
            if (card.panel == null || anchor.panel == null) return;
            // Converts the stone's world bounds into host coordinates, so PopupPlace works in the
            // host's own space.
            Rect point = host.WorldToLocal(anchor.worldBound);
            Vector2 place = PopupPlace(point, card.layout.size, host.layout.size);
            card.style.left = place.x; card.style.top = place.y;
        };
        card.RegisterCallback<GeometryChangedEvent>(PlaceOpenPopup);
        anchor.RegisterCallback<GeometryChangedEvent>(PlaceOpenPopup);
    }

    /// <summary>
    /// One selectable item with an icon, title and note. Marks show its state, and enabled reflects
    /// the check made when it was drawn.
    /// </summary>
    private Button Choice(string name, Sprite sprite, string title, string note, Action action, bool equipped, bool ready, bool enabled)
    {
        Button choice = Button(name, "", action, "skills-choice");
        choice.Add(Icon(sprite, "skills-choice-icon"));
        VisualElement copy = Box("skills-grow");
        choice.Add(copy);
        copy.Add(Text(title, "skills-choice-title"));
        copy.Add(Text(note, "skills-choice-note"));
        Mark(choice, equipped, ready);
        choice.SetEnabled(enabled);
        return choice;
    }

    /// <summary>
    /// Offers the three slots of the skill's own group: 0-2 for main skills, 3-5 otherwise. An
    /// unequipped skill gets equip choices. An equipped one gets move choices, with its current
    /// slot marked equipped and kept enabled; CanMove rejects the same slot, so tapping it changes
    /// nothing.
    /// </summary>
    private void EquipChoices(VisualElement card, int id)
    {
        int current = SlotOf(id);
        card.Add(Text(SkillsScreenText.L(current < 0 ? "screen.equipIn" : "screen.moveTo"), "skills-pop-section"));
        VisualElement row = Box("skills-pop-row");
        card.Add(row);
        bool main = MainSkill(id);
        for (int i = 0; i < 3; i++)
        {
            // slot is a fresh local on each pass, so each lambda keeps its own slot.
            int slot = FirstSlot(main) + i;
            int old = Slots[slot];
            string swap = slot == current ? SkillsScreenText.L("screen.equipped") :
                old == 0 ? SkillsScreenText.L("empty") : SkillsScreenText.Format("screen.replaces", SkillsScreenText.SkillName(old));
            if (current < 0)
                row.Add(Choice("equip-slot-" + slot, old != 0 ? SkillsScreenText.SkillIcon(old) : SkillGlyph(), SlotName(slot), swap,
                    () => Equip(slot, id), false, true, CanEquip(slot, id)));
            else
                row.Add(Choice("move-slot-" + slot, old != 0 ? SkillsScreenText.SkillIcon(old) : SkillGlyph(), SlotName(slot), swap,
                    () => Move(slot, id), slot == current, true, slot == current || CanMove(slot, id)));
        }
    }

    /// <summary>
    /// Lists the runes allowed for this equipped skill in unlock order, each with its block reason,
    /// the rune it would replace or a tap hint, followed by remove and unequip actions.
    /// </summary>
    private void RuneChoices(VisualElement card, int id)
    {
        int slot = SlotOf(id);
        SkillModifierId current = AcceptedRune(id);
        card.Add(Text(SkillsScreenText.Format("screen.runeFor", SkillsScreenText.SkillName(id)), "skills-pop-section"));
        List<SkillModifierDefinition> runes = SkillBuildCatalog.Modifiers.Where(rune =>
            SkillBuildCatalog.AllowsModifier(id, rune.Id)).OrderBy(rune => rune.UnlockLevel).ToList();
        if (runes.Count == 0) card.Add(Text(SkillsScreenText.L("v3.noRunesAllowed"), "skills-pop-note"));
        VisualElement row = Box("skills-pop-row");
        card.Add(row);
        foreach (SkillModifierDefinition definition in runes)
        {
            SkillModifierId rune = definition.Id;
            string block = RuneBlock(id, rune);
            // The note comes from the first that applies: already on this skill, a block reason,
            // the rune it would replace, or the tap hint.
            string lock_ = rune == current ? SkillsScreenText.L("screen.equipped") : block != "" ? block :
                current != SkillModifierId.None ? SkillsScreenText.Format("screen.replaces", SkillsScreenText.ModifierName(current)) :
                SkillsScreenText.L("screen.tapToEquip");
            row.Add(Choice("rune-" + rune, RuneIcon(rune), SkillsScreenText.ModifierName(rune), lock_,
                () => SetRune(id, rune), rune == current, RuneReady(rune), rune == current || CanRune(id, rune)));
        }
        VisualElement actions = Box("skills-pop-actions");
        card.Add(actions);
        if (current != SkillModifierId.None)
        {
            Button remove = Button("rune-remove", SkillsScreenText.L("v3.removeRune"), () => SetRune(id, SkillModifierId.None), "skills-pop-action");
            remove.SetEnabled(CanRune(id, SkillModifierId.None));
            actions.Add(remove);
        }
        // Unequip sends this slot with id 0; CanEquip still checks that the build without this
        // skill validates.
        Button unequip = Button("unequip", SkillsScreenText.L("screen.unequip"), () => Equip(slot, 0), "skills-pop-action");
        unequip.SetEnabled(CanEquip(slot, 0));
        actions.Add(unequip);
    }

    /// <summary>
    /// For a ready rune, lists the equipped skills that allow it; each choice calls SetRune for
    /// that skill. A remove button appears when some skill already holds the rune.
    /// </summary>
    private void SkillChoices(VisualElement card, SkillModifierId rune)
    {
        card.Add(Text(SkillsScreenText.L("screen.putOn"), "skills-pop-section"));
        int owner = RuneOwner(rune);
        List<int> allowed = Slots.Where(id => id != 0 && SkillBuildCatalog.AllowsModifier(id, rune)).ToList();
        if (allowed.Count == 0) card.Add(Text(SkillsScreenText.L("screen.noTarget"), "skills-pop-note"));
        VisualElement row = Box("skills-pop-row");
        card.Add(row);
        foreach (int skill in allowed)
        {
            SkillModifierId old = AcceptedRune(skill);
            string block = RuneBlock(skill, rune);
            string lock_ = skill == owner ? SkillsScreenText.L("screen.equipped") : block != "" ? block :
                old != SkillModifierId.None ? SkillsScreenText.Format("screen.replaces", SkillsScreenText.ModifierName(old)) :
                SkillsScreenText.L("screen.tapToEquip");
            row.Add(Choice("target-" + skill, SkillsScreenText.SkillIcon(skill), SkillsScreenText.SkillName(skill), lock_,
                () => SetRune(skill, rune), skill == owner, true, skill == owner || CanRune(skill, rune)));
        }
        if (owner == 0) return;
        VisualElement actions = Box("skills-pop-actions");
        card.Add(actions);
        Button remove = Button("rune-remove", SkillsScreenText.L("v3.removeRune"), () => SetRune(owner, SkillModifierId.None), "skills-pop-action");
        remove.SetEnabled(CanRune(owner, SkillModifierId.None));
        actions.Add(remove);
    }

    /// <summary>
    /// Adds the handler and records its removal for Dispose.
    /// </summary>
    private void BindClick(Button button, Action action)
    {
        button.clicked += action;
        _release.Add(() => button.clicked -= action);
    }

    private static void StopPointerDownEvent(PointerDownEvent evt)
    {
        evt.StopPropagation();
    }

    private static void StopPointerUpEvent(PointerUpEvent evt)
    {
        evt.StopPropagation();
    }

    private static void StopClickEvent(ClickEvent evt)
    {
        evt.StopPropagation();
    }

    private static void StopKeyDownEvent(KeyDownEvent evt)
    {
        evt.StopPropagation();
    }

    /// <summary>
    /// Runs each recorded undo once and clears the list, so a second Dispose only repeats the root
    /// unregistrations.
    /// </summary>
    public void Dispose()
    {
        foreach (Action release in _release)
        {
            release();
        }
        _release.Clear();
        Root.UnregisterCallback<PointerDownEvent>(StopPointerDownEvent);
        Root.UnregisterCallback<PointerUpEvent>(StopPointerUpEvent);
        Root.UnregisterCallback<ClickEvent>(StopClickEvent);
        Root.UnregisterCallback<KeyDownEvent>(StopKeyDownEvent);
    }
}
