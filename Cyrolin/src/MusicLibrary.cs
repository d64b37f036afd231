using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Which songs play where. A map plays its own songs; a map without any falls
/// back to the title songs, then to every song. Silent maps play nothing.
///
/// In albums mode the songs of the albums the player left switched on play
/// instead. The class also knows which song is playing, which came before it
/// and which one the player queued (see <see cref="PlayNow"/>), and keeps the
/// album switches (see <see cref="SetAlbum"/>).
/// </summary>
public static class MusicLibrary
{
    public const string NormalPlaylist = "normal_music";
    public const string CombatPlaylist = "combat_music";

    /// <summary>The map label that marks a combat theme.</summary>
    public const string CombatSlot = "combat";

    /// <summary>Maps that play no music in map mode.</summary>
    public static readonly HashSet<string> SilentMaps = new HashSet<string>
    {
        "4_Deathsquare",
        "2_big_laby_cave",
    };

    /// <summary>PlayerPrefs key for the <see cref="PlayMode"/> the player picked.</summary>
    public const string ModeKey = "music.mode";

    /// <summary>PlayerPrefs key for the albums the player turned off (comma-ids).</summary>
    public const string AlbumsOffKey = "music.albums.off";

    /// <summary>PlayerPrefs key for whether the player wants the music popup.</summary>
    public const string PopupKey = "music.popup";

    /// <summary>The map label of the title-screen songs.</summary>
    public const string TitleSlot = "title";

    /// <summary>What is playing, null while the soundtrack is off.</summary>
    public static AudioCatalog.MusicTrack Current { get; private set; }

    /// <summary>The scene whose track we are playing.</summary>
    public static string Map { get; private set; }

    public enum PlayMode { Map, Albums }

    public static PlayMode Mode
    {
        // Any stored value other than Albums, including one never written, reads as Map.
        get => PlayerPrefs.GetInt(ModeKey, (int)PlayMode.Map) != (int)PlayMode.Albums
            ? PlayMode.Map : PlayMode.Albums;
        set
        {
            if (Mode == value) return;
            // Read before the switch so that Reselect forces a new song when the old setting left
            // this map silent.
            var wasHere = SilentHere;
            PlayerPrefs.SetInt(ModeKey, (int)value);
            PlayerPrefs.Save();
            Reselect(wasHere);
        }
    }

    /// <summary>Whether the in-game popup appears while a song plays.</summary>
    public static bool ShowPopup
    {
        get => PlayerPrefs.GetInt(PopupKey, 1) == 1;
        set
        {
            PlayerPrefs.SetInt(PopupKey, value ? 1 : 0);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }
    }

    /// <summary>True in map mode.</summary>
    public static bool CombatMusic => Mode == PlayMode.Map;

    /// <summary>The current map is silent and no album song can play instead.</summary>
    public static bool SilentHere => Map != null && SilentMaps.Contains(Map)
        && (Mode == PlayMode.Map || !AnyAlbumSong(GameAudio.CurrentCatalog));

    /// <summary>
    /// Uses the same filter as albums mode in Fill. If they differ, SilentHere and the actual pool
    /// disagree.
    /// </summary>
    static bool AnyAlbumSong(AudioCatalog catalog)
    {
        var music = catalog != null ? catalog.music : null;
        if (music != null)
            foreach (var track in music)
                if (OnDevice(track) && AlbumOn(track.album) && !IsCombatOnly(track)) return true;
        return false;
    }

    /// <summary>A track mapped only to the combat slot is a combat theme and never joins the shuffle.</summary>
    public static bool IsCombatOnly(AudioCatalog.MusicTrack track)
    {
        // A track with no map labels is not combat-only, so it can join the shuffle.
        if (track == null || track.maps == null || track.maps.Length == 0) return false;
        for (var i = 0; i < track.maps.Length; i++)
            if (track.maps[i] != CombatSlot) return false;
        return true;
    }

    /// <summary>Music-popup albums turned off by the player (comma-separated ids).</summary>
    static HashSet<string> albumsOff;

    /// <summary>
    /// Loaded from PlayerPrefs on first use. ResetState clears it so the next read loads again. Ids
    /// are matched case-sensitively.
    /// </summary>
    static HashSet<string> AlbumsOff => albumsOff ?? (albumsOff = new HashSet<string>(
        PlayerPrefs.GetString(AlbumsOffKey, "").Split(',', StringSplitOptions.RemoveEmptyEntries),
        StringComparer.Ordinal));

    /// <summary>An album is on unless the player turned it off; a null album never is.</summary>
    public static bool AlbumOn(string album) => album != null && !AlbumsOff.Contains(album);

