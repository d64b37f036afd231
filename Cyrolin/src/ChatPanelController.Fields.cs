using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;
#if UNITY_ANDROID
using UnityEngine.Android;
#endif
using TMPro;

/// <summary>
/// The shared UI Toolkit chat UX for lobby and scene menus. Native TMP remains
/// the Rich Text/search/color encoder, while the child panel is a live mirror
/// rendered with UI Toolkit safe-area, CSS and built-in emoji support.
/// </summary>
public sealed partial class ChatPanelController : MonoBehaviour
{
    [Serializable] private sealed class SavedTabs { public List<string> identities = new List<string>(); }
    [Serializable] private sealed class SavedColorKeys { public List<string> keys; }
    private readonly List<Action> _caretCleanup = new List<Action>();
    private float lastTapTime = -1f;
    private static readonly List<SpriteAsset> emojiSpriteAssets = new List<SpriteAsset>();
    private static readonly string[] ItemLinkMarkSprites =
    {
        "items_augment_pip", "inventory_pilot_anvil", "items_corruption_rune", "inventory_pilot_corrupt"
    };
    private readonly List<string> pinnedTabs = new List<string>();
    private readonly Dictionary<string, int> dismissedTabs = new Dictionary<string, int>();
    private bool tabsDirty = true;
    private readonly List<(string identity, IRC_UI.ChatChannels channel)> availableTabs = new List<(string, IRC_UI.ChatChannels)>();
    private readonly List<TabInput> tabInputs = new List<TabInput>();
    private static readonly Regex CopyTags = new Regex("<[^<>]*>", RegexOptions.CultureInvariant);
    private static readonly Dictionary<TMP_FontAsset, FontAsset> emojiFonts = new Dictionary<TMP_FontAsset, FontAsset>();
    private static readonly string[] ColorNames = { "Blue", "Mint", "Violet", "Coral", "Rose", "Amber", "Teal", "Grey" };
    private static readonly string[] ColorTokens =
    {
        "--ui-chat-blue", "--ui-chat-mint", "--ui-chat-violet", "--ui-chat-coral",
        "--ui-chat-rose", "--ui-chat-amber", "--ui-chat-teal", "--ui-chat-grey"
    };
    private static readonly string[] EmojiChoices =
    {
        "😀", "😊", "😂", "😍", "😎", "😭", "😡", "🤔", "👍", "👎", "👋", "👏",
        "🙏", "💪", "❤\uFE0F", "🔥", "🎉", "✨", "💎", "⚔\uFE0F", "🛡\uFE0F", "💰", "✅", "❌"
    };
    private static readonly HashSet<PanelSettings> emojiPanels = new HashSet<PanelSettings>();
    private readonly Color[] colorValues = new Color[ColorTokens.Length];
    private readonly Dictionary<string, List<(Label row, string text)>> linkRows = new Dictionary<string, List<(Label row, string text)>>(StringComparer.Ordinal);
    private readonly Dictionary<string, List<(Label row, string text)>> frontLinkRows = new Dictionary<string, List<(Label row, string text)>>(StringComparer.Ordinal);
    private readonly List<(Label row, string text)> linkRowOrder = new List<(Label row, string text)>();
    private readonly List<string> refillCodes = new List<string>();
    private bool linkRefillDirty = true;
    private int linkRefillVersion = -1;
    private bool historyRefreshPending = true;
    private int submitFocusFrame = -1;
    private int submitBlurFrame = -1;
    private int escapeFrame = -1;
    private float captureDpi = -1f, closeDpi = -1f, closeSide = TabRemoveButton;
    private int channelPickerCapacity = 1;
    private bool allChannels = true;
    private string pickerMode = "";
    private readonly List<string> channelOrder = new List<string>();
    private readonly List<IRC_UI.ChatChannels> orderedChannels = new List<IRC_UI.ChatChannels>();
    private readonly List<(IRC_UI.ChatChannels channel, string name, IRC_UI.channel_type type)> channelInputs = new List<(IRC_UI.ChatChannels, string, IRC_UI.channel_type)>();
    private readonly List<string> shownChannelOrder = new List<string>();
    private int shownUnread = -1;
    private float shownFrontOpacity = float.NaN, shownFrontSortingOrder = float.NaN;
    private readonly ChatSenderPresentation senderPresentation = new ChatSenderPresentation();
    private float keyboardAreaZeroSince = -1f;
    private readonly List<IRC_UI.ChatChannels> staleUnread = new List<IRC_UI.ChatChannels>();
    private readonly List<IRC_UI.ChatChannels> mixedChatChannels = new List<IRC_UI.ChatChannels>();
    private int prunedMixedVersion = -1;
    private readonly List<IRC_UI.ChatEntry> shownEntries = new List<IRC_UI.ChatEntry>();
    private readonly List<string> emptyLinkCodes = new List<string>();
    private readonly HashSet<IRC_UI.ChatEntry> revealedMuted = new HashSet<IRC_UI.ChatEntry>();
    private void RefreshCatalog(bool force)
    {
        if (!catalogShown) return;
        IRC_UI.loadChannels[] all = source.ChannelCatalog.ToArray();
        int total = all.Length;
        float rowHeight = catalog.Q(null, "chat-catalog-header").resolvedStyle.height;
        if (!(rowHeight > 0f)) rowHeight = TabRemoveButton;
        VisualElement pages = root.Q("chat-catalog-pages");
        float available = catalogList.resolvedStyle.height + (pages.resolvedStyle.display == DisplayStyle.None ? 0f : pages.resolvedStyle.height);
        int columns = 1, pageSize = Mathf.Max(1, Mathf.FloorToInt(available / rowHeight)) * columns;
        if (total > pageSize)
        {
            pageSize = Mathf.Max(1, Mathf.FloorToInt((available - rowHeight) / rowHeight)) * columns;
        }
        int pageCount = Mathf.Max(1, Mathf.CeilToInt(total / (float)pageSize));
        catalogPage = Mathf.Clamp(catalogPage, 0, pageCount - 1);
        string signature = pageSize + ":" + catalogPage + ":" + string.Join("|", all.Select(r => r.channel + ":" + r.channelName));
        if (!force && signature == catalogSignature) return;
        catalogSignature = signature;
        localization?.Unbind(catalogList);
        catalogList.Clear();
        foreach (IRC_UI.loadChannels record in all.Skip(catalogPage * pageSize).Take(pageSize))
        {
            VisualElement row = new VisualElement();
            row.AddToClassList("chat-catalog-row");
            row.Add(new Label("#" + record.channelName));
            IRC_UI.loadChannels captured = record;
            Button join = new Button(() =>
            {
                Func<string> blockedKey;
                if (!source.GetComponent<IRC_commands>().TryJoinChannel(captured.channel, true, out blockedKey))
                {
                    // Keep the catalog in place: the failure is about this join press, not the channel.
                    localization.Bind(root.Q<Label>("chat-catalog-hint"), blockedKey);
                    return;
                }
                helper.NotificationHandler?.UpdateLocalizedInfo(
                    () => captured.channelName + LocalizationManager.Localize("ui.chat.joined.now"));
                ShowCatalog(false);
                Refresh();
            }) { text = L("ui.chat.join", "Join") };
            Decorate(join);
            row.Add(join);
            catalogList.Add(row);
            localization?.Bind(join, "ui.chat.join", "Join");
        }
        root.Q("chat-catalog-empty").style.display = total == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        root.Q("chat-catalog-pages").style.display = pageCount > 1 ? DisplayStyle.Flex : DisplayStyle.None;
        root.Q<Label>("chat-catalog-page").text = (catalogPage + 1) + " / " + pageCount;
        root.Q<Button>("chat-catalog-prev").SetEnabled(catalogPage > 0);
        root.Q<Button>("chat-catalog-next").SetEnabled(catalogPage + 1 < pageCount);
    }

