using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Ambient backdrop for a map: a low loop bed plus positional spot sounds.
/// <see cref="SetMap"/> also hands the map key to <see cref="MusicLibrary.SetMap"/>.
/// </summary>
public static class MapAmbience
{
    /// <summary>Crossfade used when a map change supplies none of its own.</summary>
    public const float BedCrossfadeSeconds = 1.5f;

    /// <summary>
    /// Spot falloff: full volume up to <see cref="SpotFullDistance"/>, fading linearly
    /// to silence at <see cref="SpotSilentDistance"/>.
    /// </summary>
    public const float SpotFullDistance = 3f;
    public const float SpotSilentDistance = 12f;

    /// <summary>
    /// Optional 2D listener position used instead of the local player's.
    /// </summary>
    public static Func<Vector2> ListenerPositionOverride;

    /// <summary>
    /// 0 means no bed voice is running.
    /// </summary>
    private static int bedHandle;
    private static readonly List<ActiveSpot> activeSpots = new List<ActiveSpot>(8);

    /// <summary>Map key the backdrop is set for; null before the first map.</summary>
    public static string CurrentMap { get; private set; }

    /// <summary>Sound id of the loop bed for the current map.</summary>
    public static string ActiveBedId { get; private set; }

    /// <summary>Currently playing bed voice; 0 when none is running.</summary>
    public static int ActiveBedHandle => bedHandle;

    /// <summary>
    /// Id of the ambience-bus sound whose <c>maps</c> names <paramref name="mapKey"/>
    /// and whose placement is empty or <c>base</c>. Null when nothing matches.
    /// </summary>
    public static string BedSoundForMap(AudioCatalog catalog, string mapKey)
    {
        if (catalog == null || catalog.sounds == null || string.IsNullOrEmpty(mapKey))
            return null;
        for (int i = 0; i < catalog.sounds.Length; i++)
        {
            var sound = catalog.sounds[i];
            if (sound == null || sound.bus != AudioBus.Ambience || sound.maps == null)
                continue;
            // Only a bed with no placement or the placement "base" counts; all others are skipped.
            if (!string.IsNullOrEmpty(sound.placement)
                && !string.Equals(sound.placement, "base", StringComparison.Ordinal))
                continue;
            // The first match in catalog order wins if several sounds name the same map.
            for (int m = 0; m < sound.maps.Length; m++)
                if (string.Equals(sound.maps[m], mapKey, StringComparison.Ordinal))
                    return sound.id;
        }
        return null;
    }

    /// <summary>Linear falloff shared by spots: 1 within fullDistance, 0 past silentDistance.</summary>
    public static float SpotAttenuation(float distance,
        float fullDistance = SpotFullDistance, float silentDistance = SpotSilentDistance)
    {
        // When the range is empty or inverted, volume steps straight from 1 to 0 at fullDistance,
        // which also avoids dividing by zero.
        if (silentDistance <= fullDistance)
            return distance <= fullDistance ? 1f : 0f;
        if (distance <= fullDistance) return 1f;
        if (distance >= silentDistance) return 0f;
        // With the defaults 3 and 12, a distance of 7.5 gives 1 - 4.5 / 9 = 0.5.
        return 1f - (distance - fullDistance) / (silentDistance - fullDistance);
    }

    /// <summary>
    /// Set the backdrop for a map. The old bed and spots fade out while the map's bed
    /// fades in and its spots are registered. A null/empty key clears the backdrop;
    /// an unknown key starts nothing.
    /// </summary>
    public static void SetMap(string mapKey, float crossfadeSeconds = BedCrossfadeSeconds)
    {
        if (string.IsNullOrEmpty(mapKey))
        {
            StopAll(crossfadeSeconds);
            return;
        }

        // The music library gets the key even when the backdrop below stays as it is.
        MusicLibrary.SetMap(mapKey);

        var catalog = GameAudio.CurrentCatalog;
        // On the same map, a running bed is kept, and so is the backdrop when the catalog has no
        // bed for it. In both cases the spots are not registered again.
        if (string.Equals(CurrentMap, mapKey, StringComparison.Ordinal))
        {
            if (bedHandle != 0 && GameAudio.IsLoopPlaying(bedHandle))
                return;
            if (catalog != null && BedSoundForMap(catalog, mapKey) == null)
                return;
        }

        // The old voices fade out over the same time the new bed fades in.
        if (bedHandle != 0)
        {
            GameAudio.StopLoop(bedHandle, crossfadeSeconds);
            bedHandle = 0;
        }
        StopActiveSpots(crossfadeSeconds);

        CurrentMap = mapKey;
        ActiveBedId = null;
        // Without a catalog the key is still recorded. Calling again with the same key then
        // retries, because bedHandle is 0.
        if (catalog == null) return;

        string bedId = BedSoundForMap(catalog, mapKey);
        if (!string.IsNullOrEmpty(bedId))
        {
            bedHandle = GameAudio.PlayLoop(bedId, null, crossfadeSeconds);
            // If PlayLoop returns 0, ActiveBedId stays null.
            if (bedHandle != 0)
                ActiveBedId = bedId;
        }

        if (catalog.ambienceSpots != null)
            for (int i = 0; i < catalog.ambienceSpots.Length; i++)
            {
                var spot = catalog.ambienceSpots[i];
                if (spot == null || string.IsNullOrEmpty(spot.sound)) continue;
                if (!string.Equals(spot.map, mapKey, StringComparison.Ordinal)) continue;
                // Spots start without a voice; Tick starts each one only while the listener is in
                // range.
                activeSpots.Add(new ActiveSpot { spot = spot, handle = 0 });
            }

        // Starts in-range spots at once rather than on the next tick.
        Tick(0f);
    }

