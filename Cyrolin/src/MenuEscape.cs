using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Tiered escape-key semantics. Registered owners answer escape by layer:
/// the highest active layer wins, then the higher sorting order, then the
/// most recent open order. One owner answers a given press and the press is
/// consumed for the rest of that frame. Nothing in the ladder runs while a
/// text field owns the keyboard.
///
/// Separately, a Toolkit panel registered through RegisterPanel lets escape
/// blur a focused text field before any menu handler sees the press.
/// </summary>
public static class MenuEscape
{
  /// <summary>
  /// One entry per owner; registering an owner again rewrites this entry in place and never adds a
  /// second one.
  /// </summary>
  private sealed class Entry
  {
    public object           Owner;
    public EscapeLayer      Layer;
    public Func<bool>       IsActive;
    public Func<bool>       OnEscape;   // null when dispatch and counting occur outside this registry
    public Func<float>      GetSortingOrder;
    public Func<long>       GetOpenOrder;
    public long             RegisteredOrder;
  }

  /// <summary>
  /// The same delegate instance is passed to RegisterCallback and UnregisterCallback, so removal
  /// matches what was added.
  /// </summary>
  private static readonly EventCallback<KeyDownEvent> PanelKeyDown = OnPanelKeyDown;

  private static readonly List<Entry> _entries = new List<Entry>(16);
  /// <summary>
  /// -1 never equals a real frame count, so nothing counts as consumed before the first
  /// ConsumeEscape.
  /// </summary>
  private static int _consumedFrame = -1;
  /// <summary>
  /// Negative means use Time.frameCount; tests set a non-negative frame here.
  /// </summary>
  private static int _frameOverride = -1;

  private static int CurrentFrame => _frameOverride >= 0
    ? _frameOverride
    : Time.frameCount;

  /// <summary>Counter bumped on every registration and touch; within a layer
  /// and sorting order, the larger value ranks higher.</summary>
  private static long _openOrder;

  public static long CurrentOpenOrder => _openOrder;

  /// <summary>
  /// Pre-increment makes the first issued order 1, so issued orders are always positive.
  /// FindTopActive treats zero or negative open orders as unset.
  /// </summary>
  public static long NextOpenOrder() => ++_openOrder;

  /// <summary>One tier answers a given escape press; further calls that frame no-op.</summary>
  public static bool ConsumedThisFrame => _consumedFrame == CurrentFrame;

  /// <summary>True while Toolkit input is active or a Toolkit text field is focused.</summary>
  public static bool TextFieldOwnsKeyboard => KeyBindManager.UIToolkitInputActive
                                              || KeyBindManager.UIToolkitTextFocused();

  /// <summary>True when the escape ladder is free to close or pop a
  /// window. False while a text field owns the keyboard.</summary>
  public static bool MayTakeBack => !TextFieldOwnsKeyboard;

  public static void ConsumeEscape()
  {
    // The mark expires on its own when the frame number moves on, so no reset is needed.
    _consumedFrame = CurrentFrame;
  }

  // ---------------------------------------------------------------------------
  // Registration (tiered owners)
  // ---------------------------------------------------------------------------

  public static void Register(object                                 owner,
                              EscapeLayer                            layer,
                              Func<bool>                             isActive,
                              Func<bool>                             onEscape = null,
                              Func<float>                            getSortingOrder = null,
                              Func<long>                             getOpenOrder = null)
  {
    // A null owner or a null isActive registers nothing and reports no failure.
    if (owner == null || isActive == null)
      return;

    // Taken before the search, so re-registering an existing owner also lifts it to the newest
    // open order.
    long registeredOrder = NextOpenOrder();
    for (int i = 0; i < _entries.Count; i++)
    {
      if (_entries[i].Owner != owner)
        continue;

      var entry = _entries[i];
      entry.Layer = layer;
      entry.IsActive = isActive;
      entry.OnEscape = onEscape;
      entry.GetSortingOrder = getSortingOrder;
      entry.GetOpenOrder = getOpenOrder;
      entry.RegisteredOrder = registeredOrder;
      return;
    }

    _entries.Add(new Entry
                 {
                   Owner = owner,
                   Layer = layer,
                   IsActive = isActive,
                   OnEscape = onEscape,
                   GetSortingOrder = getSortingOrder,
                   GetOpenOrder = getOpenOrder,
                   RegisteredOrder = registeredOrder,
                 });
  }

  /// <summary>
  /// Adapts a void callback to one that always reports handled, so DispatchEscape always consumes
  /// after it runs. A null action stays null.
  /// </summary>
  public static void Register(object      owner,
                              EscapeLayer layer,
                              Func<bool>  isActive,
                              Action      onEscape,
                              Func<float> getSortingOrder = null,
                              Func<long>  getOpenOrder = null)
  {
    Register(owner,
             layer,
             isActive,
             onEscape == null ? null : new Func<bool>(() =>
                                                      {
                                                        onEscape();
                                                        return true;
                                                      }),
             getSortingOrder,
             getOpenOrder);
  }

