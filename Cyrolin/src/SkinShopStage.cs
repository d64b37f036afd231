using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Live player-shaped preview: the selected body and weapon layers over a backdrop, replaying
/// motion-sheet cells and the fired-projectile cells. Every pose is a PlayerSkinFrames answer.
///
/// Two scales: <c>FigureHeight</c> sizes the figure against the element's height in 64ths. Pet views
/// call PetScale, which switches to an integer-floored 384x288 scene zoom with the figure anchored
/// from the scene centre.
/// </summary>
public sealed class SkinShopStage : VisualElement
{
    private const float FlightPxPerSecond = 240f;

    /// <summary>True when any layer currently shows a sprite.</summary>
    public bool HasFigure => layers.Any(l => l.Element.resolvedStyle.display == DisplayStyle.Flex && l.Element.resolvedStyle.backgroundImage.sprite != null);

    /// <summary>True while the projectile animation is part of the live frame (weapon sets only).</summary>
    public bool ShotVisible => shot.resolvedStyle.display == DisplayStyle.Flex && shot.resolvedStyle.backgroundImage.sprite != null;

    /// <summary>Whether every layer of the current set carries a dye.</summary>
    public bool Dyed => layers.Count > 0 && layers.All(l => l.Dye != null);
    public int LayerCount => layers.Count;

    private readonly ObjectHelper helper;
    private readonly List<LayerState> layers = new List<LayerState>();
    private readonly List<string> requests = new List<string>();
    private readonly SkinBookSpriteResolver resolver;
    private readonly Image background;
    private readonly VisualElement anchor;
    private readonly VisualElement shot;
    private readonly List<Clip> clips = new List<Clip>();
    private readonly SkinDyeCache.Sources dyeSources = new SkinDyeCache.Sources();
    private int generation;
    private int clipIndex, frameIndex, loop;
    private float elapsed;
    private float figureHeight = 1f;
    private float sceneZoom = 1f;
    private float figurePixels;
    private PlayerDyeSelection dye = PlayerDyeSelection.None;
    private float glowSeconds;
    private int dyeStep;
    private bool full, every;
    private bool offHandFront;
    private string held;
    private Sprite[] shotFrames;

    public System.Action ClipsChanged;

    public float FigureHeight
    {
        get => figureHeight;
        set { figureHeight = value; Render(); }
    }

    public SkinShopStage(ObjectHelper helper)
    {
        this.helper = helper;
        resolver = new SkinBookSpriteResolver(helper);
        pickingMode = PickingMode.Ignore;
        AddToClassList("skinshop-stage");
        background = new Image { pickingMode = PickingMode.Ignore, scaleMode = UnityEngine.ScaleMode.ScaleAndCrop };
        background.AddToClassList("skinshop-stage-background");
        Add(background);
        var shade = new VisualElement { pickingMode = PickingMode.Ignore };
        shade.AddToClassList("skinshop-stage-shade");
        Add(shade);
        anchor = new VisualElement { pickingMode = PickingMode.Ignore };
        anchor.AddToClassList("skinshop-stage-anchor");
        Add(anchor);
        shot = new VisualElement { name = "skinshop-stage-shot", pickingMode = PickingMode.Ignore };
        shot.AddToClassList("skinshop-stage-layer");
        shot.style.display = DisplayStyle.None;
        RegisterCallback<GeometryChangedEvent>(_ => Render());
        RegisterCallback<DetachFromPanelEvent>(_ => Release());
    }

    public SkinShopSet Set { get; private set; }

    /// <summary>The clips the animation selector offers, in playing order.</summary>
    public IReadOnlyList<string> Clips => clips.Select(c => c.Name).ToArray();

    /// <summary>The clip currently playing.</summary>
    public string CurrentClip => clips.Count > 0 ? clips[clipIndex].Name : null;