    private void LateUpdate()
    {
        if (root == null) return;
        if (shown && !source.is_chat_open) Hide();
        if (playerOverlayHome != null && Input.GetKeyDown(KeyCode.Escape) && MenuEscape.TryTakeEscape(this, EscapeLayer.Overlay)) HidePlayer();
        PollKeyboard();
        float keyboardCover = phone && shown ? ReadKeyboardCover() : 0f;
        if (phone && shown) LogKeyboardState(keyboardCover);
        if (shown) CheckKeyboardArea(Time.unscaledTime, keyboardCover);
        else keyboardAreaZeroSince = -1f;
        if (tradeHosted) UpdateHostedViewport(keyboardCover);
        else SetViewport(new Vector2(Screen.width, Screen.height), WithKeyboardCover(Screen.safeArea, keyboardCover));
        PlayerCam.HeroLiftPixels = SeeThrough ? KeyboardHeroLiftPixels(viewportInputs.Safe.yMin) : 0f;
        UpdateDanger(Time.unscaledTime);
        Refresh();
        ApplyTradeHost();
        RaiseLinkedPanels();
        UpdateConnectionLabel();
    }

    /// <summary>The header reconnect control. Guests get the lock explanation instead.</summary>
    private void ReconnectFromHeader()
    {
        if (GuestAccount.ExplainLock(helper, GuestAccount.ChatLockReason)) return;
        IRC_engine engine = source.GetComponent<IRC_engine>();
        if (engine == null || engine.IsConnected || engine.IsConnecting) return;
        engine.TryReconnectFresh();
    }

