using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

/// <summary>The whole game's sound: one-shots, loops and music.</summary>
public static class GameAudio
{
    /// <summary>One-shot voices in the pool; once it's full a new sound takes the quietest one's place.</summary>
    public const int OneShotVoices = 20;
    /// <summary>Loop voices in the pool.</summary>
    public const int LoopVoices = 8;
    /// <summary>How long an ordinary loop takes to fade out once it stops being asked for.</summary>
    public const float DefaultLoopFade = 0.25f;
    private const double NotificationSettleSeconds = 3.0;

    /// <summary>How long the music takes to fade from one track to the next.</summary>
    private const float MusicFade = 2f;
    /// <summary>How far into a clip the in-game settings screens play it.</summary>
    private const float PreviewSeconds = 1.5f;
    /// <summary>How much a sound's pitch is jittered so a repeated one doesn't sound canned.</summary>
    private const float PitchJitter = 0.05f;
    /// <summary>Inside this a sound plays at full loudness whatever the distance.</summary>
    private const float MinDistance = 1f;
    /// <summary>Beyond this a positional sound is no longer heard.</summary>
    private const float MaxDistance = 11.5f;
    private const string PersistentFolder = "audio";
    /// <summary>
    /// Called with every id asked for. Music requests come through as "music:" followed by the
    /// playlist name.
    /// </summary>
    public static System.Action<string> RequestHook;

    /// <summary>
    /// Notification sounds stay quiet while a world is being joined, and for a short while
    /// after entering one.
    /// </summary>
    internal static void BeginWorldJoin()
    {
        // Infinity keeps notifications quiet for as long as the join takes, until EnterWorld sets
        // a real end.
        notificationQuietUntil = double.PositiveInfinity;
    }

    internal static void EnterWorld()
    {
        // For 3 s after entering a world, notifications stay quiet.
        notificationQuietUntil = Clock() + NotificationSettleSeconds;
    }

    /// <summary>
    /// This also runs when the game starts, so the quiet window begins open even when statics
    /// survive from an earlier run.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    internal static void LeaveWorld()
    {
        notificationQuietUntil = double.NegativeInfinity;
    }

    private sealed class State
    {
        public AudioCatalog.Sound sound;
        /// <summary>
        /// double.MinValue means the sound has never started, so it has no cooldown.
        /// </summary>
        public double lastStart = double.MinValue;
        /// <summary>
        /// -1 means no clip has played yet, so any clip may be picked.
        /// </summary>
        public int lastClip = -1;
        public AudioClip lastStartedClip;
        public float lastPitch;
        public float lastGain;
    }

    private sealed class Voice
    {
        public AudioSource source;
        public State state;
        public double started;
        public double ends;
        public bool guarded;
        public bool remoteBuff;
        public AudioMixerGroup group;
        public bool groupBound;
    }

    private sealed class LoopVoice
    {
        public AudioSource source;
        public State state;
        public Transform owner;
        /// <summary>
        /// A destroyed Transform compares equal to null, so this flag tells a loop whose owner has
        /// gone from one that never had an owner.
        /// </summary>
        public bool hasOwner;
        public bool stopping;
        public double started;
        public double ends;

        /// <summary>What the volume is heading for, and how fast.</summary>
        public float target;
        public float fadeSpeed;
        public int handle;

        /// <summary>How loud the caller asked for, as a 0-1 fraction of the catalogue's own volume.</summary>
        public float gain = 1f;
    }

    /// <summary>
    /// The order of these names, and of BusParams, must follow AudioBus's numeric values, because
    /// indices are cast to and from AudioBus.
    /// </summary>
    private static readonly string[] BusNames =
        { "Master", "music", "sfx", "sfx_combat", "sfx_monsters", "sfx_world", "ui", "ambience", "sfx_footsteps" };
    private static readonly string[] BusParams =
        { "vol_master", "vol_music", "vol_sfx", "vol_sfx_combat", "vol_sfx_monsters",
          "vol_sfx_world", "vol_ui", "vol_ambience", "vol_sfx_footsteps" };

    private static readonly Dictionary<string, State> byName =
        new Dictionary<string, State>(StringComparer.Ordinal);

    /// <summary>
    /// Nine slots, one per bus, in AudioBus order. Clear keeps volume and mute, so settings survive
    /// a rebuild.
    /// </summary>
    private static readonly float[] busVolume = { 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f };
    private static readonly bool[] busMuted = new bool[9];
    private static readonly AudioMixerGroup[] groups = new AudioMixerGroup[9];

    private static double notificationQuietUntil = double.NegativeInfinity;

    private static AudioCatalog catalog;
    private static State musicPreview;
    private static GameObject host;
    private static Runner runner;
    private static Voice[] voices;
    private static LoopVoice[] loops;
    private static int loopGeneration;
    private static Transform listener;
    private static double listenerLookup;

    private static AudioSource[] music;
    private static int musicActive;
    private static AudioCatalog.MusicPlaylist playlist;
    private static bool musicEnabled = true;
    private static string requestedPlaylist;
    private static int lastTrack = -1;
    /// <summary>
    /// -1 means no track start is pending.
    /// </summary>
    private static double musicStartAt = -1;
    private static float musicVolume = 1f;
    private static bool musicPaused;

    /// <summary>Seconds the audio clock counts from.</summary>
    public static Func<double> Clock = () => Time.realtimeSinceStartupAsDouble;

    /// <summary>Whether the pool is up.</summary>
    public static bool IsReady => host != null && voices != null;

    /// <summary>The catalogue the pool is built from, without building one.</summary>
    public static AudioCatalog CurrentCatalog => catalog;

    /// <summary>The catalogue, if enough of the game is loaded to play sound with.</summary>
    public static AudioCatalog Catalog => EnsureReady() ? catalog : null;