    /// <summary>Turns one album on or off. With every album off, play falls
    /// back to the map's songs.</summary>
    public static void SetAlbum(string album, bool on)
    {
        // Does nothing when the state would not change, so it neither saves nor reselects.
        if (album == null || AlbumOn(album) == on) return;
        var wasHere = SilentHere;
        if (on) AlbumsOff.Remove(album); else AlbumsOff.Add(album);
        PlayerPrefs.SetString(AlbumsOffKey, string.Join(",", AlbumsOff));
        PlayerPrefs.Save();
        Reselect(wasHere);
    }

    /// <summary>The song's clip is loaded and the song is in season.</summary>
    public static bool OnDevice(AudioCatalog.MusicTrack track) => track != null && track.clip != null
        && !OutOfSeason(track);

    // ---- Seasonal music ---------------------------------------------------
    // Winter songs only play while the winter event is on (TownSnow). While it
    // is on and a map has a winter song, only its winter songs play there.

    /// <summary>Raised when the winter event starts or ends.</summary>
    public static event Action SeasonChanged;

    /// <summary>Re-reads the season once a second, or at once when the snow
    /// mode changes, and updates the music when the season flips.</summary>
    public static void CheckSeason(double now)
    {
        // Runs when the snow mode version moved or the one-second wait ran out. A check at now =
        // 10.0 skips every call until 11.0 unless the version changes.
        var stamp = TownSnow.ModeVersion;
        if (stamp == seenModeVersion && now < nextSeasonCheck) return;
        nextSeasonCheck = now + 1.0;
        seenModeVersion = stamp;
        var on = TownSnow.ChristmasMode;
        // Only a flip of the season triggers notifications and a new pick.
        if (on == seasonOn) return;
        seasonOn = on;
        SeasonChanged?.Invoke();
        // A new pick is needed only if the current song is a winter song or the map's pool changes
        // with the season. Otherwise listeners are just told.
        if ((Current != null && ChristmasSongs.Contains(Current.id))
            || EventChangesMapSongs(GameAudio.CurrentCatalog))
            Reselect();
        else
            Changed?.Invoke();
        // Reselect does nothing while paused, so a paused winter song that is now out of season is
        // stopped here.
        if (GameAudio.MusicPaused && OutOfSeason(Current)) GameAudio.StopPausedSong();
    }

    /// <summary>In map mode, whether the current map has a winter song, so the
    /// season changes its pool.</summary>
    static bool EventChangesMapSongs(AudioCatalog catalog)
    {
        if (Mode != PlayMode.Map || catalog == null || catalog.music == null) return false;
        foreach (var track in catalog.music)
            if (track != null && ChristmasSongs.Contains(track.id) && track.maps != null
                && Array.IndexOf(track.maps, Map) >= 0) return true;
        return false;
    }

    /// <summary>A winter song while the event is off. Null-safe.</summary>
    public static bool OutOfSeason(AudioCatalog.MusicTrack track)
        => track != null && ChristmasSongs.Contains(track.id) && !TownSnow.ChristmasMode;

    /// <summary>
    /// True only if the album has at least one track and every one is out of season. An album with
    /// no tracks gives false.
    /// </summary>
    public static bool AlbumOutOfSeason(AudioCatalog catalog, string album)
    {
        var music = catalog != null ? catalog.music : null;
        var any = false;
        if (music != null)
            foreach (var track in music)
                if (track != null && track.album == album)
                {
                    if (!OutOfSeason(track)) return false;
                    any = true;
                }
        return any;
    }

    /// <summary>Songs that only play during the winter event.</summary>
    public static readonly HashSet<string> ChristmasSongs = new HashSet<string>
    {
        "gwriterstudio/8_snowy_village",
    };

    static bool seasonOn;
    /// <summary>
    /// These start values make the first CheckSeason read the season no matter what time is passed
    /// in.
    /// </summary>
    static int seenModeVersion = int.MinValue;
    static double nextSeasonCheck = double.NegativeInfinity;

    /// <summary>
    /// Kept as fields so Fill does not build a new delegate on each call. Pool entries passed
    /// OnDevice, so t is never null.
    /// </summary>
    static readonly Predicate<AudioCatalog.MusicTrack> IsChristmasSong =
        t => ChristmasSongs.Contains(t.id);

    static readonly Predicate<AudioCatalog.MusicTrack> IsNotChristmasSong =
        t => !ChristmasSongs.Contains(t.id);

