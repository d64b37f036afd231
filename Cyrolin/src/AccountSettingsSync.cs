/*
 * Keeps the player's settings in step with a login-server account after a Firebase sign-in. It
 * first fetches the stored settings and applies them only on a device with no local choices, then
 * uploads local changes whenever their fingerprint differs from the last synced baseline. All
 * state is static and shared; a session generation counter, bumped by ResetSession, lets
 * coroutines and request callbacks see that their session was replaced and drop their results.
 * Uploads are refused until a fetch completes. A poll loop refreshes the cached ID token, retries
 * the defaults notice and tries throttled uploads, while pause, quit and sign-out flush at once
 * with the cached token.
 */
using System;
using System.Collections;
using UnityEngine;

public static class AccountSettingsSync
{
    /// <summary>
    /// Appended to the login server endpoint after its trailing slashes are trimmed, so the joined
    /// URL has a single slash.
    /// </summary>
    public const string Path = "/auth/settings.php";
    /// <summary>
    /// Cooldown for unforced saves, measured in Time.realtimeSinceStartup seconds against
    /// lastUploadAt.
    /// </summary>
    public const float MinUploadIntervalSeconds = 180f;
    public const float PollIntervalSeconds = 30f;
    /// <summary>
    /// Used both as the UnityWebRequest timeout and as the deadline for waiting on the ID token
    /// task.
    /// </summary>
    public const int RequestTimeoutSeconds = 15;
    /// <summary>
    /// PlayerPrefs entry holding the defaults revision the player has acknowledged; a stored value
    /// below DefaultsRevision means the notice still has to be handled.
    /// </summary>
    public const string DefaultsSeenKey = "settings.account.defaults-seen";
    public const int DefaultsRevision = 1;

    /// <summary>
    /// Each coroutine and request callback captures this value at start and discards its result
    /// once ResetSession has incremented it.
    /// </summary>
    private static int sessionGeneration;
    private static string fetchedUid;
    private static bool initialSyncComplete;
    private static bool defaultsNoticePending;
    private static bool fetchInFlight;
    private static bool uploadInFlight;
    /// <summary>
    /// Null after a reset until a fetch or upload sets it, so the first comparison with a real
    /// fingerprint counts as a change.
    /// </summary>
    private static string lastSyncedFingerprint;
    /// <summary>
    /// Negative infinity makes now - lastUploadAt infinite, so the first unforced save always
    /// passes the cooldown.
    /// </summary>
    private static float lastUploadAt = float.NegativeInfinity;
    /// <summary>
    /// Filled by fetch, upload and poll; TryFlushImmediate sends nothing while it is empty.
    /// </summary>
    private static string cachedIdToken;
    private static Action<string, string> postOverrideForTest;

    /// <summary>
    /// Wire formats serialized by JsonUtility; the field names are the JSON keys the server sees.
    /// </summary>
    [Serializable]
    private struct ReadRequest
    {
        public string id_token;
        public string action;
    }

    [Serializable]
    private struct ReadReply
    {
        /// <summary>
        /// settings carries the exported settings text later passed to SettingsFile.Read.
        /// </summary>
        public bool ok;
        public bool has_settings;
        public string updated_at;
        public string settings;
        public string error;
    }

    [Serializable]
    private struct SaveRequest
    {
        public string id_token;
        public string action;
        public string settings;
    }

    [Serializable]
    private struct SaveReply
    {
        public bool ok;
        public string error;
    }

    public static void OnSignedIn(ObjectHelper helper)
    {
        if (helper == null || helper.UserConfigs == null)
        {
            return;
        }

        // Server sync needs a Firebase login and a configured endpoint; other logins still reset
        // the session and handle the defaults notice.
        bool server = helper.login_method_used == ObjectHelper.login_type.firebase
            && !string.IsNullOrEmpty(helper._endpoint_LoginServer);
        string uid = server ? FirebaseAuthService.CurrentUid : null;
        if (!string.IsNullOrEmpty(uid) && uid == fetchedUid && (initialSyncComplete || fetchInFlight))
        {
            // The same account is already synced or being fetched; avoid a duplicate fetch.
            return;
        }

        // Clears the previous account's baseline, token and flags before anything for the new
        // account starts.
        ResetSession();
        // A player with existing local choices gets the defaults notice now, without waiting for
        // the server.
        if (PlayerPrefs.GetInt(DefaultsSeenKey, 0) < DefaultsRevision && SettingsFile.HasLocalChoices(helper.UserConfigs))
        {
            MarkDefaultsSeen(helper, false);
        }

        if (!server)
        {
            return;
        }

        fetchedUid = uid;
        // Set before the coroutine starts so a repeated sign-in for the same uid returns early
        // above.
        fetchInFlight = true;
        helper.StartCoroutine(FetchRoutine(helper, helper.UserConfigs));
    }