    public static AudioBus BusFromName(string name)
    {
        int i = Array.IndexOf(BusNames, name);
        // An unknown name falls back to the world effects bus.
        return i >= 0 ? (AudioBus)i : AudioBus.SfxWorld;
    }

    // --------------------------------------------------------------- setup

    /// <summary>Build the pool for a catalogue. The previous one, if any, is taken down first.</summary>
    public static void Init(AudioCatalog source)
    {
        Shutdown();
        if (source == null)
            return;

        catalog = source;

        foreach (var sound in source.sounds)
        {
            if (sound == null || string.IsNullOrEmpty(sound.id))
                continue;

            // Footsteps ride their own bus, two at a time at most.
            if (sound.id.StartsWith("action_footstep_", StringComparison.Ordinal))
            {
                // This changes the catalogue's own Sound object.
                sound.bus = AudioBus.SfxFootsteps;
                sound.maxVoices = 2;
            }

            var state = new State { sound = sound };
            // A later sound with the same id replaces the earlier one, and a real id also takes
            // over a legacy alias. An alias is added only where nothing holds the name yet, so the
            // first claim wins.
            byName[sound.id] = state;
            if (sound.legacyNames != null)
            {
                foreach (string legacy in sound.legacyNames)
                {
                    if (!string.IsNullOrEmpty(legacy) && !byName.ContainsKey(legacy))
                        byName[legacy] = state;
                }
            }
        }

        // The settings screen previews the music bus with the tracks of the normal playlist.
        foreach (var list in source.playlists)
        {
            if (list == null || list.name != "normal_music" || list.tracks.Length == 0)
                continue;
            musicPreview = new State { sound = new AudioCatalog.Sound
            {
                id = "music:preview", bus = AudioBus.Music, clips = list.tracks,
                volume = list.volume, maxVoices = 1, priority = 100
            } };
            break;
        }

        host = new GameObject("GameAudio");
        // DontDestroyOnLoad applies only in play mode.
        if (Application.isPlaying)
            UnityEngine.Object.DontDestroyOnLoad(host);
        runner = host.AddComponent<Runner>();

        if (source.mixer != null)
        {
            // FindMatchingGroups returns Master and every group under it. A group is bound only
            // when its name exactly matches an entry in BusNames.
            foreach (var match in source.mixer.FindMatchingGroups("Master"))
            {
                int bus = Array.IndexOf(BusNames, match.name);
                if (bus >= 0)
                    groups[bus] = match;
            }
        }

        voices = new Voice[OneShotVoices];
        for (int i = 0; i < voices.Length; i++)
            voices[i] = new Voice { source = NewSource("sfx " + i) };

        loops = new LoopVoice[LoopVoices];
        for (int i = 0; i < loops.Length; i++)
            loops[i] = new LoopVoice { source = NewSource("loop " + i) };

        // Two of them, so one song can fade out as the next fades in.
        music = new AudioSource[2];
        for (int i = 0; i < music.Length; i++)
        {
            music[i] = NewSource("music " + (i == 0 ? "a" : "b"));
            // Without a mixer or a music group, this is null and the music plays unrouted.
            music[i].outputAudioMixerGroup = groups[(int)AudioBus.Music];
            music[i].spatialBlend = 0f; // a song has no place
            music[i].volume = 0f;
        }

        // This pushes the stored levels onto the new mixer, so settings made before Init take
        // effect.
        for (int bus = 0; bus < BusParams.Length; bus++)
            ApplyBus(bus);

        // Clips in the save folder fill the catalogue's empty slots.
        if (Application.isPlaying)
        {
            LoadPersistentClips();
            MusicDownloads.Boot(source);
        }
    }

    /// <summary>Take the pool down and forget the catalogue.</summary>
    public static void Shutdown()
    {
        // host is taken before Clear nulls it, so the right object is destroyed.
        var dying = host;
        Clear();
        if (dying == null)
            return;

        if (Application.isPlaying)
            UnityEngine.Object.Destroy(dying);
        else
            UnityEngine.Object.DestroyImmediate(dying);
    }

    private static void Clear()
    {
        host = null;
        runner = null;
        voices = null;
        loops = null;
        music = null;
        catalog = null;
        playlist = null;
        byName.Clear();
        musicPreview = null;
        Array.Clear(groups, 0, groups.Length);
        lastTrack = -1;
        musicStartAt = -1;
        musicPaused = false;
        MusicLibrary.ResetState();
        MapAmbience.ResetState();
        LowHealthAudio.ResetState();
        CombatAudio.ResetState();
    }

    private static AudioSource NewSource(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(host.transform, false);
        var source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = MinDistance;
        source.maxDistance = MaxDistance;
        // Doppler would make a footstep glitch while someone is running past it. Nothing here moves fast
        // enough for it to be worth it.
        source.dopplerLevel = 0f;
        return source;
    }

    private static bool EnsureReady()
    {
        if (IsReady)
            return true;
        if (!Application.isPlaying)
            return false;
        // With no catalogue loaded yet, nothing is built, and the next call tries again.
        var built = AudioCatalog.Loaded;
        if (built == null)
            return false;
        Init(built);
        return IsReady;
    }

    /// <summary>Whether an id is one the catalogue knows, without starting anything.</summary>
    public static bool Knows(string name) => EnsureReady() && name != null && byName.ContainsKey(name);

    // --------------------------------------------------------------- playback

    internal static bool PlayNotification(string id)
    {
        // While quiet, Play isn't reached, so RequestHook isn't called either.
        return Clock() >= notificationQuietUntil && Play(id);
    }

    public static bool Play(string id)
    {
        return Start(id, false, default, 0f, false, false);
    }

    public static bool Play(string id, float delaySeconds)
    {
        return Start(id, false, default, delaySeconds, false, false);
    }

    public static bool Play(string id, Vector2 position)
    {
        return Start(id, true, position, 0f, false, false);
    }