    /// <summary>Plays selected clip sets. <paramref name="playAll"/> adds the full animation rotation
    /// (Walk → Attack → Heavy attack → …); otherwise just the walk cycle loops.</summary>
    public void Show(SkinShopSet set, bool playAll, bool everyClip = false)
    {
        // Same set name, class and flags keeps the running stage as it is, including dye and clip
        // position, with no reload.
        if (set != null && Set != null && set.Name == Set.Name && set.Class == Set.Class && playAll == full && everyClip == every)
            return;
        Release();
        Set = set;
        full = playAll;
        // The every-clip lane needs the full sheets, so it is only honoured together with playAll.
        every = everyClip && playAll;
        if (set == null) return;
        // Captured after Release has bumped the generation, so callbacks from this Show match
        // until the next Release.
        int current = generation;
        list_of_resourcesDB library = helper != null ? helper.list_of_resourcesDB : null;
        background.sprite = library != null && library.pet_ui_atlas != null
            ? library.get_pet_preview_background(set.Biome) : null;

        int bodyId = set.Body != null ? set.Body.itemId : 0;
        int weaponId = set.Weapon != null ? set.Weapon.itemId : 0;
        // Child order is draw order: weapon back, then body, then weapon front. Render treats any
        // layer that is neither body nor weapon back as the shot's weapon.
        if (weaponId != 0) AddLayer(weaponId, PlayerSkinFrames.Layer.WeaponBack);
        if (bodyId != 0)   AddLayer(bodyId, PlayerSkinFrames.Layer.Body);
        if (weaponId != 0) AddLayer(weaponId, PlayerSkinFrames.Layer.WeaponFront);
        // Added last: the shot draws above the layers.
        anchor.Add(shot);
        // Matches the fresh child order, where the weapon's back layer is behind the body.
        offHandFront = false;
        RebuildClips();

        if (!full) return;
        // Full sheets load asynchronously; each arrival rebuilds the clips unless the stage was
        // released in the meantime.
        foreach (var l in layers)
        {
            requests.Add(l.Key);
            PlayerSkinAnimLoader.Request(l.Key, _ =>
            {
                if (generation == current) { RebuildClips(); ClipsChanged?.Invoke(); }
            });
        }
    }

    private void AddLayer(int id, PlayerSkinFrames.Layer layer)
    {
        var element = new VisualElement { pickingMode = PickingMode.Ignore };
        element.AddToClassList("skinshop-stage-layer");
        anchor.Add(element);
        var state = new LayerState
        {
            Id = id,
            Layer = layer,
            Main = resolver.GetMainSheet(id, layer),
            Key = PlayerSkinFrames.AnimKey(layer, id.ToString()),
            Element = element,
        };
        layers.Add(state);
    }

    private Sprite[] Sheet(LayerState layer, PlayerSkinFrames.Sheet sheet)
    {
        // The idle/move sheet comes from the main sheet and is the only one available without full
        // loading.
        if (sheet == PlayerSkinFrames.Sheet.BackIdleMove) return layer.Main;
        if (!full) return null;
        var cached = layer.Sheets[(int)sheet];
        // Only a non-null sheet is cached. A sheet that has not loaded yet is asked for again on
        // the next call, which is how async arrivals become visible.
        return cached != null ? cached : layer.Sheets[(int)sheet] = Named(layer, PlayerSkinFrames.SheetName(layer.Id.ToString(), sheet), PlayerSkinFrames.CellCount(sheet));
    }

    private Sprite[] Named(LayerState layer, string name, int count)
        => PlayerSkinAnimLoader.Sheet(layer.Key, name, count);

