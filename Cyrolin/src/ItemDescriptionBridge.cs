using System;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

public static class ItemDescriptionBridge
{
  // One screen path for every public caller: chat links, chat's equipment
  // surfaces, trade offers, and a gear slot outside an open window.
  internal const string PreviewRoot = "Items/Preview";
  public const string CloseName = "Items/Info/Close";
  static VisualElement root;
  static VisualElement anchor;
  static VisualElement owner;
  static ItemPopupHost popup;
  static Rect? nextSource;
  static Rect? nextBounds;
  static Rect? suppliedSafe;
  static Rect sourceRect;
  static Vector2 viewport;
  static bool nextChat;
  static bool chat;
  static Vector4 writtenInsets;
  static Rect writtenBox;
  static Vector2 writtenParent;
  static IPanel writtenPanel;
  static bool anchorWritten;

  // Chat's closer for the chat preview this bridge is showing. Null outside a
  // chat source, so another surface's CloseAll can shut chat's preview only
  // when the bridge is actually standing in for it.
  public static Action ChatClose;
  // Test counter only: real position writes, so the no-rewrite test distinguishes
  // a genuine change from a re-application of equal geometry.
  internal static int AnchorWrites { get; private set; }

  public static VisualElement Standalone => root;

  public static bool ChatPreviewOpen =>
    chat && root != null && root.style.display == DisplayStyle.Flex;

  public static void SetPreviewSource(Rect source)
  {
    nextSource = source;
    nextBounds = null;
    nextChat = false;
  }

  public static void SetChatPreviewSource(Rect source)
  {
    SetPreviewSource(source);
    nextChat = true;
  }

  public static void SetPreviewAnchor(Rect source, Rect bounds)
  {
    SetPreviewSource(source);
    nextBounds = bounds;
  }

  public static void HideChatPreview()
  {
    if (chat) Hide();
    // A chat source declared but not yet shown is dropped too, so the next Show cannot pick it up.
    if (nextChat)
    {
      nextSource = null;
      nextChat = false;
    }
  }

  /// <summary>
  /// The description card's live placement. Only the open owner may move it.
  /// </summary>
  public struct PreviewPlacement
  {
    public Rect Source;
    public Rect Safe;
    public Rect? Anchor;
    public Vector2 Viewport;
  }

  public static void FollowPreview(VisualElement source,
    Func<PreviewPlacement> resolve, bool dimBackground = false)
  {
    // Non-owners and a missing resolver are ignored. A null Anchor in the placement clears any
    // earlier bounds.
    if (owner != source || resolve == null) return;
    var p = resolve();
    sourceRect = p.Source;
    suppliedSafe = p.Safe;
    viewport = p.Viewport;
    nextBounds = p.Anchor;
    UpdateAnchor();
  }

  // The inventory panel owns the description in its own document when it is
  // open; the standalone screen is for every other context.
  internal static bool IsInventoryContext(Inventory.itemLocation location)
    => location == Inventory.itemLocation.inventory
       || location == Inventory.itemLocation.equipped;

  public static bool TryShow(Item item, int itemUID, Inventory.itemLocation location,
                             InventoryItem instance, GameObject slot)
  {
    if (item == null || instance == null) return false;
    // Inside the inventory, the items window shows the description itself. The standalone card is
    // hidden so only one description is on screen.
    if (IsInventoryContext(location) && ItemsWindowController.TryShowDescription(
          item, instance, location, slot))
    {
      Hide();
      return true;
    }
    return Show(null, item, instance, location, slot);
  }

  public static bool TryShowPreview(VisualElement source, Item item,
                                    InventoryItem instance, float sourceHeight = 0)
    => Show(source, item, instance, Inventory.itemLocation.itemLinking, null);

  static bool Show(VisualElement source, Item item, InventoryItem instance,
                   Inventory.itemLocation location, GameObject slot)
  {
    if (item == null || instance == null) return false;
    // A later caller that supplied only the placement must not inherit an
    // earlier one's presentation, so the declarations are captured now.
    var src = nextSource;
    var bounds = src != null ? nextBounds : null;
    var chatCtx = nextChat;
    var mounted = ItemsUiHost.Mount(PreviewRoot);
    if (root != mounted)
    {
      // Reset clears nextSource, nextBounds and nextChat, which is why they are captured above and
      // restored below.
      Reset();
      root = mounted;
      root.name = "ItemsStandalone";
      root.AddToClassList("ll-safe-area");
      anchor = new VisualElement { pickingMode = PickingMode.Ignore };
      anchor.style.position = Position.Absolute;
      root.Add(anchor);
      popup = new ItemPopupHost(root, null, null, false);
      popup.Hidden += () =>
      { if (root != null) root.style.display = DisplayStyle.None; };
      root.RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
      // Closing the mounted screen drops all cached state, not just the visibility.
      ItemsUiHost.BindClose(PreviewRoot, Reset);
    }
    // With no source, the card owns itself. Only an owner may move or hide it through
    // FollowPreview, ApplySafeArea or HidePreview.
    owner = source ?? (VisualElement)root;
    suppliedSafe = null;
    viewport = new Vector2(Screen.width, Screen.height);
    // A slot without a RectTransform falls back to a 48-pixel square centred on the mouse.
    sourceRect = src ?? SlotBounds(slot);
    nextBounds = bounds;
    // The declaration is spent. A later Show that declares nothing falls back to the slot bounds
    // rather than reusing this source.
    nextSource = null;
    chat = chatCtx;
    nextChat = false;
    root.style.display = DisplayStyle.Flex;
    root.BringToFront();
    // Forces one write on every Show, even when the geometry matches the last one.
    anchorWritten = false;
    UpdateAnchor();
    // Every card in this document shuts ALL the item cards, including the
    // description that is showing. A chat source closes only chat's preview,
    // through chat's own closer when it has one.
    Action closeAll = chat
      ? () => (ChatClose ?? HideChatPreview)()
      : (Action)null;
    root.Query<VisualElement>("Items/Info").ForEach(e =>
    {
      if (e.userData is ItemDetailsPanel page) page.CloseAll = closeAll;
    });
    popup.CloseAll = closeAll;
    popup.Show(item, instance, anchor, root, location, slot);
    return true;
  }