    public static bool Play(string id, Vector2 position, float delaySeconds)
    {
        return Start(id, true, position, delaySeconds, false, false);
    }

    /// <summary>A sound that belongs to the thing making it, so a monster's sound may not take its voice.</summary>
    public static bool Play(string id, Vector2 position, bool ownSound)
    {
        return Start(id, true, position, 0f, ownSound, false, 1f, 0f);
    }

    /// <summary>
    /// As <see cref="Play(string, Vector2, bool)"/>, louder or softer than the file's own
    /// level, and with its pitch set instead of jittered.
    /// </summary>
    /// <remarks>
    /// <paramref name="pitch"/> is a speed ratio; 0 or less means the usual jitter.
    /// </remarks>
    public static bool Play(string id, Vector2 position, bool ownSound, float gain, float pitch = 0f)
    {
        return Start(id, true, position, 0f, ownSound, false, gain, pitch);
    }

    /// <summary>A buff that has gone up on somebody else.</summary>
    /// <remarks>
    /// Only one such sound plays at a time; a new one is dropped while another is still ringing.
    /// </remarks>
    internal static bool PlayRemoteBuff(string id, Vector2 position, float gain)
    {
        return Start(id, true, position, 0f, false, false, gain, 0f, true);
    }

    /// <summary>Something made by a monster, on the monsters' bus unless the sound is a world one.</summary>
    public static bool PlayMonster(string id, Vector2 position)
    {
        return Start(id, true, position, 0f, false, true);
    }

    /// <summary><see cref="PlayMonster(string, Vector2)"/>, but at a set loudness.</summary>
    public static bool PlayMonster(string id, Vector2 position, float gain)
    {
        return Start(id, true, position, 0f, false, true, gain, 0f);
    }

    private static bool Start(string name, bool positional, Vector2 position, float delay, bool own,
        bool fromMonster, float gain = 1f, float pitch = 0f, bool remoteBuff = false)
    {
        // The hook is called before any check, including for null or unknown ids.
        RequestHook?.Invoke(name);
        if (name == null || !EnsureReady() || !byName.TryGetValue(name, out State state))
            return false;

        // A monster's sound goes to the monster bus, except for one catalogued as a world sound.
        AudioBus bus = fromMonster && state.sound.bus != AudioBus.SfxWorld
            ? AudioBus.SfxMonsters : state.sound.bus;
        // When the monster bus is muted or at zero, the sound takes no voice at all.
        if (bus == AudioBus.SfxMonsters && IsSilent(bus))
            return false;

        return StartVoice(state, positional, position, delay, own, fromMonster, bus, gain, pitch,
            false, remoteBuff);
    }

    private static bool StartVoice(State state, bool positional, Vector2 position, float delay, bool own,
        bool fromMonster, AudioBus outputBus, float gain = 1f, float pitch = 0f, bool preview = false,
        bool remoteBuff = false)
    {
        var sound = state.sound;
        double now = Clock();
        if (OnCooldown(state, now))
            return false;

        // A sound catalogued on the monster bus counts as a monster's even when played through
        // Play.
        bool fromMonsters = fromMonster || sound.bus == AudioBus.SfxMonsters;

        // How many of this sound are still going.
        int already = 0;
        Voice free = null;
        Voice steal = null;
        foreach (var voice in voices)
        {
            // A voice whose sound has ended keeps its state but counts as free. Only a live voice
            // counts towards maxVoices or can be taken.
            if (voice.state == null || voice.ends <= now)
            {
                if (free == null)
                    free = voice;
                continue;
            }
            if (remoteBuff && voice.remoteBuff)
                return false;   // in order of arrival, not loudness
            if (ReferenceEquals(voice.state, state))
                already++;

            // The lowest-priority, oldest of the others may be taken, but a monster's sound
            // never takes a guarded one.
            if (fromMonsters && voice.guarded)
                continue;
            int pr = voice.state.sound.priority;
            // Only a sound of the same or lower priority can be taken over. If every voice is busy
            // with something more important, the new sound is dropped.
            if (pr > sound.priority)
                continue;
            if (steal == null || pr < steal.state.sound.priority
                              || (pr == steal.state.sound.priority && voice.started < steal.started))
                steal = voice;
        }

        // already counts only live voices of this sound.
        if (sound.maxVoices > 0 && already >= sound.maxVoices)
            return false;

        Voice chosen = free ?? steal;
        if (chosen == null)
            return false;

        // The clip is picked only after a voice has been found, and nothing is stopped yet. A
        // sound with no playable clip therefore leaves the pool untouched.
        int clip = PickClip(state);
        if (clip < 0)
            return false;

        AudioClip audioClip = sound.clips[clip];
        AudioSource src = chosen.source;
        // Stopping first cuts off whatever sound is being taken over.
        src.Stop();
        src.clip = audioClip;
        src.loop = false;
        float volume = sound.volume * Mathf.Max(0f, gain);
        src.volume = Mathf.Min(1f, volume);
        // A ratio of the clip's own speed: a caller's pitch sets it outright, otherwise it is jittered.
        src.pitch = preview ? 1f : (pitch > 0f ? pitch : 1f + UnityEngine.Random.Range(-PitchJitter, PitchJitter));

        // The mixer group is only set again when it changes.
        AudioMixerGroup group = groups[(int)outputBus];
        // groupBound is needed because a group can be null when the mixer lacks that bus. Without
        // it, a null group would look as if it had already been set on a fresh voice.
        if (!chosen.groupBound || !ReferenceEquals(chosen.group, group))
        {
            src.outputAudioMixerGroup = group;
            chosen.group = group;
            chosen.groupBound = true;
        }
        Place(src, positional && IsPositional(outputBus), position);

        // A delayed start has to go through PlayDelayed, which uses the source volume. A delayed
        // sound is therefore held to 1, and only an immediate one can be louder.
        if (volume > 1f && delay <= 0f)
        {
            // A source's volume stops at 1; a one-shot's scale can go above it.
            src.clip = null;
            src.PlayOneShot(audioClip, volume);
        }
        else if (delay > 0f)
        {
            src.PlayDelayed(delay);
        }
        else
        {
            src.Play();
        }

        chosen.state = state;
        chosen.started = now;
        // The pitch changes how long the clip lasts.
        float length = audioClip.length / src.pitch;
        // A preview in the settings screens is cut short.
        if (preview && length > PreviewSeconds)
        {
            length = PreviewSeconds;
            src.SetScheduledEndTime(AudioSettings.dspTime + length);
        }
        // A delayed sound holds its voice from now, through the delay, to its end.
        chosen.ends = now + delay + length;
        // A sound owned by its maker and any UI sound cannot be taken over by a monster's.
        chosen.guarded = own || sound.bus == AudioBus.Ui;
        // A new remote buff waits for this one rather than taking its voice.
        chosen.remoteBuff = remoteBuff;

        state.lastStart = now;
        state.lastClip = clip;
        state.lastStartedClip = audioClip;
        state.lastPitch = src.pitch;
        state.lastGain = volume;
        return true;
    }

