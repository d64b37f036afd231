using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Draws the account's own nameplate when Settings is open.
///
/// The local player's body sprites and PlayerTag settings are copied onto a hidden dressing stage.
/// A private orthographic camera renders that stage into a RenderTexture, and the panel's Image
/// shows it. When there is no local player with a tag and a body renderer, nothing is rendered and
/// the caller shows a placeholder instead.
///
/// Also builds a row of sample enemy nameplates, drawn with the current enemy settings.
/// </summary>
public static class NameplatePreview
{
    /// <summary>Scale applied to the sizes of the panel-drawn samples.</summary>
    private const float Scale = 1.35f;

    /// <summary>Size of the rendered crop at a panel scale of 1.</summary>
    private const int PreviewW = 480;
    private const int PreviewH = 276;

    /// <summary>
    /// The dressing stage, built on first use and flagged DontSave.
    /// </summary>
    private static GameObject _stage;
    /// <summary>
    /// These are set together with _stage in the build block, and only _stage is tested before they
    /// are used.
    /// </summary>
    private static PlayerTag _stageTag;
    private static SpriteRenderer[] _stageParts;
    private static Camera _stageCamera;
    private static RenderTexture _stageTexture;

    /// <summary>Whose nameplate is shown: another player, your own, or a far player.</summary>
    public enum Subject { Other, Self, Far }

    /// <summary>One of the three sample enemies: named, hurt and fighting.</summary>
    private const int EnemyOther = 0;
    private const int EnemyHurt = 1;
    private const int EnemyFights = 2;

    public static VisualElement Players(UserConfigs owner, Subject subject, float panelScale)
    {
        var block = Ground("np-preview-players");

        var image = new Image { scaleMode = ScaleMode.ScaleToFit, name = "np-preview-tag" };
        image.style.maxWidth = Length.Percent(100);
        UpdateImage(image, owner, subject, panelScale);

        // RenderPlayer returns null when there is no local player, tag or body renderer. A dash
        // stands in for the image then.
        if (image.image == null)
        {
            block.Add(TagText("—", Ink, 14));
        }
        else
        {
            block.Add(image);
        }
        return block;
    }

    /// <summary>
    /// Re-renders the dressing and sizes the image to the texture at the panel's scale.
    /// </summary>
    public static void UpdateImage(Image image, UserConfigs owner, Subject subject, float panelScale)
    {
        var texture = RenderPlayer(owner, subject, panelScale);
        image.image = texture;

        if (texture == null)
        {
            return;
        }

        // Divides back to layout units. For example, 720 / 1.5 = 480, so the image keeps the same
        // size on the panel at any scale.
        image.style.width = texture.width / panelScale;
        image.style.height = texture.height / panelScale;
        image.MarkDirtyRepaint();
    }

    /// <summary>
    /// How many times the dressing has been drawn this session.
    /// </summary>
    public static int Renders { get; private set; }

