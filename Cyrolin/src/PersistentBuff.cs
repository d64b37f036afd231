using System;

// Timed character bonus stored in a player's persistent buff list.
[System.Serializable]
public class PersistentBuff
{
    // UTC expiry in Unix seconds, avoiding local timezone/DST ambiguity.
    public long expiresAtTimestamp;

    // The stored bonus.
    public float effectValue;

    // Source item for audit.
    public int sourceItemId;

    public PersistentBuff()
    {
        expiresAtTimestamp = 0;
        effectValue = 0f;
        sourceItemId = 0;
    }

    public PersistentBuff(long expiresAt, float value, int itemId)
    {
        expiresAtTimestamp = expiresAt;
        effectValue = value;
        sourceItemId = itemId;
    }

    public bool IsExpired()
    {
        // Zero marks an empty slot, which counts as expired.
        if (expiresAtTimestamp == 0) return true;

        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // The buff expires at the stored second itself.
        return now >= expiresAtTimestamp;
    }

    public long GetRemainingSeconds()
    {
        // Never negative, and an empty slot reports 0.
        if (expiresAtTimestamp == 0) return 0;

        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        long remaining = expiresAtTimestamp - now;

        return remaining > 0 ? remaining : 0;
    }

    /// <summary>
    /// Returns to the same state as the parameterless constructor, which IsExpired reports as
    /// expired.
    /// </summary>
    public void Clear()
    {
        expiresAtTimestamp = 0;
        effectValue = 0f;
        sourceItemId = 0;
    }
}