    /// <summary>Rebuilds the clip rotation from the sheets that actually loaded: a clip stays
    /// playable only while the lead layer can supply a cell for at least one of its poses.</summary>
    private void RebuildClips()
    {
        // A held clip takes precedence, so a rebuild resumes the held clip even if another is
        // showing.
        string current = held ?? CurrentClip;
        clips.Clear();
        foreach (var l in layers)
        {
            // The mask is rebuilt each time because more sheets may have loaded since the last
            // rebuild.
            l.Mask = 0;
            foreach (PlayerSkinFrames.Sheet sheet in System.Enum.GetValues(typeof(PlayerSkinFrames.Sheet)))
                if (Sheet(l, sheet) != null) l.Mask |= PlayerSkinFrames.Bit(sheet);
        }
        // Lead is the body when present, otherwise the first layer added. With a weapon alone,
        // that is its back layer.
        LayerState lead = layers.Find(l => l.Layer == PlayerSkinFrames.Layer.Body) ?? (layers.Count > 0 ? layers[0] : null);
        if (lead == null) return;
        if (every) EveryClip(lead);
        else
        {
            AddClip(lead, CollectionText.Localize("ui.skinshop.clip.walk", "Walk"), PlayerSkinFrames.Anim.Walk, 0, 4, 0.14f, 2);
            if (full)
            {
                AddClip(lead, CollectionText.Localize("ui.skinshop.clip.attack", "Attack"), PlayerSkinFrames.Anim.Attack, 2, 6, 0.10f, 2);
                AddClip(lead, CollectionText.Localize("ui.skinshop.clip.attack2", "Heavy attack"), PlayerSkinFrames.Anim.HeavyAttack, 0, 6, 0.10f, 2);
                AddClip(lead, CollectionText.Localize("ui.skinshop.clip.cast", "Cast"), PlayerSkinFrames.Anim.Cast, 0, 4, 0.13f, 2);
                AddClip(lead, CollectionText.Localize("ui.skinshop.clip.walk.side", "Walk side"), PlayerSkinFrames.Anim.Walk, 2, 4, 0.14f, 2);
                AddClip(lead, CollectionText.Localize("ui.skinshop.clip.idle", "Idle"), PlayerSkinFrames.Anim.Idle, 0, 4, 0.16f, 2);
            }
        }
        // Projectile frames only in the every-clip lane, for the two shooting classes.
        LayerState weapon = layers.Find(l => l.Layer == PlayerSkinFrames.Layer.WeaponFront);
        shotFrames = null;
        if (every && weapon != null && Set.Class is SkinBookClass.Hunter or SkinBookClass.Wizard)
        {
            int variant = Set.Class == SkinBookClass.Hunter ? 0 : 1;
            shotFrames = PlayerSkinFrames.FullArrowSheet(Named(weapon, PlayerSkinFrames.ProjectileSheetName(variant, weapon.Id), 8));
        }
        PrepareDye();
        // A same-named clip playing before the rebuild resumes on the result.
        int resumed = current == null ? -1 : clips.FindIndex(c => c.Name == current);
        if (resumed < 0) { clipIndex = frameIndex = loop = 0; elapsed = 0; }
        else { clipIndex = resumed; frameIndex = Mathf.Min(frameIndex, clips[resumed].Frames.Length - 1); }
        Render();
    }

    /// <summary>Every pose the layers can supply: motions (walk, attack, cast, buff), the standing
    /// pose, and the emote reactions.</summary>
    private void EveryClip(LayerState lead)
    {
        const float swing = 0.10f;
        AddClip(lead, ClipName("idle", "Idle"), PlayerSkinFrames.Anim.Idle, 0, 4, 0.16f, 2);
        AddClip(lead, ClipName("walk", "Walk"), PlayerSkinFrames.Anim.Walk, 0, 4, 0.14f, 2);
        AddClip(lead, ClipName("walk.side", "Walk side"), PlayerSkinFrames.Anim.Walk, 2, 4, 0.14f, 2);
        AddClip(lead, ClipName("attack1", "Attack 1"), PlayerSkinFrames.Anim.Attack, 2, 6, swing, 2);
        AddClip(lead, ClipName("attack2", "Attack 2"), PlayerSkinFrames.Anim.HeavyAttack, 2, 6, swing, 2);
        AddClip(lead, ClipName("walkattack1", "Walk attack 1"), PlayerSkinFrames.Anim.WalkAttack, 2, 6, swing, 2);
        AddClip(lead, ClipName("walkattack2", "Walk attack 2"), PlayerSkinFrames.Anim.WalkAttackHeavy, 2, 6, swing, 2);
        AddClip(lead, ClipName("cast", "Cast"), PlayerSkinFrames.Anim.Cast, 0, 4, 0.13f, 2);
        AddClip(lead, ClipName("walkcast", "Walk cast"), PlayerSkinFrames.Anim.WalkCast, 0, 4, 0.13f, 2);
        AddClip(lead, ClipName("buff", "Buff"), PlayerSkinFrames.Anim.Buff, 0, 6, 0.10f, 2);
        AddClip(lead, ClipName("walkbuff", "Walk buff"), PlayerSkinFrames.Anim.WalkBuff, 0, 6, 0.10f, 2);
        for (int emote = 0; emote < 7; emote++)
        {
            string command = PlayerSkinFrames.EmoteCommand(emote).TrimStart('/');
            // The fallback label capitalises the command, so EmoteCommand must give at least one
            // character after the slash is trimmed.
            AddClip(lead, CollectionText.Localize("ui.hud.emote." + command, char.ToUpperInvariant(command[0]) + command.Substring(1)),
                PlayerSkinFrames.EmotePoses(emote, 0),
                PlayerSkinFrames.EmoteFrameSeconds(emote), 1);
        }
    }

    private static string ClipName(string key, string fallback) => CollectionText.Localize("ui.wardrobe.clip." + key, fallback);