    public static IEnumerator PollLoop(UserConfigs owner)
    {
        // One wait object is reused for every iteration; real time keeps polling going when
        // timeScale is zero.
        WaitForSecondsRealtime wait = new WaitForSecondsRealtime(PollIntervalSeconds);
        while (owner != null)
        {
            yield return wait;
            if (owner == null)
            {
                yield break;
            }

            if (defaultsNoticePending)
            {
                MarkDefaultsSeen(owner.ObjectHelper, false);
            }

            // Keep the session token fresh after the first fetch so that immediate flushes can use it;
            // a refresh failure keeps the previously cached token.
            if (initialSyncComplete && !uploadInFlight
                && owner.ObjectHelper != null
                && owner.ObjectHelper.login_method_used == ObjectHelper.login_type.firebase)
            {
                // Captured so a sign-out during the token wait does not store the old account's
                // token.
                int session = sessionGeneration;
                string token = null;
                yield return GetIdTokenRoutine(value => token = value);
                if (session == sessionGeneration && owner != null
                    && initialSyncComplete && !string.IsNullOrEmpty(token))
                {
                    cachedIdToken = token;
                }
            }

            // Unforced, so the 180-second cooldown applies.
            TryUploadIfDue(owner, false);
        }
    }

    // Starts one save only when a completed account fetch established a baseline, no save is already active, the
    // setting changed, and the 180-second cooldown allows it or the save is forced.
    public static void TryUploadIfDue(UserConfigs owner, bool force)
    {
        // Same server conditions as OnSignedIn; without them no save is attempted.
        if (owner == null || owner.ObjectHelper == null
            || owner.ObjectHelper.login_method_used != ObjectHelper.login_type.firebase
            || string.IsNullOrEmpty(owner.ObjectHelper._endpoint_LoginServer))
        {
            return;
        }
        if (!ShouldUpload(owner, Time.realtimeSinceStartup, force, out string fingerprint))
        {
            return;
        }

        // Set before the coroutine starts so ShouldUpload refuses overlapping saves; UploadRoutine
        // clears it only if the session is unchanged.
        uploadInFlight = true;
        owner.ObjectHelper.StartCoroutine(UploadRoutine(owner.ObjectHelper, owner, fingerprint));
    }

    // Pause can become a suspended process. Use the already observed token synchronously when available and keep the
    // ordinary save as a fallback otherwise.
    public static void FlushOnPause(UserConfigs owner)
    {
        if (owner == null || owner.ObjectHelper == null)
        {
            return;
        }
        if (!string.IsNullOrEmpty(cachedIdToken))
        {
            TryFlushImmediate(owner.ObjectHelper, owner);
            return;
        }
        // Without a cached token, the forced coroutine save still needs a token refresh before it
        // can send.
        TryUploadIfDue(owner, true);
    }

    public static void FlushOnQuit(UserConfigs owner)
    {
        if (owner == null || owner.ObjectHelper == null)
        {
            return;
        }
        // Only the immediate path is tried, so with no cached token nothing is sent.
        TryFlushImmediate(owner.ObjectHelper, owner);
    }

    // Final signed-out save, sent immediately without awaiting a token refresh or a later coroutine frame.
    public static void FlushOnSignOut(ObjectHelper helper)
    {
        try
        {
            if (helper != null)
            {
                TryFlushImmediate(helper, helper.UserConfigs);
            }
        }
        finally
        {
            // Runs even if the flush throws, so the next account starts with clean state.
            ResetSession();
        }
    }

