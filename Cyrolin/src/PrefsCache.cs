/*
 * Caches PlayerPrefs integers, reading each key at most once per second of real time; Clear
 * empties the cache and restarts that window.
 */
using System.Collections.Generic;
using UnityEngine;

public static class PrefsCache
{
    private static readonly Dictionary<string, int> ints = new Dictionary<string, int>();
    private static float readAt = float.NegativeInfinity;

    public static int GetInt(string key, int def)
    {
        float now = Time.realtimeSinceStartup;
        // A clock reading earlier than readAt also resets the cache.
        if (now - readAt >= 1f || now < readAt)
        {
            ints.Clear();
            readAt = now;
        }

        if (!ints.TryGetValue(key, out int value))
            ints[key] = value = PlayerPrefs.GetInt(key, def);
        return value;
    }

    public static void Clear()
    {
        ints.Clear();
        readAt = Time.realtimeSinceStartup;
    }
}