    /// <summary>Builds the clip's poses from one animation and direction.</summary>
    private void AddClip(LayerState lead, string name, PlayerSkinFrames.Anim anim, int dir, int frames, float seconds, int loops)
    {
        var poses = new PlayerSkinFrames.Pose[frames];
        for (int frame = 0; frame < frames; frame++) poses[frame] = new PlayerSkinFrames.Pose { Anim = anim, Dir = dir, Frame = frame };
        AddClip(lead, name, poses, seconds, loops);
    }

    /// <summary>Keeps the clip only when at least one of its poses has a cell on the lead layer.</summary>
    private void AddClip(LayerState lead, string name, PlayerSkinFrames.Pose[] poses, float seconds, int loops)
    {
        // Requiring at least one pose guarantees every kept clip has frames, which Render, Advance
        // and Jump index without checking.
        if (poses.Length > 0 && poses.Any(pose =>
        {
            var cell = PlayerSkinFrames.Select(pose, lead.Layer == PlayerSkinFrames.Layer.Body, lead.Mask);
            var sheet = Sheet(lead, cell.Sheet);
            return sheet != null && cell.Index < sheet.Length && sheet[cell.Index] != null;
        }))
            clips.Add(new Clip { Name = name, Frames = poses, FrameSeconds = seconds, Loops = loops });
    }

    /// <summary>Applies a dye selection: existing dye caches are dropped and every loaded sheet is
    /// prepared again through <see cref="SkinDyeCache"/>.</summary>
    public void SetDye(PlayerDyeSelection selection)
    {
        dye = selection;
        // Caches are disposed and cleared so PrepareDye builds new ones with the new colours
        // instead of reusing them via ??=.
        foreach (var l in layers) { l.Dye?.Dispose(); l.Dye = null; }
        PrepareDye();
        Render();
    }

    private void PrepareDye()
    {
        // With no dye, Dye stays null on every layer and Render draws the undyed sprites.
        if (dye.IsNone) return;
        void Prepare(SkinDyeCache cache, Sprite[] sheet, string paletteKey)
            => cache.Prepare(sheet, paletteKey, dyeSources);

        foreach (var l in layers)
        {
            l.Dye ??= new SkinDyeCache(dye.Main, dye.Accent, dye.Metal, dye.Glow);
            foreach (var sheet in l.Sheets)
                if (sheet != null) Prepare(l.Dye, sheet, l.PaletteKey);
            if (l.Main != null) Prepare(l.Dye, l.Main, l.PaletteKey);
            if (l.Layer == PlayerSkinFrames.Layer.WeaponFront && shotFrames != null)
                Prepare(l.Dye, shotFrames, l.PaletteKey);
        }
    }

    private void Render()
    {
        // Layout is NaN or zero before the first layout pass. The GeometryChangedEvent callback
        // renders once a size exists.
        if (clips.Count == 0 || float.IsNaN(layout.height) || layout.height <= 0f) return;
        Clip clip = clips[clipIndex];
        var pose = clip.Frames[frameIndex];
        // A positive figurePixels selects the pet layout. Otherwise FigureHeight 1 on a 640-point
        // element gives 10 points per sprite pixel.
        float scale = figurePixels > 0f ? PetLayout() : layout.height * figureHeight / 64f;
        LayerState body = null, weapon = null, shotWeapon = null;
        foreach (var l in layers)
        {
            if (l.Layer == PlayerSkinFrames.Layer.Body) body = l;
            else if (l.Layer == PlayerSkinFrames.Layer.WeaponBack) weapon = l;
            else shotWeapon = l;
            var cell = PlayerSkinFrames.Select(pose, l.Layer == PlayerSkinFrames.Layer.Body, l.Mask);
            var frames = Sheet(l, cell.Sheet);
            var sprite = frames != null && cell.Index < frames.Length ? frames[cell.Index] : null;
            // When a pose has no cell on this layer, the second main-sheet cell keeps the layer
            // visible instead of hiding it.
            if (sprite == null && l.Main != null && l.Main.Length > 1) sprite = l.Main[1];
            l.Element.style.display = sprite == null ? DisplayStyle.None : DisplayStyle.Flex;
            if (sprite == null) continue;
            if (l.Dye != null) sprite = l.Dye.Get(sprite, dyeStep);
            Place(l.Element, sprite, scale, 0, 0);
        }
        // Hand overlay depth: in the facings that put the off hand toward the viewer, the weapon's
        // back layer draws in front of the body, otherwise behind it.
        bool offHand = Set.Class == SkinBookClass.Hunter ? pose.Dir == 3 : pose.Dir <= 1;
        // The element is reordered only when the facing side changes, not on every frame.
        if (weapon != null && body != null && offHand != offHandFront)
        {
            offHandFront = offHand;
            if (offHand) weapon.Element.PlaceInFront(body.Element);
            else weapon.Element.PlaceBehind(body.Element);
        }
        RenderShot(clip, pose, scale, shotWeapon);
    }