    /// <summary>
    /// Returns true when a save was sent or handed to the test override; the result does not say
    /// whether the server accepted it.
    /// </summary>
    private static bool TryFlushImmediate(ObjectHelper helper, UserConfigs owner)
    {
        if (helper == null || owner == null || helper.login_method_used != ObjectHelper.login_type.firebase
            || string.IsNullOrEmpty(helper._endpoint_LoginServer) || string.IsNullOrEmpty(cachedIdToken))
        {
            return false;
        }

        float now = Time.realtimeSinceStartup;
        // Forced, so the cooldown is skipped, but an unchanged fingerprint, an unfinished fetch or
        // an active upload still blocks the save.
        if (!ShouldUpload(owner, now, true, out string fingerprint))
        {
            return false;
        }
        string exported = SettingsFile.Export(owner);
        // Exports longer than 524288 characters are not sent, matching the limit in UploadRoutine.
        if (string.IsNullOrEmpty(exported) || exported.Length > 524288)
        {
            return false;
        }

        string url = helper._endpoint_LoginServer.TrimEnd('/') + Path;
        string body = JsonUtility.ToJson(new SaveRequest
        {
            id_token = cachedIdToken,
            action = "save",
            settings = exported
        });
        // Kept so the failure callback can roll back the baseline MarkUploaded is about to
        // overwrite.
        string previousFingerprint = lastSyncedFingerprint;
        float previousUploadAt = lastUploadAt;
        // Treat the immediate request as synced; a failed request restores the previous baseline so a later
        // save can resend it.
        MarkUploaded(fingerprint, now);
        // The test override receives the URL and body; the baseline stays marked as uploaded.
        if (postOverrideForTest != null)
        {
            postOverrideForTest(url, body);
            return true;
        }

        int session = sessionGeneration;
        var request = CreateJsonPost(url, body);
        request.SendWebRequest().completed += _ =>
        {
            try
            {
                // Rolls back only if the session is the same, the request failed, and no later
                // upload has already replaced this fingerprint.
                if (session != sessionGeneration || request.result == UnityEngine.Networking.UnityWebRequest.Result.Success
                    || lastSyncedFingerprint != fingerprint)
                {
                    return;
                }
                // The write failed: restore the previous baseline and comparison time.
                lastSyncedFingerprint = previousFingerprint;
                lastUploadAt = previousUploadAt;
            }
            finally
            {
                // Disposed here because the request must outlive this method, so it cannot sit in
                // a using block.
                request.Dispose();
            }
        };
        return true;
    }

    public static void ResetSession()
    {
        // Invalidates every running coroutine and pending callback from the previous session.
        sessionGeneration++;
        fetchedUid = null;
        initialSyncComplete = false;
        defaultsNoticePending = false;
        fetchInFlight = false;
        uploadInFlight = false;
        lastSyncedFingerprint = null;
        lastUploadAt = float.NegativeInfinity;
        cachedIdToken = null;
        // The test override is cleared too, so it only lasts until the next reset.
        postOverrideForTest = null;
    }

    /// <summary>
    /// Simulates a completed fetch so ShouldUpload and the flush paths can run without the network.
    /// </summary>
    public static void BeginSessionForTest(string uid, string initialFingerprint, string idToken = null)
    {
        ResetSession();
        fetchedUid = uid;
        initialSyncComplete = true;
        lastSyncedFingerprint = initialFingerprint;
        cachedIdToken = idToken;
    }

    public static void SetPostOverrideForTest(Action<string, string> postOverride)
    {
        postOverrideForTest = postOverride;
    }

    /// <summary>
    /// Example: lastUploadAt 100 and now 250 gives 150, below 180, so it refuses unless forced; at
    /// now 280 it allows. fingerprint stays null when refused before it is computed.
    /// </summary>
    public static bool ShouldUpload(UserConfigs owner, float now, bool force, out string fingerprint)
    {
        fingerprint = null;
        if (owner == null || !initialSyncComplete || uploadInFlight)
        {
            return false;
        }

        fingerprint = SettingsFile.Fingerprint(owner);
        if (fingerprint == lastSyncedFingerprint)
        {
            return false;
        }
        return force || (now - lastUploadAt) >= MinUploadIntervalSeconds;
    }

    public static void MarkUploaded(string fingerprint, float now)
    {
        lastSyncedFingerprint = fingerprint;
        lastUploadAt = now;
    }

    private static void ApplyOrPromptRemote(UserConfigs owner, string remoteJson, bool freshDevice)
    {
        SettingsFile.Error readError = SettingsFile.Read(remoteJson, owner, out SettingsFile.Plan plan);
        if (readError != SettingsFile.Error.None || plan == null)
        {
            Debug.LogWarning($"[WARNING][AccountSettingsSync][Read] Ignored invalid account settings: {readError}");
            return;
        }

        // Remote already matches local, so the local fingerprint becomes the baseline and no echo
        // upload follows.
        if (plan.Changes == 0)
        {
            lastSyncedFingerprint = SettingsFile.Fingerprint(owner);
            return;
        }
        // On a device with local choices the remote differences are not applied and the baseline
        // is left as is, so the next due save sends the local values.
        if (!freshDevice)
        {
            return;
        }

        SettingsFile.Apply(plan, owner);
        // The baseline equals the state just applied, so the applied values are not uploaded back.
        lastSyncedFingerprint = SettingsFile.Fingerprint(owner);
        if (SettingsPanelController.Instance != null)
        {
            // Refreshes an open settings view so it shows the applied values.
            SettingsPanelController.Instance.View?.Refresh();
        }
    }