  /// <summary>Moves one already-registered owner to the fresh topmost open
  /// order without changing its layer or close callback. Unregistered owners
  /// or null are a no-op.</summary>
  public static void Touch(object owner)
  {
    if (owner == null)
      return;

    for (int i = 0; i < _entries.Count; i++)
    {
      if (_entries[i].Owner != owner)
        continue;

      _entries[i].RegisteredOrder = NextOpenOrder();
      return;
    }
  }

  public static void Unregister(object owner)
  {
    if (owner == null)
      return;

    // Stops at the first match because Register keeps at most one entry per owner.
    for (int i = _entries.Count - 1; i >= 0; i--)
    {
      if (_entries[i].Owner == owner)
      {
        _entries.RemoveAt(i);
        return;
      }
    }
  }

  // ---------------------------------------------------------------------------
  // Sorting order helpers
  // ---------------------------------------------------------------------------

  /// <summary>Sorting order of a UIDocument: its PanelSettings' order when it
  /// has settings, otherwise the document's own.</summary>
  public static float SortingOrderOf(UIDocument document)
  {
    if (document == null) return 0f;
    return document.panelSettings != null ? document.panelSettings.sortingOrder : document.sortingOrder;
  }

  /// <summary>Sorting order of the PanelSettings that renders a panel.
  /// Null settings yield 0.</summary>
  public static float SortingOrderOf(PanelSettings settings)
  {
    return settings != null ? settings.sortingOrder : 0f;
  }

  // ---------------------------------------------------------------------------
  // Dispatch
  // ---------------------------------------------------------------------------

  /// <summary>Invokes the topmost active owner's escape callback and consumes
  /// the press when it reports the escape handled.</summary>
  public static bool DispatchEscape()
  {
    if (ConsumedThisFrame || !MayTakeBack)
      return false;

    Entry top = FindTopActive(out _, null);
    // The top entry is never skipped. If it has no callback, the press is not dispatched to a
    // lower entry and stays unconsumed.
    if (top == null || top.OnEscape == null)
      return false;

    if (!PassesLayerGuards(top.Layer))
      return false;

    // A false result leaves the press unconsumed, so another caller can still claim it this frame.
    if (!top.OnEscape())
      return false;

    ConsumeEscape();
    return true;
  }

  /// <summary>Claims escape for a specific menu owner without invoking its
  /// close behavior. The caller performs the close after a true result.
  /// When the owner is not registered, the requested fallback layer claims
  /// the press only if no active entry sits at or above it.</summary>
  public static bool TryTakeEscape(object owner, EscapeLayer fallbackLayer = EscapeLayer.Window)
  {
    if (ConsumedThisFrame || !MayTakeBack)
      return false;

    // ownerRegistered is set even when the owner is currently inactive.
    Entry top = FindTopActive(out bool ownerRegistered, owner);
    if (ownerRegistered)
    {
      // A registered owner that is inactive or outranked cannot claim the press.
      if (top == null || top.Owner != owner)
        return false;

      if (!PassesLayerGuards(top.Layer))
        return false;

      ConsumeEscape();
      return true;
    }

    // Strict comparison: an active entry at the fallback layer itself also blocks. For example, a
    // Window fallback loses to any active Window entry.
    if (top != null && top.Layer >= fallbackLayer)
      return false;

    if (!PassesLayerGuards(fallbackLayer))
      return false;

    ConsumeEscape();
    return true;
  }

  /// <summary>True when an active registered owner, a visible standard window,
  /// or (for the gameplay layer) any blocking UI outranks the caller's layer.</summary>
  public static bool HasHigherPriorityThan(EscapeLayer layer, object excludeOwner = null)
  {
    // Reverse loop so RemoveAt does not skip entries. Destroyed owners are pruned here just as in
    // FindTopActive.
    for (int i = _entries.Count - 1; i >= 0; i--)
    {
      Entry entry = _entries[i];
      if (IsDestroyedUnityObject(entry.Owner))
      {
        _entries.RemoveAt(i);
        continue;
      }

      if (entry.Owner == excludeOwner)
        continue;

      // Only a strictly higher layer outranks. Equal layers never do here, unlike FindTopActive,
      // which breaks ties by sorting and open order.
      if (entry.Layer > layer && IsEntryActive(entry))
        return true;
    }

    if (layer < EscapeLayer.Window && PanelWindowSizing.AnyStandardWindowVisible())
      return true;

    if (layer == EscapeLayer.Gameplay && AnyBlockingUiForTargetClear())
      return true;

    return false;
  }

  // ---------------------------------------------------------------------------
  // Layer guards
  // ---------------------------------------------------------------------------

  private static bool PassesLayerGuards(EscapeLayer layer)
  {
    if (layer == EscapeLayer.Gameplay)
      return !AnyBlockingUiForTargetClear();

    if (layer == EscapeLayer.Hud)
      // The HUD layer never answers while a standard window is visible.
      return !PanelWindowSizing.AnyStandardWindowVisible();

    return true;
  }

