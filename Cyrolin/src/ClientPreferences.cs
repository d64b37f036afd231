using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Firebase.Auth;
using UnityEngine;

// Registry of the client's saved preference keys, grouped by kind:
//  - Setting entries carry a reset callback into the component that owns them;
//    ResetToDefaults runs every one of them to restore fresh-install defaults.
//  - Session, Cache and Dev entries are listed for reference only and are never
//    touched by back-to-defaults.
// Also holds the connection-type preference, the per-network UDP memory and
// the account resolution used by per-account filters.
public static class ClientPreferences {
    public enum Kind {
        None,
        Setting,
        Session,
        Cache,
        Dev
    }

    /// <summary>
    /// Reset is null for every kind except Setting. Keys are descriptive patterns: '*' marks a key
    /// family and parenthesised text is a placeholder. ResetToDefaults does not read them.
    /// </summary>
    public readonly struct Entry {
        public readonly Kind Kind;
        public readonly string Owner;
        public readonly Action<UserConfigs> Reset;
        public readonly string[] Keys;

        public Entry(Kind kind, string owner, Action<UserConfigs> reset, params string[] keys) {
            Kind = kind;
            Owner = owner;
            Reset = reset;
            Keys = keys;
        }
    }

    // Single source of truth for the key list: every client preference area is
    // registered exactly once, here. The callbacks below are one-line calls into
    // the component that owns each preference, so adding a key still means
    // extending a component. Keep this as one table rather than scattering
    // registry fragments.
    public static readonly Entry[] Registry = {
        new Entry(Kind.Setting, "UserConfigs", owner => owner.ResetToDefaults(), UserConfigs.OwnedKeys),
        new Entry(Kind.Setting, "WindowResolution",
            _ => WindowResolution.ResetToDefaults(),
            // keys live in WindowResolution.cs: window_resolution,
            // window_resolution_last_windowed, window_size_hint_done
            "window_resolution", "window_resolution_last_windowed", "window_size_hint_done"),
        new Entry(Kind.Setting, "UiScale",
            _ => UiScale.ResetToDefaults(),
            // key constants live in UiScale.cs: ui_scale, ui_hud_scale, ui_text_size
            "ui_scale", "ui_hud_scale", "ui_text_size"),
        new Entry(Kind.Setting, "HudRuntimeController",
            owner => Cyrolin.UI.Hud.HudRuntimeController.ResetToDefaults(owner.ObjectHelper),
            // key constants live in HudRuntimeController.cs
            "HudToolkitLayout", "hud.lowHealthWarning.off", "hud.reducedMotion",
            "hud.expBarPosition", "hud.expNumbers.always", "hud.opacity"),
        new Entry(Kind.Setting, "PlayerAnimatorC",
            _ => PlayerAnimatorC.ResetSitWhenIdle(),
            "player.sitWhenIdle"),
        new Entry(Kind.Setting, "AmbienceLayer",
            _ => AmbienceLayer.ResetQuality(),
            "ambience.quality"),
        new Entry(Kind.Setting, "ScreenShake",
            _ => ScreenShake.ResetToDefaults(),
            "camera.screen_shake"),
        new Entry(Kind.Setting, "ChatPanelController",
            _ => ChatPanelController.ResetCloseKeyboardOnHit(),
            "chat.keyboard.closeOnHit"),
        new Entry(Kind.Setting, "QuickAccessPreferences",
            _ => QuickAccessPreferences.Current.Reset(),
            // per-account key family ui.quick-access.account.{account}.*
            "ui.quick-access.account.*"),
        new Entry(Kind.Setting, "KeyBindManager",
            _ => ResetKeys(),
            "keybind_*"),
        new Entry(Kind.Setting, "ClientPreferences",
            _ => ResetConnectionChoices(),
            // this class's connection-preference/UDP-network keys
            "connection.preference", "connection.remembered-udp",
            "connection.ask-paused-until"),
        new Entry(Kind.Setting, "TargetingSettings",
            _ => TargetingSettings.ResetToDefaults(),
            "targeting.*"),
        new Entry(Kind.Setting, "NameplatePrefs",
            owner => owner.ResetNameplates(),
            "np_*", "npe_*"),
        new Entry(Kind.Setting, "MinionWindowController",
            _ => MinionWindowController.ResetOtherNamesHidden(),
            "minions.other_names_hidden"),
        new Entry(Kind.Setting, "ChatPanelController",
            _ => ChatPanelController.ResetToDefaults(),
            "ChatV3.ChannelOrder", "ChatV3.PinnedTabs", "ChatV3.WindowsLarge",
            "ChatV3.ColorKeys", "ChatV3.Color.*"),
        new Entry(Kind.Setting, "ItemsUiFlags",
            _ => ItemsUiFlags.ResetToDefaults(),
            // key constants live in ItemsUiFlags.cs
            "ui.items.inventory.size", "ui.items.stats.all", "ui.items.slots.detailed"),
        // Backpack filters: cleared for the resolved account and, when it differs,
        // for the local player's legacy account too.
        new Entry(Kind.Setting, "InventoryBackpackView",
            (owner) => ResetBackpackFilters(owner),
            "Items.Bag.Filters.v1.*"),
        new Entry(Kind.Setting, "InventorySort",
            _ => InventorySort.ResetToDefaults(),
            "Items.Bag.Sort.v1"),
        new Entry(Kind.Setting, "PlayerStatsPanelController",
            _ => PlayerStatsPanelController.ResetSavedChoices(),
            // key constants live in PlayerStatsPanelController.cs
            "PlayerStats.CharacterPins.v1", "PlayerStats.VisibleStats.v1",
            "PlayerStats.AccountHighlights.v1"),
        new Entry(Kind.Setting, "GuildMemberListTab",
            _ => GuildMemberListTab.ResetSavedView(),
            // key constants live in GuildMemberListTab.cs
            "guild.members.sort", "guild.members.filter"),
        new Entry(Kind.Setting, "PopupBackdropSkin",
            _ => PopupBackdropSkin.ResetToDefaults(),
            // key constant lives in PopupBackdropSkin.cs: ui.popup.backdrop
            "ui.popup.backdrop"),
        new Entry(Kind.Setting, "TemperingPanelController",
            _ => TemperingPanelController.ResetConsentSeen(),
            "temper_consent_seen*"),
        new Entry(Kind.Session, "FrontDoorPreferences", null,
            // login residue, never cleared by back-to-defaults
            "rememberMe", "rememberMeUsername", "rememberMePassword",
            "lastSignInMethod", "t_and_c"),
        new Entry(Kind.Session, "SimpleSignIn (Google)", null,
            "oauth.temp", "https://www.googleapis.com/oauth2/v3/certs",
            "(MD5 of SavedAuth:<client id>)"),
        new Entry(Kind.Session, "ServerLogin", null,
            "frontdoor.open.heroes"),
        new Entry(Kind.Session, "PlayerAccountInfo", null,
            // IAP receipt markers
            "lastPurchasePID", "lastPurchaseTID"),
        new Entry(Kind.Session, "PlayerInventory", null,
            // shard-upgrade breadcrumbs kept while an upgrade response is pending
            "shard-upgrade.pending.*"),
        new Entry(Kind.Session, "Inventory (locked items)", null,
            "inv_locked_items_0"),
        new Entry(Kind.Session, "IRC_UI (joined channels, muted players)", null,
            "chatchans", "mutelist", "mutelist.*"),
        new Entry(Kind.Session, "ObjectHelper (store review date)", null,
            // store-review rate limit
            "last_review"),
        new Entry(Kind.Session, "NameplatePrefs (one-time migration mark)", null,
            "np_migrated"),
        new Entry(Kind.Session, "FirstSetup (one-time setup closed)", null,
            // progress marker, not user data: the one-time first-setup card per account
            "first_setup_seen.*"),
        new Entry(Kind.Cache, "ObjectHelper", null,
            // downloaded localization version marker
            "latest_localization_downloaded_version"),
        new Entry(Kind.Cache, "variables_puller", null,
            // server-provided remote-variables snapshot
            "remote_vars_yaml"),
        new Entry(Kind.Cache, "FrontDoorNews", null,
            // news headlines already shown
            "frontdoor.news.last_shown.v1"),
        new Entry(Kind.Dev, "HudRuntimeController (Editor switch)", null,
            "HudToolkitEnabled"),
        new Entry(Kind.Dev, "PlayerDyeSelection (dev-gated)", null,
            // dev preview dye selection
            "dye.selection.v1"),
        new Entry(Kind.Dev, "UiWindowFlags", null,
            // caller-chosen flag keys
            "(flag keys passed by callers)"),
        new Entry(Kind.Dev, "EditorTestHarness, BotClient, AgentTests, AllIn1SpriteShader", null,
            // editor and test only
            "(editor and test only)")
    };