    /// <summary>
    /// The account's own PlayerTag settings and body sprites, drawn on the stage's own camera.
    ///
    /// Null when there is no local player, no tag under its body or no body renderer.
    /// </summary>
    private static RenderTexture RenderPlayer(UserConfigs owner, Subject subject, float panelScale)
    {
        var player = owner == null || owner.ObjectHelper == null ? null : owner.ObjectHelper.LocalPlayerObject;
        var tag = player == null ? null : player.GetComponentInChildren<PlayerTag>(true);
        var animator = player == null ? null : player.GetComponent<PlayerAnimatorC>();
        // Positions are measured from the tag's parent, so a tag without a parent cannot be
        // placed. A null result makes the caller show the placeholder.
        if (tag == null || tag.transform.parent == null || animator == null || animator.body_renderer == null)
        {
            return null;
        }

        var body = tag.transform.parent;

        // Unity's null check also rebuilds the whole stage if it has been destroyed. Its children
        // go with it.
        if (_stage == null)
        {
            _stage = new GameObject("NameplatePreviewStage") { hideFlags = HideFlags.DontSave };

            // Far from the scene; children of the stage, so one move takes the camera along with them.
            _stage.transform.position = new UnityEngine.Vector3(-20000f, -20000f, 0f);

            _stageParts = new SpriteRenderer[3];
            for (var i = 0; i < _stageParts.Length; i++)
            {
                _stageParts[i] = new GameObject("part-" + i).AddComponent<SpriteRenderer>();
                _stageParts[i].transform.SetParent(_stage.transform, false);
            }

            // The layer is copied from the live tag only when the stage is first built. Later
            // changes to the live tag's layer are not followed.
            var tagObject = new GameObject("PlayerTag") { layer = tag.gameObject.layer };
            tagObject.transform.SetParent(_stage.transform, false);
            _stageTag = tagObject.AddComponent<PlayerTag>();
            _stageTag.Solo = true;

            _stageCamera = new GameObject("NameplatePreviewCamera").AddComponent<Camera>();
            _stageCamera.transform.SetParent(_stage.transform, false);
            // Disabled so that it draws only when Render is called below, not every frame.
            _stageCamera.enabled = false;
            _stageCamera.orthographic = true;
            _stageCamera.clearFlags = CameraClearFlags.SolidColor;
            _stageCamera.backgroundColor = GroundFill;
        }

        // The texture is made at physical resolution. For example, a panel scale of 1.5 gives
        // 720x414. The floor of 1 covers a zero or negative scale.
        var renderWidth = Mathf.Max(1, Mathf.RoundToInt(PreviewW * panelScale));
        var renderHeight = Mathf.Max(1, Mathf.RoundToInt(PreviewH * panelScale));
        EnsureTexture(renderWidth, renderHeight);

        // The order must match PlayerSkinFrames.Layer, because index i is cast to the layer below.
        // It must also match the three stage parts.
        var parts = new[] { animator.body_renderer, animator.armar_renderer, animator.armal_renderer };
        for (var i = 0; i < parts.Length; i++)
        {
            var source = parts[i];
            var part = _stageParts[i];

            var layer = (PlayerSkinFrames.Layer)i;
            // Takes the standing frame for the layer, not the live renderer's current sprite. The
            // source is only checked for null and read for its position and scale.
            part.sprite = source == null ? null : animator.StandSprite(layer);
            part.enabled = part.sprite != null;
            if (!part.enabled)
            {
                continue;
            }

            // Sorting is based on the body renderer, which the guard above ensures is present,
            // plus each layer's stand offset.
            part.sortingLayerID = parts[0].sortingLayerID;
            part.sortingOrder = parts[0].sortingOrder + animator.StandOrder(layer);
            // World offsets from the body become local positions on the stage. The stage is never
            // scaled, so the layout around the body is reproduced as it is.
            part.transform.localPosition = source.transform.position - body.position;
            part.transform.localScale = source.transform.lossyScale;
        }

        _stageTag.Font = tag.Font;
        _stageTag.FontMaterial = tag.FontMaterial;
        _stageTag.transform.localPosition = tag.transform.position - body.position;

        _stageTag.UseBody(_stageParts[0]);
        _stageTag.UseHeadSheet(animator.body_sprites);

        var own = subject == Subject.Self;
        // Other players are drawn from the default Sample at level 150 with 7 rebirths. Only your
        // own plate reads the local character.
        var sample = own ? LocalSample(owner, true) : new Sample { Level = 150, Rebirths = 7 };
        var relation = own ? NameplatePrefs.Relation.Self : NameplatePrefs.Relation.Other;
        var tag2 = _stageTag;
        var facts = new PlayerTagLayout.Facts
        {
            Name = sample.Name,
            Title = sample.Title,
            GuildAcro = sample.Acro,
            GuildName = sample.Guild,
            VipTier = PlayerTagLayout.VipTier(sample.VipPlan),
            Tier = sample.Tier,
            Arrows = own ? 0 : 1
        };
        var view = new PlayerTagLayout.View
        {
            Stack = NameplatePrefs.Stack,
            Above = NameplatePrefs.Above,
            Tapped = !own,
            HideTag = NameplatePrefs.HideTagFor(relation),
            GuildInitialsOnly = NameplatePrefs.GuildInitialsOnly,
            DimPanel = subject == Subject.Far && NameplatePrefs.LighterFarPanels,
            Jewel = NameplatePrefs.Show(NameplatePrefs.Part.Jewel, relation),
            Arrows = !own && NameplatePrefs.Show(NameplatePrefs.Part.Power, relation)
        };

        // The health fraction is 0.7 for another player when the Hp part is shown, otherwise -1.
        tag2.DrawSample(facts, view, sample.TitleColor, own || !NameplatePrefs.Show(NameplatePrefs.Part.Hp, relation) ? -1f : 0.7f,
            sample.Level, sample.Rebirths);

        // Framing runs after DrawSample because it reads the plate's WorldBox from this sample.
        FramePlayer(renderWidth, renderHeight);
        // Applies this call's sorting-order changes before the one-off render below.
        UnityEngine.Rendering.SortingGroup.UpdateAllSortingGroups();

        // Render rather than enable: this is the panel's own sample, drawn on demand.
        _stageCamera.Render();
        Renders++;
        return _stageTexture;
    }

