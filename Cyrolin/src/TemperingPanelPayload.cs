/*
 * Carries the data the tempering panel is opened with. The item uid defaults to -1 and the reset
 * text defaults to empty.
 */
using System.Collections.Generic;

// Everything the tempering panel needs to open.
public class TemperingPanelPayload
{
    public ItemDatabase itemDatabase;
    public int heldTemperEssence;
    public int currentSeason;
    public bool weeklyQuestOnCooldown;
    public List<InventoryItem> equippedItems = new List<InventoryItem>();
    public List<InventoryItem> inventoryItems = new List<InventoryItem>();
    public int preselectedItemUid = -1;
    public string weeklyQuestCooldownResetDisplay = string.Empty;
}
