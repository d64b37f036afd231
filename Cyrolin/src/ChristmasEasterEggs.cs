/*
 * Plays rare cosmetic surprises while Christmas mode is on: an elf that peeks in from a screen
 * edge and runs off, a Santa peeking out from behind an on-screen pine, or a dressed figure prop
 * that briefly twitches. Each frame, Tick measures a capped frame time, lets Step decide whether a
 * surprise is due, starts it with Play and advances it with Animate. Step keeps a per-visit bit
 * mask so each kind plays at most once per map visit, and a countdown of 900 to 1500 seconds
 * between surprises. All state is static and shared, so only one surprise exists at a time, and
 * every start and stop goes through Clear. The pine and figure surprises work on the objects
 * ChristmasProps has spawned: they either add a child behind a pine or borrow a figure's own
 * renderer and restore it afterward.
 */
using System;
using UnityEngine;

/// <summary>The three rare hide-and-run surprises for the snow town.</summary>
public static class ChristmasEasterEggs
{
    /// <summary>The live surprise; None when nothing is on screen.</summary>
    public static Surprise ActiveSurprise => active != null ? activeKind : Surprise.None;

    /// <summary>True in the public maps and the abyss, never inside an instance.</summary>
    public static bool AllowedMap(string scene)
    {
        // TryGetValue throws on a null key, so a null scene is refused before the lookup.
        if (scene == null) return false;
        if (scene == GRIMHOLD_SCENE) return true; // the abyss sits in Grimhold
        // Any other scene is allowed only when TownSnow.MapSnow lists it with the value "open air"
        // or "lava"; an unlisted scene or any other value is refused.
        return TownSnow.MapSnow.TryGetValue(scene, out string e)
            && (e == "open air" || e == "lava");
    }

    /// <summary>Whether a surprise may play: 40% or more HP, alive, no combat, no PvP.</summary>
    public static bool Safe(float hp, float maxHp, bool alive, bool inCombat, bool pvp)
    {
        // This compares hp*100 with maxHp*40 rather than dividing. For example, 40 of 100 HP gives
        // 4000 >= 4000 and passes, while 39 fails. A zero or negative maxHp always fails.
        return alive && !inCombat && !pvp && maxHp > 0f && hp * 100f >= maxHp * LOW_HP_PERCENT;
    }

    /// <summary>Once a frame from PlayerEnemyControls while the mode is on.</summary>
    public static void Tick(Transform hero, string map, bool safe)
    {
        float now = Time.unscaledTime;
        // The first tick sees lastTick at -1 and counts 0 seconds. Later gaps are capped at 1
        // second, so a long stall advances the countdown and the animation by at most one second.
        float dt = lastTick < 0f ? 0f : Mathf.Min(now - lastTick, MAX_FRAME_SECONDS);
        lastTick = now;
        Surprise fire = Step(map, dt, TownSnow.ChristmasMode, safe);
        if (fire != Surprise.None && !Play(fire, map, hero.position))
        {
            // A surprise that fails to start is retried, not settled.
            usedThisVisit &= ~(1 << (int)fire);
            // Clearing the kind's bit lets Pick choose it again, and the 10-second wait replaces
            // the long gap Step just set, so a missing pine or figure is looked for again soon.
            playLeft = RETRY_SECONDS;
        }
        // Animate runs on every tick, even when nothing fired, so a playing surprise ages and ends
        // on its own schedule.
        Animate(dt);
    }

    /// <summary>One decision tick, pure of Unity.</summary>
    public static Surprise Step(string map, float dt, bool eventOn, bool safe)
    {
        // Any change of the map string starts a new visit: all three kinds become available again,
        // and whatever was showing is removed.
        if (map != visitMap)
        {
            visitMap = map;
            usedThisVisit = 0;
            Clear(); // a map change hides a surprise
        }
        if (!eventOn || !AllowedMap(map))
        {
            Clear(); // an event ended or an instance opened hides it
            return Surprise.None;
        }
        if (!safe) Clear(); // danger hides a surprise at once
        if (playLeft > 0f)
        {
            // The countdown keeps running while unsafe, so time spent in combat still counts
            // toward the next surprise.
            playLeft = Mathf.Max(0f, playLeft - dt);
            return Surprise.None;
        }
        // Once the countdown reaches zero it stays there, so a surprise fires on the first safe
        // tick with nothing already showing.
        if (!safe || active != null) return Surprise.None;
        Surprise kind = Pick();
        // When all three kinds have played this visit, Pick gives None and playLeft stays zero, so
        // nothing more fires until the map changes.
        if (kind == Surprise.None) return Surprise.None;
        // The bit is set before Play runs; Tick clears it again if Play fails.
        usedThisVisit |= 1 << (int)kind;
        playLeft = NextGap();
        return kind;
    }

