/*
 * Controls how the game quits, how it reacts to a server dropping the player, and holds state
 * shared across the partial ObjectHelper. Quitting has two stages. WantsToQuit turns down a quit
 * while a player is in a world, and CloseGame logs the player out. After a short wait it quits
 * again with _allowQuit set, so the second check passes. dc_from_server turns a server reason into
 * loading-screen and chat text. It then reloads the game or reconnects to the open-world server,
 * depending on next_action. ExplainServerReason supplies that text as a deferred, localized
 * function.
 */
#nullable disable
using Assets.SimpleLocalization;
using Mirror;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class ObjectHelper : MonoBehaviour
{
    /// <summary>
    /// The checks run in a fixed order. _allowQuit comes first so the coroutine's own
    /// Application.Quit gets through. _closeRequested comes next so repeated quit attempts during
    /// the logout wait are refused. Only a player who is in a world starts the logout flow.
    /// </summary>
    bool WantsToQuit()
    {
        if (_allowQuit)
            return true;

        if (_closeRequested)
            return false;

        // not in a world
        if (LocalPlayerObject == null || !LocalPlayerObject.TryGetComponent<PlayerGeneral>(out PlayerGeneral _))
            return true;

        // Refuses this quit attempt; CloseGameCoroutine will quit by itself once logout has been
        // sent.
        CloseGame();
        return false;
    }

    // public so we can call it on button clicks too
    public void CloseGame()
    {
        // Keeps a second click or quit attempt from starting another coroutine and sending
        // CmdLogOut twice.
        if (_closeRequested)
            return;

        _closeRequested = true;
        StartCoroutine(CloseGameCoroutine());
    }

    /// <summary>
    /// Sends the quit report and logout only when a local player with PlayerGeneral exists. It
    /// waits 0.5 seconds of real time, so a paused timeScale does not stall it, then opens the quit
    /// gate and quits.
    /// </summary>
    IEnumerator CloseGameCoroutine()
    {
        if (LocalPlayerObject != null)
        {
            PlayerGeneral playerGeneral = LocalPlayerObject.GetComponent<PlayerGeneral>();
            if (playerGeneral != null)
            {
                // stop Mirror from reconnecting if the server disconnect arrives after quit starts.
                _ServerNetworkManager.intentionalDisconnect = true;

                playerGeneral.ReportAppQuit();
                playerGeneral.CmdLogOut();

                // small grace for CmdLogOut round-trip
                yield return new WaitForSecondsRealtime(0.5f);
            }
        }

        // This must be set before Application.Quit so the WantsToQuit check it triggers returns
        // true instead of starting the logout again.
        _allowQuit = true;
        Application.Quit();
    }
    /// <summary>
    /// Asks before leaving a dungeon. Confirming runs the same back_to_open_server disconnect as
    /// the forced path; cancelling passes null, so nothing happens.
    /// </summary>
    public void dc_back_to_open_world_ask()
    {
        SharedPopupController.Show(this, () => new SharedPopupController.Content
        {
            ConfirmFirst = true,
            Title = LocalizationManager.Localize("ui.popup.dungeon.leave"),
            Message = LocalizationManager.Localize("ui.popup.dungeon.leave.body"),
            Confirm = LocalizationManager.Localize("ui.confirm"),
            Cancel = LocalizationManager.Localize("ui.autogen.Cancel")
        }, () => dc_from_server("ui.loading.back.to.open.world", "back_to_open_server"), null);
    }
    /// <summary>
    /// Starts the disconnect first, then sends the server the "backtoopenworld" instance reward
    /// choice.
    /// </summary>
    public void dc_forced_back_to_openworld()
    {
        dc_from_server("ui.loading.back.to.open.world", "back_to_open_server");
        this.PlayerGeneral.CmdInstanceSelectReward("backtoopenworld");
    }
    /// <summary>
    /// Handles a disconnect in four steps: it records the reason, tears down the session, writes a
    /// loading message, and then picks the next step from next_action. "reload" restarts the game
    /// and "back_to_open_server" reconnects. Any other value stops after the message, with the
    /// loading block still shown.
    /// </summary>
    public void dc_from_server(string reason, string next_action)
    {

        Debug.LogWarning($"[WARNING][SCENE_DEBUG] dc_from_server ENTER " +
            $"reason='{reason}' next_action='{next_action}' " +
            $"is_connected={_ServerNetworkManager.is_connected} " +
            $"loaded_scenes={GetLoadedScenesDebugString()} " +
            $"frame={Time.frameCount}\n" +
            $"StackTrace: {Environment.StackTrace}");

        ClearActionCooldowns();
        // Only reloads record a front-door result. The full-server text becomes "full" and a blank
        // reason becomes "dropped_none"; for example, reason "banned" records "refused_banned".
        if (next_action == "reload")
        {
            var refused = reason == "This server is full. Choose another server." ? "full" : reason;
            FrontDoorSteps.Step("result", string.IsNullOrWhiteSpace(refused) ? "dropped_none" : "refused_" + refused);
        }

        // A full server takes a shortcut. It keeps the Full explanation and reloads after 0
        // seconds, skipping the authentication and scene cancellation below.
        if (reason == "This server is full. Choose another server." && next_action == "reload")
        {
            // Same server again just moves us on. No moment to read what happened.
            SetLoadingBlockActive(true);
            FrontDoorLoad.Get(this).Write(FrontDoorServerReason.Full);
            FrontDoorSource.NoteFullReturn(this);
            _ServerNetworkManager.RetainDisconnectExplanation(FrontDoorServerReason.Full(), FrontDoorServerReason.Full);
            IRC_engine.disconnectIRC("Game:OnClientDisconnect");
            _ServerNetworkManager.reload_game_in_time(0f);
            return;
        }
        CancelAuthentication();
        CancelSceneWork(false);
        SetLoadingBlockActive(true);
        // The reason text is held as a function, so it is built anew each time it is called rather
        // than fixed here.
        Func<string> serverReasonText = null;

        // Any reason starting with "version-" requires an update and adds no chat or notification
        // line.
        if (reason.StartsWith("version-"))
        {
            FrontDoorVersion.Require(this);
            serverReasonText = () =>
            FrontDoorSource.L("ui.version.required.message", "Update Cyrolin Online to continue.");
        }

        else
        switch (reason)
        {
            // A reason of "0" shows the error.logged-from-another-device text. Unlike the other
            // cases, it adds no chat line or notification.
            case "0":
                serverReasonText = () => LocalizationManager.Localize("error.logged-from-another-device");
                break;

            case "server.restarting":
                // Here the reason string is itself the localization key, with an English fallback.
                serverReasonText = () => reason.LocalizeWithFallback("Server restarting. Log in again in a minute.");
                this.IRC_engine.injectChat_text(serverReasonText(), "System", "system");
                NotificationHandler.UpdateInfo(serverReasonText());
                break;
            case "ui.loading.back.to.open.world":
                serverReasonText = () =>LocalizationManager.Localize(reason);
                this.IRC_engine.injectChat_text(serverReasonText(), "System", "system");
                NotificationHandler.UpdateInfo(serverReasonText());
                break;

            default:
                // Every other reason goes through ExplainServerReason, which always returns a
                // function; an empty reason gives an empty string.
                serverReasonText = ExplainServerReason(reason);
                this.IRC_engine.injectChat_text(serverReasonText(), "System", "system");
                NotificationHandler.UpdateInfo(serverReasonText());
                break;
        }

        if (serverReasonText != null && ServerLockKick.Matches(reason))
            ServerLockKick.Note(serverReasonText());

        // Falls back to whatever the loading screen currently shows when no reason text was built.
        Func<string> message = serverReasonText ?? FrontDoorLoad.Get(this).Capture();

        // A reload with a blank reason shows the generic join-dropped message. Otherwise the
        // reason text is followed by the localized "disconnected" text, and it is flagged as an
        // error only when reloading.
        if (next_action == "reload" && string.IsNullOrWhiteSpace(reason))
            FrontDoorLoad.Get(this).Write(ServerNetworkManager.JoinDroppedMessage);
        else
            FrontDoorLoad.Get(this).Write(
                () => message() + " " + LocalizationManager.Localize("error.disconnected"),
                error: next_action == "reload");

        // The explanation is kept across the reload only when the reason text is non-blank. Ban
        // refusal codes are also noted for support as "reason: text".
        if (next_action == "reload" && serverReasonText != null
            && !string.IsNullOrWhiteSpace(serverReasonText()))
        {
            _ServerNetworkManager.RetainDisconnectExplanation(
                FrontDoorLoad.Get(this).Text, FrontDoorLoad.Get(this).Capture(), reason);
            if (ServerNetworkManager.IsBanRefusalCode(reason))
                SupportContact.NoteServerReply("game_server_ban", reason + ": " + serverReasonText());
        }
        // A reload resets the progress bar, disconnects chat and waits 4 seconds, unlike the
        // 0-second full-server path.
        if (next_action == "reload")
        {
            FrontDoorLoad.Get(this).Progress = 0f;
            FrontDoorLoad.Get(this).BarVisible = false;
            IRC_engine.disconnectIRC("Game:OnClientDisconnect");

            _ServerNetworkManager.reload_game_in_time(4f);
            return;
        }

        // Clears the instance endpoint so the reconnect does not target it. It marks the
        // disconnect intentional, resets the instance UI, then reconnects through
        // connect_to_server(false).
        if (next_action == "back_to_open_server")
        {

            Debug.Log("[SCENE_DEBUG] dc_from_server ACTION=back_to_open_server clearing instance ip/port, setting intentionalDisconnect=true");
            current_instance_ip = string.Empty;
            current_instance_port = 0;


            _ServerNetworkManager.intentionalDisconnect = true;
            reset_instance_ui_elements();
            StartCoroutine(connect_to_server(false));
            return;
        }
    }
    /// <summary>
    /// Maps server reason codes to deferred localized text. Several codes share one key:
    /// "maintenance" and "server.maintenance" both use the maintenance text. Null or empty gives a
    /// function returning "".
    /// </summary>
    static Func<string> ExplainServerReason(string reason)
    {
        if (string.IsNullOrEmpty(reason))
            return () => "";
        switch (reason)
        {
            case "session_cap_reached":
                return () => "ui.frontdoor.session.cap".LocalizeWithFallback("You are signed in on too many devices. Close the other game and try again.");

            case "maintenance":
            case "server.maintenance":
                return () => "ui.frontdoor.refused.maintenance".LocalizeWithFallback("The server is under maintenance. Try again later.");

            case "banned":
                return () => "server.account.banned".LocalizeWithFallback("This Account has been banned");

            case "Error during sign in":
                return () => "ui.frontdoor.signin.failed".LocalizeWithFallback("Sign-in failed. Sign in again.");

            case "Save timed out. Reconnect to continue.":
            case "server.material.save_timeout":
                return () => "server.material.save_timeout".LocalizeWithFallback("Save timed out. Reconnect to continue.");

            case "Error pre-loading quests":
            case "Error pre-loading location":
                return () => "ui.frontdoor.load.failed".LocalizeWithFallback("The server could not load your character. Try again.");

            case "You have been kicked from this instance (left party)":
                return () => "ui.frontdoor.kicked.instance".LocalizeWithFallback("You left your party, so you left the instance.");

            case "ui.frontdoor.kicked.moderator":
                return () => "ui.frontdoor.kicked.moderator".LocalizeWithFallback("A moderator removed you from the server.");

            // Everything else resolves its own ui./error./server. key; an unknown
            // string left as-is is still a usable fallback.
            default:
                return () => reason.LocalizeWithFallback(reason);
        }
    }
    /// <summary>
    /// Hides death UI both now and for the next local player that appears. It also hides instance
    /// statistics, turns off instance leaving and resets the arena reconnect UI.
    /// </summary>
    private void reset_instance_ui_elements()
    {
        ForceHideDeathUiOnNextLocalPlayer = true;
        updateInstanceStatistics("hide", null, null);
        InstanceLeaveAvailable = false;
        ResetArenaReconnectUi();

        if (LocalPlayerObject != null)
        {
            PlayerDeath playerDeath = LocalPlayerObject.GetComponent<PlayerDeath>();
            if (playerDeath != null)
            {
                playerDeath.ForceHideDeathUi();
            }
        }
    }
    public string GenerateLocalTimestamp(int daysToAdd = 0)
    {

        // 1) Grab the current UTC time (no offset)
        DateTime utcNow = DateTime.UtcNow;

        // 2) Pick the culture for the selected language
        string selectedLang = LocalizationManager.Language;
        // Only "Spanish" and "PortugueseBR" get their own cultures; any other language formats
        // month names with en-US.
        CultureInfo cultureInfo = CultureInfo.GetCultureInfo(
            selectedLang == "Spanish" ? "es-ES" :
            selectedLang == "PortugueseBR" ? "pt-BR" : "en-US");


        // 3) Add the specified number of days
        utcNow = utcNow.AddDays(daysToAdd);

        // 4) Convert to the user’s local time zone
        DateTime localTimestamp = utcNow.ToLocalTime();

        // 5) Format as day-MonthName-year with zero-padded day, all uppercase (en-US: "10-FEB-2025").
        return localTimestamp.ToString("dd-MMM-yyyy", cultureInfo).ToUpper(cultureInfo);
    }

    private string _nicknameReplyKey = "";

    public string NicknameInput { get; private set; } = "";
    public string NicknameConfirmation { get; private set; } = "";

    public List<GameObject> PlayersAround = new List<GameObject>();
    public List<RemoteData> RemoteData_list = new List<RemoteData>();
    public FrontDoorLoginState LoginForm { get; } = new FrontDoorLoginState();

    int _automaticSignInAttempt = -1;
    int _joinExchangeAttempt = -1;

    List<RemoteData> toxml = new List<RemoteData>();

    readonly WaitForSeconds one_second_wait = new WaitForSeconds(1f);

    // expected instance unloads and authored preload loads currently in flight
    readonly HashSet<string> _sceneUnloads = new HashSet<string>();
    /// <summary>
    /// Maps each scene name to its pending load operation.
    /// </summary>
    readonly Dictionary<string, AsyncOperation> _sceneLoads = new Dictionary<string, AsyncOperation>();

    Dictionary<string, bool> scene_load_status = new Dictionary<string, bool>();

    /// <summary>
    /// A class, not a struct, so a PredictedSkillCast's State points at the same object stored in
    /// actionCooldowns and sees its changes.
    /// </summary>
    public sealed class ActionCooldown { public float remaining, duration; }
    readonly Dictionary<string, ActionCooldown> actionCooldowns = new Dictionary<string, ActionCooldown>();
    readonly Dictionary<string, Coroutine> actionCooldownRoutines = new Dictionary<string, Coroutine>();
    /// <summary>
    /// One predicted skill cast, stored under an int id; ids count up from nextPredictedSkillCast,
    /// which starts at 1.
    /// </summary>
    struct PredictedSkillCast
    {
        public int Cast;
        public ActionCooldown State;
        public float Before;
    }
    readonly Dictionary<int, PredictedSkillCast> predictedSkillCasts = new Dictionary<int, PredictedSkillCast>();
    int nextPredictedSkillCast = 1;
    /// <summary>
    /// The time source for cooldowns. By default it is unscaled real time since startup, so
    /// timeScale changes do not affect cooldowns; it can be replaced.
    /// </summary>
    public Func<float> ActionCooldownClock = () => Time.realtimeSinceStartup;
    int _enchantTextVersion = -1;

    public bool TrackerEnabled { get; private set; } = true;

    public string[] instanceStatsLines = Array.Empty<string>();

    [Header("PVP modes")]
    public string PVPmodeOn = "HuntMode";
    static bool _logListenerRegistered = false;
    /// <summary>
    /// These are half sizes, so enemy boxes are 0.32 by 0.32 and player boxes 0.32 by 0.45.
    /// </summary>
    public static readonly Vector2 SERVER_ENEMY_HALF_SIZE = new(0.16f, 0.16f);
    public static readonly Vector2 SERVER_PLAYER_HALF_SIZE = new(0.16f, 0.225f);

    /// <summary>
    /// Fixed prices for 14 item IDs, from 1000 up to 10000000.
    /// </summary>
    static readonly Dictionary<int, int> _customItemPrices = new()
    {
        {29010, 1000 }, {29014, 2500 },
        {29011, 5000 }, {29015, 10000 }, {29016, 15000},
        {29013, 25000 }, {29012, 25000},
        {29052, 50000 }, {29055, 150000 },{ 29056, 350000 },{ 29054, 100000 },
        {29053, 1000000 },
        {29050, 10000000 },{ 29051, 10000000 },
    };

    internal static string LoggingInWarningText()
    {
        return "ui.frontdoor.signing.in".LocalizeWithFallback("Signing in...");
    }

    public enum login_type
    {
        google,
        manual_account,
        firebase
    }
    public enum connection_type
    {
        Live,
        localhost,
        publicdev,
    }

    [Serializable]
    struct FirebaseExchangeRequest
    {
        public string id_token;
        public string conn;
        public string version;
        public string platform;
    }
}