    /// <summary>
    /// One texture, released and remade only when the size changes.
    /// </summary>
    private static void EnsureTexture(int width, int height)
    {
        // The texture is remade only when the size differs. The camera is detached first so it
        // never targets a destroyed texture.
        if (_stageTexture == null || _stageTexture.width != width || _stageTexture.height != height)
        {
            if (_stageTexture != null)
            {
                _stageCamera.targetTexture = null;
                _stageTexture.Release();
                // Destroy is not allowed outside play mode, so edit mode uses DestroyImmediate.
                if (Application.isPlaying) { Object.Destroy(_stageTexture); } else { Object.DestroyImmediate(_stageTexture); }
            }
            _stageTexture = new RenderTexture(width, height, 16, RenderTextureFormat.ARGB32)
            {
                filterMode = FilterMode.Point,
                name = "NameplatePreview"
            };
        }
        // Reassigned on every call, including the first build, when the camera has no target yet.
        _stageCamera.targetTexture = _stageTexture;
    }

    /// <summary>
    /// Fits the camera around all enabled body parts and the plate's world box, at a whole-number
    /// pixel scale that keeps everything inside the frame both ways.
    /// </summary>
    private static void FramePlayer(int width, int height)
    {
        var box = _stageParts[0].bounds;
        for (var i = 1; i < _stageParts.Length; i++)
        {
            if (_stageParts[i].enabled)
            {
                box.Encapsulate(_stageParts[i].bounds);
            }
        }

        var plate = _stageTag.WorldBox;
        if (_stageTag.HasBox)
        {
            // Only x and y grow. The z stays at the box centre so the plate cannot stretch the
            // depth.
            box.Encapsulate(new Vector3(plate.xMin, plate.yMin, box.center.z));
            box.Encapsulate(new Vector3(plate.xMax, plate.yMax, box.center.z));
        }

        // On-screen pixels per world unit at 1x. For example, 32 ppu at a y scale of 0.5 gives 64.
        // The 0.001 floor avoids a division by zero when the scale is zero.
        var pixelsPerUnit = _stageParts[0].sprite == null ? 50f
            : _stageParts[0].sprite.pixelsPerUnit / Mathf.Max(Mathf.Abs(_stageParts[0].transform.lossyScale.y), 0.001f);

        // Adds a 0.08-unit margin, and the 0.01 floor keeps an empty box from dividing by zero.
        var fitWidth = width / Mathf.Max(0.01f, box.size.x + 0.08f);
        var fitHeight = height / Mathf.Max(0.01f, box.size.y + 0.08f);

        // The player covers a fixed share of the frame, then the scale falls until the whole box
        // fits both ways.
        var playerHeight = height * 0.64f;
        // Example: a 480x276 frame, a 1.5x2-unit box and 32 pixels per unit give a wanted size of
        // round(176.64 / 2 / 32) = 3 and a fit of floor(min(303.8, 132.7) / 32) = 4, so the pixel
        // scale is 3.
        var wantedSize = Mathf.RoundToInt(playerHeight / Mathf.Max(0.01f, box.size.y) / pixelsPerUnit);
        var fitScale = Mathf.Min(fitWidth, fitHeight) / pixelsPerUnit;
        // Never below 1, so a box too big for the frame still renders at 1x and is cropped rather
        // than shrunk.
        var pixelScale = Mathf.Max(1, Mathf.Min(wantedSize, Mathf.FloorToInt(fitScale)));
        var orthoSize = pixelScale * pixelsPerUnit;

        // Matches the camera's aspect to the texture it renders into.
        _stageCamera.aspect = (float)width / height;
        // The orthographic size is half the view height in world units. In the example above, 276
        // / (2 * 96) = 1.4375.
        _stageCamera.orthographicSize = height / (2f * orthoSize);
        // z = -10 puts the camera in front of the sprites at z 0. x and y are world coordinates,
        // which already include the stage's far offset.
        _stageCamera.transform.position = new Vector3(box.center.x, box.center.y, -10f);
    }