    /// <summary>
    /// Does nothing but log an error when owner is null. Otherwise it runs every Setting callback
    /// in table order.
    /// </summary>
    public static void ResetToDefaults(UserConfigs owner) {
        if (owner == null) {
            Debug.LogError("[ERROR][ClientPreferences][ResetToDefaults] No UserConfigs owner; nothing was reset.");
            return;
        }

        var settingCount = 0;
        foreach (var entry in Registry) {
            // Non-Setting entries have a null Reset, so without this check the call below would
            // throw.
            if (entry.Kind != Kind.Setting) continue;
            entry.Reset(owner);
            settingCount++;
        }

        // A single Save covers all the callbacks, including those that only delete keys.
        PlayerPrefs.Save();
        PrefsCache.Clear();
        Debug.Log("[INFO][" + owner.gameObject.scene.name + "][ClientPreferences][ResetToDefaults] Reset " +
                  settingCount + " setting groups to fresh-install defaults.");
    }

    internal const string CONNECTION_PREFERENCE_KEY = "connection.preference";
    private const string REMEMBERED_UDP_NETWORKS_KEY = "connection.remembered-udp";
    private const string CONNECTION_ASK_PAUSE_KEY = "connection.ask-paused-until";

    public static ConnectionChoice.Preference ConnectionPreference {
        get {
            ConnectionChoice.Preference result =
                (ConnectionChoice.Preference) PlayerPrefs.GetInt(CONNECTION_PREFERENCE_KEY);
            // A missing key reads as 0 from GetInt. Every stored value other than TCP or UDP falls
            // back to Automatic.
            return (result == ConnectionChoice.Preference.TCP || result == ConnectionChoice.Preference.UDP)
                ? result
                : ConnectionChoice.Preference.Automatic;
        }

        set {
            PlayerPrefs.SetInt(CONNECTION_PREFERENCE_KEY, (int) value);
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// All carrier-data connections share the single key "cellular". Only a LAN connection gets a
    /// hashed key. Anything else returns null, so nothing is remembered.
    /// </summary>
    public static string ConnectionNetworkKey() {
        if (Application.internetReachability == NetworkReachability.ReachableViaCarrierDataNetwork)
            return "cellular";
        return Application.internetReachability ==
               NetworkReachability.ReachableViaLocalAreaNetwork
            ? LocalNetworkKey()
            : null;
    }

    /// <summary>
    /// Builds a per-network identity for remembering UDP. Wireless interfaces are tried first, then
    /// the others in enumeration order, and the first usable one wins. The key hashes
    /// "gateways|addresses", so a new local address or gateway gives a new key and the remembered
    /// choice no longer applies. Any exception yields null, meaning no network key.
    /// </summary>
    private static string LocalNetworkKey() {
        try {
            foreach (var link in NetworkInterface.GetAllNetworkInterfaces()
                         .Where(link => link.OperationalStatus == OperationalStatus.Up &&
                                        link.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                         .OrderByDescending(link => link.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)) {
                IPInterfaceProperties properties = link.GetIPProperties();
                var addresses = properties.UnicastAddresses.Select(address => address.Address)
                    .Where(address => !IPAddress.IsLoopback(address) && !address.IsIPv6LinkLocal)
                    .ToArray();
                // Prefers IPv4 addresses. IPv6 addresses are used only when an interface has no
                // IPv4 address.
                var routable = addresses.Where(address => address.AddressFamily == AddressFamily.InterNetwork);
                var sortedAddresses = SortedAddresses(routable.Any() ? routable : addresses);
                var sortedGateways = ReadGateways(properties);
                var mobile = link.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
                // sortedAddresses is a joined string, so this checks that at least one address was
                // found. A wired link without a gateway is skipped unless the device is a mobile
                // platform.
                if (sortedAddresses.Length > 0 && (mobile || Application.isMobilePlatform || sortedGateways.Length > 0)) {
                    using (SHA256 sha = SHA256.Create()) {
                        byte[] identity = sha.ComputeHash(
                            Encoding.UTF8.GetBytes(sortedGateways + "|" + sortedAddresses));
                        // Produces "local-" plus 44 Base64 characters. Base64 never contains a
                        // comma, so the key stays safe inside the comma-separated remembered list.
                        return "local-" + Convert.ToBase64String(identity);
                    }
                }
            }
        } catch (Exception) { }

        return null;
    }

    private static string ReadGateways(IPInterfaceProperties properties) {
        try {
            return SortedAddresses(properties.GatewayAddresses.Select(gateway => gateway.Address)
                .Where(address => !address.Equals(IPAddress.Any) && !address.Equals(IPAddress.IPv6Any)));
        } catch (NetworkInformationException) {
            return "";
        } catch (NotSupportedException) {
            return "";
        } catch (NotImplementedException) {
            return "";
        }
    }

    /// <summary>
    /// Ordinal sorting makes the string independent of the order the OS lists addresses in. No
    /// addresses give "".
    /// </summary>
    private static string SortedAddresses(IEnumerable<IPAddress> addresses) {
        return string.Join(",",
            addresses.Select(address => address.ToString()).OrderBy(address => address, StringComparer.Ordinal));
    }

    /// <summary>
    /// Only UDP is ever stored. Null means no remembered choice for this network, either because
    /// the network has no key or because it is not in the list.
    /// </summary>
    internal static ConnectionChoice.Type? RememberedConnectionType() {
        string remembered = PlayerPrefs.GetString(REMEMBERED_UDP_NETWORKS_KEY);
        if (string.IsNullOrEmpty(remembered))
            return null;
        string key = ConnectionNetworkKey();
        if (string.IsNullOrEmpty(key) || Array.IndexOf(remembered.Split(','), key) < 0)
            return null;
        return ConnectionChoice.Type.UDP;
    }

    /// <summary>
    /// UDP adds the key once; any other type removes it. Prefs are written only when the list
    /// actually changes. An empty or null network key is ignored.
    /// </summary>
    public static void RememberConnectionType(string networkKey, ConnectionChoice.Type type) {
        if (string.IsNullOrEmpty(networkKey))
            return;
        List<string> remembered = new List<string>(PlayerPrefs.GetString(REMEMBERED_UDP_NETWORKS_KEY)
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        if (type == ConnectionChoice.Type.UDP) {
            if (remembered.Contains(networkKey))
                return;
            remembered.Add(networkKey);
        } else if (!remembered.Remove(networkKey)) {
            return;
        }

        PlayerPrefs.SetString(REMEMBERED_UDP_NETWORKS_KEY, string.Join(",", remembered));
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Does not call Save. ResetToDefaults saves once after every callback has run.
    /// </summary>
    private static void ResetConnectionChoices() {
        PlayerPrefs.DeleteKey(CONNECTION_PREFERENCE_KEY);
        PlayerPrefs.DeleteKey(REMEMBERED_UDP_NETWORKS_KEY);
        PlayerPrefs.DeleteKey(CONNECTION_ASK_PAUSE_KEY);
    }

    public static DateTime ConnectionAskPausedUntilUtc {
        get {
            long ticks;
            // A missing, unparsable or non-positive value reads as DateTime.MinValue. The upper
            // bound keeps the DateTime constructor from throwing on an oversized number.
            return long.TryParse(PlayerPrefs.GetString(CONNECTION_ASK_PAUSE_KEY), out ticks) &&
                   ticks > 0 && ticks <= DateTime.MaxValue.Ticks
                ? new DateTime(ticks, DateTimeKind.Utc)
                : DateTime.MinValue;
        }

        set {
            // Only Ticks are stored, and the getter stamps them as Utc, so callers must pass a UTC
            // time.
            PlayerPrefs.SetString(CONNECTION_ASK_PAUSE_KEY, value.Ticks.ToString());
            PlayerPrefs.Save();
        }
    }

    private static void ResetKeys() {
        KeyBindManager.ResetSavedBindings();
    }

    /// <summary>
    /// The resolved account may be the legacy one. In that case it is cleared only once, because
    /// the second reset is skipped when the two ids match ordinally.
    /// </summary>
    private static void ResetBackpackFilters(UserConfigs owner) {
        string account = AccountOf(owner);
        string legacyAccount = LegacyPlayerAccountOf(owner != null ? owner.ObjectHelper : null);
        InventoryBackpackView.ResetSavedFilters(account);
        if (legacyAccount != null && !string.Equals(legacyAccount, account, StringComparison.Ordinal))
            InventoryBackpackView.ResetSavedFilters(legacyAccount);
    }

    internal static string AccountOf(UserConfigs owner) {
        return AccountOf(owner != null ? owner.ObjectHelper : null);
    }

    // The authenticated Quick Access account wins; the local player object covers
    // the case where it is not available.
    internal static string AccountOf(ObjectHelper helper) {
        string account = QuickAccessPreferences.AuthenticatedAccount();
        if (IsValidAccount(account)) return account;
        return LegacyPlayerAccountOf(helper);
    }

    /// <summary>
    /// The Firebase user is read only when the preference account is invalid and the ready flag
    /// belongs to the current local player object. A ready flag left from another player object is
    /// therefore ignored.
    /// </summary>
    internal static string ResolveFilterAccount(
        ObjectHelper helper, bool firebaseReady, GameObject firebaseReadyPlayer) {
        string legacyAccount = LegacyPlayerAccountOf(helper);
        // Read Firebase synchronously only when the preference account is
        // unavailable.
        string authenticatedAccount = QuickAccessPreferences.AuthenticatedAccount();
        if (!IsValidAccount(authenticatedAccount) && firebaseReady && helper != null &&
            helper.LocalPlayerObject != null && helper.LocalPlayerObject == firebaseReadyPlayer) {
            authenticatedAccount = FirebaseAuth.DefaultInstance.CurrentUser?.UserId;
        }

        // Legacy filters are offered for migration on every resolution that has both accounts, not
        // just the first.
        if (IsValidAccount(authenticatedAccount)) {
            if (legacyAccount != null)
                InventoryBackpackView.MigrateSavedFiltersIfNeeded(
                    legacyAccount, authenticatedAccount);
            return authenticatedAccount;
        }
        return legacyAccount;
    }

    /// <summary>
    /// Returns null unless the local player object carries a PlayerAccountInfo with a valid
    /// account.
    /// </summary>
    internal static string LegacyPlayerAccountOf(ObjectHelper helper) {
        GameObject player = helper != null ? helper.LocalPlayerObject : null;
        PlayerAccountInfo info = player != null ? player.GetComponent<PlayerAccountInfo>() : null;
        return info != null && IsValidAccount(info.PlayerAccount) ? info.PlayerAccount : null;
    }

    private static bool IsValidAccount(string id) {
        // Blank ids and "Anonimo" in any letter case do not count as accounts.
        return !string.IsNullOrWhiteSpace(id) && !string.Equals(id, "Anonimo", StringComparison.OrdinalIgnoreCase);
    }
}

// One-time first-setup card and in-menu size presets.
//
// The card offers three presets (Compact, Comfortable, Large), each a set of UI,
// text and HUD scale factors applied through UiScale; phones get larger values.
// Gated by a per-account preference (first_setup_seen.*), so at most once per
// account per install.
public static class FirstSetup {
    // Per-account marker key prefix for the closed first-setup card.
    public const string SeenPrefix = "first_setup_seen.";

    public const int Compact = 0;
    public const int Comfortable = 1;
    public const int Large = 2;

    /// <summary>
    /// The account is appended as given. Ids that differ only in case get separate markers.
    /// </summary>
    private static string Key(string account) {
        return SeenPrefix + account;
    }

    public static bool Seen(string account) {
        // Only a stored 1 counts as seen; a missing key reads as 0.
        return PlayerPrefs.GetInt(Key(account), 0) == 1;
    }

    // A signed-in account that has not closed the card yet.
    public static bool Wanted(string account) {
        // A null or empty account never shows the card.
        return !string.IsNullOrEmpty(account) && !Seen(account);
    }

    // Closing the card remembers it for that account.
    public static void MarkSeen(string account) {
        // Skips empty accounts so no bare "first_setup_seen." marker is written.
        if (string.IsNullOrEmpty(account)) return;
        PlayerPrefs.SetInt(Key(account), 1);
        PlayerPrefs.Save();
    }

    public readonly struct Sizes {
        public readonly float Ui;
        public readonly float Text;
        public readonly float Hud;

        public Sizes(float ui, float text, float hud) {
            Ui = ui;
            Text = text;
            Hud = hud;
        }
    }

    // Ui/Text/Hud scales of each card; phones get their own, larger values.
    public static Sizes Card(int card, bool phone) {
        // Only 0 and 2 are matched, so any other value, including out-of-range ones, gets the
        // Comfortable sizes. For example, desktop Compact is Ui 0.75, Text 0.90, Hud 0.60.
        if (phone)
            switch (card) {
                case 2:
                    return new Sizes(1.45f, 1.35f, 1.30f);
                case 0:
                    return new Sizes(1.15f, 1.05f, 1.00f);
                default:
                    return new Sizes(1.30f, 1.20f, 1.15f);
            }

        switch (card) {
            case 2:
                return new Sizes(1.00f, 1.15f, 0.85f);
            case 0:
                return new Sizes(0.75f, 0.90f, 0.60f);
            default:
                return new Sizes(0.85f, 1.00f, 0.70f);
        }
    }

    // The sizes the player is currently running at, for snapping the card highlight.
    public static Sizes Current {
        get { return new Sizes(UiScale.Factor, UiScale.TextFactor, UiScale.HudFactor); }
    }

    // Which card the current values match, or -1 for anything off the three cards
    // (a factor changed from the options menu) — which is why "keep" needs
    // its own button instead of letting the highlight guess at the player's intent.
    public static int CardOf(Sizes sizes, bool phone) {
        for (int card = 0; card <= 2; card++) {
            Sizes candidate = Card(card, phone);
            // The 0.01 tolerance absorbs float round-trips through prefs. Within one platform the
            // cards differ by at least 0.10 in Ui, so no value can match two cards.
            if (Mathf.Abs(candidate.Ui - sizes.Ui) < 0.01f &&
                Mathf.Abs(candidate.Text - sizes.Text) < 0.01f &&
                Mathf.Abs(candidate.Hud - sizes.Hud) < 0.01f)
                return card;
        }

        return -1;
    }

    public static void Apply(Sizes sizes) {
        UiScale.Set(sizes.Ui);
        UiScale.SetText(sizes.Text);
        UiScale.SetHud(sizes.Hud);
    }

    // Phone layouts on offer; with six skills the two-row layout is added last.
    public static string[] Layouts(bool sixSkills) {
        // Returns the shared PhoneLayouts array itself, so callers must not modify the result.
        // With six skills the result has 6 entries, matching PhoneLayoutHints one to one.
        if (!sixSkills) return PhoneLayouts;
        var layouts = new string[PhoneLayouts.Length + 1];
        PhoneLayouts.CopyTo(layouts, 0);
        layouts[PhoneLayouts.Length] = "Two rows";
        return layouts;
    }

    // Names of the three cards, indexed by card: Compact, Comfortable, Large.
    public static readonly string[] CardNames = { "Compact", "Comfortable", "Large" };

    // One short caption per card.
    public static readonly string[] CardHints = {
        "See more of the world",
        "Good for most players",
        "Bigger text and buttons"
    };

    public static readonly string[] PhoneLayouts = { "Thumb", "Buttons", "Tap", "Left hand", "Two hands" };

    // One caption per layout; the last belongs to the two-row layout.
    public static readonly string[] PhoneLayoutHints = {
        "Stick left, skills right", "Bigger move buttons", "For tap to walk, bigger skills",
        "Stick right, skills left",
        "Potions next to the stick", "Six equal skills in two rows"
    };

    public static string L(string key, string fallback) {
        return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
    }

    public static string Percent(float factor) {
        // Rounds to a whole percent. For example, 1.15 gives "115%" and 0.85 gives "85%".
        return Mathf.RoundToInt(factor * 100) + "%";
    }

    // Lets a preview REVERT to the exact stored values instead of guessing that
    // the player's old values were the dealt ones.
    public readonly struct Saved {
        public readonly bool HasUi;
        public readonly bool HasText;
        public readonly bool HasHud;
        public readonly bool HasLayout;
        public readonly float Ui;
        public readonly float Text;
        public readonly float Hud;
        public readonly string Layout;

        /// <summary>
        /// Values are read when the struct is built. GetFloat returns 0 for a missing key, so the
        /// Has flags are what tell "absent" apart from a stored 0.
        /// </summary>
        public Saved(bool read) {
            HasUi = PlayerPrefs.HasKey("ui_scale");
            Ui = PlayerPrefs.GetFloat("ui_scale");
            HasText = PlayerPrefs.HasKey("ui_text_size");
            Text = PlayerPrefs.GetFloat("ui_text_size");
            HasHud = PlayerPrefs.HasKey("ui_hud_scale");
            Hud = PlayerPrefs.GetFloat("ui_hud_scale");
            HasLayout = PlayerPrefs.HasKey("HudToolkitLayout");
            Layout = PlayerPrefs.GetString("HudToolkitLayout", "");
        }
    }

    /// <summary>
    /// Captures the values at call time; take the snapshot before any preview changes them.
    /// </summary>
    public static Saved Snapshot() {
        return new Saved(true);
    }

    // A missing value is restored as missing so the fresh-install defaults
    // apply again.
    public static void Restore(Saved saved) {
        if (saved.HasUi)
            PlayerPrefs.SetFloat("ui_scale", saved.Ui);
        else
            PlayerPrefs.DeleteKey("ui_scale");
        if (saved.HasText)
            PlayerPrefs.SetFloat("ui_text_size", saved.Text);
        else
            PlayerPrefs.DeleteKey("ui_text_size");
        if (saved.HasHud)
            PlayerPrefs.SetFloat("ui_hud_scale", saved.Hud);
        else
            PlayerPrefs.DeleteKey("ui_hud_scale");
        if (saved.HasLayout)
            PlayerPrefs.SetString("HudToolkitLayout", saved.Layout);
        else
            PlayerPrefs.DeleteKey("HudToolkitLayout");
        // Saves first, then has UiScale reread the prefs so the restored values take effect.
        PlayerPrefs.Save();
        UiScale.ReloadSaved();
    }
}