  static Rect SlotBounds(GameObject slot)
  {
    var rect = slot != null ? slot.GetComponent<RectTransform>() : null;
    if (rect == null)
    {
      Vector2 m = Input.mousePosition;
      return new Rect(m.x - 24, m.y - 24, 48, 48);
    }
    var corners = new Vector3[4];
    rect.GetWorldCorners(corners);
    var canvas = rect.GetComponentInParent<Canvas>();
    var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
      ? canvas.worldCamera : null;
    var min = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
    var max = min;
    foreach (var c in corners)
    {
      var p = RectTransformUtility.WorldToScreenPoint(camera, c);
      min = Vector2.Min(min, p);
      max = Vector2.Max(max, p);
    }
    return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
  }

  public static void ApplySafeArea(VisualElement source, Rect safe, Vector2 screenSize)
  {
    if (owner != source) return;
    suppliedSafe = safe;
    viewport = screenSize;
    UpdateAnchor();
  }

  static void OnGeometryChanged(GeometryChangedEvent evt) => UpdateAnchor();

  static void UpdateAnchor()
  {
    // This waits until the card is mounted and has a positive viewport, so the scale below never
    // divides by zero.
    if (root?.parent == null || viewport.x <= 0 || viewport.y <= 0) return;
    var screenSafe = suppliedSafe ?? Screen.safeArea;
    if (nextBounds != null)
    {
      // The supplied bounds narrow the safe area; the app safe area still wins.
      screenSafe = Intersect(screenSafe, nextBounds.Value);
    }
    // Screen pixels to panel units: with a 1920-wide parent and a 3840 viewport, the scale is 0.5.
    float scaleX = root.parent.layout.width / viewport.x;
    float scaleY = root.parent.layout.height / viewport.y;
    if (scaleX <= 0 || scaleY <= 0) return;
    // Insets are left, top, right, bottom. Screen y runs upward, so the top inset is viewport.y
    // minus yMax: 1080 - 1040 = 40 pixels, then scaled.
    var safe = new Vector4(
      screenSafe.x * scaleX,
      (viewport.y - screenSafe.yMax) * scaleY,
      (viewport.x - screenSafe.xMax) * scaleX,
      screenSafe.y * scaleY);
    // The box is relative to the inset root, so it is offset from the safe area's top-left corner,
    // with y flipped the same way.
    var box = new Rect((sourceRect.x - screenSafe.x) * scaleX,
      (screenSafe.yMax - sourceRect.yMax) * scaleY,
      sourceRect.width * scaleX, sourceRect.height * scaleY);
    // A rewrite of an unchanged rectangle must not happen.
    var parent = new Vector2(root.parent.layout.width, root.parent.layout.height);
    // The panel is compared as well, since moving to a new panel needs a fresh write even when the
    // numbers match.
    if (anchorWritten && safe == writtenInsets && box == writtenBox
        && parent == writtenParent && root.panel == writtenPanel) return;
    anchorWritten = true;
    writtenInsets = safe;
    writtenBox = box;
    writtenParent = parent;
    writtenPanel = root.panel;
    AnchorWrites++;
    root.style.left = safe.x;
    root.style.top = safe.y;
    root.style.right = safe.z;
    root.style.bottom = safe.w;
    InventoryPresentation.Box(anchor, box.x, box.y, box.width, box.height, true);
  }

  static Rect Intersect(Rect a, Rect b)
    => Rect.MinMaxRect(Mathf.Max(a.xMin, b.xMin), Mathf.Max(a.yMin, b.yMin),
                       Mathf.Min(a.xMax, b.xMax), Mathf.Min(a.yMax, b.yMax));

  public static void HidePreview(VisualElement source)
  {
    if (owner == source) Hide();
  }

  public static void Hide()
  {
    popup?.Hide();
    chat = false;
    // Cleared so the next Show writes its anchor again.
    anchorWritten = false;
    if (root != null) root.style.display = DisplayStyle.None;
  }

  // A new runtime is a new document: mounts, anchors and cached facts belong to
  // the one that owned them.
  internal static void Reset()
  {
    Hide();
    // The popup is disposed before root is dropped, while its root is still valid.
    popup?.Dispose();
    popup = null;
    root?.UnregisterCallback<GeometryChangedEvent>(OnGeometryChanged);
    anchor?.RemoveFromHierarchy();
    anchor = null;
    root = null;
    owner = null;
    suppliedSafe = null;
    nextSource = null;
    nextBounds = null;
    nextChat = false;
    anchorWritten = false;
    writtenPanel = null;
  }
}