    /// <summary>Three sample enemies around the local player's level.</summary>
    public static VisualElement Enemies(UserConfigs owner)
    {
        var block = Ground("np-preview-enemies");

        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.FlexEnd;
        row.style.alignSelf = Align.Stretch;

        var lead = LocalSample(owner);
        // Offsets are relative to the player's level and clamped to 1. For example, level 5 gives
        // 1, 6 and 17. Each index also picks the state, the sample name and, for index 0, the
        // elite ring.
        var offsets = new[] { -12, 1, 12 };
        var states = new[] { EnemyOther, EnemyHurt, EnemyFights };
        for (var i = 0; i < offsets.Length; i++)
        {
            row.Add(EnemyCell(i, Mathf.Max(1, lead.Level + offsets[i]), states[i], lead.Level));
        }

        block.Add(row);
        return block;
    }

    /// <summary>
    /// One enemy, drawn through the current settings. The state decides whether the name line and
    /// the bar show, and whether the aggro box accompanies it.
    /// </summary>
    private static VisualElement EnemyCell(int index, int level, int state, int playerLevel)
    {
        var cell = new VisualElement();
        cell.style.flexGrow = 1;
        cell.style.flexBasis = 0;
        cell.style.minWidth = 0;
        cell.style.alignItems = Align.Center;
        cell.style.marginLeft = 6;
        cell.style.marginRight = 6;

        var hurt = state == EnemyHurt;
        var fights = state == EnemyFights;
        // The unhurt enemy shows its name only under Always. Hurt and fighting enemies always show
        // theirs.
        var named = NameplatePrefs.EnemyNames == NameplatePrefs.EnemyNameMode.Always || hurt || fights;

        // Colour-blind arrows replace the level colours with the neutral one.
        var levelColour = NameplatePrefs.EnemyLevelColours && !NameplatePrefs.EnemyColourBlindArrows
            ? EnemyLevelColour.For(level, playerLevel) : EnemyLevelColour.Near;

        if (named)
        {
            var line = new VisualElement();
            line.style.flexDirection = FlexDirection.Row;
            line.style.alignItems = Align.Center;
            line.style.justifyContent = Justify.Center;
            line.style.alignSelf = Align.Stretch;

            if (NameplatePrefs.EnemyLevelNumber == NameplatePrefs.EnemyLevelMode.Always)
            {
                line.Add(TagText("Lv " + level, levelColour, 13 * Scale, true));
            }
            if (fights)
            {
                line.Add(AggroBox());
            }

            var name = TagText(EnemySampleNames[index], levelColour, 14 * Scale, true);
            name.style.whiteSpace = WhiteSpace.Normal;
            name.style.unityTextAlign = TextAnchor.MiddleCenter;
            name.style.flexGrow = 1;
            name.style.flexBasis = 0;
            name.style.minWidth = 0;
            line.Add(name);

            if (NameplatePrefs.EnemyColourBlindArrows)
            {
                var arrows = LevelArrows(level, playerLevel);
                if (arrows.Length > 0)
                {
                    // Every character in the string is the same arrow, so the first one sets the
                    // colour.
                    line.Add(TagText(arrows, arrows[0] == '↑' ? ArrowUp : ArrowDown, 14 * Scale, true));
                }
            }

            cell.Add(line);
            if (EnemyBarShows(NameplatePrefs.EnemyHpBar, hurt, fights))
            {
                cell.Add(EnemyBar(state));
            }
        }

        cell.Add(SilhouetteBody(20, 30));

        if (NameplatePrefs.EnemyEliteRing && index == 0)
        {
            cell.Add(EliteRing());
        }
        return cell;
    }