    /// <summary>Starts the surprise near a viewport edge.</summary>
    public static bool Play(Surprise kind, string map, Vector3 center)
    {
        // Clearing first keeps surprises from overlapping and puts any borrowed prop back.
        Clear();
        if (kind == Surprise.None) return false;
        Camera camera = Camera.main;
        // With a main camera, the view centre replaces the hero position; the hero position is
        // only the fallback.
        if (camera != null) center = camera.transform.position;
        // A non-orthographic camera assumes a half height of 4.5 units; without any camera, the
        // 16:9 aspect gives a half width of 8.
        float halfH = camera != null && camera.orthographic
            ? camera.orthographicSize : 4.5f;
        float halfW = halfH * (camera != null ? camera.aspect : 16f / 9f);
        float side = rng.Next(2) == 0 ? -1f : 1f;
        // The ground line falls within 40% of the half height around the centre. For example,
        // halfH 5 puts it between 2 below and 2 above the centre.
        float ground = center.y + halfH * (float)(rng.NextDouble() * 0.8 - 0.4);
        switch (kind)
        {
            case Surprise.Elf:
                // The elf starts one unit inside the chosen edge and ends two units past it, off
                // screen.
                from = new Vector3(center.x + side * (halfW - 1f), ground);
                to = new Vector3(center.x + side * (halfW + 2f), ground);
                // This is 1.2 seconds, which equals ELF_PEEK plus ELF_RUN, so the run just
                // completes when Animate removes the elf.
                activeLength = SANTA_TIME;
                break;
            case Surprise.Santa:
                // The pine and figure surprises build or borrow their own objects; the setup below
                // serves only the elf.
                return PeekBehindPine(center, halfW, halfH);
            default:
                return BorrowProp(map, center, halfW, halfH);
        }
        if (!LoadFrames(kind))
        {
            return false; // no atlas picture, nothing shows
        }
        active = new GameObject("ChristmasEasterEgg");
        active.transform.position = from;
        UnityEngine.Rendering.SortingGroup sort = active.AddComponent<UnityEngine.Rendering.SortingGroup>();
        sort.sortingLayerName = "PlayerEnem";
        sort.sortingOrder = 0;
        GameObject art = new GameObject("picture");
        picture = art.AddComponent<SpriteRenderer>();
        art.transform.SetParent(active.transform, false);
        picture.sprite = frames[0];
        // The elf's pictures are mirrored when it exits to the left.
        picture.flipX = side < 0f;
        // Raising the child by minus the sprite's lowest point puts its bottom edge on the root.
        // For example, bounds starting 0.5 below the pivot lift it by 0.5.
        pictureLift = -frames[0].bounds.min.y;
        art.transform.localPosition = new Vector3(0f, pictureLift, 0f);
        frameShown = 0;
        activeKind = kind;
        activeAge = 0f;
        return true;
    }