    private static SharedPopupController.Content DefaultsNotice()
    {
        // Single-button popup whose detail names the two volume settings.
        SharedPopupController.Content content = new SharedPopupController.Content();
        content.Title = ArmoryLocalizationHelper.LocalizeWithFallback("ui.game_menu.Configurations.name", "Settings");
        content.Message = ArmoryLocalizationHelper.LocalizeWithFallback(
            "ui.settings.account.defaults.message", "Some settings changed with this update");
        content.Detail = SettingsCopy.Text("Music volume") + " · " + SettingsCopy.Text("Effects volume") + "\n"
            + ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.account.defaults.detail", "See Settings");
        content.Confirm = ArmoryLocalizationHelper.LocalizeWithFallback("ui.popup.ok", "OK");
        content.ConfirmFirst = true;
        content.SingleAction = true;
        return content;
    }

    public static void CompleteFetch(ObjectHelper helper, UserConfigs owner, bool hasSettings, string remoteJson,
        Func<bool> showNoticeForTest = null)
    {
        if (owner == null)
        {
            return;
        }

        // Read before anything can update it, so the fresh-device check sees the stored state.
        int priorSeenRevision = PlayerPrefs.GetInt(DefaultsSeenKey, 0);
        // A fresh device has never acknowledged defaults and has no local choices.
        bool freshDevice = priorSeenRevision == 0 && !SettingsFile.HasLocalChoices(owner);
        // Fresh-device server values are installed before the defaults notice is handled.
        if (hasSettings && !string.IsNullOrEmpty(remoteJson))
        {
            ApplyOrPromptRemote(owner, remoteJson, freshDevice);
        }
        // Set even when the remote settings are missing or invalid, which enables uploads for this
        // session.
        initialSyncComplete = true;

        if (priorSeenRevision < DefaultsRevision)
        {
            MarkDefaultsSeen(helper, freshDevice, showNoticeForTest);
        }
    }

    private static void MarkDefaultsSeen(ObjectHelper helper, bool freshDevice, Func<bool> showNoticeForTest = null)
    {
        // A fresh device skips the notice and records the revision; otherwise the notice stays
        // pending if it could not be shown.
        defaultsNoticePending = !freshDevice
            && !(showNoticeForTest != null ? showNoticeForTest() : TryShowDefaultsNotice(helper));
        if (defaultsNoticePending)
        {
            // The notice could not be shown yet; the next poll retries it.
            return;
        }
        // Persisted so the notice is not handled again on later sign-ins for this revision.
        PlayerPrefs.SetInt(DefaultsSeenKey, DefaultsRevision);
        PlayerPrefs.Save();
    }

    private static bool TryShowDefaultsNotice(ObjectHelper helper)
    {
        SharedPopupController popup = helper != null ? helper.GetComponent<SharedPopupController>() : null;
        // Needs a popup component with a panel that is not already showing.
        return popup != null && popup.Root?.panel != null && !popup.IsShown
            && SharedPopupController.Show(helper, DefaultsNotice);
    }

