/*
 * Plays a skin's animations in a popup overlay by stacking up to three image layers (back weapon,
 * body, front weapon) under one anchor and swapping each layer's background sprite per pose. Open
 * builds the overlay and calls Build, which adds the layers, requests each layer's animation key
 * from PlayerSkinAnimLoader, and rebuilds the clip list whenever a load callback arrives for the
 * current generation. RebuildClips caches every layer's sheets, keeps only clips the selected
 * layer can draw, and resets playback. The caller must then drive Advance each tick, which steps
 * frames and calls Render. Close releases every request and bumps the generation so late callbacks
 * are ignored.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

// Live character preview for the Wardrobe detail popup. It does not create another
// actor: it resolves the selected skin's pre-built atlas sheets and animates plain
// UI Toolkit images with the same frame ranges as PlayerSkinAnim.
public sealed class SkinBookAnimationPreview
{
    /// <summary>
    /// Converts sprite pixel size and pivot to style pixels; a 16x24 sprite renders as a 128x192
    /// element.
    /// </summary>
    private const float Scale = 8f;
    private readonly VisualElement root;
    private readonly SkinBookPreviewController previewController;
    private readonly SkinBookSpriteResolver resolver;
    private readonly List<LayerState> layers = new List<LayerState>();
    /// <summary>
    /// Animation keys requested from PlayerSkinAnimLoader, one per layer; Close releases each one
    /// and clears the list.
    /// </summary>
    private readonly List<string> requests = new List<string>();
    /// <summary>
    /// Playback list built by RebuildClips; clipIndex and frameIndex point into it while it is
    /// non-empty.
    /// </summary>
    private readonly List<Clip> clips = new List<Clip>();

    private VisualElement overlay, art, anchor;
    private Label animationName;
    private LayerState selectedLayer;
    /// <summary>
    /// Close increments generation, so a loader callback captured by an earlier Build can tell that
    /// it is stale.
    /// </summary>
    private int generation, clipIndex, frameIndex;
    private float frameElapsed;

    public bool IsOpen => overlay != null;
    public int SelectedSkinId { get; private set; }
    /// <summary>
    /// Null while no clip is usable, for example before sheets load or when no layer matched the
    /// selected skin.
    /// </summary>
    public string CurrentAnimation => clips.Count > 0 ? clips[clipIndex].Name : null;
    /// <summary>
    /// Builds a new array on each read, so callers get a snapshot in clip order.
    /// </summary>
    public IReadOnlyList<string> AvailableAnimationNames =>
        clips.Select(clip => clip.Name).ToArray();
    /// <summary>
    /// Null when no layer matched the selected skin id and layer.
    /// </summary>
    public Sprite CurrentSelectedSprite =>
        selectedLayer?.Element.resolvedStyle.backgroundImage.sprite;

    public SkinBookAnimationPreview(VisualElement root, ObjectHelper helper,
        SkinBookPreviewController previewController)
    {
        this.root = root;
        this.previewController = previewController;
        resolver = new SkinBookSpriteResolver(helper);
    }

    public void Open(SkinBookData skin)
    {
        // Silently does nothing when the skin, root or preview controller is missing.
        if (skin == null || root == null || previewController == null) return;
        // Reopening first tears down the previous overlay and its loader requests, so one instance
        // shows one preview at a time.
        Close();

        overlay = new VisualElement { name = "skinbook-animation-preview" };
        overlay.AddToClassList("skinbook-animation-overlay");
        var panel = new VisualElement();
        panel.AddToClassList("skinbook-animation-panel");
        overlay.Add(panel);

        var header = new VisualElement();
        header.AddToClassList("skinbook-animation-header");
        var title = new Label(SkinCollectionText.Name(skin));
        title.AddToClassList("skinbook-animation-title");
        header.Add(title);
        var close = SkinBookPanelUiHelper.TouchTarget(
            new Button(Close) { name = "skinbook-animation-close", text = CollectionText.Localize("ui.collections.close", "Close") });
        close.AddToClassList("skinbook-animation-close");
        close.AddToClassList("ll-btn");
        close.AddToClassList("ll-v3-button");
        header.Add(close);
        panel.Add(header);

        animationName = new Label();
        animationName.AddToClassList("skinbook-animation-name");
        // The overlay joins the tree before Build; the name label is appended after the art, so it
        // sits below the stage.
        root.Add(overlay);
        // The preview always pairs a body with a weapon: the slot matching the selected skin uses
        // its item id, and the other slot falls back to the class default. A Weapon skin is
        // therefore shown over the default Body for its class.
        int bodyId = skin.skinType == SkinType.Body
            ? skin.itemId : previewController.GetDefaultSkinId(skin.playerClass, SkinType.Body);
        int weaponId = skin.skinType == SkinType.Weapon
            ? skin.itemId : previewController.GetDefaultSkinId(skin.playerClass, SkinType.Weapon);
        // Body skins select the Body layer and weapon skins select the front Weapon layer, never
        // Back.
        Build(panel, bodyId, weaponId, skin.playerClass, skin.itemId,
            skin.skinType == SkinType.Body ? PlayerSkinFrames.Layer.Body : PlayerSkinFrames.Layer.Weapon);
        panel.Add(animationName);
    }

    private void Build(VisualElement parent, int bodyId, int weaponId,
        SkinBookClass playerClass, int selectedId, PlayerSkinFrames.Layer selected)
    {
        // Captured so that loader callbacks from this build can detect a later Close.
        int currentGeneration = generation;
        SelectedSkinId = selectedId;
        art = new VisualElement { name = "skinbook-animation-art" };
        art.AddToClassList("skinbook-animation-art");
        parent.Add(art);
        anchor = new VisualElement();
        anchor.AddToClassList("skinbook-animation-anchor");
        art.Add(anchor);

        // AddLayer order is the draw order, because later children draw on top: back weapon, then
        // body, then front weapon. Wizards get no back layer, and id 0 skips a layer.
        if (weaponId != 0 && playerClass != SkinBookClass.Wizard)
            AddLayer(weaponId, PlayerSkinFrames.Layer.Back);
        if (bodyId != 0) AddLayer(bodyId, PlayerSkinFrames.Layer.Body);
        if (weaponId != 0) AddLayer(weaponId, PlayerSkinFrames.Layer.Weapon);
        // Find returns null when nothing matches, and RebuildClips then yields no clips.
        selectedLayer = layers.Find(layer => layer.Id == selectedId && layer.Layer == selected);
        // Builds clips from whatever sheets are already available; each loader callback rebuilds
        // them again.
        RebuildClips();

        foreach (var layer in layers)
        {
            string key = layer.Key;
            requests.Add(key);
            // Each completed load rebuilds every clip and restarts playback at the first clip.
            PlayerSkinAnimLoader.Request(key, _ =>
            {
                if (generation == currentGeneration) RebuildClips();
            });
        }
    }

    /// <summary>
    /// Resolves the layer's main sheet immediately; the other sheets come later from the loader
    /// under Key.
    /// </summary>
    private void AddLayer(int id, PlayerSkinFrames.Layer layer)
    {
        var element = new VisualElement();
        element.AddToClassList("skinbook-animation-layer");
        anchor.Add(element);
        layers.Add(new LayerState
        {
            Id = id,
            Layer = layer,
            Main = resolver.GetMainSheet(id, layer),
            Key = PlayerSkinFrames.AnimKey(layer, id.ToString()),
            Element = element
        });
    }

    /// <summary>
    /// The main sheet comes from the resolver, and every other sheet comes from the loader by layer
    /// key, sheet name and expected cell count.
    /// </summary>
    private Sprite[] Sheet(LayerState layer, PlayerSkinFrames.Sheet sheet)
    {
        if (sheet == PlayerSkinFrames.Sheet.Main) return layer.Main;
        string sheetName = PlayerSkinFrames.SheetName(layer.Id.ToString(), sheet);
        var cells = PlayerSkinAnimLoader.Sheet(layer.Key, sheetName, PlayerSkinFrames.CellCount(sheet));
        return cells ?? null;
    }

    /// <summary>
    /// Refreshes all 12 sheet slots and sets Mask bits for the loaded ones. Each index 0 to 11 is
    /// cast to a Sheet value, so Sheets is indexed by the enum's numeric value.
    /// </summary>
    private void CacheSheets(LayerState layer)
    {
        // Cleared first so that a sheet which is no longer returned loses its bit.
        layer.Mask = 0;
        for (int i = 0; i < 12; i++)
        {
            layer.Sheets[i] = Sheet(layer, (PlayerSkinFrames.Sheet)i);
            if (layer.Sheets[i] != null) layer.Mask |= PlayerSkinFrames.Bit((PlayerSkinFrames.Sheet)i);
        }
    }

    private void RebuildClips()
    {
        clips.Clear();
        foreach (var layer in layers) CacheSheets(layer);
        // Without a selected layer, clips stay empty; Render and Advance both return early on an
        // empty list.
        if (selectedLayer == null) return;

        // Arguments: label, localization key suffix, animation, the sheet that must exist, frame
        // count and seconds per frame. For example, Walk plays 4 frames of 0.14s, which is a 0.56s
        // loop.
        AddClip("Stand", "stand", PlayerSkinFrames.Anim.Stand, PlayerSkinFrames.Sheet.Main, 1, 0.8f);
        AddClip("Walk", "walk", PlayerSkinFrames.Anim.Move, PlayerSkinFrames.Sheet.Main, 4, 0.14f);
        AddClip("Idle", "idle", PlayerSkinFrames.Anim.Idle, PlayerSkinFrames.Sheet.Idle, 4, 0.16f);
        AddClip("Attack 1", "attack1", PlayerSkinFrames.Anim.Attack1, PlayerSkinFrames.Sheet.Attack1, 6, 0.10f);
        AddClip("Attack 2", "attack2", PlayerSkinFrames.Anim.Attack2, PlayerSkinFrames.Sheet.Attack2, 6, 0.10f);
        // The body has dedicated move-attack sheets, while weapon layers reuse their plain attack
        // sheets.
        AddClip("Walk attack 1", "walkattack1", PlayerSkinFrames.Anim.WalkAttack1,
            selectedLayer.Layer == PlayerSkinFrames.Layer.Body ? PlayerSkinFrames.Sheet.MoveAttack1 : PlayerSkinFrames.Sheet.Attack1, 6, 0.10f);
        AddClip("Walk attack 2", "walkattack2", PlayerSkinFrames.Anim.WalkAttack2,
            selectedLayer.Layer == PlayerSkinFrames.Layer.Body ? PlayerSkinFrames.Sheet.MoveAttack2 : PlayerSkinFrames.Sheet.Attack2, 6, 0.10f);
        AddClip("Cast", "cast", PlayerSkinFrames.Anim.Cast, PlayerSkinFrames.Sheet.Cast, 4, 0.13f);
        // Emote clips use the raw command as Name and a localized caption. A command such as
        // "/sit" gives the key suffix "sit" and the fallback caption "Sit".
        for (int emote = 0; emote < 7; emote++)
        {
            string command = PlayerSkinFrames.EmoteCommand(emote).TrimStart('/');
            AddClip(PlayerSkinFrames.EmoteCommand(emote), CollectionText.Localize("ui.hud.emote." + command, char.ToUpperInvariant(command[0]) + command.Substring(1)),
                PlayerSkinFrames.Sheet.IdleAction, PlayerSkinFrames.EmotePoses(emote, 0),
                PlayerSkinFrames.EmoteFrameSeconds(emote));
        }
        FinishClips();
    }

    private void FinishClips()
    {
        // Renders at once, so the stage shows the first frame before the first Advance.
        clipIndex = frameIndex = 0; frameElapsed = 0f; Render();
    }

    private void AddClip(string name, string key, PlayerSkinFrames.Anim animation,
        PlayerSkinFrames.Sheet required, int frames, float seconds)
    {
        // Builds poses that face direction 0 and run frames 0 to frames-1 of the animation.
        var poses = new PlayerSkinFrames.Pose[frames];
        for (int i = 0; i < frames; i++)
            poses[i] = new PlayerSkinFrames.Pose { Anim = animation, Dir = 0, Frame = i };
        AddClip(name, CollectionText.Localize("ui.wardrobe.clip." + key, name), required, poses, seconds);
    }

    private void AddClip(string name, string caption, PlayerSkinFrames.Sheet required,
        PlayerSkinFrames.Pose[] poses, float seconds)
    {
        // Only expose clips the equipped skin can really draw.
        if (selectedLayer.Sheets[(int)required] == null || poses.Length == 0) return;
        int mask = selectedLayer.Mask;
        // Keeps the clip if at least one pose resolves to a non-null cell on the selected layer.
        // Select may redirect a pose to another sheet according to the mask.
        bool usable = poses.Any(pose =>
        {
            var selection = PlayerSkinFrames.Select(pose, selectedLayer.Layer == PlayerSkinFrames.Layer.Body, mask);
            var cells = selectedLayer.Sheets[(int)selection.Sheet];
            return cells != null && selection.Index < cells.Length && cells[selection.Index] != null;
        });
        if (!usable) return;
        clips.Add(new Clip { Name = name, Caption = caption, Frames = poses, FrameSeconds = seconds });
    }

    private void Render()
    {
        if (clips.Count == 0) return;
        var clip = clips[clipIndex];
        var pose = clip.Frames[frameIndex];
        if (animationName != null) animationName.text = clip.Caption;
        foreach (var layer in layers)
        {
            // Each layer uses its own mask, so two layers may resolve the same pose to different
            // sheets.
            var selection = PlayerSkinFrames.Select(pose, layer.Layer == PlayerSkinFrames.Layer.Body, layer.Mask);
            var cells = layer.Sheets[(int)selection.Sheet];
            // An index past the sheet's end counts as no sprite.
            Sprite sprite = cells != null && selection.Index < cells.Length ? cells[selection.Index] : null;
            // Never show a live atlas sheet's empty waiting frame. If a clip lacks a
            // cast/kick pose, preserve the ordinary standing art rather than drawing a
            // hollow rectangle inside the preview stage.
            if (sprite == null && layer.Main != null && layer.Main.Length > 1)
                sprite = layer.Main[1];
            // The layer is hidden when no sprite resolves and its main sheet has no cell at index
            // 1.
            layer.Element.style.display = sprite == null ? DisplayStyle.None : DisplayStyle.Flex;
            if (sprite == null) continue;

            layer.Element.style.backgroundImage = new StyleBackground(sprite);
            // Sizes the element and offsets it by the scaled pivot so the pivot lands on the
            // anchor. A pivot of (8,0) gives left -64 and bottom 0.
            layer.Element.style.width = sprite.rect.width * Scale;
            layer.Element.style.height = sprite.rect.height * Scale;
            layer.Element.style.left = -sprite.pivot.x * Scale;
            layer.Element.style.bottom = -sprite.pivot.y * Scale;
        }
    }

    public void Advance(float seconds)
    {
        // Needs an open preview, at least one clip and positive time.
        if (art == null || clips.Count == 0 || seconds <= 0f) return;
        bool changed = false;
        frameElapsed += seconds;
        // A pathological UI pause must not spin every frame it contains.
        for (int guard = 0; guard < 300; guard++)
        {
            var clip = clips[clipIndex];
            if (frameElapsed < clip.FrameSeconds) break;
            frameElapsed -= clip.FrameSeconds;
            changed = true;
            if (++frameIndex >= clip.Frames.Length)
            {
                frameIndex = 0;
                // After a clip's last frame, playback moves to the next clip and wraps from the
                // final clip back to the first.
                clipIndex = (clipIndex + 1) % clips.Count;
            }
        }
        if (changed) Render();
    }

    public void Close()
    {
        // Incremented before anything else so that callbacks still pending from Build are ignored.
        generation++;
        foreach (var request in requests) PlayerSkinAnimLoader.Release(request);
        requests.Clear(); layers.Clear(); clips.Clear(); selectedLayer = null;
        SelectedSkinId = 0;
        // The art lives inside the overlay's panel; both references are nulled so Advance and
        // IsOpen see the preview as closed.
        overlay?.RemoveFromHierarchy();
        art?.RemoveFromHierarchy();
        overlay = null; animationName = null; art = anchor = null;
    }

    private sealed class LayerState
    {
        public int Id;
        public PlayerSkinFrames.Layer Layer;
        public Sprite[] Main;
        public string Key;
        public VisualElement Element;
        /// <summary>
        /// Bitset of the sheets that loaded, passed to PlayerSkinFrames.Select to choose among the
        /// available sheets.
        /// </summary>
        public int Mask;
        /// <summary>
        /// Twelve slots, matching the loop in CacheSheets.
        /// </summary>
        public readonly Sprite[][] Sheets = new Sprite[12][];
    }

    /// <summary>
    /// Name identifies the clip through CurrentAnimation, and Caption is the text shown under the
    /// stage. Every frame lasts FrameSeconds.
    /// </summary>
    private sealed class Clip
    {
        public string Name;
        public string Caption;
        public PlayerSkinFrames.Pose[] Frames;
        public float FrameSeconds;
    }
}
