using System;

/// <summary>
/// One part of a stat on the stat sheet and where it comes from.
/// </summary>
[Serializable]
public struct StatSourceLine
{
    public StatSourceKind kind;
    public float value;
}
