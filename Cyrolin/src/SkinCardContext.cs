using System;
using System.Collections.Generic;

/// <summary>
/// The player's standing toward one skin card, read when the card is built.
/// </summary>
public struct SkinCardContext
{
    public bool IsOwned;
    public bool IsEquipped;
    public bool IsPlayerClass;
    public bool IsExchangeable;
    public DateTime UtcNow;
    public List<SkinLimitedTimeEntry> Entries;
}
