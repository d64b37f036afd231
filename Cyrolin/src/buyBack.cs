/*
 * A record of an item a player sold and its price, which expires 300 seconds of game time after
 * construction.
 */
using UnityEngine;

[System.Serializable]
public class buyBack
{
    public string playerID;
    public InventoryItem InventoryItem;
    public int price_sold;
    public float expire_on;
    
    public buyBack()
    {
        
    }

    public buyBack(string playerID, InventoryItem inventoryItem, int price_sold)
    {
        this.playerID         = playerID;
        this.InventoryItem    = inventoryItem;
        this.price_sold       = price_sold;
        // Time.time seconds; the parameterless constructor leaves it at 0.
        this.expire_on        = Time.time + 300;
    }
}
