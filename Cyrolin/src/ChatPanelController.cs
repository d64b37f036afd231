/*
 * Handles several pieces of the chat panel's UI Toolkit behaviour: caret visibility and width on
 * text fields, text-engine sprite assets that draw emoji and item-link marks from atlas pages,
 * keyboard-cover measurement, and the per-message reaction, copy and translation gestures. Caret
 * setup pushes an undo action for every callback and reflected value into _caretCleanup, and
 * ReleaseCaretBlink runs them in the order they were added. EmojiSpriteAssets fills the static
 * emojiSpriteAssets cache, which is rebuilt only when a cached asset has lost its material or
 * texture. Reaction UI uses the IRC_UI source for message state, and pickerEntry carries the
 * chosen message from the long press into FillReactionPicker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Assets.SimpleLocalization;
using UnityEngine;
using Mirror;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;

public sealed partial class ChatPanelController : MonoBehaviour
{
    /// <summary>
    /// Class toggled on each text field by the scheduled caret item and the input callbacks below;
    /// the scheduled item runs every CARET_BLINK_MILLISECONDS (500 ms).
    /// </summary>
    private const string CARET_HIDDEN_CLASS = "chat-caret-hidden";
    private const long CARET_BLINK_MILLISECONDS = 500L;
    private const float EMOJI_POINT_SIZE = 64f;

    /// <summary>
    /// A measured cover smaller than this share of the view height counts as no keyboard; for a
    /// 2000-pixel view, anything under 300 pixels is ignored.
    /// </summary>
    public const float AndroidKeyboardMinShare = 0.15f;
    public const float AndroidKeyboardPollSeconds = 0.1f;

    /// <summary>
    /// Last open state written by LogKeyboardState, so a log line is written only when that state
    /// flips.
    /// </summary>
    private bool keyboardLoggedOpen;

    private const string TranslateButtonName = "chat-translate-message";
    private const string TranslationLineName = "chat-translation";
    private const string CopyButtonName = "chat-copy-message";
    private const string PinsPreference = "ChatV3.PinnedTabs";
    private VisualElement tabStrip;
    private VisualElement tabItems;
    private Button addChannelTab;
    private Button previousTabPage;
    private Button nextTabPage;
    private Label tabMeasure;
    private int tabPage;
    private bool tabsAllChannels;
    private bool tabsTradeHosted;
    private int tabsPage;
    private int tabsBaseCapacity;
    private int tabsSelectionPage;
    private float tabsFontSize;
    private float tabsWidth;
    private string tabsLanguage;
    private string tabsAddChannelText;
    private IRC_UI.ChatChannels tabsCurrent;
    private const float TabLabelFrame = 34f;
    private const float TabRemoveButton = 48f;
    public static int TradeHostStyleWrites;
    private bool tradeHosted;
    private bool tradeVisible;
    private bool beforeTradeShown;
    private bool tradeHostApplied;
    private Rect tradePixels;
    private Vector2 tradeHostViewport;
    private Rect tradeHostSafeArea;
    private float tradeKeyboardCover;
    private (Rect, Rect, float, bool, bool) tradeHostInputs;
    private VisualElement tradePopupParent;
    private IRC_UI source;
    private IRC_UI connectionSource;
    private IRC_engine connectionEngine;
    private VisualElement connectionRoot;
    private Button connectionButton;
    private bool connectionPresentationValid;
    private IRC_engine.ChatLinkState shownConnectionState;
    private string shownConnectionLanguage;
    private ObjectHelper helper;
    private UIDocument document;
    private PanelSettings ownedSettings;
    private PanelTextSettings chatTextSettings;
    private PanelTextSettings originalTextSettings;
    private VisualElement root;
    private VisualElement window;
    private VisualElement catalog;
    private VisualElement catalogList;
    private string playerTarget;
    private string colorChannel;
    private VisualElement playerOverlayHome;
    private const float OpenSortingOrder = 150f;
    private const float PlayerActionTargetPixels = 52f;
    private bool searchRefresh;
    internal const string ColorKeysPreference = "ChatV3.ColorKeys";
    internal const string LegacyColorPrefix = "ChatV3.Color.";
    private HashSet<string> colorKeys;
    private bool colorKeysLoaded;
    private bool paletteRefreshPending;
    private VisualElement composeRoot;
    private VisualElement destinationDot;
    private VisualElement viewDot;
    private bool composePresentationValid;
    private bool draftNeedsDestination;
    private bool cachedGuestLocked;
    private bool cachedGuestSaved;
    private bool guestStateSubscribed;
    private (IRC_UI.ChatChannels, string, string, IRC_UI.channel_type?, string, bool, bool, (bool, bool, bool, bool)) shownCompose;
    private ScrollView history;
    private TextField input;
    private Label context;
    private Label empty;
    private VisualElement frontLines;
    private string shownFront;
    private string shownLanguage;
    private string shownFrontLanguage;
    private float nextLinkRefill;
    private const float LINK_REFILL_SECONDS = 1f;
    private bool linkNamesHooked;
    private bool linkNamesReset;
    private Button front;
    private string catalogSignature;
    private bool shownAllChannels;
    private int shownChannelVersion;
    private int shownMixedVersion;
    private int shownMixedCount;
    private int shownReactionVersion;
    private int shownMuteVersion;
    private int shownLabelVersion;
    private IRC_UI.ChatChannels selected;
    private bool shown;
    private bool phone;
    private bool catalogShown;
    private bool inputRegistered;
    private bool followBottomAfterResize;
    private bool windowsChat;
    private bool largeWindow;
    private bool maximizedWindow;
    private bool hasCustomPosition;
    private bool hasCustomSize;
    private Vector2 customPosition;
    private Vector2 customSize;
    private Button resizeButton;
    private Button maximizeButton;
    private Button sendButton;
    private Button destinationButton;
    private Button emojiButton;
    private Button leaveButton;
    private Button guestLock;
    private VisualElement composeBox;
    internal const string SizePreference = "ChatV3.WindowsLarge";
    internal const string MaximizedPreference = "ChatV3.WindowsMaximized";
    internal const string PositionXPreference = "ChatV3.WindowsPosX";
    internal const string PositionYPreference = "ChatV3.WindowsPosY";
    internal const string CustomWidthPreference = "ChatV3.WindowsWidth";
    internal const string CustomHeightPreference = "ChatV3.WindowsHeight";
    private const float CompactWidth = 0.33333334f;
    private const float LargeWidth = 0.45f;
    private const float CompactHeight = 456f;
    private const float LargeHeight = 560f;
    private const float MinimumWidth = 560f;
    private const float MinimumHeight = 320f;
    private const float WindowInset = 16f;
    private const float DragThresholdPixels = 4f;
    private const float WindowsTarget = 52f;
    private const float SendMinimumWidth = 88f;
    private GameObject previousSelection;
    private TouchScreenKeyboard observedKeyboard;
    private bool keyboardDoneHandled;
    private string sentText;
    private float closePixels;
    private string language;
    private LocalizedVisualTree localization;
    private int catalogPage;
    private int channelPickerPage;
    private string orderChannel;
    private int emojiCursor;
    private int emojiSelection;
    private Label unreadBadge;
    private const string OrderPreference = "ChatV3.ChannelOrder";
    private float frontSortingOrder;
    private bool frontHudActive;
    private bool frontHudStateValid;
    private bool shownFrontVisible;
    private bool shownFrontVisibilityValid;
    private int frontHudViewVersion;
    private ObjectHelper frontStateHelper;
    private bool tooltipShown;
    private bool linkedPanelRequested;
    private Rect? linkedItemSource;
    private Func<ItemDescriptionBridge.PreviewPlacement> linkedItemPlacement;
    private Func<(string, string)> tooltipText;
    private Rect tooltipAnchor;
    private string reconnectWhisper;
    private (string, string, string) pendingWhisperDraft;
    private (string recipient, string text) whisperRetry;
    private bool awaitingWhisperCheckReply;
    private (Vector2 Viewport, Rect Safe, float, bool, bool) viewportInputs;
    public const float KeyboardChatWidthShare = 0.4f;
    public const float DangerSeconds = 5f;
    public const string CloseOnHitKey = "chat.keyboard.closeOnHit";
    private float dangerUntil;
    private Label dangerText;
    private Label headerDangerText;
    private Button dangerClose;
    public const float KeyboardAreaGraceSeconds = 1f;
    private const float ManageMinimumHeight = 64f;
    private float touchUnits;
    private int prunedMixedCount;
    private PanelSettings raisedViewer;
    private float raisedViewerOrder;

    /// <summary>
    /// Skipped on phones. Only the TextFields under root at the time of the call are configured, so
    /// a field added later gets no caret handling unless this runs again.
    /// </summary>
    private void ConfigureCaretBlink()
    {
        if (phone) return;
        foreach (TextField field in root.Query<TextField>().ToList())
            ConfigureCaretBlink(field);
    }

    /// <summary>
    /// Every 500 ms the scheduled item sets the hidden class exactly when the field lacks focus.
    /// Focus, blur, arrow keys, pointer presses and edits clear the class at once, and each
    /// registration has a matching removal in the cleanup entry.
    /// </summary>
    private void ConfigureCaretBlink(TextField field)
    {
        ConfigureCaretWidth(field);
        // Declared before assignment so the focus, blur and detach closures below can capture the
        // same scheduled item.
        IVisualElementScheduledItem blink = null;
        blink = field.schedule.Execute(() =>
        {
            field.EnableInClassList(CARET_HIDDEN_CLASS, field.focusController.focusedElement != field);
        }).Every(CARET_BLINK_MILLISECONDS);
        // Starts visible; the first scheduled tick decides from focus after that.
        field.EnableInClassList(CARET_HIDDEN_CLASS, false);

        EventCallback<FocusInEvent> focus = _ =>
        {
            blink.Resume();
            field.EnableInClassList(CARET_HIDDEN_CLASS, false);
        };
        EventCallback<FocusOutEvent> blur = _ =>
        {
            blink.Pause();
            field.EnableInClassList(CARET_HIDDEN_CLASS, false);
        };
        // Reasserting visibility synchronously on a navigation key lines the first symbol and
        // every caret move up with the next blink instead of waiting a full half-second behind.
        EventCallback<KeyDownEvent> key = keyboard =>
        {
            // In Unity's KeyCode enum the four arrow keys are consecutive from UpArrow to
            // LeftArrow, so this range check matches exactly those keys.
            if (keyboard.keyCode >= KeyCode.UpArrow && keyboard.keyCode <= KeyCode.LeftArrow) field.EnableInClassList(CARET_HIDDEN_CLASS, false);
        };
        EventCallback<PointerDownEvent> pointer = _ => field.EnableInClassList(CARET_HIDDEN_CLASS, false);
        EventCallback<InputEvent> edit = _ => field.EnableInClassList(CARET_HIDDEN_CLASS, false);
        // Detaching only pauses the item; it resumes on the next focus-in, not on re-attach.
        EventCallback<DetachFromPanelEvent> detach = _ => blink.Pause();
        field.RegisterCallback(focus);
        field.RegisterCallback(blur);
        // Registered in the trickle-down phase so the class is cleared before the field's own key
        // and pointer handling runs.
        field.RegisterCallback(key, TrickleDown.TrickleDown);
        field.RegisterCallback(pointer, TrickleDown.TrickleDown);
        field.RegisterCallback(edit);
        field.RegisterCallback(detach);
        // Unregistering needs the same delegate instances, which is why each callback is held in a
        // local instead of being passed inline.
        _caretCleanup.Add(() =>
        {
            field.EnableInClassList(CARET_HIDDEN_CLASS, false);
            field.UnregisterCallback(focus);
            field.UnregisterCallback(blur);
            field.UnregisterCallback(key, TrickleDown.TrickleDown);
            field.UnregisterCallback(pointer, TrickleDown.TrickleDown);
            field.UnregisterCallback(edit);
            field.UnregisterCallback(detach);
            blink.Pause();
        });
    }

    // UI Toolkit exposes the native text-selection caret width only internally.
    // Keep this tiny, reversible reflection bridge beside the caret-visibility workaround.
    private void ConfigureCaretWidth(TextField field)
    {
        // Looks up a non-public instance property on ITextSelection; when the lookup returns null,
        // the field keeps its default caret width and only a warning is logged.
        PropertyInfo width = typeof(ITextSelection).GetProperty("cursorWidth",
            BindingFlags.Instance | BindingFlags.NonPublic);
        if (width == null)
        {
            Debug.LogWarning("[WARNING][ChatPanelController][ConfigureCaretWidth] Native caret width property not found.");
            return;
        }
        // Stores the current width before forcing 2, and the cleanup entry writes that stored
        // value back. This entry is added before the blink cleanup, so it also runs first.
        float original = (float) width.GetValue(field.textSelection);
        width.SetValue(field.textSelection, 2f);
        _caretCleanup.Add(() => width.SetValue(field.textSelection, original));
    }

    private void ReleaseCaretBlink()
    {
        // Runs each undo action in insertion order, then clears the list so a second call does
        // nothing.
        foreach (Action cleanup in _caretCleanup) cleanup();
        _caretCleanup.Clear();
    }

    /// <summary>
    /// Only the first code point is read (ConvertToUtf32 joins a surrogate pair), so a trailing
    /// VS16 is ignored. For example, "😀" (U+1F600) maps to "chat_emoji_1f600", while two code
    /// points map to inventory sprites instead.
    /// </summary>
    private static string EmojiSpriteName(string emoji)
    {
        uint code = (uint)char.ConvertToUtf32(emoji, 0);
        if (code == 0x1F517) return "inventory_action_link";
        if (code == 0x2726) return "inventory_pilot_enchant";
        return "chat_emoji_" + code.ToString("x");
    }

    private static Sprite EmojiSprite(string emoji)
    {
        // Yields null when no resource database instance exists or the atlas lacks the name;
        // callers log and skip such emoji.
        return list_of_resourcesDB.instance?.getCachedSpriteFromUi2Atlas(EmojiSpriteName(emoji));
    }

    // Build one TMP sprite asset per atlas page. Rendering from the page itself keeps every
    // independently trimmed emoji crop glyph-true without expanding its transparent bounds.
    private static List<SpriteAsset> EmojiSpriteAssets()
    {
        // The cache is reused only while every asset still has a material with a texture.
        // Otherwise all old assets and their materials are destroyed and the whole set is rebuilt.
        if (emojiSpriteAssets.Count > 0 && emojiSpriteAssets.All(a =>
            a != null && a.material != null && a.material.mainTexture != null)) return emojiSpriteAssets;
        foreach (SpriteAsset old in emojiSpriteAssets)
        {
            if (old == null) continue;
            if (old.material != null) UnityEngine.Object.Destroy(old.material);
            UnityEngine.Object.Destroy(old);
        }
        emojiSpriteAssets.Clear();

        Dictionary<Texture, SpriteAsset> pages = new Dictionary<Texture, SpriteAsset>();
        // Distinct keeps a symbol that appears in both lists, or in the appended extras, from
        // being added as a glyph twice.
        foreach (string emoji in EmojiChoices.Concat(IRC_UI.ReactionChoices).Append("▾").Append("🔗").Append("✦").Distinct())
        {
            Sprite sprite = EmojiSprite(emoji);
            if (sprite == null)
            {
                Debug.LogWarning("[WARNING] Chat emoji sprite missing from ui2_atlas: " + EmojiSpriteName(emoji));
                continue;
            }
            // One SpriteAsset per atlas texture: the first sprite found on a page creates that
            // page's asset, and later sprites on the same page join it.
            if (!pages.TryGetValue(sprite.texture, out SpriteAsset pageAsset))
            {
                pageAsset = NewAtlasSpriteAsset(sprite.texture,
                    "Chat emoji sprites " + emojiSpriteAssets.Count);
                pages[sprite.texture] = pageAsset;
                emojiSpriteAssets.Add(pageAsset);
            }
            Rect r = sprite.textureRect;
            // The glyph rectangle is the sprite's own textureRect truncated to integers, so each
            // glyph samples exactly its trimmed region of the page.
            AddAtlasSpriteGlyph(pageAsset, (uint)char.ConvertToUtf32(emoji, 0),
                new UnityEngine.TextCore.GlyphRect((int)r.x, (int)r.y, (int)r.width, (int)r.height),
                EMOJI_POINT_SIZE, EmojiSpriteName(emoji));
        }
        // TMP may ignore the VS16 modifier in the validation source, but the app string
        // still contains it. Map it to one zero-width block so no raw tofu appears.
        if (emojiSpriteAssets.Count > 0)
        {
            // A zero-size, zero-metric glyph for U+FE0F, placed on the first asset, where lookups
            // start.
            AddAtlasSpriteGlyph(emojiSpriteAssets[0], 0xFE0F,
                new UnityEngine.TextCore.GlyphRect(0, 0, 0, 0), 0f);
        }
        // Item-link marks are registered as page-backed glyphs in the private use area.
        for (int i = 0; i < ItemLinkMarkSprites.Length; i++)
        {
            string itemMark = ItemLinkMarkSprites[i];
            Sprite sprite = list_of_resourcesDB.instance?.getCachedSpriteFromUi2Atlas(itemMark);
            if (sprite == null)
            {
                Debug.LogWarning("[WARNING] Chat item link sprite missing from ui2_atlas: " + itemMark);
                continue;
            }
            if (!pages.TryGetValue(sprite.texture, out SpriteAsset pageAsset))
            {
                pageAsset = NewAtlasSpriteAsset(sprite.texture,
                    "Chat emoji sprites " + emojiSpriteAssets.Count);
                pages[sprite.texture] = pageAsset;
                emojiSpriteAssets.Add(pageAsset);
            }
            Rect r = sprite.textureRect;
            // Mark i is registered at U+E000 + i, so the third entry in ItemLinkMarkSprites
            // becomes U+E002.
            AddAtlasSpriteGlyph(pageAsset, (uint)(0xE000 + i),
                new UnityEngine.TextCore.GlyphRect((int)r.x, (int)r.y, (int)r.width, (int)r.height),
                EMOJI_POINT_SIZE, itemMark);
        }
        if (emojiSpriteAssets.Count > 0)
        {
            // The first asset becomes the primary, and all others become its fallbacks, so a
            // lookup starting there can reach glyphs on any page.
            emojiSpriteAssets[0].fallbackSpriteAssets =
                emojiSpriteAssets.Skip(1).ToList();
        }
        // Lookup tables are rebuilt only after every glyph and character has been added, so
        // character lookups see the complete tables.
        foreach (SpriteAsset asset in emojiSpriteAssets) asset.UpdateLookupTables();
        return emojiSpriteAssets;
    }

    internal static SpriteAsset NewAtlasSpriteAsset(Texture page, string name)
    {
        // SpriteAsset exposes no public setters for its face info and sheet, so those
        // are assigned through reflection.
        SpriteAsset asset = ScriptableObject.CreateInstance<SpriteAsset>();
        asset.name = name;
        // The material samples the atlas page directly through the UI/Default shader.
        asset.material = new Material(Shader.Find("UI/Default"))
        { name = asset.name + " material", mainTexture = page };
        // The ascent and descent are 0.8 and -0.2 of the 64-point size (51.2 and -12.8), which
        // matches the glyph bearing set in AddAtlasSpriteGlyph.
        var face = new UnityEngine.TextCore.FaceInfo
        {
            pointSize = EMOJI_POINT_SIZE,
            scale = 1f,
            ascentLine = 51.2f,
            descentLine = -12.8f,
            lineHeight = EMOJI_POINT_SIZE
        };
        typeof(SpriteAsset).GetProperty(nameof(SpriteAsset.faceInfo)).SetValue(asset, face);
        typeof(SpriteAsset).GetProperty(nameof(SpriteAsset.spriteSheet)).SetValue(asset, page);
        return asset;
    }

    internal static void AddAtlasSpriteGlyph(SpriteAsset asset, uint unicode,
        UnityEngine.TextCore.GlyphRect rect, float size, string name = null)
    {
        // The glyph index is the table count plus one, so indices on each asset run 1, 2, 3 in
        // insertion order. At size 64 the metrics are 64×64, bearing Y 51.2 and advance 67.2.
        SpriteGlyph glyph = new SpriteGlyph((uint)(asset.spriteGlyphTable.Count + 1),
            new UnityEngine.TextCore.GlyphMetrics(size, size, 0f, size * 0.8f, size * 1.05f),
            rect, 1f, 0);
        asset.spriteGlyphTable.Add(glyph);
        // Without an explicit name, the character is named from its hex code point, for example
        // "chat_emoji_fe0f".
        asset.spriteCharacterTable.Add(new SpriteCharacter(unicode, asset, glyph)
            { name = name ?? "chat_emoji_" + unicode.ToString("x") });
    }

    /// <summary>
    /// Converts the view's hidden strip into screen pixels. With viewHeight 2000, visibleBottom
    /// 1200 and screenHeight 1000, the 800 covered pixels pass the 300-pixel threshold and scale to
    /// 400. A non-positive view or screen height gives 0.
    /// </summary>
    public static float AndroidKeyboardCover(int viewHeight, int visibleBottom, int screenHeight)
    {
        if (viewHeight <= 0 || screenHeight <= 0) return 0f;
        int covered = viewHeight - visibleBottom;
        if (covered < viewHeight * AndroidKeyboardMinShare) return 0f;
        return ScaleKeyboardCover(covered, viewHeight, screenHeight);
    }

    private static float ScaleKeyboardCover(int covered, int viewHeight, int screenHeight)
    {
        if (viewHeight <= 0) return 0f;
        // Clamping to 0..viewHeight keeps the result between 0 and screenHeight, whatever
        // visibleBottom is.
        return Mathf.Round((float) Mathf.Clamp(covered, 0, viewHeight)
            * screenHeight / viewHeight);
    }

    // On Android the measured inset is authoritative; Unity's own keyboard signals
    // are the fallback.
    public static float KeyboardCoverPixels(float androidCover, bool keyboardVisible, UnityEngine.Rect area)
    {
        // When no positive measured cover exists, the keyboard counts only if Unity reports it
        // visible with a non-empty area, and then the area's top edge (yMax) is used.
        if (androidCover > 0f) return androidCover;
        return keyboardVisible && area.height > 0f ? area.yMax : 0f;
    }

    internal static float ReadKeyboardCover()
    {
        // With no Instance the measured cover is 0, so the result comes from TouchScreenKeyboard
        // alone.
        return KeyboardCoverPixels(Instance != null ? Instance.ReadAndroidKeyboardCover(Time.unscaledTime) : 0f,
            TouchScreenKeyboard.visible, TouchScreenKeyboard.area);
    }

    // Logged once per open/closed edge instead of every poll.
    private void LogKeyboardState(float cover)
    {
        // Treats the keyboard as open when either the measured cover is positive or Unity reports
        // it visible.
        bool open = cover > 0f || TouchScreenKeyboard.visible;
        if (open == keyboardLoggedOpen) return;
        keyboardLoggedOpen = open;
        Debug.Log("[chat-keyboard] open=" + open + " unityVisible=" + TouchScreenKeyboard.visible
            + " unityArea=" + TouchScreenKeyboard.area + " cover=" + cover
            + " hideInput=" + input.hideMobileInput + " screen="
            + Screen.width + "x" + Screen.height);
    }

    private void ReleaseAndroidKeyboardView()
    {
    }

    private float ReadAndroidKeyboardCover(float now)
    {
        // Returns no cover, so KeyboardCoverPixels falls through to TouchScreenKeyboard's
        // visibility and area.
        return 0f;
    }

    /// <summary>
    /// Looked up on every access from the IRC_engine on source's GameObject.
    /// </summary>
    private string Nick => source.GetComponent<IRC_engine>().nickName;

    private bool CanReact(IRC_UI.ChatEntry entry)
    {
        // Reacting needs a message id and a channel, and never applies to the "system" channel.
        return entry != null && entry.MsgId != null && entry.Channel != null && entry.Channel.irc_chan != "system";
    }

    // Pairs transcript lines with this channel's mixed-chat entries, walking back from the
    // end; pairing stops at the first line that no longer matches.
    private IRC_UI.ChatEntry[] AlignEntries(List<string> lines, IRC_UI.ChatChannels channel)
    {
        // Unpaired slots stay null. With lines [a, b, c] and channel entries [x, b, c], c and b
        // pair from the end, a meets x and the walk stops, leaving entries[0] null.
        IRC_UI.ChatEntry[] entries = new IRC_UI.ChatEntry[lines.Count];
        int mixed = source.MixedChat.Count - 1;
        int line = lines.Count - 1;
        while (line >= 0)
        {
            while (mixed >= 0 && source.MixedChat[mixed].Channel != channel) mixed--;
            if (mixed < 0 || source.MixedChat[mixed].Text != lines[line]) break;
            entries[line] = source.MixedChat[mixed];
            mixed--;
            line--;
        }
        return entries;
    }

    private void AddReactionGestures(VisualElement line, IRC_UI.ChatEntry entry)
    {
        // A long press opens the reaction picker for this entry.
        line.AddManipulator(new LLLongPress(_ => ShowReactionPicker(entry), false));
        line.RegisterCallback<ClickEvent>(click =>
        {
            // A tap on a link inside a copyable label is left to the link.
            Label held = click.target as Label;
            // When TapHitsLink reports a hit on a copyable label, the method returns before the
            // double-tap bookkeeping, so the tap neither counts nor is stopped.
            if (held != null && held.ClassListContains("chat-copy") && TapHitsLink(held, click.position)) return;
            float now = Time.realtimeSinceStartup;
            // A second tap on the same entry within 0.35 s toggles 🙏. Clearing lastTapEntry makes
            // a third tap start a new pair instead of toggling again.
            if (lastTapEntry == entry && now - lastTapTime <= DOUBLE_TAP_SECONDS)
            {
                lastTapEntry = null;
                source.ToggleReaction(entry, "🙏");
            }
            else
            {
                lastTapEntry = entry;
                lastTapTime = now;
            }
            // Stopped so containers above the line do not also handle the tap.
            click.StopPropagation();
        });
    }

    /// <summary>
    /// Entry the open picker acts on; it is set by ShowReactionPicker before the picker is shown
    /// and read back when the grid fills.
    /// </summary>
    private IRC_UI.ChatEntry pickerEntry;
    private IRC_UI.ChatEntry lastTapEntry;
    private const float DOUBLE_TAP_SECONDS = 0.35f;

    private void ShowReactionPicker(IRC_UI.ChatEntry entry)
    {
        if (!CanReact(entry)) return;
        pickerEntry = entry;
        ShowPicker("react");
    }

    private void FillReactionPicker()
    {
        IRC_UI.ChatEntry entry = pickerEntry;
        // When the entry can no longer take reactions, the picker is closed instead of filled.
        if (!CanReact(entry)) { ShowPicker(""); return; }
        VisualElement grid = root.Q("chat-picker-grid");
        for (int i = 0; i < IRC_UI.ReactionChoices.Length; i++)
        {
            string emoji = IRC_UI.ReactionChoices[i];
            // emoji is declared inside the loop body, so each button's closure toggles its own
            // choice; the third argument marks choices the local nick has already used.
            Button choice = ReactionButton(emoji, () =>
            {
                source.ToggleReaction(entry, emoji);
                ShowPicker("");
            }, IRC_UI.HasReaction(entry, emoji, Nick));
            choice.name = "chat-react-" + i;
            choice.tooltip = emoji;
            choice.AddToClassList("chat-reaction-choice");
            grid.Add(choice);
        }
        Button copy = ReactionButton(L("ui.chat.copy", "Copy message"), CopyPickedMessage,
            false);
        copy.name = CopyButtonName;
        copy.AddToClassList("chat-reaction-choice");
        grid.Add(copy);
        // The plain body is computed once and shared by the translation check and the request.
        string body = PlainBody(entry);
        if (source.CanTranslate(entry, body))
        {
            Button translate = ReactionButton(L("ui.chat.translate", "Translate"), () =>
            {
                source.AskTranslation(entry, body);
                ShowPicker("");
            }, false);
            translate.name = TranslateButtonName;
            translate.AddToClassList("chat-reaction-choice");
            grid.Add(translate);
        }
    }

    private void AddTranslationRow(VisualElement line, IRC_UI.ChatEntry entry)
    {
        string translated = IRC_UI.TranslationLine(entry);
        if (string.IsNullOrEmpty(translated)) return;
        // Rich text is off so translated text shows literally, and picking is ignored so taps
        // reach the line's reaction gestures.
        Label row = new Label(translated) { name = TranslationLineName };
        row.enableRichText = false;
        row.emojiFallbackSupport = true;
        row.pickingMode = PickingMode.Ignore;
        row.AddToClassList("chat-note");
        row.AddToClassList(TranslationLineName);
        line.Add(row);
    }

    internal static string CopyText(IRC_UI.ChatEntry entry)
    {
        string body = PlainBody(entry);
        // An empty body yields an empty string even when a sender exists; otherwise the result
        // reads like "Alice: hi", or just the body when the trimmed sender is empty.
        if (body.Length == 0) return string.Empty;
        string sender = (entry.Sender ?? string.Empty).Trim();
        return sender.Length == 0 ? body : sender + ": " + body;
    }

    internal static string PlainBody(IRC_UI.ChatEntry entry)
    {
        if (entry == null) return string.Empty;
        // Item links are turned to plain names first, then CopyTags matches are removed and the
        // result is trimmed; a null entry or body gives an empty string.
        string shown = ItemLinkNames.FormatPlain(entry.Body ?? string.Empty);
        return CopyTags.Replace(shown, string.Empty).Trim();
    }

    private void CopyPickedMessage()
    {
        string text = CopyText(pickerEntry);
        // Nothing reaches the clipboard when CopyText is empty.
        if (text.Length == 0) return;
        GUIUtility.systemCopyBuffer = text;
        Debug.Log("[Chat] Copied message, length=" + text.Length);
        Button copy = root.Q<Button>(CopyButtonName);
        // Only the button's label changes to "Copied" as feedback; the picker stays open.
        Label copyText = copy?.Q<Label>(null, "chat-reaction-text");
        if (copyText != null) copyText.text = L("ui.chat.copied", "Copied");
    }

    private void AddReactionRow(VisualElement line, IRC_UI.ChatEntry entry)
    {
        // A null reaction set adds no row.
        if (entry.Reactions == null) return;
        VisualElement row = new VisualElement { name = "chat-reactions" };
        row.AddToClassList("chat-reactions");
        // Stopped here so a tap on a capsule does not also count toward the line's double-tap.
        row.RegisterCallback<ClickEvent>(click => click.StopPropagation());
        string me = Nick;
        foreach (string emoji in IRC_UI.ReactionChoices)
        {
            List<string> nicks = source.VisibleReactors(entry, emoji);
            // Capsules follow ReactionChoices order, and emoji with no visible reactors are left
            // out.
            if (nicks.Count == 0) continue;
            string captured = emoji;
            // The capsule is marked as the local player's when the nick matches, ignoring case.
            bool mine = nicks.Exists(name => string.Equals(name, me, StringComparison.OrdinalIgnoreCase));
            Button capsule = ReactionButton(emoji + " " + nicks.Count, () => source.ToggleReaction(entry, captured), mine);
            capsule.tooltip = string.Join(", ", nicks);
            capsule.userData = entry;
            row.Add(capsule);
        }
        // The row is attached only when at least one capsule was added.
        if (row.childCount > 0) line.Add(row);
    }
}