    /// <summary>Switches to a map's songs, picking a new song where the map
    /// change calls for one.</summary>
    public static void SetMap(string mapKey)
    {
        if (string.Equals(Map, mapKey, StringComparison.Ordinal)) return;
        var wasTitle = Map == TitleSlot;
        var wasSilent = SilentHere;
        Map = mapKey;
        // In albums mode a map change matters only when leaving the title screen or when silence
        // begins or ends. The pick is forced when leaving a silent map, or when leaving the title
        // screen in albums mode or with nothing playing.
        if (wasTitle || Mode == PlayMode.Map || wasSilent || SilentHere)
            Reselect((wasTitle && (Mode == PlayMode.Albums || Current == null)) || wasSilent);
    }

    /// <summary>Switches to the title-screen songs and clears the queued song
    /// and the history.</summary>
    internal static void EnterTitleScreen()
    {
        // This does not call Reselect. The caller starts the title music.
        Map = TitleSlot;
        firstTitleTrack = true;
        SuppressNowPlaying = wasCombat = false;
        queued = null;
        previous = null;
    }

    /// <summary>
    /// This refills the shared pool, so a list returned earlier by Pool changes too.
    /// </summary>
    public static bool InPool(AudioCatalog catalog, AudioCatalog.MusicTrack track)
    {
        Fill(catalog);
        return pool.Contains(track);
    }

    /// <summary>The active pool, refilled on every call, so it follows the
    /// player's switches and the current map. The list behind it is reused.</summary>
    public static IReadOnlyList<AudioCatalog.MusicTrack> Pool(AudioCatalog catalog)
    {
        Fill(catalog);
        return pool;
    }

    /// <summary>On the first pick at the title screen only official themes are drawn.</summary>
    static bool firstTitleTrack;

    /// <summary>
    /// The fallback order is: title songs at the title screen; then album songs in albums mode;
    /// then nothing on a silent map; then the map's songs; then title songs; then every non-combat
    /// song. The title screen ignores the album switches and silence.
    /// </summary>
    static void Fill(AudioCatalog catalog)
    {
        pool.Clear();
        var music = catalog != null ? catalog.music : null;
        if (music == null) return;

        if (Map == TitleSlot)
        {
            AddForMap(music, TitleSlot);
            return;
        }

        if (Mode == PlayMode.Albums)
        {
            // Albums mode: every song of a switched-on album.
            foreach (var track in music)
                if (OnDevice(track) && AlbumOn(track.album) && !IsCombatOnly(track)) pool.Add(track);
            // This returns before the silent-map check, so album songs still play on silent maps,
            // as SilentHere expects.
            if (pool.Count > 0) return;
            // No album song is available: fall back to the map's songs.
        }
        if (SilentMaps.Contains(Map)) return;

        AddForMap(music, Map);
        // The winter filter applies only to the map's own songs. Out of season, OnDevice has
        // already excluded winter songs.
        if (TownSnow.ChristmasMode && pool.Exists(IsChristmasSong)) pool.RemoveAll(IsNotChristmasSong);
        if (pool.Count == 0) AddForMap(music, TitleSlot);
        if (pool.Count == 0)
            foreach (var track in music)
                if (OnDevice(track) && !IsCombatOnly(track)) pool.Add(track);
    }

    static void AddForMap(AudioCatalog.MusicTrack[] music, string map)
    {
        // A null Map, before any SetMap, adds nothing, so play falls back to the title songs.
        if (string.IsNullOrEmpty(map)) return;
        foreach (var track in music)
            if (OnDevice(track) && track.maps != null && Array.IndexOf(track.maps, map) >= 0) pool.Add(track);
    }

    static readonly List<AudioCatalog.MusicTrack> pool = new List<AudioCatalog.MusicTrack>(16);

    /// <summary>A random index into the songs that avoids the last song when
    /// there is another; -1 for no songs.</summary>
    public static int PickIndex(IReadOnlyList<AudioCatalog.MusicTrack> songs,
        AudioCatalog.MusicTrack last, Func<int, int> random)
    {
        int count = songs.Count;
        if (count == 0) return -1;
        var lastIndex = -1;
        for (int i = 0; i < count; i++)
            if (ReferenceEquals(songs[i], last)) { lastIndex = i; break; }
        // A lone song may repeat. If the last song is not in the list, every index can be drawn.
        if (count == 1 || lastIndex < 0) return random(count);

        var next = random(count - 1);
        // Skips lastIndex with equal odds for the others. With count 5 and lastIndex 2, random(4)
        // gives 0..3 and maps to 0, 1, 3 or 4.
        return next < lastIndex ? next : next + 1;
    }