    /// <summary>Moves the figure and chooses its picture, or hides it, this frame.</summary>
    public static void Animate(float dt)
    {
        if (active == null) return;
        activeAge += dt;
        if (activeAge >= activeLength)
        {
            Clear();
            return;
        }
        int frame;
        switch (activeKind)
        {
            case Surprise.Elf:
            {
                // run stays 0 for 0.4 seconds, then rises to 1 over 0.8 seconds. Squaring it makes
                // the elf speed up: halfway through the run it has covered a quarter of the
                // distance.
                float run = Mathf.Clamp01((activeAge - ELF_PEEK) / ELF_RUN);
                active.transform.position = Vector3.Lerp(from, to, run * run);
                float sway = run > 0f ? Mathf.Abs(Mathf.Sin(activeAge * 25f)) * 0.08f : 0f;
                picture.transform.localPosition = new Vector3(0f, pictureLift + sway, 0f);
                // Frame 0 shows until 0.25 seconds and frame 1 until 0.4 seconds, then frames 2 to
                // 4 cycle every 0.1 seconds. At 0.75 seconds, 0.35 / 0.1 truncates to 3, and 3 % 3
                // is 0, so frame 2 shows.
                frame = activeAge < ELF_STARTLE_AT ? 0
                    : activeAge < ELF_PEEK ? 1
                    : 2 + (int)((activeAge - ELF_PEEK) / ELF_RUN_FRAME) % (ElfFrames.Length - 2);
                break;
            }
            case Surprise.Santa:
                // The three Santa frames split 1.2 seconds evenly: frame 0 up to 0.4 seconds,
                // frame 1 up to 0.8 seconds, then frame 2.
                frame = (int)(activeAge / activeLength * SantaFrames.Length);
                break;
            default:
            {
                // phase runs from 0 to 1 between 2.5 and 3.1 seconds, and only inside that window
                // does the figure twitch.
                float phase = (activeAge - FIGURE_STILL) / FIGURE_TWITCH;
                bool twitching = phase > 0f && phase < 1f;
                // A snowman (4 frames) steps through frames 1, 2 and 3, and the other figures
                // through 1 and 2. For example, phase 0.5 with 4 frames gives 1 + 1 = 2.
                frame = twitching ? 1 + (int)(phase * (frameCount - 1)) : 0;
                Vector3 wobble = twitching
                    ? new Vector3(Mathf.Sin(phase * Mathf.PI * 4f) * FIGURE_WOBBLE, 0f, 0f) : Vector3.zero;
                picture.transform.localPosition = idlePosition + wobble;
                break;
            }
        }
        frame = Mathf.Min(frame, frameCount - 1);
        if (frame == frameShown) return;
        frameShown = frame;
        // Santa frames are re-placed so that each keeps the same top-left corner.
        if (activeKind == Surprise.Santa) ShowSantaFrame(frames[frame]);
        else picture.sprite = frames[frame];
    }


    /// <summary>Picture for a figure at a map: null = not that dress.</summary>
    private static string FigureArt(string map, string propName)
    {
        // Both dresses of a figure share one art name, and each comes to life only on the maps
        // listed with it. A snowman works everywhere except the volcano, cemetery and abyss, and
        // any non-figure prop gives null.
        switch (propName)
        {
            case "xmas_sandman_a":
            case "xmas_sandman_b":
                return map == "7_S1" ? SANDMAN : null;
            case "xmas_ashman_a":
            case "xmas_ashman_b":
                return map == "volcano_open_world" ? STONE_FIGURE : null;
            case "xmas_boneman_a":
            case "xmas_boneman_b":
                return map == "cemetery_open_world" || map == GRIMHOLD_SCENE ? BONE_MAN : null;
            case "xmas_snowman_a":
            case "xmas_snowman_b":
                return map == "volcano_open_world" || map == "cemetery_open_world"
                    || map == GRIMHOLD_SCENE ? null : SNOWMAN;
            default:
                return null;
        }
    }

    /// <summary>Shuffles snowman, sand, stone or bone figure to life on their art.</summary>
    private static bool BorrowProp(string map, Vector3 center, float halfW, float halfH)
    {
        Transform shown = ChristmasProps.Shown;
        if (shown == null) return false;
        SpriteRenderer chosen = null;
        string livesAs = null;
        int seen = 0;
        for (int i = 0; i < shown.childCount; i++)
        {
            Transform prop = shown.GetChild(i);
            if (!OnScreen(prop.position, center, halfW, halfH)) continue;
            SpriteRenderer art = prop.GetComponentInChildren<SpriteRenderer>();
            if (art == null || art.sprite == null) continue;
            string figure = FigureArt(map, prop.name);
            if (figure == null) continue;
            // This is a one-pass uniform choice: the n-th candidate replaces the pick with chance
            // 1/n, so with three candidates each ends up chosen with chance 1/3.
            if (rng.Next(++seen) == 0) { chosen = art; livesAs = figure; }
        }
        if (chosen == null) return false;
        // chosen is the prop's picture child, so its parent carries the prop name. A _b dress
        // loads twitch frames suffixed _b, except the bone man.
        bool useVariantB = livesAs != BONE_MAN && chosen.transform.parent.name.EndsWith("_b", StringComparison.Ordinal);
        // The prop's current sprite becomes frame 0, so only the twitch frames come from the
        // atlas.
        if (!LoadFrames(Surprise.Figure, livesAs, chosen.sprite, useVariantB))
        {
            return false;
        }
        // The prop itself becomes the active object, and borrowed makes Clear restore it rather
        // than destroy it.
        active = chosen.transform.parent.gameObject;
        picture = chosen;
        borrowed = true;
        idleSprite = chosen.sprite;
        idlePosition = chosen.transform.localPosition;
        frameShown = 0;
        activeKind = Surprise.Figure;
        // 5.6 seconds: 2.5 seconds still, 0.6 seconds twitching, then still again until the end.
        activeLength = 5.6f;
        activeAge = 0f;
        return true;
    }