    /// <summary>
    /// Whether the bar is on in this state, resolved by the shared enemy plate rules.
    /// </summary>
    private static bool EnemyBarShows(NameplatePrefs.EnemyBarMode mode, bool hurt, bool fights)
    {
        return EnemyPlateState.Resolve(EnemyPlateState.BarShows(mode, hurt, false, fights), fights, false).Bar;
    }

    /// <summary>
    /// The enemy bar. The unhurt enemy shows a striped track, the hurt one a part-filled bar, and
    /// the fighting one a nearly full bar inside a red frame.
    /// </summary>
    private static VisualElement EnemyBar(int state)
    {
        var hurt = state == EnemyHurt;
        var fights = state == EnemyFights;

        var plate = new VisualElement { name = "np-preview-enemy-bar" };
        plate.style.flexDirection = FlexDirection.Row;
        plate.style.alignItems = Align.Center;
        // The fighting frame adds 4 to each side length and 2 of padding on each side. The inner
        // track stays 6 * 1.35 = 8.1 high.
        plate.style.height = (6 + (fights ? 4 : 0)) * Scale;
        plate.style.width = (52 + (fights ? 4 : 0)) * Scale;
        plate.style.marginTop = 2f * Scale;
        plate.style.paddingLeft = fights ? 2f * Scale : 0;
        plate.style.paddingRight = fights ? 2f * Scale : 0;
        plate.style.paddingTop = fights ? 2f * Scale : 0;
        plate.style.paddingBottom = fights ? 2f * Scale : 0;

        if (fights)
        {
            plate.style.backgroundColor = FrameRed;
            Radius(plate, 3 * Scale);
        }

        var track = new VisualElement();
        track.style.flexGrow = 1;
        track.style.height = Length.Percent(100);
        track.style.backgroundColor = BarTrack;
        plate.Add(track);

        if (state == EnemyOther)
        {
            var stripes = new VisualElement();
            stripes.style.flexDirection = FlexDirection.Row;
            stripes.style.flexGrow = 1;
            stripes.style.height = Length.Percent(100);
            // Seven alternating stripes start and end light.
            for (var i = 0; i < 7; i++)
            {
                var stripe = new VisualElement();
                stripe.style.flexGrow = 1;
                stripe.style.height = Length.Percent(100);
                stripe.style.backgroundColor = i % 2 == 0 ? StripeLight : StripeDark;
                stripes.Add(stripe);
            }
            track.Add(stripes);
        }
        else
        {
            var fill = new VisualElement();
            fill.style.height = Length.Percent(100);
            // The fill is 55% when hurt and 90% when fighting.
            fill.style.width = Length.Percent(hurt ? 55 : 90);
            fill.style.backgroundColor = BarEnemy;
            track.Add(fill);
        }

        return plate;
    }