    /// <summary>Caches the header's connection button and the chat engine for the current tree.</summary>
    private void CacheConnectionReferences()
    {
        connectionSource = source;
        connectionRoot = root;
        connectionEngine = source == null ? null : source.GetComponent<IRC_engine>();
        // Looking the control up by name scans the whole chat panel; resolving it here, with
        // the engine, keeps the per-frame header refresh down to comparing two small states.
        connectionButton = root?.Q<Button>("chat-conn");
        connectionPresentationValid = false;
    }

    /// <summary>The header's connection button: "Connected", "Reconnecting..." or "Offline";
    /// it is enabled whenever the chat is not connected.</summary>
    private void UpdateConnectionLabel()
    {
        // A controller can host more than one visual tree across the game's lifetime; a cached
        // label from tree A must not keep writing once tree B is active (NRE on it every frame).
        if (connectionSource != source || !ReferenceEquals(connectionRoot, root) ||
            connectionEngine == null || connectionButton == null) CacheConnectionReferences();
        if (connectionEngine == null || connectionButton == null) return;
        IRC_engine.ChatLinkState state = connectionEngine.LinkState;
        string language = LocalizationManager.Language;
        if (connectionPresentationValid && shownConnectionState == state && shownConnectionLanguage == language) return;
        connectionButton.text = state switch
        {
            IRC_engine.ChatLinkState.Offline => L("ui.chat.state.offline", "Offline"),
            IRC_engine.ChatLinkState.Connected => L("ui.chat.state.connected", "Connected"),
            _ => L("ui.chat.state.reconnecting", "Reconnecting..."),
        };
        connectionButton.EnableInClassList("chat-conn-wait", state == IRC_engine.ChatLinkState.Reconnecting);
        connectionButton.EnableInClassList("chat-conn-off", state == IRC_engine.ChatLinkState.Offline);
        connectionButton.SetEnabled(state != IRC_engine.ChatLinkState.Connected);
        shownConnectionState = state;
        shownConnectionLanguage = language;
        connectionPresentationValid = true;
    }

    private void OnDisable()
    {
        Hide();
        PlayerCam.HeroLiftPixels = 0f;
    }

    private void OnDestroy()
    {
        if (guestStateSubscribed)
        {
            GuestAccount.StateChanged -= RefreshGuestState;
            guestStateSubscribed = false;
        }
        ReleaseLinkNames();
        ReleaseAndroidKeyboardView();
        localization?.Dispose();
        ReleaseCaretBlink();
        if (root != null) Hide();
        senderPresentation.Dispose();
        if (document != null && document.panelSettings != null) document.panelSettings.textSettings = originalTextSettings;
        if (chatTextSettings != null) Destroy(chatTextSettings);
        if (ownedSettings != null) Destroy(ownedSettings);
        if (Instance == this) Instance = null;
    }
}
