/*
 * Shows and hides the armory item tooltip through ItemDescriptionBridge, keeping the ObjectHelper
 * only to check that an inventory exists before showing.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Manages the item tooltip display for the Armory window.
/// </summary>
public class ArmoryTooltipHelper
{
    private ObjectHelper _objectHelper;

    public ArmoryTooltipHelper(MonoBehaviour coroutineHost, ObjectHelper objectHelper)
    {
        _objectHelper = objectHelper;
    }

    public void SetObjectHelper(ObjectHelper objectHelper)
    {
        _objectHelper = objectHelper;
    }

    public void ShowItemTooltip(Item item, InventoryItem inventoryItem)
    {
        if (item == null || inventoryItem == null || _objectHelper == null || _objectHelper.Inventory == null)
        {
            return;
        }

        // The item is shown with the item-linking location and passed together with its inventory
        // instance.
        ItemDescriptionBridge.TryShow(item, 0, Inventory.itemLocation.itemLinking, inventoryItem, null);
    }

    public void StopAndRestore()
    {
        ItemDescriptionBridge.Hide();
    }
}
