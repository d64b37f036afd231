using System;

/// <summary>
/// Time left on one buff, in milliseconds.
/// </summary>
[Serializable]
public struct BuffTimerEntry
{
    public int buffId;
    public int remainingMs;
}
