/*
 * Handles the client's front door and a set of in-game UI actions. Login replies are sorted into
 * transport failure, refusal or grant, and each path updates the status text, the login form and
 * the last-login result fields. Steps re-check OwnsAuthentication(attempt) so that a superseded
 * attempt stops writing state. News feeds are fetched by one coroutine loop that waits and retries
 * until a feed is accepted, and a world join can be held for news and resumed later. The remaining
 * regions cover world list XML, guild entry, sound triggers, rebirth previews, PK mode, class
 * change (a preview, then a paid confirmation), pet and service HUD actions, and quest requests.
 */
using Assets.SimpleLocalization;
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.Networking;

public partial class ObjectHelper : MonoBehaviour {
    /// <summary>
    /// Routes a finished login request. A timeout, network error or HTTP error resets progress and
    /// reopens the form. A body containing the #Error# marker goes to ApplyLoginRefusal, and
    /// anything else is parsed by ApplyLoginReply. A response for an attempt that no longer owns
    /// authentication is dropped first.
    /// </summary>
    private void ApplyLoginResponse(UnityEngine.Networking.UnityWebRequest uwr, FrontDoorLoginState status_text, int attempt, bool expired) {
        if (!OwnsAuthentication(attempt)) {
            return;
        }
        if (LoginCapture.Enabled) {
        }
        if (expired || uwr.isNetworkError || uwr.isHttpError) {
            _lastLoginSucceeded = false;
            // The checks run in order: timeout, then network error, then HTTP status. For example,
            // an expired request that also has a network error is recorded as "timeout".
            _lastLoginFailReason = expired ? "timeout" : uwr.isNetworkError ? "connection error: " + uwr.error : "HTTP " + uwr.responseCode;
            status_text.Write(() => LocalizationManager.Localize("error.login"));
            FrontDoorLoad.Get(this).Progress = 0f;
            LoginForm.Enabled = true;
        }
        else if (uwr.downloadHandler.text.Contains("#Error#")) {
            ApplyLoginRefusal(uwr.downloadHandler.text, status_text, attempt);
        } else {
            ApplyLoginReply(uwr.downloadHandler.text, status_text, attempt);
        }
    }

    /// <summary>
    /// Records the refusal and logs the raw reply for support. Unless maintenance blocks the front
    /// door, it then builds the user-facing text, adjusts sign-in state and decides whether the
    /// form may be used again.
    /// </summary>
    private void ApplyLoginRefusal(string reply, FrontDoorLoginState status_text, int attempt) {
        if (!OwnsAuthentication(attempt)) {
            return;
        }
        _lastLoginSucceeded = false;
        _lastLoginFailReason = "refused";
        SupportContact.NoteServerReply("login_exchange", reply);
        // When maintenance blocks, the refusal is recorded but the status text, form state and
        // sign-outs below are left as they were.
        if (FrontDoorMaintenance.Blocks(this)) {
            return;
        }
        string refusal = LoginRefusalText(reply);
        // A refused guest exchange for a guest that was never granted signs out. It also clears
        // the remembered method on the status object, the login form and the preferences, so the
        // next attempt starts without the guest method.
        if (GuestSessionRules.IsGuestExchangeRefusal(reply) && FirebaseAuthService.IsUngrantedNewGuest) {
            FirebaseAuthService.SignOut(true);
            status_text.Method = string.Empty;
            // Skips the second write when the status object is the login form itself.
            if (!ReferenceEquals(status_text, LoginForm)) {
                LoginForm.Method = string.Empty;
            }
            FrontDoorPreferences.ForgetMethod();
        }
        // These branches are exclusive and checked in order: legacy account, old Google hero,
        // banned, then any mention of support. The first match decides which support refusal is
        // attached, and the legacy case replaces the refusal text with the text returned for the
        // recovery form.
        if (IsLegacyAccountRefusal(reply)) {
            string email = FirebaseAuthService.CurrentEmail;
            // Uses the signed-in email, or the email held by the status object when the current
            // email is empty.
            refusal = FirebaseAuthService.Text(ShowLegacyRecoveryForm(
                status_text,
                status_text.Method,
                email.Length > 0 ? email : status_text.Email));
        } else if (reply.IndexOf("Your hero is on your old Google login", System.StringComparison.OrdinalIgnoreCase) >= 0) {
            status_text.SetSupportRefusal("google_old_hero", "google_old_hero", refusal);
        } else if (reply.IndexOf("banned", System.StringComparison.OrdinalIgnoreCase) >= 0) {
            status_text.SetSupportRefusal("account_banned", "banned", refusal);
        } else if (SupportContact.MentionsSupport(reply) || SupportContact.MentionsSupport(refusal)) {
            status_text.SetSupportRefusal("login_refusal", "", refusal);
        }
        // #706 ends the session. It signs out through the Google login center when one exists;
        // otherwise it marks the preferences signed out and signs out of Firebase directly. The
        // form always reopens. For any other reply the form stays locked only when the reply
        // contains "banned", and this check is case-sensitive.
        if (reply.Contains("#706")) {
            if (LoginCenterGoogle != null) {
                LoginCenterGoogle.G_out();
            } else {
                FrontDoorPreferences.MarkSignedOut();
                FirebaseAuthService.SignOut(false);
            }
            LoginForm.Enabled = true;
        } else {
            LoginForm.Enabled = !reply.Contains("banned");
        }
        // The lambda captures the refusal as it stands after the legacy branch may have replaced
        // it.
        status_text.Write(() => "<color=red>" + refusal + "</color>");
    }