    private static bool OnCooldown(State state, double now)
    {
        // lastStart starts at double.MinValue, so the difference is huge and the first play is
        // never on cooldown. cooldownMs is in milliseconds, hence the 1000.
        return state.sound.cooldownMs > 0 && (now - state.lastStart) * 1000.0 < state.sound.cooldownMs;
    }

    /// <summary>A random clip, but not the one it played last time.</summary>
    private static int PickClip(State state)
    {
        var clips = state.sound.clips;
        int count = clips == null ? 0 : clips.Length;
        if (count == 0)
            return -1;

        int last = state.lastClip;

        // When the last one is eligible, choose among the other slots directly and map
        // the result back to the real clip array.
        bool avoid = count > 1 && last >= 0 && last < count;
        // With 4 clips and clip 2 last, Range(0, 3) gives 0 to 2, and any choice of 2 or more is
        // bumped up, so the draw is evenly among 0, 1 and 3.
        int choice = avoid ? UnityEngine.Random.Range(0, count - 1) : UnityEngine.Random.Range(0, count);
        if (avoid && choice >= last)
            choice++;

        // A slot with no clip is skipped; walk round to the next.
        for (int step = 0; step < count; step++)
        {
            int candidate = (choice + step) % count;
            if (clips[candidate] != null && (candidate != last || count == 1))
                return candidate;
        }

        // If the only playable clip is the one just used, repetition is still the best answer.
        if (last >= 0 && last < count && clips[last] != null)
            return last;
        return -1;
    }

    private static bool IsPositional(AudioBus bus)
    {
        return bus != AudioBus.Ui && bus != AudioBus.Music;
    }

    private static void Place(AudioSource src, bool positional, Vector2 position)
    {
        src.spatialBlend = positional ? 1f : 0f;
        if (!positional)
            return;
        // The source is put at the listener's depth, so only the x and y distance counts towards
        // the 1 to 11.5 rolloff.
        src.transform.position = new Vector3(position.x, position.y, ListenerZ());
    }

    /// <summary>
    /// The listener's depth. A missing listener is looked for at most once a second, so an
    /// ordinary sound doesn't search the scene.
    /// </summary>
    private static float ListenerZ()
    {
        if (listener == null && Clock() - listenerLookup > 1.0)
        {
            listenerLookup = Clock();
            AudioListener found = UnityEngine.Object.FindAnyObjectByType<AudioListener>();
            // A listener that has been destroyed compares equal to null and is searched for again.
            listener = found != null ? found.transform : null;
        }
        return listener != null ? listener.position.z : 0f;
    }

    /// <summary>The current 2D listener position, abstaining rather than guessing at 0,0.</summary>
    internal static bool TryGetListenerPosition(out Vector2 pos)
    {
        ListenerZ();
        if (listener == null)
        {
            pos = default;
            return false;
        }
        Vector3 p = listener.position;
        pos = new Vector2(p.x, p.y);
        return true;
    }

    // --------------------------------------------------------------- loops

    /// <summary>A sound that plays until it's stopped, from one of the pool's persistent voices.</summary>
    /// <remarks>
    /// <paramref name="owner"/> is the thing being followed, or null for a sound with no place.
    /// </remarks>
    public static int PlayLoop(string id, Transform owner, float fadeSeconds = DefaultLoopFade, float pitch = 1f)
    {
        return StartLoop(id, owner, fadeSeconds, true, 1f, pitch);
    }

    /// <summary>
    /// A cast's sound, held on a loop voice while it is being driven.
    /// </summary>
    /// <remarks>
    /// It starts at once without a fade, and loops only if the catalogue says the sound does.
    /// </remarks>
    public static int PlayCast(string id, Transform owner, float gain = 1f)
    {
        return StartLoop(id, owner, 0f, false, gain, 1f);
    }