    /// <summary>Puts the Santa behind an on-screen pine; false if none shows.</summary>
    private static bool PeekBehindPine(Vector3 center, float halfW, float halfH)
    {
        Transform shown = ChristmasProps.Shown;
        if (shown == null) return false;
        SpriteRenderer chosen = null;
        int seen = 0;
        for (int i = 0; i < shown.childCount; i++)
        {
            Transform prop = shown.GetChild(i);
            if (!OnScreen(prop.position, center, halfW, halfH)) continue;
            SpriteRenderer propArt = prop.GetComponentInChildren<SpriteRenderer>();
            if (propArt == null || propArt.sprite == null) continue;
            string name = prop.name;
            if (name != "xmas_xmastree_a" && name != "xmas_xmastree_b") continue;
            if (rng.Next(++seen) == 0) chosen = propArt;
        }
        if (chosen == null || !LoadFrames(Surprise.Santa))
        {
            return false; // no pine, or no Santa art: nothing shows
        }
        active = new GameObject("ChristmasEasterEgg");
        // The Santa root sits at the pine prop's origin, inside its sorting group, and draws one
        // order below the pine so it appears behind it.
        active.transform.SetParent(chosen.transform.parent, false);
        GameObject art = new GameObject("picture");
        picture = art.AddComponent<SpriteRenderer>();
        art.transform.SetParent(active.transform, false);
        picture.sortingOrder = chosen.sortingOrder - 1;
        Bounds b = chosen.sprite.bounds;
        // The anchor is 9 pixels right of and 2 pixels below the pine's top-left corner, converted
        // to units. At 32 pixels per unit that is (0.28, -0.06).
        Vector2 anchor = SantaPineAnchor / chosen.sprite.pixelsPerUnit;
        santaTopLeft = chosen.transform.localPosition + new Vector3(b.min.x + anchor.x, b.max.y + anchor.y);
        ShowSantaFrame(frames[0]);
        frameShown = 0;
        activeKind = Surprise.Santa;
        activeLength = SANTA_TIME;
        activeAge = 0f;
        return true;
    }

    private static void ShowSantaFrame(Sprite frame)
    {
        picture.sprite = frame;
        // Subtracting the frame's own top-left corner places that corner on santaTopLeft, so every
        // frame hangs from the same point.
        picture.transform.localPosition = santaTopLeft - new Vector3(frame.bounds.min.x, frame.bounds.max.y);
    }
    private static bool OnScreen(Vector3 foot, Vector3 center, float halfW, float halfH)
    {
        // Both axes keep a one-unit margin. With halfW 8 and halfH 4.5, a prop counts only within
        // 7 units sideways and 3.5 units up or down.
        return Mathf.Abs(foot.x - center.x) <= halfW - 1f
            && Mathf.Abs(foot.y - center.y) <= halfH - 1f;
    }

    private static float NextGap()
    {
        return MIN_GAP_SECONDS + (float)rng.NextDouble() * (MAX_GAP_SECONDS - MIN_GAP_SECONDS);
    }

    private static Surprise Pick()
    {
        int left = 0;
        // Bits 1 to 3 stand for Elf, Santa and Figure by their enum value.
        for (int k = 1; k <= 3; k++) if ((usedThisVisit & (1 << k)) == 0) left++;
        if (left == 0) return Surprise.None;
        // index counts down over the unused kinds. For example, with Elf used, 0 gives Santa and 1
        // gives Figure.
        int index = rng.Next(left);
        for (int k = 1; k <= 3; k++)
        {
            if ((usedThisVisit & (1 << k)) != 0) continue;
            if (index-- == 0) return (Surprise)k;
        }
        return Surprise.None;
    }