    /// <summary>
    /// Parses a comma-separated grant of the form welcome-access-granted,token,rebirth. For
    /// example, "welcome-access-granted,T,3" stores token T and rebirth 3. Missing fields or a
    /// non-numeric rebirth throw into the catch, which shows a different message from a reply that
    /// does not start with the grant word.
    /// </summary>
    private void ApplyLoginReply(string reply, FrontDoorLoginState status_text, int attempt) {
        try {
            if (!OwnsAuthentication(attempt)) {
                return;
            }
            char[] delimiterChars = { ',' };
            string[] words = reply.Split(delimiterChars);
            if (words[0] == "welcome-access-granted") {
                if (words.Length < 3 || words[1].Length == 0) {
                    throw new FormatException("incomplete login grant");
                }
                // The rebirth is parsed before any state changes, so a bad value throws without
                // leaving a half-applied grant.
                int parsedRebirth = int.Parse(words[2]);
                // Ownership is re-checked after each step that touches the login form or routes
                // the words. The grant is abandoned as soon as this attempt no longer owns
                // authentication.
                if (!OwnsAuthentication(attempt)) {
                    return;
                }
                LoginForm.GoogleVisible = false;
                if (!OwnsAuthentication(attempt)) {
                    return;
                }
                LoginForm.ManualVisible = false;
                if (!OwnsAuthentication(attempt)) {
                    return;
                }
                // Character-create routing and the signed-in settings sync are skipped for the
                // attempt recorded as the join exchange. That attempt still stores the token and
                // rebirth.
                if (attempt != _joinExchangeAttempt) {
                    FrontDoorCharacterCreate.Route(this, words);
                }
                if (!OwnsAuthentication(attempt)) {
                    return;
                }
                // The new token is marked unused and stamped with the real-time clock value at
                // which it was received.
                login_token = words[1];
                _loginTokenUnused = true;
                _loginTokenMintedAt = Time.realtimeSinceStartupAsDouble;
                _lastLoginSucceeded = true;
                ServerLockKick.Clear();
                login_rebirth = parsedRebirth;
                FirebaseAuthService.MarkGuestGranted();
                // Copies the Firebase email into the form only for Firebase logins with a
                // non-empty email, before the preferences are saved.
                if (login_method_used == login_type.firebase && FirebaseAuthService.CurrentEmail.Length > 0) {
                    LoginForm.Email = FirebaseAuthService.CurrentEmail;
                }
                FrontDoorPreferences.Save(this);
                if (attempt != _joinExchangeAttempt) {
                    AccountSettingsSync.OnSignedIn(this);
                }
            }
            else {
                _lastLoginSucceeded = false;
                _lastLoginFailReason = "bad reply";
                status_text.Write(() => LocalizationManager.Localize("error.login.noanswer.1"));
                FrontDoorLoad.Get(this).Progress = 0f;
                LoginForm.Enabled = true;
            }
        } catch (Exception exception) {
            _lastLoginSucceeded = false;
            _lastLoginFailReason = "bad reply (parse)";
            status_text.Write(() => LocalizationManager.Localize("error.login.noanswer.2"));
            LoginForm.Enabled = true;
            Debug.LogError(exception);
        }
    }