    private static int StartLoop(string id, Transform owner, float fadeSeconds, bool alwaysLoop, float gain,
        float pitch)
    {
        RequestHook?.Invoke(id);
        if (id == null || !EnsureReady() || !byName.TryGetValue(id, out State state))
            return 0;
        var sound = state.sound;
        double now = Clock();
        if (OnCooldown(state, now))
            return 0;

        bool fromMonsters = sound.bus == AudioBus.SfxMonsters;

        int already = 0;
        LoopVoice free = null, steal = null;
        foreach (var voice in loops)
        {
            // A loop voice is free only once its state is cleared. Tick does that after the
            // fade-out, so a fading loop still holds its voice.
            if (voice.state == null)
            {
                if (free == null)
                    free = voice;
                continue;
            }
            if (ReferenceEquals(voice.state, state))
                already++;

            // A monster's loop may not take a UI loop's voice.
            if (fromMonsters && voice.state.sound.bus == AudioBus.Ui)
                continue;
            int pr = voice.state.sound.priority;
            if (pr > sound.priority)
                continue;
            if (steal == null || pr < steal.state.sound.priority
                              || (pr == steal.state.sound.priority && voice.started < steal.started))
                steal = voice;
        }

        if (sound.maxVoices > 0 && already >= sound.maxVoices)
            return 0;

        LoopVoice chosen = free ?? steal;
        if (chosen == null)
            return 0;

        int clip = PickClip(state);
        if (clip < 0)
            return 0;

        AudioSource src = chosen.source;
        src.Stop();
        src.clip = sound.clips[clip];
        src.loop = alwaysLoop || sound.loop;
        src.pitch = pitch > 0f ? pitch : 1f;
        src.outputAudioMixerGroup = groups[(int)sound.bus];
        Place(src, owner != null && IsPositional(sound.bus), owner != null ? (Vector2)owner.position : default);

        // A loop is held to 1, unlike a one-shot, because a looping source has no one-shot scale
        // to go above it.
        float target = Mathf.Clamp01(sound.volume * gain);
        src.volume = fadeSeconds > 0f ? 0f : target;
        src.Play();

        chosen.state = state;
        chosen.owner = owner;
        chosen.hasOwner = owner != null;
        chosen.stopping = false;
        chosen.gain = gain;
        chosen.target = target;
        // A target of 0.8 over 0.25 s moves 3.2 per second. MaxValue marks a loop that jumps
        // straight to its level, and SetLoopVolume tests for that.
        chosen.fadeSpeed = fadeSeconds > 0f ? target / fadeSeconds : float.MaxValue;
        // The handle packs the slot and a generation into one number: generation 3 on slot 5 gives
        // 3 * 8 + 5 = 29, and 29 % 8 gives back slot 5. The generation starts at 1, so a handle is
        // never 0. A handle kept after its voice was reused no longer matches, because the voice
        // now holds a newer generation.
        chosen.handle = ++loopGeneration * LoopVoices + Array.IndexOf(loops, chosen);
        chosen.started = now;
        // A cast that doesn't loop is ended by Tick once its clip length has passed.
        chosen.ends = src.loop ? double.MaxValue : now + src.clip.length;

        state.lastStart = now;
        state.lastClip = clip;
        state.lastStartedClip = src.clip;
        return chosen.handle;
    }

    /// <summary>Stop a loop, by the handle <see cref="PlayLoop"/> returned. 0 is a no-op.</summary>
    public static void StopLoop(int handle, float fadeSeconds = DefaultLoopFade)
    {
        if (handle <= 0 || loops == null)
            return;
        var voice = loops[handle % LoopVoices];
        // This rejects a stale handle, or one whose voice has already been freed.
        if (voice.handle != handle || voice.state == null)
            return;

        if (fadeSeconds <= 0f)
        {
            voice.source.Stop();
            voice.source.clip = null;
            voice.source.volume = 0f;
            voice.state = null;
            voice.owner = null;
            voice.hasOwner = false;
            voice.stopping = false;
            voice.gain = 1f;
            return;
        }

        voice.stopping = true;
        voice.target = 0f;
        // The speed is taken from the current level, so the fade lasts fadeSeconds from wherever
        // it is: 0.5 over 0.25 s gives 2 per second. The floor keeps the speed above zero, so the
        // fade always reaches silence.
        voice.fadeSpeed = Mathf.Max(voice.source.volume, 0.0001f) / fadeSeconds;
    }

    /// <summary>Stop every loop hanging off a transform, at once.</summary>
    internal static void StopOwnedLoops(Transform owner)
    {
        if (owner == null || loops == null)
            return;
        foreach (var voice in loops)
        {
            if (voice.state != null && voice.owner == owner)
                StopLoop(voice.handle, fadeSeconds: 0f);
        }
    }

    /// <summary>Set how loud a playing loop is, as a 0-1 fraction of the catalogue's own volume.</summary>
    /// <remarks>A loop that is fading out is left alone; one that started without a fade jumps to it.</remarks>
    public static void SetLoopVolume(int handle, float gain)
    {
        if (handle <= 0 || loops == null)
            return;
        var voice = loops[handle % LoopVoices];
        if (voice.handle != handle || voice.state == null || voice.stopping)
            return;

        voice.gain = Mathf.Clamp01(gain);
        voice.target = voice.state.sound.volume * voice.gain;
        if (voice.fadeSpeed >= float.MaxValue / 2f && voice.source.volume != voice.target)
            voice.source.volume = voice.target;
    }

    /// <summary>How loud a loop is playing now, 0 to 1.</summary>
    /// <remarks>0 for a handle that has gone.</remarks>
    public static float GetLoopVolume(int handle)
    {
        if (handle <= 0 || loops == null)
            return 0f;
        var voice = loops[handle % LoopVoices];
        return voice.handle == handle && voice.state != null ? voice.source.volume : 0f;
    }

    /// <summary>
    /// The pitch a loop is playing at right now, 0 for one that has gone.
    /// </summary>
    public static float GetLoopPitch(int handle)
    {
        if (handle <= 0 || loops == null)
            return 0f;
        var voice = loops[handle % LoopVoices];
        return voice.handle == handle && voice.state != null ? voice.source.pitch : 0f;
    }

    /// <summary>Whether the loop a handle named is still playing, fading out included.</summary>
    public static bool IsLoopPlaying(int handle)
    {
        return handle > 0 && loops != null && loops[handle % LoopVoices].handle == handle
            && loops[handle % LoopVoices].state != null;
    }

    // --------------------------------------------------------------- music