    /// <summary>A rounded box with the aggro mark.</summary>
    private static VisualElement AggroBox()
    {
        var box = new VisualElement { name = "np-preview-aggro" };
        box.style.flexDirection = FlexDirection.Row;
        box.style.alignItems = Align.Center;
        // These equal 18 and 16 times Scale: 24.3 and 21.6.
        box.style.minHeight = 24.3f;
        box.style.minWidth = 21.6f;
        box.style.marginRight = 3 * Scale;
        box.style.paddingLeft = 2f * Scale;
        box.style.paddingRight = 2f * Scale;
        box.style.backgroundColor = AggroFill;
        Border(box, Scale, AggroRim);
        Radius(box, 3 * Scale);
        box.Add(TagText("!", Ink, 14 * Scale, true));
        return box;
    }

    /// <summary>
    /// The elite ring, drawn as a flat rounded outline below the silhouette.
    /// </summary>
    private static VisualElement EliteRing()
    {
        var ring = new VisualElement { name = "np-preview-ring" };
        ring.style.width = 44 * Scale;
        ring.style.height = 10 * Scale;
        ring.style.marginTop = 2f * Scale;
        Border(ring, 2f * Scale, RingElite);
        Radius(ring, 6 * Scale);
        return ring;
    }

    /// <summary>The level-to-you arrows the overhead would show, when they are shown.</summary>
    private static string LevelArrows(int level, int playerLevel)
    {
        var sign = EnemyLevelColour.Arrows(level, playerLevel);
        // The magnitude is the arrow count. For example, -2 gives "↓↓" and 0 gives no arrows.
        return sign == 0 ? "" : new string(sign > 0 ? '↑' : '↓', Mathf.Abs(sign));
    }

    private static VisualElement Ground(string name)
    {
        var ground = new VisualElement { name = name };
        ground.AddToClassList("settings-np-preview");
        ground.style.flexDirection = FlexDirection.Column;
        ground.style.alignItems = Align.Center;
        ground.style.justifyContent = Justify.Center;
        ground.style.minHeight = 170;
        ground.style.overflow = Overflow.Hidden;
        ground.style.backgroundColor = GroundFill;
        return ground;
    }

    private static VisualElement SilhouetteBody(float width, float height)
    {
        var body = new VisualElement
        {
            style =
            {
                width = width * Scale,
                height = height * Scale,
                marginTop = 3 * Scale,
                backgroundColor = Silhouette
            }
        };
        Radius(body, 5 * Scale);
        return body;
    }

    private static Label TagText(string text, Color color, float pixels, bool bold = false)
    {
        var label = new Label(text);
        label.style.color = color;
        label.style.fontSize = pixels;
        if (bold) { label.style.unityFontStyleAndWeight = FontStyle.Bold; }
        return label;
    }

    private static void Border(VisualElement element, float width, Color color)
    {
        element.style.borderTopWidth = width;
        element.style.borderBottomWidth = width;
        element.style.borderLeftWidth = width;
        element.style.borderRightWidth = width;
        element.style.borderTopColor = color;
        element.style.borderBottomColor = color;
        element.style.borderLeftColor = color;
        element.style.borderRightColor = color;
    }

    private static void Radius(VisualElement element, float radius)
    {
        element.style.borderTopLeftRadius = radius;
        element.style.borderTopRightRadius = radius;
        element.style.borderBottomLeftRadius = radius;
        element.style.borderBottomRightRadius = radius;
    }

