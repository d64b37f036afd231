/*
 * Serializable data for an orb event: its timing values, map, host and phase, plus one kill-count
 * entry per map.
 */
using System;

[Serializable]
public sealed class OrbEventMapSnapshot
{
        public string map;
        public string scene;
        public string name;
        public bool enabled;
        public int kills;
}

[Serializable]
public sealed class OrbEventSnapshot
{
        public const int KILL_TARGET = 10000;
        public const int STALE_SECONDS = 90;

        public string sourceServer;
        public bool featureKnown;
        public bool enabled;
        public bool available;
        public double now;
        public double ageSeconds;
        public int mapCount;
        public long id;
        public long warning_at;
        public long start_at;
        public long spawned_at;
        public long deadline;
        public string map;
        public string host;
        public string phase;
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        public OrbEventMapSnapshot[] maps = Array.Empty<OrbEventMapSnapshot>();
}
