/*
 * Holds one item listing with its vendor, price, message, premium flag, expiry value, online state
 * and vendor account ID. It is marked Serializable so its public fields can be saved or sent as
 * one record.
 */
using System;
using UnityEngine;

[Serializable]
public class BoardItem
{
    public InventoryItem InventoryItem;
    public string vendor;
    public int price;
    public string message;
    public bool premium;
    public int expiresOn;
    public bool vendor_online;
    public string vendor_account_ID;
    /// <summary>
    /// The parameterless constructor sets only the item to null; every other field keeps its
    /// default of null, zero or false.
    /// </summary>
    public BoardItem()
    {
        InventoryItem = null;
    }
    public BoardItem(InventoryItem inventoryItem, string vendor_account, int price, string message, bool premium, int expiresOn, bool vendor_online, string vendor_account_ID)
    {
        InventoryItem = inventoryItem;
        vendor = vendor_account;
        this.price = price;
        this.message = message;
        this.premium = premium;
        this.expiresOn = expiresOn;
        this.vendor_online = vendor_online;
        this.vendor_account_ID = vendor_account_ID;
    }
}