    /// <summary>
    /// What this device reads off its own character: name, guild, title, level, rebirths, tier and
    /// VIP plan. Falls back to the sample's defaults where the player is missing; for the player's
    /// own plate, title, guild, acronym and VIP plan start empty instead.
    /// </summary>
    private static Sample LocalSample(UserConfigs owner, bool own = false)
    {
        // Your own plate starts with no title, guild, acronym or VIP plan, so only values the
        // character really has are shown. Other plates keep the defaults.
        var sample = own
            ? new Sample { Title = null, Guild = null, Acro = null, VipPlan = null }
            : new Sample();
        var player = owner == null || owner.ObjectHelper == null ? null : owner.ObjectHelper.LocalPlayerObject;
        if (player == null) { return sample; }

        var account = player.GetComponent<PlayerAccountInfo>();
        var stats = player.GetComponent<PlayerStats>();
        var general = player.GetComponent<PlayerGeneral>();
        var guild = player.GetComponent<PlayerGuild>();
        if (account != null && !string.IsNullOrEmpty(account.PlayerNickname)) { sample.Name = account.PlayerNickname; }
        if (account != null && !string.IsNullOrEmpty(account.PlayerGuildAcro)) { sample.Acro = account.PlayerGuildAcro; }
        if (guild != null && !string.IsNullOrEmpty(guild.PlayerGuildName)) { sample.Guild = guild.PlayerGuildName; }
        if (stats != null)
        {
            // The level is clamped to at least 1 so the enemy offsets and level labels never start
            // from zero.
            sample.Level = Mathf.Max(1, stats.PlayerLevel);
            // Uses the larger of the two rebirth counts.
            sample.Rebirths = Mathf.Max(stats.RebirthsVisible, stats.Total_rebirths);
            if (!string.IsNullOrEmpty(stats.vip_sub_plan_name)) { sample.VipPlan = stats.vip_sub_plan_name; }
        }
        if (general != null && general.PlayerTitleInUse != 0)
        {
            var title = TitleDefinitions.GetTitle(general.PlayerTitleInUse);
            if (title != null)
            {
                sample.Title = TitleCollectionText.Name(title);
                // The title colour changes only when the rarity string parses. Otherwise the
                // default is kept.
                if (ColorUtility.TryParseHtmlString(title.rarity.ToColor(), out var rarity)) { sample.TitleColor = rarity; }
            }
        }

        var cache = PlayerStatsCache.Instance;
        if (cache != null) { sample.Tier = cache.DifficultyStep; }
        return sample;
    }

    private static readonly Color Ink = new Color32(236, 230, 216, 255);
    private static readonly Color BarTrack = new Color32(46, 34, 30, 255);
    private static readonly Color BarEnemy = new Color32(196, 86, 72, 255);
    private static readonly Color FrameRed = new Color32(196, 86, 72, 255);
    private static readonly Color AggroFill = new Color32(163, 50, 38, 255);
    private static readonly Color AggroRim = new Color32(228, 112, 92, 255);
    private static readonly Color StripeLight = new Color32(236, 230, 216, 255);
    private static readonly Color StripeDark = new Color32(122, 116, 106, 255);
    private static readonly Color RingElite = new Color32(163, 53, 238, 255);
    private static readonly Color GroundFill = new Color32(60, 46, 47, 255);
    private static readonly Color Silhouette = new Color32(42, 34, 32, 255);
    private static readonly Color ArrowUp = new Color32(226, 150, 74, 255);
    private static readonly Color ArrowDown = new Color32(146, 142, 134, 255);
    /// <summary>
    /// Indexed by enemy cell, so it needs at least as many entries as the offsets in Enemies.
    /// </summary>
    private static readonly string[] EnemySampleNames = { "Ashen Vanguard", "Cinder Templar", "Ember Stalker" };

    /// <summary>What the preview shows of one player. Real when the local player is in a map.</summary>
    private sealed class Sample
    {
        public string Name = "Kael";
        public string Acro = "EMB";
        public string Guild = "Emberhold";
        public string Title = "Ascendant";
        public string VipPlan = "Gold";
        public int Level = 50;
        public int Tier = 0;
        public int Rebirths = 0;
        public Color TitleColor = new Color32(172, 73, 239, 255);
    }
}
