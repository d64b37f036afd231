using System;

/// <summary>
/// One stat of the stat sheet. Its source lines are sourceCount lines of the sheet's sources
/// from sourceStart on.
/// </summary>
[Serializable]
public struct StatSheetEntry
{
    public PlayerStatKey key;
    public float value;
    public StatLimitKind limitKind;
    public float limit;
    public ushort sourceStart;
    public byte sourceCount;
}