    /// <summary>Title and character select: no place, no combat, only the normal playlist.</summary>
    /// <remarks>
    /// Everything that belongs to a map is let go here: ambience, loops and positional sounds.
    /// </remarks>
    public static void EnterTitleScreen()
    {
        MapAmbience.StopAll(0f);
        AmbienceLayer.SetMap(null, MapWeatherKind.None);
        TownSnow.SetPlace(null, null);
        ChristmasProps.Tick(null);
        GroundSurface.SetCurrentMap(null);
        LowHealthAudio.Stop(0f);
        if (loops != null)
        {
            for (int i = 0; i < loops.Length; i++)
                StopLoop(loops[i].handle, 0f);
        }
        if (voices != null)
        {
            foreach (var v in voices)
            {
                // A nonzero spatial blend marks a sound placed in the world.
                if (v.state != null && v.source.spatialBlend != 0f) // positional sounds go with the place
                {
                    v.source.Stop();
                    v.source.clip = null;
                    v.state = null;
                }
            }
        }
        CombatAudio.ResetState();
        EnsureReady();
        MusicLibrary.EnterTitleScreen();
        RequestMusic("normal_music", 0f, restart: true);
    }

    /// <summary>Start a playlist. The one already on is left alone if it's the same playlist.</summary>
    public static void PlayMusic(string playlistName, float delaySeconds = 0f)
    {
        RequestMusic(playlistName, delaySeconds);
    }

    private static void RequestMusic(string playlistName, float delaySeconds, bool restart = false)
    {
        RequestHook?.Invoke("music:" + playlistName);
        requestedPlaylist = playlistName;
        if (!musicEnabled || !EnsureReady())
            return;
        StartMusic(playlistName, delaySeconds, restart);
    }

    public static void StopMusic(float fadeSeconds = MusicFade)
    {
        requestedPlaylist = null;
        FadeOutMusic(fadeSeconds);
    }

    public static void SetMusicEnabled(bool enabled)
    {
        if (musicEnabled == enabled)
            return;
        musicEnabled = enabled;
        if (!enabled)
        {
            FadeOutMusic(0f);
            return;
        }
        if (requestedPlaylist != null && EnsureReady())
            StartMusic(requestedPlaylist, 0f);
    }

    /// <summary>The playlist being played, or null.</summary>
    public static string CurrentPlaylist => playlist == null ? null : playlist.name;

    private static void StartMusic(string playlistName, float delay, bool restart = false)
    {
        AudioCatalog.MusicPlaylist list = null;
        foreach (var candidate in catalog.playlists)
        {
            if (candidate != null && candidate.name == playlistName)
            {
                list = candidate;
                break;
            }
        }
        if (list == null || list.tracks.Length == 0)
            return;

        // Asking for the playlist already on leaves it alone, unless told to restart.
        if (!restart && ReferenceEquals(playlist, list) && musicStartAt < 0
            && (musicPaused || music[musicActive].isPlaying))
            return;

        // lastTrack indexes the old playlist's tracks, so it is forgotten when the playlist
        // changes.
        if (!ReferenceEquals(playlist, list))
            lastTrack = -1;
        playlist = list;
        // A delayed start is left for Tick to fire.
        musicStartAt = Clock() + Mathf.Max(0f, delay);
        if (delay <= 0f)
            NextTrack();
    }

    private static void NextTrack()
    {
        musicStartAt = -1;
        if (musicPaused)
        {
            // Choosing a new track ends any pause.
            musicPaused = false;
            foreach (var source in music)
                source.UnPause();
        }

        bool normal = playlist.name == "normal_music";
        // The library may supply a track of its own for the normal and combat playlists.
        AudioCatalog.MusicTrack boss = null;
        if (normal)
            boss = MusicLibrary.Pick(catalog);
        else if (playlist.name == "combat_music")
            boss = MusicLibrary.PickCombat(catalog);
        if (boss == null)
        {
            // Without one, the title screen and silent places get no music.
            if (MusicLibrary.Map == "title" || (normal && MusicLibrary.SilentHere))
            {
                FadeOutMusic(MusicFade);
                MusicLibrary.Started(null);
                return;
            }
        }

        AudioClip clip;
        if (boss != null)
            clip = boss.clip;
        else
        {
            var tracks = playlist.tracks;
            int count = tracks.Length;
            // As with PickClip: with 5 tracks and track 1 last, Range(0, 4) plus a bump for
            // choices of 1 or more gives 0, 2, 3 or 4.
            int choice = count == 1 || lastTrack < 0
                ? UnityEngine.Random.Range(0, count)
                : UnityEngine.Random.Range(0, count - 1);
            // Never the track that played last.
            if (count > 1 && lastTrack >= 0 && choice >= lastTrack)
                choice++;

            if (tracks[choice] == null)
            {
                // An empty slot; Tick tries again on the next frame, which may find one.
                musicStartAt = Clock();
                return;
            }
            lastTrack = choice;
            clip = tracks[choice];
        }
        // The sources take turns. Tick fades the one just left to 0 because its target is no
        // longer the active one.
        musicActive = 1 - musicActive;
        AudioSource src = music[musicActive];
        src.clip = clip;
        src.loop = false; // a track ending is what should bring the next one
        // The new track starts silent and Tick fades it in.
        src.volume = 0f;
        src.Play();
        musicVolume = playlist.volume;
        MusicLibrary.Started(boss);
    }

    /// <summary>
    /// Whether the current music is paused.
    /// </summary>
    /// <remarks>
    /// Pausing only suspends the sources; the playlist and any scheduled track change are left as they are.
    /// </remarks>
    public static bool MusicPaused => musicPaused;