    private static IEnumerator FetchRoutine(ObjectHelper helper, UserConfigs owner)
    {
        int session = sessionGeneration;
        string idToken = null;
        try
        {
            // The token wait can span many frames, during which the session may be reset.
            yield return GetIdTokenRoutine(value => idToken = value);
            if (session != sessionGeneration || string.IsNullOrEmpty(idToken) || helper == null || owner == null)
            {
                yield break;
            }
            // Cache the token so later immediate flushes can use it.
            cachedIdToken = idToken;

            string body = JsonUtility.ToJson(new ReadRequest
            {
                id_token = idToken,
                action = "read"
            });
            using (var request = CreateJsonPost(helper._endpoint_LoginServer.TrimEnd('/') + Path, body))
            {
                yield return request.SendWebRequest();
                // A failure leaves initialSyncComplete false, so uploads stay blocked until
                // another sign-in fetches again.
                if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning($"[WARNING][AccountSettingsSync][Fetch] request failed: {request.result} HTTP {request.responseCode}");
                    yield break;
                }
                ReadReply reply;
                try
                {
                    // JsonUtility throws ArgumentException on malformed JSON, and the fetch is
                    // then dropped without a log.
                    reply = JsonUtility.FromJson<ReadReply>(request.downloadHandler.text);
                }
                catch (ArgumentException)
                {
                    yield break;
                }
                if (!reply.ok)
                {
                    Debug.LogWarning($"[WARNING][AccountSettingsSync][Fetch] refused: {reply.error}");
                    yield break;
                }

                // Checked again because the session may have been reset while the request was
                // pending.
                if (session != sessionGeneration)
                {
                    yield break;
                }
                CompleteFetch(helper, owner, reply.has_settings, reply.settings);
                // Uploads local changes right away if they already differ from the new baseline,
                // subject to the cooldown.
                TryUploadIfDue(owner, false);
            }
        }
        finally
        {
            // After a reset the flag belongs to the new session and is left alone.
            if (session == sessionGeneration)
            {
                fetchInFlight = false;
            }
        }
    }

    private static IEnumerator UploadRoutine(ObjectHelper helper, UserConfigs owner, string fingerprint)
    {
        int session = sessionGeneration;
        SaveReply reply;
        try
        {
            // The text is exported before the token wait, while the fingerprint passed in was
            // computed in ShouldUpload.
            string exported = SettingsFile.Export(owner);
            if (string.IsNullOrEmpty(exported) || exported.Length > 524288)
            {
                yield break;
            }

            string idToken = null;
            yield return GetIdTokenRoutine(value => idToken = value);
            if (session != sessionGeneration || string.IsNullOrEmpty(idToken) || helper == null || owner == null)
            {
                yield break;
            }
            cachedIdToken = idToken;

            string body = JsonUtility.ToJson(new SaveRequest
            {
                id_token = idToken,
                action = "save",
                settings = exported
            });
            using (var request = CreateJsonPost(helper._endpoint_LoginServer.TrimEnd('/') + Path, body))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning($"[WARNING][AccountSettingsSync][Upload] request failed: {request.result} HTTP {request.responseCode}");
                    yield break;
                }
                try
                {
                    reply = JsonUtility.FromJson<SaveReply>(request.downloadHandler.text);
                }
                catch (ArgumentException)
                {
                    yield break;
                }

                if (session != sessionGeneration)
                {
                    yield break;
                }
                // A refusal leaves the baseline untouched so the change is retried later.
                if (reply.ok)
                {
                    // Stamped with the completion time, so the cooldown counts from when the
                    // server accepted the save.
                    MarkUploaded(fingerprint, Time.realtimeSinceStartup);
                }
                else
                {
                    Debug.LogWarning($"[WARNING][AccountSettingsSync][Upload] refused: {reply.error}");
                }
            }
        }
        finally
        {
            // Only the current session's flag is cleared; ResetSession already cleared it for a
            // replaced one.
            if (session == sessionGeneration)
            {
                uploadInFlight = false;
            }
        }
    }

    private static IEnumerator GetIdTokenRoutine(Action<string> done)
    {
        var task = FirebaseAuthService.GetIdTokenAsync(false);
        FirebaseAuthService.Observe(task);
        // Polls once per frame for up to 15 seconds of real time.
        float deadline = Time.realtimeSinceStartup + RequestTimeoutSeconds;
        while (!task.IsCompleted && Time.realtimeSinceStartup < deadline)
        {
            yield return null;
        }
        // A timeout, fault or cancellation reports null, which every caller treats as a reason to
        // stop.
        if (!task.IsCompleted || task.IsFaulted || task.IsCanceled)
        {
            done(null);
            yield break;
        }
        done(task.Result);
    }

    /// <summary>
    /// The caller owns the returned request and must dispose it.
    /// </summary>
    private static UnityEngine.Networking.UnityWebRequest CreateJsonPost(string url, string body)
    {
        var request = new UnityEngine.Networking.UnityWebRequest(
            url,
            UnityEngine.Networking.UnityWebRequest.kHttpVerbPOST,
            new UnityEngine.Networking.DownloadHandlerBuffer(),
            new UnityEngine.Networking.UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body)));
        request.SetRequestHeader("Content-Type", "application/json");
        // Timeout in whole seconds.
        request.timeout = RequestTimeoutSeconds;
        return request;
    }
}