    /// <summary>Loads the art, and the figures' twitch pictures beside theirs.</summary>
    private static bool LoadFrames(Surprise kind, string figure = null, Sprite first = null,
        bool useVariantB = false)
    {
        // The five-slot frames array fits the longest list, the elf's.
        frameCount = kind == Surprise.Santa ? SantaFrames.Length
            : kind == Surprise.Elf ? ElfFrames.Length
            : figure == SNOWMAN ? 4 : 3;
        list_of_resourcesDB instance = list_of_resourcesDB.instance;
        for (int i = 0; i < frameCount; i++)
        {
            string name;
            if (kind == Surprise.Santa) name = SantaFrames[i];
            else if (kind == Surprise.Elf) name = ElfFrames[i];
            else name = i == 0 ? figure + "_idle" : figure + "_twitch_" + i + (useVariantB ? "_b" : "");
            Sprite picture = i == 0 && first != null ? first : TestSprite;
            if (picture == null && instance != null) picture = instance.getSpriteFromAllAtlas(ART_PREFIX + name);
            // A missing later frame repeats the one before it, so a figure short of twitch art
            // still plays.
            if (picture == null && i > 0) picture = frames[i - 1];
            if (picture == null)
            {
                // warnedNoArt is shared by all kinds, so only the first missing picture is logged;
                // later loads still fail.
                if (!warnedNoArt) Debug.LogWarning("[WARNING][ChristmasEasterEggs][LoadFrames] " +
                    "no atlas picture 'xmas_egg_" + name + "': the surprise does not play");
                warnedNoArt = true;
                return false;
            }
            frames[i] = picture;
        }
        return true;
    }

    /// <summary>Makes the live surprise vanish this frame.</summary>
    private static void Clear()
    {
        // A borrowed prop belongs to ChristmasProps and is only returned to its idle look. Its
        // renderer may already be destroyed along with the dressing root, which Unity's null check
        // catches.
        if (borrowed)
        {
            if (picture != null)
            {
                picture.sprite = idleSprite;
                picture.transform.localPosition = idlePosition;
            }
        }
        else if (active != null)
        {
            // Destroy is deferred and works only while playing; edit mode needs DestroyImmediate.
            if (Application.isPlaying) UnityEngine.Object.Destroy(active);
            else UnityEngine.Object.DestroyImmediate(active);
        }
        borrowed = false;
        active = null;
        picture = null;
        activeKind = Surprise.None;
    }

    // --- settings ---
    public const float MIN_GAP_SECONDS = 900f;
    public const float MAX_GAP_SECONDS = 1500f;
    public const float LOW_HP_PERCENT = 40f;
    public const string ART_PREFIX = "xmas_egg_";
    public const string SNOWMAN = "snowman";
    public const string SANDMAN = "sandman";
    public const string STONE_FIGURE = "ashman";
    public const string BONE_MAN = "boneman";
    public const float ELF_PEEK = 0.4f;
    public const float ELF_RUN = 0.8f;
    public const float SANTA_TIME = 1.2f;
    public const float FIGURE_STILL = 2.5f;
    public const float FIGURE_TWITCH = 0.6f;
    private static readonly string[] ElfFrames =
        { "elf_peek", "elf_startle", "elf_run_1", "elf_run_2", "elf_run_3" };
    private static readonly string[] SantaFrames = { "santa_peek_1", "santa_peek_2", "santa_vanish" };
    private const float ELF_STARTLE_AT = 0.25f;
    private const float ELF_RUN_FRAME = 0.1f;
    private const float MAX_FRAME_SECONDS = 1f;
    public const float FIGURE_WOBBLE = 0.04f;
    public const float RETRY_SECONDS = 10f;
    public const string GRIMHOLD_SCENE = "abyss_open_world";
    private static readonly Vector2 SantaPineAnchor = new Vector2(9f, -2f);

    // --- runtime ---
    private static System.Random rng = new System.Random();
    private static string visitMap;
    private static int usedThisVisit;
    /// <summary>
    /// Starting with a full gap means nothing plays for at least 900 seconds after the first tick.
    /// </summary>
    private static float playLeft = NextGap();
    private static GameObject active;
    private static Surprise activeKind;
    private static float activeAge;
    private static float activeLength;
    private static Vector3 from, to;
    private static SpriteRenderer picture;
    private static float pictureLift;
    private static Vector3 santaTopLeft;
    private static bool borrowed;
    private static Sprite idleSprite;
    private static Vector3 idlePosition;
    private static readonly Sprite[] frames = new Sprite[5];
    private static int frameCount;
    private static int frameShown;
    private static bool warnedNoArt;
    private static float lastTick = -1f;

    /// <summary>The field-test picture; none in this build.</summary>
    private static Sprite TestSprite => null;

    /// <summary>
    /// The values 1 to 3 double as bit positions in usedThisVisit; None is never marked.
    /// </summary>
    public enum Surprise
    {
        None,
        Elf,
        Santa,
        Figure
    }
}