    public static void SetMusicPaused(bool paused)
    {
        if (musicPaused == paused)
            return;

        // Resuming normal music in a silent place, or after its track went out of season, starts
        // afresh instead of unpausing.
        if (!paused && playlist != null && playlist.name == "normal_music")
        {
            if (MusicLibrary.SilentHere || MusicLibrary.OutOfSeason(MusicLibrary.Current))
            {
                if (music != null)
                {
                    foreach (var source in music)
                        source.Stop();
                }
                NextTrack();
                MusicLibrary.NotifyChanged();
                return;
            }
        }

        musicPaused = paused;
        if (music != null)
        {
            // Both sources are suspended, not just the active one, so a fade already in progress
            // cannot become audible while the screen that asked for it is still open.
            foreach (var source in music)
            {
                if (paused)
                    source.Pause();
                else
                    source.UnPause();
            }
        }
        MusicLibrary.NotifyChanged();
    }

    /// <summary>Discard the paused song.</summary>
    public static void StopPausedSong()
    {
        if (!musicPaused || music == null)
            return;
        foreach (var source in music)
            source.Stop();
    }

    // --------------------------------------------------------------- audio settings

    /// <summary>
    /// Cut to another track of the normal playlist, exactly as the end of a song does.
    /// </summary>
    /// <remarks>
    /// Starts the normal playlist first when another one, or none, is on; false when music
    /// is off or nothing could be started.
    /// </remarks>
    public static bool NextMusicTrack()
    {
        if (!musicEnabled || !EnsureReady())
            return false;

        requestedPlaylist = "normal_music";
        if (playlist == null || playlist.name != "normal_music")
        {
            StartMusic("normal_music", 0f);
            return playlist != null;
        }

        NextTrack();
        return true;
    }

    private static void FadeOutMusic(float fadeSeconds)
    {
        // Clearing the playlist makes Tick fade both sources to 0 at its own MusicFade pace. A
        // positive fadeSeconds only chooses that over an immediate stop.
        playlist = null;
        musicStartAt = -1;
        if (music == null)
            return;
        if (fadeSeconds <= 0f)
        {
            foreach (var source in music)
            {
                source.Stop();
                source.volume = 0f;
            }
        }
    }

    // --------------------------------------------------------------- busses

    public static void SetBusVolume(AudioBus bus, float linear)
    {
        busVolume[(int)bus] = Mathf.Clamp01(linear);
        ApplyBus((int)bus);
    }

    public static void SetBusMuted(AudioBus bus, bool muted)
    {
        busMuted[(int)bus] = muted;
        ApplyBus((int)bus);
    }

    public static float GetBusVolume(AudioBus bus) => busVolume[(int)bus];

    public static bool IsBusMuted(AudioBus bus) => busMuted[(int)bus];

    /// <summary>One of the bus's own sounds, for the settings screen to test a level against.</summary>
    public static void PlayBusPreview(AudioBus bus)
    {
        if (!EnsureReady() || IsSilent(AudioBus.Master))
            return;
        // Buses with no entry here, other than Music, have nothing to preview.
        string id = bus switch
        {
            AudioBus.Master        => "combat_sword_hit",
            AudioBus.Sfx           => "combat_sword_hit",
            AudioBus.SfxMonsters   => "monster_skeleton_hurt",
            AudioBus.Ui            => "ui_click_wood",
            AudioBus.Ambience      => "ambience_rynthia_woods",
            AudioBus.SfxFootsteps  => "action_footstep_dirt",
            _                      => null,
        };
        State state = bus == AudioBus.Music ? musicPreview : null;
        if (id != null)
            byName.TryGetValue(id, out state);
        // Any bus other than Master also needs the sound's own bus to be audible.
        if (state == null || (bus != AudioBus.Master && IsSilent(state.sound.bus)))
            return;

        // A Master preview goes out on the Master group, so only the master level applies to it.
        AudioBus output = bus == AudioBus.Master ? AudioBus.Master : state.sound.bus;
        RequestHook?.Invoke(state.sound.id);
        // The preview is guarded from monster sounds, played at pitch 1 and cut at PreviewSeconds.
        StartVoice(state, false, default, 0f, own: true, fromMonster: false, outputBus: output, preview: true);
    }

    private static bool IsSilent(AudioBus bus) => IsBusMuted(bus) || GetBusVolume(bus) <= 0f;

    private static void ApplyBus(int bus)
    {
        if (catalog == null || catalog.mixer == null)
            return;
        // -80 dB is where the mixer stops; a zero would take the decibel of nothing.
        float volume = busMuted[bus] ? 0f : busVolume[bus];
        // The level is converted to decibels: 0.5 gives about -6 dB and 0.1 gives -20 dB. The
        // 0.0001 cut-off stands in for -80 dB.
        catalog.mixer.SetFloat(BusParams[bus], volume <= 0.0001f ? -80f : 20f * Mathf.Log10(volume));
    }

    // --------------------------------------------------------------- per frame

