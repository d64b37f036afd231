/*
 * Serializable data holder for a guild's egg inventory: selected-entry and placement fields, plus
 * rows of id, state and expiry; after and rows default to empty.
 */
using System;

[Serializable]
public sealed class GuildEggInventoryView
{
    public int guild;
    public int season;
    public int selectedUid;
    public bool available;
    public string placementStatus, placementReason;
    public string next;
    public string selectedId, selectedState;
    public long selectedExpires;
    public string after = "";
    public Row[] rows = new Row[0];

    [Serializable]
    public sealed class Row
    {
        public string id;
        public string state;
        public long expires;
    }
}
