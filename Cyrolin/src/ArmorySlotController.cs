/*
 * Toggles the "selected" class on a card element to mark it chosen or not; a null card is ignored.
 */
using UnityEngine.UIElements;

public static class ArmorySlotController
{
    public static void SetSelected(VisualElement card, bool selected)
    {
        if (card == null) return;

        if (selected)
        {
            card.AddToClassList("selected");
        }
        else
        {
            card.RemoveFromClassList("selected");
        }
    }
}