    /// <summary>
    /// Maps a raw server refusal to display text. It trims the reply and strips a leading #Error#
    /// marker along with the colons and spaces after it. It then checks, in order: guest keys,
    /// legacy account, banned, credential errors, missing fields, old Google hero, session codes
    /// and the fixed codes. When nothing matches it returns the stripped server text. For example,
    /// "#Error#: banned user" becomes "banned user" and yields the disabled-account text.
    /// </summary>
    public static string LoginRefusalText(string reply) {
        string refusal = (reply ?? string.Empty).Trim();
        if (refusal.StartsWith("#Error#", System.StringComparison.Ordinal)) {
            refusal = refusal.Substring("#Error#".Length).TrimStart(':', ' ').Trim();
        }
        // A null or empty reply, or one holding only the marker, gives the generic failure text.
        if (refusal.Length == 0) {
            return FrontDoorSource.L("ui.frontdoor.auth.failed", "Sign-in failed. Try again.");
        }
        // The guest key is looked up on the raw reply, while every later check uses the stripped
        // text.
        string guestKey = GuestSessionRules.GuestRefusalKey(reply);
        if (guestKey != null) {
            return FirebaseAuthService.Text(guestKey);
        }
        if (IsLegacyAccountRefusal(refusal)) {
            return FirebaseAuthService.Text("ui.frontdoor.auth.legacy.account");
        }
        if (refusal.IndexOf("banned", System.StringComparison.OrdinalIgnoreCase) >= 0) {
            return FrontDoorSource.L("ui.frontdoor.auth.disabled", "This account is disabled.");
        }
        if (refusal.IndexOf("invalid username", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
            refusal.IndexOf("incorrect password", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
            refusal.IndexOf("incorrect username or password", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
            refusal.IndexOf("email doesn't exists", System.StringComparison.OrdinalIgnoreCase) >= 0) {
            return FrontDoorSource.L("ui.frontdoor.auth.wrong.credentials", "Wrong email or password.");
        }
        if (refusal.IndexOf("please fill username and password", System.StringComparison.OrdinalIgnoreCase) >= 0) {
            return FrontDoorSource.L("ui.login.reply", "Enter your username and password to login");
        }
        if (refusal.StartsWith("Your hero is on your old Google login", System.StringComparison.OrdinalIgnoreCase)) {
            return FrontDoorSource.L("ui.frontdoor.auth.google.old.hero", "Your hero is on your old Google login. Tap Get help.");
        }
        // Codes are matched only as prefixes of the stripped text, so "706 expired" matches here
        // but a "#706" inside a longer message does not.
        if (refusal.StartsWith("707", System.StringComparison.Ordinal) ||
            refusal.StartsWith("706", System.StringComparison.Ordinal) ||
            refusal.StartsWith("token", System.StringComparison.OrdinalIgnoreCase)) {
            return FrontDoorSource.L("ui.frontdoor.session.ended", "Your session ended. Sign in again.");
        }
        if (refusal.StartsWith("3864", System.StringComparison.Ordinal) ||
            refusal.StartsWith("3865", System.StringComparison.Ordinal)) {
            return FrontDoorSource.L("ui.frontdoor.auth.failed", "Sign-in failed. Try again.");
        }
        return refusal;
    }

    /// <summary>
    /// Delegates the wait after a given number of failed news attempts to the shared front-door
    /// retry schedule.
    /// </summary>
    public static float NewsRetryDelay(int failures) => FrontDoorRetry.Delay(failures);

    #region Translation

    /// <summary>
    /// Downloads the localization once; if the status is not 100, it waits 10 real-time seconds and
    /// tries once more. Only when the status is 100 does it store the downloaded version in
    /// PlayerPrefs and mark it as the version in use. The handle field is cleared when the
    /// coroutine finishes, whatever the outcome.
    /// </summary>
    private IEnumerator DownloadTranslations() {
        yield return  LocalizationSync.download_locals(reset: false, "",_endpoint_LocalsURL);
        if (LocalizationSync.download_status != 100) {
            yield return new UnityEngine.WaitForSecondsRealtime(10);
            yield return LocalizationSync.download_locals(reset: false, "", _endpoint_LocalsURL, false);
        }
        if (LocalizationSync.download_status == 100) {
            float downloadedVersion = LocalizationSync.DownloadedVersion;
            PlayerPrefs.SetFloat("latest_localization_downloaded_version", downloadedVersion);
            PlayerPrefs.Save();
            ServerManager.localization_version_in_use = downloadedVersion;
        }
        _translationDownload = null;
    }
    /// <summary>
    /// Marks the join as held, drops the loading block and shows the worlds, selection and
    /// restored-account views. ResumeHeldJoin releases the hold.
    /// </summary>
    public void HoldJoinForNews() {
        JoinHeldForNews = true;
        SetLoadingBlockActive(false);
        FrontDoorSource.ShowWorlds(this);
        FrontDoorSource.ShowSelection(this);
        FrontDoorSource.ShowRestoredAccount(this);
    }
    /// <summary>
    /// Returns false when nothing is held. Otherwise it clears the hold, hides the selection and
    /// flags a first-entry join. connect_to_server starts only if this component is active and
    /// enabled, but the hold is cleared and true is returned either way.
    /// </summary>
    public bool ResumeHeldJoin() {
        if (!JoinHeldForNews) {
            return false;
        }
        JoinHeldForNews = false;
        FrontDoorSource.HideSelection(this);
        _firstEntryJoin = true;
        if (isActiveAndEnabled) {
            StartCoroutine(connect_to_server());
        }
        return true;
    }
    /// <summary>
    /// Keeps the enumerator so StopNewsDownload can stop this exact coroutine.
    /// </summary>
    private void StartNewsDownload() {
        _newsDownload = DownloadNews();
        StartCoroutine(_newsDownload);
    }

    /// <summary>
    /// The field is cleared before stopping, so a second call does nothing. Disposing the suspended
    /// iterator runs its pending finally block, which is what ends the request and download state
    /// in DownloadNewsLoop.
    /// </summary>
    private void StopNewsDownload() {
        IEnumerator download = _newsDownload;
        _newsDownload = null;
        if (download == null) {
            return;
        }
        StopCoroutine(download);
        (download as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Stops the current download and consumes any pending retry request. While paused,
    /// RetryNewsNow ignores requests.
    /// </summary>
    private void PauseNewsForWorld() {
        _newsPaused = true;
        StopNewsDownload();
        FrontDoorNews.ConsumeRetry(this);
    }

    /// <summary>
    /// Starts a fresh download only when not paused and only when FrontDoorNews grants the retry
    /// request.
    /// </summary>
    public void RetryNewsNow() {
        if (_newsPaused || !FrontDoorNews.RequestRetry(this)) {
            return;
        }
        StartNewsDownload();
    }

    public void RefreshNewsForLanguage() {
        if (isActiveAndEnabled) {
            RetryNewsNow();
        }
    }
    /// <summary>
    /// If a retry can be requested, it runs one non-looping download inline. Otherwise it waits
    /// frame by frame until the completed-download count differs from its value at entry, or until
    /// the attempt loses authentication ownership.
    /// </summary>
    private IEnumerator RefreshNewsBeforeJoin(int attempt) {
        int completed = FrontDoorNews.CompletedDownloads(this);
        if (FrontDoorNews.RequestRetry(this)) {
            yield return DownloadNewsLoop(0, false);
        } else {
            while (OwnsAuthentication(attempt) && completed == FrontDoorNews.CompletedDownloads(this)) {
                yield return null;
            }
        }
    }
    /// <summary>
    /// The public entry point keeps looping until a feed is accepted.
    /// </summary>
    public IEnumerator DownloadNews(int failures = 0) => DownloadNewsLoop(failures, true);

    private static double NewsClock() => Time.realtimeSinceStartupAsDouble;

    // One download at a time. The English feed comes first, then the translation it may be
    // picked over. A failure is recorded; only a looping download waits and tries again, and a
    // requested retry cuts the wait short.
    private IEnumerator DownloadNewsLoop(int failures, bool keepTrying) {
        // Returns at once when BeginDownload refuses, before entering the try. This means
        // EndDownload in the finally is reached only by the caller that began the download.
        if (!FrontDoorNews.BeginDownload(this)) {
            yield break;
        }
        try {
            while (true) {
                // A retry requested before this pass is consumed here, so it cannot cut short the
                // wait that follows this pass.
                FrontDoorNews.ConsumeRetry(this);
                FrontDoorNews.BeginRequest(this);
                string[] paths = FrontDoorNews.FeedPaths(LocalizationManager.Language);
                string english = null, translation = null;
                // The callbacks assign the captured locals, and a failed request leaves its local
                // null. The translation is fetched only when English arrived and the language has
                // a second path.
                yield return DownloadNewsFeed(paths[0], text => english = text);
                if (english != null && paths.Length > 1) {
                    yield return DownloadNewsFeed(paths[1], text => translation = text);
                }
                FrontDoorNews.EndRequest(this);
                // Acceptance needs the English text. For example, English received with a failed
                // translation still goes through Pick(english, null).
                bool accepted = english != null && FrontDoorNews.Accept(this, FrontDoorNews.Pick(english, translation));
                if (!accepted) {
                    SetNewsDownloadError();
                }
                FrontDoorNews.CompleteDownload(this);
                if (accepted || !keepTrying) {
                    yield break;
                }
                // failures is increased only after the delay is computed, so a fresh loop waits
                // NewsRetryDelay(0) first, then NewsRetryDelay(1), and so on.
                double retryAt = NewsClock() + NewsRetryDelay(failures++);
                // Polls once per frame, and a requested retry ends the wait early.
                while (NewsClock() < retryAt && !FrontDoorNews.RetryRequested(this)) {
                    yield return null;
                }
            }
        } finally {
            // Runs on every exit: normal end, yield break, or the coroutine being stopped and
            // disposed. As a result, EndRequest can run after the call at the end of a pass as
            // well.
            FrontDoorNews.EndRequest(this);
            FrontDoorNews.EndDownload(this);
        }
    }

    /// <summary>
    /// Calls receive only when the request succeeds; on failure the caller's variable stays null.
    /// The request is disposed when the using block is left, including when the coroutine is
    /// disposed mid-wait.
    /// </summary>
    private IEnumerator DownloadNewsFeed(string path, System.Action<string> receive) {
        using (UnityWebRequest request = UnityWebRequest.Get(_endpoint_base + path)) {
            // UnityWebRequest.timeout is in seconds, so MAX_UPGRADE is read here as seconds.
            request.timeout = MAX_UPGRADE;
            yield return LoginCapture.SendCapturedWebRequest(request, "no", "DownloadNewsFeed");
            if (request.result == UnityWebRequest.Result.Success) {
                receive(request.downloadHandler.text);
            }
        }
    }

    /// <summary>
    /// Resets the login menu to the manual form and clears the status, then writes any active
    /// lock-kick message over the cleared text.
    /// </summary>
    public void re_order_login_menu() {
        LoginForm.GoogleVisible = false;
        LoginForm.ManualVisible = true;
        LoginForm.Enabled = true;
        LoginForm.Write(() => "");
        ShowLockKickStatus();
    }

    /// <summary>
    /// Writes nothing when no lock kick is active or its message is empty. The message is copied to
    /// a local so the lambda keeps this text even if the kick message changes later.
    /// </summary>
    private void ShowLockKickStatus() {
        if (!ServerLockKick.Active || ServerLockKick.Message.Length == 0) {
            return;
        }
        string message = ServerLockKick.Message;
        LoginForm.Write(() => "<color=red>" + message + "</color>");
    }

    #endregion
    #region Worlds
    /// <summary>
    /// Serializes the list as XML into the named file, replacing any existing content.
    /// </summary>
    public void SaveWorlds(string FileName, List<RemoteData> list) {
        using StreamWriter writer = new(FileName);
        new XmlSerializer(list.GetType()).Serialize(writer, list);
        writer.Flush();
   }
   /// <summary>
   /// Parses the XML with DTD processing ignored and no resolver, so no external resources are
   /// fetched. XmlSerializer throws on XML that does not match the list type.
   /// </summary>
   public List<RemoteData> LoadDataFromXML(string xml) {
        using StringReader reader = new(xml);
        using XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
        return new XmlSerializer(typeof(List<RemoteData>)).Deserialize(xmlReader) as List<RemoteData>;
   }
    #endregion

    #region Guild
    /// <summary>
    /// A local player whose PlayerGuild has ID 0 is sent to guild creation. With no local player or
    /// no PlayerGuild component, the normal panel opens instead and is activated first if it is
    /// hidden.
    /// </summary>
    public void OpenGuildPanelEntry()
    {
        PlayerGuild playerGuild;
        bool lacksGuild = LocalPlayerObject != null && LocalPlayerObject.TryGetComponent<PlayerGuild>(out playerGuild) && playerGuild.PlayerGuildID == 0;
        if (lacksGuild)
        {
            GuildPanelController.TryOpenCreateGuild(this);
            return;
        }

        if (GuildPanelController == null)
        {
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][ObjectHelper][OpenGuildPanelEntry] GuildPanelController reference is missing.");
            return;
        }

        if (!GuildPanelController.gameObject.activeSelf)
        {
            GuildPanelController.gameObject.SetActive(true);
        }

        GuildPanelController.OpenForPlayer(this);
    }
    #endregion
    #region SFX
    /// <summary>
    /// Plays a positional sound only when the center is within 3 units of the local player; for
    /// example, a center 4 units away plays nothing. Auto-attack groups are silent, 1010_skill and
    /// death play hit_tx, and any other name ending in _skill is first offered to CombatAudio.
    /// </summary>
    public void trigger_SFX(string SFXgroupname, Vector2 center, bool ownSound = false)
    {
        if (LocalPlayerObject == null) return;
        float dist = Vector2.Distance(LocalPlayerObject.transform.position, center);

        if (dist <= 3)
        {
            string audiolabel = "";
            switch (SFXgroupname)
            {
                case "Warrior_auto_atk":
                case "Paladin_auto_atk":
                case "Wizard_auto_atk":
                case "Hunter_auto_atk":
                case "auto_warr":
                case "auto_pala":
                case "auto_wiz":
                case "auto_hunter":
                    return;
                case "1010_skill":
                    audiolabel = "hit_tx"; break;
                case "death":
                    audiolabel = "hit_tx"; break;
                default:
                    // For example, "42_skill" gives skill id 42. If CombatAudio reports the
                    // release as handled, nothing else plays; otherwise the group name itself is
                    // played.
                    if (SFXgroupname.EndsWith("_skill", StringComparison.Ordinal)
                        && int.TryParse(SFXgroupname.Substring(0, SFXgroupname.Length - 6), out int skillId)
                        && CombatAudio.SkillReleased(skillId, center, ownSound))
                        return;
                    audiolabel = SFXgroupname; break;
            }
            GameAudio.Play(audiolabel, center, ownSound);
        }
    }
    /// <summary>
    /// UI sounds carry no position and skip the distance check.
    /// </summary>
    public void trigger_SFX_UI(string SFXgroupname)
    {
        GameAudio.Play(SFXgroupname);
    }
    #endregion

        #region Rebirth undercosts
    /// <summary>
    /// A negative tier adds nothing. Otherwise it adds the milestone title line when that title
    /// exists. It adds a nameplate icon line only when the target tier's icon differs from the icon
    /// of the highest tier the current rebirth has reached.
    /// </summary>
    private void AppendMilestonePreview(StringBuilder preview, int currentRebirth, int milestoneTier) {
        if (milestoneTier < 0) {
            return;
        }
        TitleData title = TitleDefinitions.GetTitle(ProgressionLimits.MilestoneTitleId(milestoneTier));
        if (title != null) {
            preview.AppendLine(FormatPreviewLine("ui.rebirth.preview.title", "Title: {0}", title.titleString));
        }
        int currentIcon = ProgressionLimits.MilestoneIconIndex(ProgressionLimits.HighestMilestoneTierReached(currentRebirth));
        int targetIcon = ProgressionLimits.MilestoneIconIndex(milestoneTier);
        if (currentIcon != targetIcon) {
            preview.AppendLine(FormatPreviewLine("ui.rebirth.preview.icon", "Nameplate icon changes to {0}", targetIcon));
        }
    }

    /// <summary>
    /// Formats the localized pattern, or the fallback pattern, with the given arguments.
    /// </summary>
    private string FormatPreviewLine(string key, string fallback, params object[] args) {
        return string.Format(LocalizePreview(key, fallback), args);
    }

    private string LocalizePreview(string key, string fallback) {
        try {
            string text = LocalizationManager.Localize(key);
            // Treats null, empty, "..." or the key echoed back as missing and returns the
            // fallback. Any exception from Localize also gives the fallback.
            return string.IsNullOrEmpty(text) || text == "..." || text == key ? fallback : text;
        } catch (Exception) {
            return fallback;
        }
    }

    #endregion

    #region PK
    /// <summary>
    /// A request for PKMode falls back to PassiveMode when the player is not already PK and holds
    /// less gold than the remote requirement. Targeting is disabled and the mode is stored locally
    /// before it is sent to the server.
    /// </summary>
    public void PKToggleNow(string mode) {
        if (mode == "PKMode" && !PlayerGeneral.PlayerAccountInfo.isPlayerPK
            && PlayerGeneral.PlayerInventory.Gold < variables_puller.RemoteVars.pvp_gold_required) {
            mode = "PassiveMode";
        }
        LocalPlayerObject.GetComponent<PlayerTargetController>().DisableTargeting();
        PVPmodeOn = mode;
        LocalPlayerObject.GetComponent<PlayerPVPDamage>().CmdsetToggleModeOnServer(mode);
        return;
    }
    #endregion

    #region Class change
    /// <summary>
    /// Ignored while the nickname gate is active.
    /// </summary>
    public void show_class_change_section() {
        if (NicknameGateActive) {
            return;
        }
        ClassSelectionOpen = true;
    }

    public void CancelClassChange() {
        ClassChangeConfirmationOpen = false;
    }

    /// <summary>
    /// Builds the preview. When the player level is at or above AUTHENTICATION_TIMEOUT_SECONDS, 30%
    /// of current EXP is lost after rounding by RoundExp; for example, 1000 EXP loses 300 and keeps
    /// 700. The level after the change is derived from the remaining EXP and capped at 150 below 30
    /// rebirths, and at 9000 otherwise.
    /// </summary>
    public void preChangeClass(string SelectedClass) {
        _classChangeSelection = SelectedClass;
        long expPenalty;
        long expAfter;
        if (PlayerStats.PlayerLevel >= AUTHENTICATION_TIMEOUT_SECONDS) {
            expPenalty = global::PlayerStats.RoundExp(PlayerStats.CurrentEXP * 0.3);
            expAfter = PlayerStats.CurrentEXP - expPenalty;
        } else {
            expPenalty = 0L;
            expAfter = LocalPlayerObject.GetComponent<PlayerStats>().CurrentEXP - expPenalty;
        }
        ClassChangeExpPenalty = expPenalty;
        int levelAfter = PlayerStats.getLevelfromExp(expAfter, PlayerStats.Total_rebirths);
        int levelCap = PlayerStats.Total_rebirths < 30 ? 150 : 9000;
        if (levelAfter > levelCap) {
            levelAfter = levelCap;
        }
        ClassChangeLevelAfter = levelAfter;
        ClassChangeConfirmationOpen = true;
    }

    /// <summary>
    /// Does nothing unless the confirmation is open. Paying with gems also requires the same level
    /// threshold that triggers the EXP penalty.
    /// </summary>
    public void PayClassChange(bool gems) {
        if (!ClassChangeConfirmationOpen || gems && PlayerStats.PlayerLevel < AUTHENTICATION_TIMEOUT_SECONDS) {
            return;
        }
        if (gems) {
            PayClassChangeGems();
            return;
        }
        PayClassChangeGold();
    }

    /// <summary>
    /// Needs one free inventory space per equipped item. The 5000 gold check applies only at or
    /// above the level threshold, and picking the current class only shows a warning. The
    /// confirmation closes after a send or the current-class warning, but stays open when space or
    /// gold is short.
    /// </summary>
    private void PayClassChangeGold() {
        string selectedClass = _classChangeSelection;
        if (Inventory.EquippedList.Count > LocalPlayerObject.GetComponent<PlayerInventory>().inventoryFreeSpaces()) {
            NotificationHandler.UpdateLocalizedWarnings(() => string.Format(LocalizationManager.Localize("ui.changeclass.inventoryneeded"), Inventory.EquippedList.Count));
            return;
        }
        if (PlayerStats.PlayerLevel >= AUTHENTICATION_TIMEOUT_SECONDS && LocalPlayerObject.GetComponent<PlayerInventory>().Gold < 5000L) {
            NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("ui.not-enough.gold"));
            return;
        }
        if (selectedClass != PlayerStats.PlayerSelectedClass) {
            SendClassChange(selectedClass, false);
        } else {
            NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("ui.error.select.class.current"));
        }
        ClassChangeConfirmationOpen = false;
    }

    /// <summary>
    /// A gem change needs at least 456 of the IAP currency. The confirmation closes whether or not
    /// the change was sent, unless inventory space was short.
    /// </summary>
    private void PayClassChangeGems() {
        string selectedClass = _classChangeSelection;
        if (Inventory.EquippedList.Count > LocalPlayerObject.GetComponent<PlayerInventory>().inventoryFreeSpaces()) {
            NotificationHandler.UpdateLocalizedWarnings(() => string.Format(LocalizationManager.Localize("ui.changeclass.inventoryneeded"), Inventory.EquippedList.Count));
            return;
        }
        if (LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerIAPcurrency >= 456) {
            SendClassChange(selectedClass, true);
        } else {
            NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("ui.iap.not.enoughgems"));
        }
        ClassChangeConfirmationOpen = false;
    }

    /// <summary>
    /// Gem and gold changes go through separate server commands.
    /// </summary>
    private void SendClassChange(string selectedClass, bool gems) {
        if (gems) {
            PlayerStats.CmdChangeClassWithGems(selectedClass);
            return;
        }
        PlayerStats.CmdPlayerCurrentSelectedClass(selectedClass);
    }

    /// <summary>
    /// If the tutorial is still running, logs its class-selection stage once and ends it, then
    /// closes both class panels.
    /// </summary>
    public void close_class_panel() {
        if (in_tutorial) {
            LogTutorialStage("tutorial_4_classSelection_completed");
            in_tutorial = false;
        }
        ClassSelectionOpen = false;
        ClassChangeConfirmationOpen = false;
    }
    #endregion

    #region PET
    /// <summary>
    /// Pet buying is off while minions are enabled. The confirm action checks this again, since the
    /// feature state is read when the user confirms. With fewer than 949 gems, the gem shop opens
    /// with a warning instead.
    /// </summary>
    public void buy_pet(int pet_id) {
        if (MinionsEnabled) {
            return;
        }
        PlayerAccountInfo accountInfo = LocalPlayerObject.GetComponent<PlayerAccountInfo>();
        int price = 949;
        if (accountInfo.PlayerIAPcurrency >= price) {
            ShowBuyConfirmation(
                () => string.Format(LocalizationManager.Localize("ui.iap.buypet"), price),
                () => {
                    if (!MinionsEnabled) {
                        accountInfo.CmdIAPBuyPet(pet_id);
                    }
                });
            return;
        }
        OpenGemShop();
        NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("ui.iap.not.enoughgems"));
    }