  /// <summary>True while any window, UI window or chat escape owner is
  /// showing, so gameplay escape must not run.</summary>
  public static bool AnyBlockingUiForTargetClear()
  {
    if (PanelWindowSizing.AnyWindowVisible())
      return true;

    if (EventSystemManager.HasActiveUIWindowsIfCreated)
      return true;

    // Read the chat controller only when it already exists.
    if (ChatPanelController.Instance?.OwnsEscape ?? false)
      return true;

    return false;
  }

  // ---------------------------------------------------------------------------
  // Toolkit text-field escape handling
  //
  // Escape on a focused Toolkit text field blurs the field instead of
  // closing the window behind it. Registered on the panel root's KeyDown;
  // the press is consumed so no tier claims it afterwards.
  // ---------------------------------------------------------------------------

  internal static void RegisterPanel(IPanel panel)
  {
    var root = panel?.visualTree;
    // Registered for the bubble phase at the root, so handlers on the field and its ancestors run
    // first and can stop the key before it gets here.
    root?.RegisterCallback<KeyDownEvent>(PanelKeyDown, TrickleDown.NoTrickleDown);
  }

  internal static void UnregisterPanel(IPanel panel)
  {
    var root = panel?.visualTree;
    root?.UnregisterCallback<KeyDownEvent>(PanelKeyDown, TrickleDown.NoTrickleDown);
  }

  private static void OnPanelKeyDown(KeyDownEvent evt)
  {
    if (evt.keyCode != KeyCode.Escape)
      return;

    // The focused element comes from the panel's focus controller.
    IPanel panel = (evt.target as VisualElement)?.panel
                   ?? (evt.currentTarget as VisualElement)?.panel;
    var focused = panel?.focusController?.focusedElement as VisualElement;
    if (!KeyBindManager.IsTypingTarget(focused))
      return;

    // Clears legacy Input state for this frame, so escape polling through Input elsewhere reads no
    // press.
    Input.ResetInputAxes();

    // Hold the escape ladder off for the rest of this press, then blur the
    // field before stopping propagation.
    ConsumeEscape();
    focused.Blur();
    evt.StopImmediatePropagation();
    return;
  }

  private static Entry FindTopActive(out bool ownerRegistered, object queryOwner)
  {
    ownerRegistered = false;
    Entry best = null;
    float bestSort = float.NegativeInfinity;
    long bestOrder = long.MinValue;

    // Exact ties keep the first entry seen. Because the scan runs from the end, the most recently
    // added entry wins.
    for (int i = _entries.Count - 1; i >= 0; i--)
    {
      Entry entry = _entries[i];
      if (IsDestroyedUnityObject(entry.Owner))
      {
        _entries.RemoveAt(i);
        continue;
      }

      if (queryOwner != null && entry.Owner == queryOwner)
        ownerRegistered = true;

      if (!IsEntryActive(entry))
        continue;

      float sort = entry.GetSortingOrder?.Invoke() ?? 0f;

      long order = entry.GetOpenOrder?.Invoke() ?? 0L;
      // A missing, zero or negative open order falls back to the order stamped by Register or
      // Touch.
      if (order <= 0)
        order = entry.RegisteredOrder;

      if (best == null || IsHigherPriority(entry.Layer, sort, order,
                                           best.Layer, bestSort, bestOrder))
      {
        best = entry;
        bestSort = sort;
        bestOrder = order;
      }
    }

    return best;
  }

  /// <summary>Higher layer wins regardless of open order; within a layer the
  /// larger sorting order wins (approximately equal orders tie), and open
  /// order breaks the remaining tie.</summary>
  private static bool IsHigherPriority(EscapeLayer layer, float sort, long order,
                                       EscapeLayer bestLayer, float bestSort, long bestOrder)
  {
    if (layer != bestLayer)
      return layer > bestLayer;

    // Near-equal floats such as 10 and 10.000001 tie, and open order decides.
    if (!Mathf.Approximately(sort, bestSort))
      return sort > bestSort;

    return order > bestOrder;
  }

  private static bool IsDestroyedUnityObject(object owner)
  {
    var unityObject = owner as UnityEngine.Object;
    // Unity's overloaded == reports a destroyed object as null while the reference is still set.
    // Non-Unity owners yield false.
    return !ReferenceEquals(unityObject, null) && unityObject == null;
  }

  private static bool IsEntryActive(Entry entry)
  {
    // A disabled or deactivated Behaviour owner never answers escape.
    if (entry.Owner is Behaviour { isActiveAndEnabled: false })
      return false;

    // A null IsActive counts as inactive.
    return entry.IsActive != null && entry.IsActive();
  }

  // ---------------------------------------------------------------------------
  // Tests
  // ---------------------------------------------------------------------------

  internal static void SetFrameOverrideForTests(int frame)
  {
    _frameOverride = frame;
  }

  internal static void ClearFrameOverrideForTests()
  {
    _frameOverride = -1;
  }

  internal static void ResetForTests()
  {
    _entries.Clear();
    // Zero so the next issued order is 1 again.
    _openOrder = 0;
    _consumedFrame = -1;
    _frameOverride = -1;
  }
}
