/*
 * Holds the sound inventory for a project as a ScriptableObject asset and publishes one enabled
 * instance through the static Loaded property. The nested classes are plain serializable records
 * that other code reads from the arrays. CombatAudio, for example, builds its monster and skill
 * lookups from the sounds array.
 */
using UnityEngine;
using UnityEngine.Audio;

// Authored sound inventory: effects, playlists, ambience spots and music tracks.
public sealed class AudioCatalog : ScriptableObject
{
    public AudioMixer mixer;
    /// <summary>
    /// Index in CombatAudio skips null entries and entries with an empty id. When two entries map
    /// the same key, the later one in this array wins.
    /// </summary>
    public Sound[] sounds = new Sound[0];
    public MusicPlaylist[] playlists = new MusicPlaylist[0];
    public AmbienceSpot[] ambienceSpots = new AmbienceSpot[0];
    public MusicAlbum[] albums = new MusicAlbum[0];
    public MusicTrack[] music = new MusicTrack[0];
    public string musicArtist;
    public string musicArtistUrl;

    /// <summary>
    /// Only one catalog is published at a time, and the first one enabled wins.
    /// </summary>
    public static AudioCatalog Loaded { get; private set; }

    void OnEnable()
    {
        // A second catalog enabled while one is already loaded does not replace it. It only
        // becomes Loaded if the first one is disabled and this OnEnable runs again.
        if (Loaded == null) Loaded = this;
    }

    void OnDisable()
    {
        // Disabling a catalog that never became Loaded leaves the current one in place.
        if (Loaded == this) Loaded = null;
    }

    [System.Serializable]
    public sealed class Sound
    {
        public string id;                 // stable handle, e.g. ui.click
        public AudioClip[] clips = new AudioClip[0];
        public string[] files = new string[0];
        public AudioBus bus;
        public float volume = 1f;
        public int maxVoices = 4;
        public int priority = 50;
        public bool loop;
        public int cooldownMs;
        public string[] legacyNames = new string[0];
        /// <summary>
        /// CombatAudio puts an entry whose id ends in "_cast" in its cast table and every other
        /// entry in its impact table.
        /// </summary>
        public int[] skillIds = new int[0];       // skillId rows mapped to this entry
        /// <summary>
        /// Must match one of CombatAudio's event strings exactly and case-sensitively, including
        /// the space in "boss enrage". Otherwise monsterIds is ignored.
        /// </summary>
        public string gameEvent;                  // attack hurt death idle boss enrage
        public int[] monsterIds = new int[0];     // mobId rows mapped to this monster event
        public string[] maps = new string[0];
        public string placement;                  // source/status/layer notes
        public float idleGapSeconds;              // idle monster chatter cadence
    }

    [System.Serializable]
    public sealed class MusicPlaylist
    {
        public string name;
        public AudioClip[] tracks = new AudioClip[0];
        public float volume = 1f;
    }

    [System.Serializable]
    public sealed class MusicTrack
    {
        public string id;
        public string title;
        public string album;
        public string file;
        public float seconds;
        public long bytes;
        public string sha256;
        public bool bundled;
        public bool officialTheme;
        public AudioClip clip;
        public string[] maps = new string[0];
    }

    [System.Serializable]
    public sealed class MusicAlbum
    {
        public string id;
        public string title;
        public string artist;
    }

    [System.Serializable]
    public sealed class AmbienceSpot
    {
        public string map;
        public string sound;      // entry id of an ambience loop
        public float x;
        public float y;
        public float radius;
    }
}