    /// <summary>Projectile timing: from attack frame 3 on, the shot flies from the weapon at
    /// <see cref="FlightPxPerSecond"/>, cycling four 60ms frames. Wizards start at the bolt origin,
    /// everyone else at (9, 8.55), 4px lower for heavy attacks. The shot rides the weapon's dye.</summary>
    private void RenderShot(Clip clip, PlayerSkinFrames.Pose pose, float scale, LayerState weapon)
    {
        bool atShot = pose.Anim is PlayerSkinFrames.Anim.Attack or PlayerSkinFrames.Anim.HeavyAttack
            or PlayerSkinFrames.Anim.WalkAttack or PlayerSkinFrames.Anim.WalkAttackHeavy;
        if (shotFrames == null || !atShot || pose.Frame < 3)
        {
            shot.style.display = DisplayStyle.None;
            return;
        }
        // Seconds since the shot left the weapon: whole frames past frame 3 plus the time into the
        // current frame. For example, frame 5 at 0.10 s with elapsed 0.04 gives 0.24 s. That is
        // 57.6 scene pixels of flight and sprite index (0.24 / 0.06 = 4) % 4 = 0.
        float firedAt = (pose.Frame - 3) * clip.FrameSeconds + elapsed;
        bool heavy = pose.Anim is PlayerSkinFrames.Anim.HeavyAttack or PlayerSkinFrames.Anim.WalkAttackHeavy;
        var (bx, by) = Set.Class == SkinBookClass.Wizard ? PlayerSkinFrames.BoltStartPx(pose.Anim, pose.Dir) : (9f, 8.55f - (heavy ? 4f : 0f));
        Sprite sprite = shotFrames[(int)(firedAt / 0.06f) % 4];
        if (weapon?.Dye != null) sprite = weapon.Dye.Get(sprite, dyeStep);
        shot.style.display = DisplayStyle.Flex;
        Place(shot, sprite, scale, (bx + firedAt * FlightPxPerSecond) * scale, by * scale);
    }

    private static void Place(VisualElement element, Sprite sprite, float scale, float x, float y)
    {
        element.style.backgroundImage = new StyleBackground(sprite);
        element.style.width = sprite.rect.width * scale;
        element.style.height = sprite.rect.height * scale;
        // The sprite's pivot lands on (x, y), measured from the anchor.
        element.style.left = x - sprite.pivot.x * scale;
        element.style.bottom = y - sprite.pivot.y * scale;
    }

    /// <summary>Switches to pet-view layout: the figure measures <paramref name="figurePixels"/> per
    /// scene pixel inside an integer-zoomed 384x288 scene, further scaled by
    /// <paramref name="sceneZoom"/>.</summary>
    public void PetScale(float figurePixels, float sceneZoom)
    {
        this.figurePixels = figurePixels;
        this.sceneZoom = sceneZoom;
        // The backdrop stretches over the scene rect that PetLayout centres in the element.
        background.scaleMode = UnityEngine.ScaleMode.StretchToFill;
        // Auto insets let the width and height set in PetLayout size the backdrop.
        background.style.right = background.style.bottom = StyleKeyword.Auto;
        AddToClassList("skinshop-stage--pet");
        Render();
    }

    private float PetLayout()
    {
        float widthPx = layout.width, heightPx = layout.height;
        float ppp = panel != null ? panel.scaledPixelsPerPoint : 1f;
        // Integer zoom in device pixels, never below 1, converted back to points. For example, an
        // 800x600-point element at 2 pixels per point gives min(4.17, 4.17), floored to 4, then 4
        // / 2 = 2 points per scene pixel before sceneZoom. An element smaller than the scene still
        // gets zoom 1 and overflows.
        float zoom = Mathf.Max(1, Mathf.FloorToInt(Mathf.Min(widthPx * ppp / 384f, heightPx * ppp / 288f))) / ppp * sceneZoom;
        float sceneWidth = 384f * zoom;
        float sceneHeight = 288f * zoom;
        background.style.width = sceneWidth;
        background.style.height = sceneHeight;
        background.style.left = (widthPx - sceneWidth) / 2f;
        background.style.top = (heightPx - sceneHeight) / 2f;
        float playerScale = figurePixels * zoom;
        anchor.style.left = widthPx / 2f;
        // Anchors the figure's origin 16 figure pixels below the element centre. For example,
        // figurePixels 1 at zoom 2 gives playerScale 2, so the anchor sits 32 points below the
        // centre.
        anchor.style.bottom = heightPx / 2f - 16f * playerScale;
        return playerScale;
    }