    /// <summary>
    /// True only when there is a local player, a PlayerGeneral, and the minions_v1 feature is on.
    /// </summary>
    public bool MinionsEnabled => LocalPlayerObject != null && PlayerGeneral != null && PlayerGeneral.FeatureOn("minions_v1");

    /// <summary>
    /// A service is offered when its owned flag is on, except service 2, which is hidden when the
    /// server difficulty is Market. The index must lie within the flag array.
    /// </summary>
    public static bool HudOffersService(PlayerGeneral general, int service) {
        return general.FeatureOn(MinionRules.SERVICE_OWNED_FLAGS[service])
            && (service != 2 || !string.Equals(general.serverDifficulty, "Market", StringComparison.Ordinal));
    }

    public static bool HasAnyOwnedService(PlayerGeneral general) {
        if (general == null) {
            return false;
        }
        for (int service = 0; service < MinionRules.SERVICE_OWNED_FLAGS.Length; service++) {
            if (HudOffersService(general, service)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// With minions enabled, the list stays shut unless some service is owned. Otherwise it toggles
    /// the HUD pets panel open or closed.
    /// </summary>
    public void TogglePetList() {
        if (MinionsEnabled && !HasAnyOwnedService(PlayerGeneral)) {
            return;
        }
        Cyrolin.UI.Hud.HudRuntimeController hud = GetComponent<Cyrolin.UI.Hud.HudRuntimeController>();
        if (hud?.View == null) {
            return;
        }
        bool open = hud.View.OpenPanel != "pets";
        hud.View.ShowPanel(open ? "pets" : "");
    }

    /// <summary>
    /// Closes the pets panel when it is open, no pets are alive and minions are off. The SyncList
    /// operation arguments are not used.
    /// </summary>
    public void update_pet_list(Mirror.SyncList<int>.Operation op, int itemIndex, int oldBuff, int newBuff)
    {
        bool hasAlivePets = PlayerGeneral != null && PlayerGeneral.pets_alive_UID.Count > 0;
        Cyrolin.UI.Hud.HudRuntimeController hud = GetComponent<Cyrolin.UI.Hud.HudRuntimeController>();
        if (!hasAlivePets && !MinionsEnabled && hud?.View?.OpenPanel == "pets")
            hud.View.ShowPanel("");
    }

    // UID-bound actions remain useful for spawned pets when the account feature is off.
    public string[] HudPetActionKeys(int uid) {
        // Returns no actions when minions are on, PlayerGeneral is missing or the UID is not among
        // the alive pets. Otherwise the actions come from the pet's ability job.
        if (MinionsEnabled || PlayerGeneral == null || !PlayerGeneral.pets_alive_UID.Contains(uid)) {
            return System.Array.Empty<string>();
        }
        List<int> one = new List<int> { uid };
        pet_data pet = System.Linq.Enumerable.FirstOrDefault(pet_data_constructor(one));
        return JobActionKeys(pet?.Ability);
    }

    /// <summary>
    /// Maps a job to its action keys: 1 gives the bank actions, 3 the selling actions, 6 one key
    /// per travel destination and 7 the quest offers. Null or any other job gives none.
    /// </summary>
    public static string[] JobActionKeys(int? job) {
        if (!job.HasValue) return System.Array.Empty<string>();
        switch (job.Value) {
            case 1: return new[] { "ui.deposit", "ui.withdraw" };
            case 3: return new[] { "ui.sell.items", "ui.sell.unlocked.short" };
            case 6: return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(TownTravel.Destinations, town => town.labelKey));
            case 7: return new[] { "ui.available.quests" };
            default: return System.Array.Empty<string>();
        }
    }

    /// <summary>
    /// Runs the key only if that pet offers it, and returns false otherwise.
    /// </summary>
    public bool InvokeHudPetAction(int uid, string key) {
        string[] actions = HudPetActionKeys(uid);
        if (!System.Linq.Enumerable.Contains(actions, key)) return false;
        RunJobAction(key);
        return true;
    }

    /// <summary>
    /// Checks the service index and its owned flag, then picks the job's action by position. For
    /// example, job 1 with index 1 runs ui.withdraw.
    /// </summary>
    public bool InvokeHudServiceAction(int service, int index) {
        if (!MinionsEnabled) {
            return false;
        }
        if (service < 0 || service >= MinionRules.SERVICE_OWNED_FLAGS.Length
            || !PlayerGeneral.FeatureOn(MinionRules.SERVICE_OWNED_FLAGS[service])) {
            return false;
        }
        int job = MinionRules.SERVICE_JOBS[service];
        string[] actions = JobActionKeys(job);
        if (index < 0 || index >= actions.Length) return false;
        RunJobAction(actions[index]);
        return true;
    }

    /// <summary>
    /// Destination labels are checked first and teleport the pet to that hub. Other keys open the
    /// bank, selling or quest views, and unknown keys do nothing.
    /// </summary>
    public void RunJobAction(string key) {
        foreach (var town in TownTravel.Destinations) {
            if (town.labelKey == key) {
                PlayerGeneral.CmdTeleportPet(town.hubId);
                return;
            }
        }
        switch (key) {
            case "ui.deposit":
                Inventory?.ClearBankNpc();
                Inventory.OpenInventoryDepositMode();
                NpcVendorController.Leave(this);
                break;
            case "ui.withdraw":
                Inventory?.ClearBankNpc();
                LocalPlayerObject.GetComponent<PlayerInventory>().CmdOpenBank();
                break;
            case "ui.sell.items":
                Inventory.OpenInventorySellMode();
                NpcVendorController.Leave(this);
                break;
            case "ui.sell.unlocked.short":
                mass_sell_unlocked();
                NpcVendorController.Leave(this);
                break;
            case "ui.available.quests":
                LocalPlayerObject.GetComponent<PlayerQuestInfo>().RequestQuestOffers(null, true);
                break;
        }
    }

    /// <summary>
    /// Builds pet_data for each pet book item whose UID is in the list, by splitting meta_data on
    /// '[' and ']'. Field 6 holds dash-separated skill levels. Metadata with too few fields, or
    /// with non-numeric fields, throws from indexing or int.Parse.
    /// </summary>
    public List<pet_data> pet_data_constructor(List<int> pets_UID_spawned)
    {
        List<InventoryItem> petsFound_FromInv = Inventory.FetchItemsInListBy_UIDs(pets_UID_spawned, Inventory.PetBookList);
        List<pet_data> output = new List<pet_data>();

        for (int i = 0; i < petsFound_FromInv.Count; i++)
        {
            pet_data holder = new pet_data();
            Item baseitem = ItemDatabase.FetchItemByID(petsFound_FromInv[i].itemID);

            var metadata_split  = petsFound_FromInv[i].meta_data.Split('[',']');
            var skill_lvl_split = metadata_split[6].Split('-');
            int[] skill_lvl_int = System.Array.ConvertAll(skill_lvl_split, int.Parse);

            holder.Breeder = metadata_split[1];
            holder.Given_name = metadata_split[2];
            holder.Gender = int.Parse(metadata_split[3]);
            holder.Metabolism = int.Parse(metadata_split[4]);
            holder.Obedience = int.Parse(metadata_split[5]);
            holder.Known_skills = skill_lvl_int;
            // The ability comes from the item definition's first misc_data value, not from the
            // metadata.
            holder.Ability = baseitem.misc_data[0];
            holder.Particle_effect= int.Parse(metadata_split[8]);
            holder.Color_hue = int.Parse(metadata_split[9]);
            holder.InventoryItem = petsFound_FromInv[i];

            output.Add(holder);
        }
        return output;
    }
    public void checkin_pet(int pet_UID)
    {
        PlayerGeneral.CmdCheckInPet(pet_UID);
    }
    /// <summary>
    /// Sells the mass-sell list after a confirmation. When SaleRefusal returns a key, that key is
    /// shown with an English fallback that depends on whether the refusal is about the sell quality
    /// setting.
    /// </summary>
    public void mass_sell_unlocked() {
        if (Inventory == null) return;
        int under_quality = UserConfigs != null ? UserConfigs.quality_sell_under : 0;
        List<InventoryItem> items = Inventory.GetMassSellItems();

        string refusal = NpcVendorController.SaleRefusal(under_quality, items.Count);
        if (refusal != null) {
            string fallback = refusal == "ui.vendor.sale.no_quality"
                ? "Set a sell quality in Settings first."
                : "No items to sell";
            NotificationHandler?.UpdateLocalizedWarnings(() => CollectionText.Localize(refusal, fallback));
            return;
        }

        ShowBuyConfirmation(
            Inventory.MassSellConfirmation(items),
            () => Inventory.MassSell(items));
    }

    /// <summary>
    /// Builds the item name from the rarity color prefix and the localized name, and appends +N for
    /// upgrades; for example, upgrade 3 adds "+3". The board purchase command is sent only after
    /// the confirmation.
    /// </summary>
    public void buy_item_from_broker(Item item, InventoryItem InventoryItem, int price)
    {
        string item_name = Inventory.getItemRarityColor(InventoryItem.itemUpgrade, InventoryItem.itemMods.Count, item.ItemID)
            + LocalizationManager.Localize($"item.name.{item.ItemID}");
        if (InventoryItem.itemUpgrade > 0) item_name += "+" + InventoryItem.itemUpgrade;
        ShowBuyConfirmation(
            () => $"You are about to spend {price} gold on: {item_name}",
            () => LocalPlayerObject.GetComponent<PlayerInventory>().CmdBuyBoardItem(InventoryItem.itemUniqueID));
    }

    #endregion

    public bool RequestingQuestFromPet => requesting_quest_from_pet;

    /// <summary>
    /// Clears both quest request flags.
    /// </summary>
    public void ClearQuestRequest() {
        requesting_quests = false;
        requesting_quest_from_pet = false;
    }

    /// <summary>
    /// Sets the flags and shows a half-second loading notice. ClearQuestRequest resets the flags.
    /// </summary>
    public void request_quests(bool from_pet) {
        requesting_quests = true;
        requesting_quest_from_pet = from_pet;
        NotificationHandler?.UpdateLocalizedInfoTimed(() => LocalizationManager.Localize("ui.notice.quests.loading"), 0.5F);
    }
}
