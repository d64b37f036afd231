/*
 * Reads the build_info text resource once, trims it, turns '|' into spaces and caches the result;
 * a missing, blank or failing load gives "unknown".
 */
using UnityEngine;

/// <summary>Build identity stamped into Resources/build_info. "unknown" outside a stamped build.</summary>
public static class BuildInfo
{
    private static string _cached;

    public static string Identity
    {
        get
        {
            // Cached after the first read, so a resource added later in the session is not seen.
            if (_cached != null) return _cached;
            string stamp = null;
            try
            {
                var asset = Resources.Load<TextAsset>("build_info");
                if (asset != null) stamp = asset.text.Trim().Replace('|', ' ');
            }
            catch (System.Exception e) { Debug.LogWarning("[WARNING][BuildInfo][Identity] " + e.Message); }
            _cached = string.IsNullOrWhiteSpace(stamp) ? "unknown" : stamp;
            return _cached;
        }
    }
}