    /// <summary>The next song: the queued one if it can still play here, else
    /// a random one from the pool.</summary>
    public static AudioCatalog.MusicTrack Pick(AudioCatalog catalog)
    {
        // The queued song is used up even when it is rejected. Outside the title screen it plays
        // even if it is not in the pool.
        var wanted = queued;
        queued = null;
        if (OnDevice(wanted) && (Map != TitleSlot || InPool(catalog, wanted))) return wanted;

        var songs = Pool(catalog);
        // songs is the same list as pool, so this filter narrows songs. If no official theme
        // exists, the full title pool comes back.
        if (Map == TitleSlot && firstTitleTrack && songs.Count > 0)
        {
            firstTitleTrack = false;
            pool.RemoveAll(track => !track.officialTheme);
            if (pool.Count == 0) Fill(catalog);
        }

        var i = PickIndex(songs, Current, n => UnityEngine.Random.Range(0, n));
        return i < 0 ? null : songs[i];
    }

    /// <summary>The next combat theme, ignoring the album switches.</summary>
    public static AudioCatalog.MusicTrack PickCombat(AudioCatalog catalog)
    {
        var music = catalog != null ? catalog.music : null;
        if (music == null) return null;

        // A fresh list, so the shared pool and earlier Pool results stay unchanged.
        var songs = new List<AudioCatalog.MusicTrack>(4);
        foreach (var track in music)
            if (OnDevice(track) && track.maps != null && Array.IndexOf(track.maps, CombatSlot) >= 0)
                songs.Add(track);
        var i = PickIndex(songs, Current, n => UnityEngine.Random.Range(0, n));
        return i < 0 ? null : songs[i];
    }

    /// <summary>A track began playing. Remembers the song before it unless
    /// that one was combat music.</summary>
    public static void Started(AudioCatalog.MusicTrack track)
    {
        var combat = GameAudio.CurrentPlaylist == CombatPlaylist;
        // Replaying the same track, or leaving combat music, does not overwrite previous.
        if (track != null && track != Current && !wasCombat && !IsCombatOnly(Current)) previous = Current;
        // The flag stays true for exactly the first track after a combat track.
        if (combat) { wasCombat = true; SuppressNowPlaying = true; }
        else { SuppressNowPlaying = wasCombat; wasCombat = false; }
        Current = track;
        TrackChanged?.Invoke(track);
        Changed?.Invoke();
    }

    /// <summary>The song the player asked for; the next pick takes it.</summary>
    static AudioCatalog.MusicTrack queued;

    /// <summary>The song that played before the current one, outside combat.</summary>
    static AudioCatalog.MusicTrack previous;

    /// <summary>True while a combat song plays and for the first song after it.</summary>
    public static bool SuppressNowPlaying { get; private set; }

    static bool wasCombat;

    public static event Action<AudioCatalog.MusicTrack> TrackChanged;

    public static void PlayNow(AudioCatalog.MusicTrack track)
    {
        if (!OnDevice(track)) return;
        queued = track;
        // If no track started, the queue is cleared so a later pick does not play it unexpectedly.
        if (!GameAudio.NextMusicTrack()) queued = null;
    }

    /// <summary>Skips to the next song.</summary>
    public static void Next() => GameAudio.NextMusicTrack();

    /// <summary>
    /// With no playable previous song, the current one is queued to restart.
    /// </summary>
    public static void Previous() => PlayNow(OnDevice(previous) ? previous : Current);

    public static void TogglePause() => GameAudio.SetMusicPaused(!GameAudio.MusicPaused);

    public static event Action Changed;

    public static void NotifyChanged() => Changed?.Invoke();

    static void Reselect(bool force = false)
    {
        // Listeners are told even when no new song follows.
        Changed?.Invoke();
        var catalog = GameAudio.CurrentCatalog;
        // No switch during combat or while paused. The new pool applies at the next
        // NextMusicTrack.
        if (GameAudio.CurrentPlaylist == CombatPlaylist) return;
        if (GameAudio.MusicPaused || catalog == null) return;
        // The current song keeps playing if it still belongs to the pool.
        if (force || (Current != null && !InPool(catalog, Current))) GameAudio.NextMusicTrack();
    }

    public static void ResetState()
    {
        queued = null;
        previous = null;
        Current = null;
        Map = null;
        firstTitleTrack = false;
        SuppressNowPlaying = wasCombat = false;
        // Null makes the next read load the album switches from PlayerPrefs again.
        albumsOff = null;
        seasonOn = false;
        seenModeVersion = int.MinValue;
        nextSeasonCheck = double.NegativeInfinity;
        pool.Clear();
    }
}