    /// <summary>Stop the backdrop (bed + spots). Nothing plays until the map is set again.</summary>
    public static void StopAll(float fadeSeconds = 0f)
    {
        if (bedHandle != 0)
        {
            GameAudio.StopLoop(bedHandle, fadeSeconds);
            bedHandle = 0;
        }
        StopActiveSpots(fadeSeconds);
        CurrentMap = null;
        ActiveBedId = null;
    }

    /// <summary>
    /// Drive positional spots from the listener: attenuate each spot's voice by its
    /// distance and start/stop it as the listener enters or leaves. A no-op without a listener.
    /// </summary>
    public static void Tick(float deltaTime)
    {
        if (activeSpots.Count == 0) return;

        Vector2 listener;
        if (ListenerPositionOverride != null)
            listener = ListenerPositionOverride();
        else if (!GameAudio.TryGetListenerPosition(out listener))
            return;

        for (int i = 0; i < activeSpots.Count; i++)
        {
            var active = activeSpots[i];
            // A radius of 0 or less falls back to 12. A radius under 3 also lowers fullDistance:
            // with radius 2, volume is full up to 2 and silent past it.
            float silentDistance = active.spot.radius > 0f ? active.spot.radius : SpotSilentDistance;
            float fullDistance = Mathf.Min(SpotFullDistance, silentDistance);
            float attenuation = SpotAttenuation(
                Vector2.Distance(listener, new Vector2(active.spot.x, active.spot.y)),
                fullDistance, silentDistance);
            if (attenuation > 0f)
            {
                // A voice that ended on its own is started again while in range.
                if (active.handle == 0 || !GameAudio.IsLoopPlaying(active.handle))
                    active.handle = GameAudio.PlayLoop(active.spot.sound, null, 0f);
                if (active.handle != 0)
                    GameAudio.SetLoopVolume(active.handle, attenuation);
            }
            else if (active.handle != 0)
            {
                GameAudio.StopLoop(active.handle, 0f);
                active.handle = 0;
            }
            // ActiveSpot is a struct, so the updated handle only sticks once it is written back.
            activeSpots[i] = active;
        }
    }

    /// <summary>Voice handle of an active spot sound; 0 while the listener is out of range.</summary>
    public static int ActiveSpotHandle(string soundId)
    {
        // If two spots share a sound id, the first one's handle is returned.
        for (int i = 0; i < activeSpots.Count; i++)
            if (string.Equals(activeSpots[i].spot.sound, soundId, StringComparison.Ordinal))
                return activeSpots[i].handle;
        return 0;
    }

    /// <summary>
    /// This only clears the state; it does not stop any voices.
    /// </summary>
    internal static void ResetState()
    {
        bedHandle = 0;
        CurrentMap = null;
        ActiveBedId = null;
        activeSpots.Clear();
    }

    private static void StopActiveSpots(float fadeSeconds)
    {
        for (int i = 0; i < activeSpots.Count; i++)
            if (activeSpots[i].handle != 0)
                GameAudio.StopLoop(activeSpots[i].handle, fadeSeconds);
        activeSpots.Clear();
    }

    /// <summary>
    /// Parse ambience_spots.json into catalog entries, in file order. Malformed or
    /// empty input yields an empty array; entries with a blank map or sound are
    /// skipped. A non-positive radius takes <see cref="SpotSilentDistance"/>.
    /// </summary>
    public static AudioCatalog.AmbienceSpot[] ParseSpotsJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new AudioCatalog.AmbienceSpot[0];
        JsonSpotFile file;
        try
        {
            file = JsonUtility.FromJson<JsonSpotFile>(json);
        }
        catch (ArgumentException)
        {
            return new AudioCatalog.AmbienceSpot[0];
        }
        if (file == null || file.maps == null)
            return new AudioCatalog.AmbienceSpot[0];

        var out_ = new List<AudioCatalog.AmbienceSpot>();
        for (int m = 0; m < file.maps.Length; m++)
        {
            var map = file.maps[m];
            if (map == null || string.IsNullOrEmpty(map.map) || map.spots == null)
                continue;
            for (int i = 0; i < map.spots.Length; i++)
            {
                var entry = map.spots[i];
                if (entry == null || string.IsNullOrEmpty(entry.sound)) continue;
                out_.Add(new AudioCatalog.AmbienceSpot
                {
                    map = map.map,
                    sound = entry.sound,
                    x = entry.x,
                    y = entry.y,
                    radius = entry.radius > 0f ? entry.radius : SpotSilentDistance,
                });
            }
        }
        return out_.ToArray();
    }

    private struct ActiveSpot
    {
        public AudioCatalog.AmbienceSpot spot;
        public int handle;
    }

    [Serializable]
    private sealed class JsonSpotFile
    {
        public JsonSpotMap[] maps;
    }

    [Serializable]
    private sealed class JsonSpotMap
    {
        public string map;
        public JsonSpotEntry[] spots;
    }

    [Serializable]
    private sealed class JsonSpotEntry
    {
        public string sound;
        public float x;
        public float y;
        public float radius;
    }
}
