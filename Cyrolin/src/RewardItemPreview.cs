using UnityEngine;
using UnityEngine.UIElements;

// Reward-row item/material preview. Rebuilt on the shared ItemTooltip in its own
// single-instance host (unbound — nothing selected to track). Closes on any pointer
// press outside the bounds so it never obstructs the rest of the page.
internal sealed class RewardItemPreview
{
    readonly VisualElement bounds, limit, eventRoot;
    readonly ItemPopupHost popup;

    internal RewardItemPreview(VisualElement bounds, VisualElement limit = null,
                               VisualElement eventRoot = null)
    {
        this.bounds = bounds;
        // Without a separate limit, the popup is kept within the same element it is hosted in.
        this.limit = limit ?? bounds;
        // When a separate event root is given, pointer presses are watched there so a
        // press outside the bounds Hides the preview.
        this.eventRoot = eventRoot ?? bounds;
        // Unbound reading context: the reward being previewed is not equipped/carried,
        // so the tooltip shows its real stats but never claims a live act — no action
        // buttons, no lock flag (both defaults are empty/false).
        popup = new ItemPopupHost(bounds, new ItemQuickContext
        {
            ReadActions = () => NoActions,
            Invoke = _ => false,
            FetchItem = id => ItemsGameData.Helper?.ItemDatabase?.FetchItemByID(id),
            IsLocked = uid => uid != 0 && ItemsGameData.Inventory?.locked_items_UID?.Contains(uid) == true
        });
        // The outside-press listener exists only when the event root differs from the bounds;
        // otherwise nothing here hides the preview on an outside press. Dispose repeats this check
        // so it only unregisters what was registered.
        if (this.eventRoot != bounds)
            this.eventRoot.RegisterCallback<PointerDownEvent>(OnPointerDown,
                TrickleDown.TrickleDown);
    }

    /// <summary>
    /// One shared empty list, so every action read returns the same instance without allocating.
    /// </summary>
    static readonly System.Collections.Generic.List<ItemActionState> NoActions =
        new System.Collections.Generic.List<ItemActionState>();

    internal bool IsOpen => popup.IsOpen;

    // Shows the preview for exactly one selected live item or material stack.
    internal void Show(VisualElement source, InventoryItem item = null,
        material stack = null)
    {
        Item data = item == null ? null :
            ItemsGameData.Helper?.ItemDatabase?.FetchItemByID(item.itemID);
        // A material stack wins over an item when both are passed.
        ItemQuickData quick = stack != null ? ItemQuickData.BuildMaterial(stack) :
            data != null ? ItemQuickData.Build(data, item, ItemsGameData.Inventory) : null;
        // Nothing resolvable hides any open preview rather than leaving a stale one on screen.
        if (quick == null)
        {
            Hide();
            return;
        }
        popup.Show(quick, source, limit);
    }

    internal void Hide() => popup.Hide();

    internal void Dispose()
    {
        if (eventRoot != bounds)
            eventRoot.UnregisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
        popup.Dispose();
    }

    void OnPointerDown(PointerDownEvent evt)
    {
        // Presses on elements inside the bounds, including the popup's own rows, keep it open.
        if (IsOpen && evt.target is VisualElement target && !bounds.Contains(target))
            Hide();
    }
}
