/*
 * Enumerations that classify a title by category, rarity, how it is obtained and how visible it
 * is.
 */
using System;

[Serializable]
public enum TitleCategory
{
    Combat,
    Economy,
    Progression,
    Exploration,
    Social,
    Event,
    Guild,
    VIP,
    Staff,
    Premium,
}

/// <summary>
/// Values are implicit, from 0 for Common to 5 for Mythical, so inserting a member shifts every
/// later value.
/// </summary>
[Serializable]
public enum TitleRarity
{
    Common,
    Uncommon,
    Rare,
    Epic,
    Legendary,
    Mythical,
}

[Serializable]
public enum TitleSource
{
    Achievement,
    Quest,
    Event,
    Purchase,
    Guild,
    VIP,
    Staff,
}

[Serializable]
public enum TitleVisibility
{
    AlwaysVisible,

    HintVisible,

    FullyHidden,
}