    /// <summary>
    /// Ends what's run out and keeps the music channel honest. Driven from <see cref="Runner.Update"/>,
    /// so a pause doesn't cut a sound's ending short.
    /// </summary>
    public static void Tick(float deltaTime)
    {
        if (!IsReady)
            return;

        foreach (var voice in loops)
        {
            if (voice.state == null)
                continue;

            // A cast that doesn't loop is cut at once when its clip ends.
            if (!voice.stopping && Clock() >= voice.ends)
            {
                voice.stopping = true;
                voice.target = 0f;
                voice.fadeSpeed = float.MaxValue;
            }

            // A loop whose owner is gone fades out.
            if (!voice.stopping && voice.hasOwner && voice.owner == null)
            {
                voice.stopping = true;
                voice.target = 0f;
                // The fade is paced from the catalogue level, so it takes about DefaultLoopFade
                // from full volume.
                voice.fadeSpeed = voice.state.sound.volume / DefaultLoopFade;
            }

            // A positional loop follows its owner every frame.
            if (voice.owner != null && voice.source.spatialBlend > 0f)
                Place(voice.source, true, voice.owner.position);

            float volume = voice.source.volume;
            float next = Mathf.MoveTowards(volume, voice.target, voice.fadeSpeed * deltaTime);
            if (next != volume)
                voice.source.volume = next;

            // The handle stays on the voice, but with state null it no longer matches anything.
            if (voice.stopping && voice.source.volume <= 0f)
            {
                voice.source.Stop();
                voice.source.clip = null;
                voice.state = null;
                voice.owner = null;
            }
        }

        CombatAudio.Tick();
        MusicLibrary.CheckSeason(Clock());

        // A paused music source is not finished: no track change and no fading while paused.
        if (musicPaused)
        {
            MapAmbience.Tick(deltaTime);
            return;
        }

        if (playlist != null && musicStartAt >= 0 && Clock() >= musicStartAt)
            NextTrack();

        AudioSource active = music[musicActive];
        if (playlist != null && musicStartAt < 0 && active.clip != null
            && (!active.isPlaying || active.time >= active.clip.length - 2f))
        {
            NextTrack();
        }

        float step = deltaTime / MusicFade;
        for (int i = 0; i < music.Length; i++)
        {
            float target = playlist != null && i == musicActive ? musicVolume : 0f;
            float volume = music[i].volume;
            // The step is scaled by the target level, so a full fade always takes MusicFade
            // seconds whatever the playlist volume. At a volume of 0.6 and frames of 0.02 s, each
            // step is 0.006, and 100 steps reach 0.6 in 2 s. The 0.01 floor keeps a silent
            // playlist's fade from stalling.
            float next = Mathf.MoveTowards(volume, target, step * Mathf.Max(musicVolume, 0.01f));
            if (next != volume)
                music[i].volume = next;
            // A source that has faded to nothing is stopped so that it no longer reports as
            // playing.
            if (target <= 0f && music[i].volume <= 0f && music[i].isPlaying)
                music[i].Stop();
        }

        MapAmbience.Tick(deltaTime);
    }

    // --------------------------------------------------------------- for the tests

    /// <summary>How many loops are audible right now; the rest of the pool is free.</summary>
    public static int ActiveLoopCount
    {
        get
        {
            int count = 0;
            if (loops != null)
            {
                foreach (var voice in loops)
                {
                    if (voice.state != null)
                        count++;
                }
            }
            return count;
        }
    }

    /// <summary>How many voices of a sound are still going.</summary>
    public static int PlayingCount(string name)
    {
        if (!IsReady || name == null || !byName.TryGetValue(name, out State state))
            return 0;
        double now = Clock();
        int count = 0;
        foreach (var voice in voices)
        {
            if (ReferenceEquals(voice.state, state) && voice.ends > now)
                count++;
        }
        return count;
    }

    public static int PlayingCountOnBus(AudioBus bus)
    {
        if (!IsReady)
            return 0;
        double now = Clock();
        int count = 0;
        for (int i = 0; i < voices.Length; i++)
        {
            Voice voice = voices[i];
            if (voice.state != null && voice.ends > now && voice.state.sound.bus == bus)
                count++;
        }
        return count;
    }

    public static float LastStartedPitch(string name)
    {
        return IsReady && name != null && byName.TryGetValue(name, out State state) ? state.lastPitch : 0f;
    }

    public static float LastStartedGain(string name)
    {
        return IsReady && name != null && byName.TryGetValue(name, out State state) ? state.lastGain : 0f;
    }

    public static AudioClip LastStartedClip(string name)
    {
        return IsReady && name != null && byName.TryGetValue(name, out State state) ? state.lastStartedClip : null;
    }

    /// <summary>The number of child sources Init creates — a fixed pool, and never any per play.</summary>
    public static int PoolSourceCount => host == null ? 0 : host.GetComponentsInChildren<AudioSource>(true).Length;

    // --------------------------------------------------------------- persistence

    /// <summary>Fill empty clip slots from files under <c>&lt;persistentDataPath&gt;/audio</c>, at the path each sound's file names.</summary>
    private static void LoadPersistentClips()
    {
        string root = Path.Combine(Application.persistentDataPath, PersistentFolder);
        if (!Directory.Exists(root))
            return;

        foreach (var sound in catalog.sounds)
        {
            // Files and clips are paired slot for slot. A sound whose two arrays differ in length
            // is skipped.
            if (sound == null || sound.files == null || sound.clips == null
                || sound.clips.Length != sound.files.Length)
                continue;
            for (int slot = 0; slot < sound.files.Length; slot++)
            {
                if (sound.clips[slot] != null || string.IsNullOrEmpty(sound.files[slot]))
                    continue;
                string path = Path.Combine(root, sound.files[slot]);
                if (File.Exists(path))
                    runner.StartCoroutine(LoadClip(sound, slot, path));
            }
        }
    }

    private static System.Collections.IEnumerator LoadClip(AudioCatalog.Sound sound, int slot, string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // Anything other than .ogg and .mp3 is read as WAV.
        AudioType type = ext == ".ogg" ? AudioType.OGGVORBIS : ext == ".mp3" ? AudioType.MPEG : AudioType.WAV;
        // The file is read through a file URL. A failed load leaves the slot empty.
        using (var request = UnityWebRequestMultimedia.GetAudioClip("file://" + path, type))
        {
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
                yield break;

            var clip = DownloadHandlerAudioClip.GetContent(request);
            // If the slot was filled meanwhile, the clip already there stays.
            if (clip != null && sound.clips[slot] == null)
                sound.clips[slot] = clip;
        }
    }

    private sealed class Runner : MonoBehaviour
    {
        /// <summary>
        /// Unscaled time keeps fades and track changes running while the game's time scale is 0.
        /// </summary>
        private void Update() { GameAudio.Tick(Time.unscaledDeltaTime); }
        private void OnDestroy()
        {
            // Only the current host clears the shared state.
            if (ReferenceEquals(GameAudio.host, gameObject))
                GameAudio.Clear();
        }
    }
}