    /// <summary>Advance the clip's current frame by elapsed real seconds.</summary>
    public void Advance(float seconds)
    {
        if (clips.Count == 0 || seconds <= 0f) return;
        elapsed += seconds;
        int clipBefore = clipIndex, frameBefore = frameIndex, dyeBefore = dyeStep;
        if (dye.Glow)
        {
            // Wrapping at 1.6 s keeps the glow phase bounded and periodic.
            glowSeconds = (glowSeconds + seconds) % 1.6f;
            dyeStep = SkinDye.GlowStep(glowSeconds);
        }
        // The 300-step cap bounds the catch-up after a long stall. It also ends the loop when
        // FrameSeconds is zero, since elapsed would never shrink. Any remainder carries into the
        // next call.
        for (int advanced = 0; advanced < 300 && elapsed >= clips[clipIndex].FrameSeconds; advanced++)
        {
            Clip clip = clips[clipIndex];
            elapsed -= clip.FrameSeconds;
            if (++frameIndex >= clip.Frames.Length)
            {
                frameIndex = 0;
                if (++loop >= clip.Loops)
                {
                    loop = 0;
                    // A held clip only resets its loop counter, so it repeats instead of rotating.
                    if (held == null) clipIndex = (clipIndex + 1) % clips.Count;
                }
            }
        }
        // Repaint on any visible change, and on every tick while a shot is in flight.
        if (clipIndex != clipBefore || frameIndex != frameBefore || dyeStep != dyeBefore || shot.style.display.value == DisplayStyle.Flex) Render();
    }

    /// <summary>Jumps to a named clip at the given frame; returns false when the clip is not offered.</summary>
    public bool Jump(string clipName, int frame)
    {
        int index = clips.FindIndex(c => c.Name == clipName);
        if (index < 0) return false;
        clipIndex = index;
        frameIndex = Mathf.Clamp(frame, 0, clips[index].Frames.Length - 1); loop = 0; elapsed = 0;
        Render();
        return true;
    }

    /// <summary>Keeps the rotation on ONE clip (null releases back to the normal rotation).</summary>
    public bool Hold(string clipName)
    {
        held = clipName;
        // held is kept even when the jump fails. If the clip appears in a later rebuild, it
        // resumes there.
        return clipName == null || Jump(clipName, 0);
    }

    public string Held => held;

    public void Release()
    {
        // Bumping the generation makes pending sheet loads of the released set skip their callbacks.
        generation++;
        // Each Request made in Show is matched by one Release here.
        foreach (var path in requests) PlayerSkinAnimLoader.Release(path);
        requests.Clear();
        foreach (var l in layers) l.Dye?.Dispose();
        dyeSources.Clear();
        // This also removes the shot element, which Show adds back after the layers.
        anchor.Clear();
        layers.Clear();
        clips.Clear();
        shotFrames = null;
        Set = null;
    }

    private sealed class LayerState
    {
        public int Id;
        public PlayerSkinFrames.Layer Layer;
        public Sprite[] Main;
        public string Key;
        public int Mask;
        /// <summary>
        /// One slot per Sheet value, indexed by (int)sheet. This needs the enum values to run from
        /// zero without gaps.
        /// </summary>
        public readonly Sprite[][] Sheets = new Sprite[Enum.GetValues(typeof(PlayerSkinFrames.Sheet)).Length][];
        public VisualElement Element;
        public SkinDyeCache Dye;

        /// <summary>
        /// Both weapon layers of one item share a palette key. A body and a weapon with the same id
        /// stay distinct.
        /// </summary>
        public string PaletteKey => Layer == PlayerSkinFrames.Layer.Body ? $"body:{Id}" : $"weapon:{Id}";
    }

    private sealed class Clip
    {
        public string Name;
        public PlayerSkinFrames.Pose[] Frames;
        public float FrameSeconds;
        public int Loops;
    }
}
