/*
 * Client-side part of the player object that rebuilds achievement progress from a server string
 * and makes sure a usable world camera exists. It also turns server chat notices with arguments
 * into localized chat lines, notification toasts and quest-panel warnings. Other members show a
 * deferred stat-point refund toast, expire pending party item announcements and hide indicators.
 */
using Mirror;
using UnityEngine;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;
using Assets.SimpleLocalization;
using System;
using UnityEngine.UI;
using UnityEngine.Profiling;

public partial class PlayerGeneral : NetworkBehaviour {

    // The server reports account achievement progress on load; character
    // advances arrive as packets.
    private void ParseAchievementProgress(string progress) {
        // Every defined achievement is reseeded with fresh data first, so achievements missing
        // from the string keep their defaults.
        AchievementProgress.Clear();
        foreach (var entry in AchievementDefinitions.All)
            AchievementProgress[entry.Key] =
                new ClientAchievementData(entry.Value);

        if (!string.IsNullOrEmpty(progress) && progress != "empty") {
            // Entries look like "[5;120;2]" or "[5;120;2;date]", which gives id 5, progress 120
            // and tier 2. Splitting on both brackets with RemoveEmptyEntries drops the empty
            // pieces between "][".
            string[] entries = progress.Split(new char[] { '[', ']' },
                StringSplitOptions.RemoveEmptyEntries);
            foreach (string entryString in entries) {
                if (string.IsNullOrWhiteSpace(entryString)) continue;
                string[] parts = entryString.Split(';');
                // Entries with fewer than three fields are skipped without logging.
                if (parts.Length >= 3) {
                    // A bad number only logs and skips this entry; the entries already applied and
                    // those after it still count.
                    try {
                        int id = int.Parse(parts[0].Trim());
                        long val = long.Parse(parts[1].Trim());
                        int tier = int.Parse(parts[2].Trim());
                        DateTime? uAt = null;
                        // A missing or unparseable date leaves unlockedAt null and does not reject
                        // the entry.
                        if (parts.Length > 3 &&
                            !string.IsNullOrWhiteSpace(parts[3]) &&
                            DateTime.TryParse(parts[3].Trim(), out var d)) {
                            uAt = d;
                        }

                        // Ids with no definition are ignored, because only seeded keys are
                        // updated.
                        if (AchievementProgress.TryGetValue(id,
                                out var data)) {
                            data.progress = val;
                            data.currentTier = tier;
                            data.unlockedAt = uAt;
                        }
                    } catch (Exception e) {
                        Debug.LogError(
                            "[Achievements] Error parsing progress entry: " +
                            entryString + " - " + e.Message);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns an enabled camera that is not an Other Hero camera: the tracked one, switched on if
    /// needed, or else a newly built one.
    /// </summary>
    private Camera EnsureWorldCamera() {
        var cam = ObjectHelper.GetTrackedMainCamera(this);
        // A tracked Other Hero camera can linger; drop it and re-resolve.
        if (global::ObjectHelper.IsOtherHeroCamera(cam, this)) {
            ObjectHelper.MainCamera = null;
            cam = ObjectHelper.GetTrackedMainCamera(this);
        }
        // Re-resolving can still yield an Other Hero camera; it is then passed over and a fresh
        // camera is built below.
        if (cam != null && !global::ObjectHelper.IsOtherHeroCamera(cam, this)) {
            if (cam.isActiveAndEnabled) return cam;

            // Off at world entry: switch it on.
            cam.gameObject.SetActive(true);
            cam.enabled = true;
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][PlayerGeneral][EnsureWorldCamera] world camera was off at world entry; switched on");
            return cam;
        }

        // Fallback camera is orthographic with a transparent clear and sits 10 units behind the
        // player. It draws only what lies 8 to 15 units ahead of it.
        var camObj = new GameObject("Main Camera") {
            tag = "MainCamera",
            layer = 16,
        };
        camObj.transform.SetParent(transform, false);
        camObj.transform.localPosition = new Vector3(0, 0, -10);
        cam = camObj.AddComponent<Camera>();
        cam.orthographic = true;
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = new Color(0, 0, 0, 0);
        cam.depth = -1;
        cam.nearClipPlane = 8;
        cam.farClipPlane = 15;
        cam.cullingMask = WORLD_CAMERA_MASK;
        camObj.AddComponent<AudioListener>();
        camObj.AddComponent<PlayerCam>();
        // Registering it means later tracked-camera lookups find this camera instead of building
        // another.
        ObjectHelper.MainCamera = cam;

        Debug.LogWarning($"[WARNING][{gameObject.scene.name}][PlayerGeneral][EnsureWorldCamera] no world camera at world entry; built a new one");
        return cam;
    }

    /// <summary>Resolve one chat notice argument: $$key is localized,
    /// #title:ID becomes the title's name; anything else displays verbatim.</summary>
    public static string ChatArgument(string value) {
        if (value == null) return null;
        // "$$menu.ok" localizes "menu.ok"; "#title:12" gives the name of title 12. "#title:abc"
        // fails the parse and is returned unchanged.
        if (value.StartsWith("$$"))
            return LocalizationManager.Localize(value.Substring(2));
        if (value.StartsWith("#title:") &&
            int.TryParse(value.Substring(7), out var titleId))
            return TitleCollectionText.Name(
                global::TitleDefinitions.GetTitle(titleId));
        return value;
    }

    /// Format a chat notice: every argument passes ChatArgument and
    /// the template formats with them.
    internal static string FormatChatNoticeVars(string key, string[] vars) {
        // Null vars become an empty array, so the template is formatted with no arguments.
        string[] resolved = vars == null
            ? Array.Empty<string>()
            : Array.ConvertAll(vars, ChatArgument);
        // The week range is built from the raw vars[0], not from its resolved form.
        if (key == "server.quest_ladder.win" && resolved.Length > 0)
            resolved[0] = QuestLadder.FormatWeekRange(
                vars[0], LocalizationManager.Language);
        return string.Format(LocalizationManager.Localize(key), resolved);
    }

    /// <summary>
    /// For these keys only ChatNoticeVarsReceived subscribers see the notice; delivery stops before
    /// chat and toasts.
    /// </summary>
    public static bool ConsumesNoticeVars(string key) {
        return key == "server.bundle.done"
            || key == "server.bundle.stopped";
    }

    public bool WorldKnowsChatSilence {
        get { return FeatureOn(CHAT_SILENCE_CAPABILITY); }
    }

    internal void DeliverChatNoticeVars(string msg, string[] vars) {
        // This notice is dropped before any subscriber or display sees it.
        if (msg == "server.quest.kill_too_weak") return;
        if (msg == "server.sub.info") {
            VipLoginLine.Show(ObjectHelper.IRC_engine, vars);
            return;
        }
        // Fires before the consume check, so subscribers get every notice except the two handled
        // above.
        ChatNoticeVarsReceived?.Invoke(msg, vars);
        if (ConsumesNoticeVars(msg)) return;
        string messageKey = msg;                  // capture before the rebind
        string[] messageArguments = vars;         // capture before the rebind
        // Each call re-formats, so later consumers get text in the language current when they
        // invoke it.
        Func<string> messageValue = () =>
            FormatChatNoticeVars(messageKey, messageArguments);
        msg = NpcVendorView.LocalDates(messageValue());
        string noticeKey =
            UIWarningsHandlers.NoticeSuppressionKey(messageKey, messageArguments);
        // The chat line is withheld only for a rate-limited or attack-refusal notice whose
        // suppression key the handler reports as suppressed.
        if (!((UIWarningsHandlers.IsRateLimitedNotice(messageKey)
               || UIWarningsHandlers.IsAttackRefusalNotice(messageKey))
              && ObjectHelper.NotificationHandler != null
              && ObjectHelper.NotificationHandler.IsNoticeSuppressed(noticeKey)))
            ObjectHelper.IRC_engine.injectChat_text(msg, "System", "system");
        // A temp ban is also recorded as a sign-in refusal and stays up 30 seconds. Other notices
        // last 3 seconds under their suppression key.
        if (messageKey == "server.account.tempbanfor") {
            ObjectHelper._ServerNetworkManager?
                .NoteSignInRefusal(messageKey, messageValue);
            ObjectHelper.NotificationHandler.UpdateServerNotice(
                messageKey, messageValue, 30f);
        }
        else
            ObjectHelper.NotificationHandler.UpdateServerNoticeWithSuppressionKey(
                messageKey, noticeKey, messageValue, 3f);
        // The quest panel may be missing, so the warning is null-guarded.
        QuestsPanelController.Find(ObjectHelper)
            ?.Warning(messageKey, messageValue);
    }

    public event Action<string> ChatNoticeReceived;
    /// <summary>
    /// Raised with the raw key and the unresolved arguments.
    /// </summary>
    public event Action<string, string[]> ChatNoticeVarsReceived;

    /// <summary>Show the deferred stat-point refund toast once the world is ready.</summary>
    internal void TryShowPendingStatPointRefund() {
        // Each guard leaves the refund pending for a later call. It is cleared only after showing,
        // so the toast appears once.
        if (_pendingStatPointRefund == null) return;
        if (!server_load_finish) return;
        if (!ObjectHelper.WorldReadyForReturningHeroUpdate) return;
        if (FrontDoorLoad.Get(ObjectHelper).Visible) return;
        ObjectHelper.NotificationHandler.UpdateLocalizedInfo(_pendingStatPointRefund);
        _pendingStatPointRefund = null;
    }

    /// <summary>
    /// Entries older than 30 seconds by Time.time are evicted. Keys are gathered first because
    /// removing from a dictionary while enumerating it throws.
    /// </summary>
    private void PrunePendingPartyAnnounceItems() {
        List<int> staleItemUniqueIDs = null;
        foreach (var pair in _pendingPartyAnnounceItems) {
            if (Time.time - pair.Value.Item2 <= 30f) continue;
            // The list is allocated only when something is stale.
            staleItemUniqueIDs ??= new List<int>();
            staleItemUniqueIDs.Add(pair.Key);
        }

        if (staleItemUniqueIDs == null) return;
        for (int i = 0; i < staleItemUniqueIDs.Count; i++) {
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][PlayerGeneral][PrunePendingPartyAnnounceItems] Evicting stale pending announce for itemUniqueID={staleItemUniqueIDs[i]} — result never arrived");
            _pendingPartyAnnounceItems.Remove(staleItemUniqueIDs[i]);
        }
    }


    /// <summary>
    /// Deactivates every indicator but keeps them in the list.
    /// </summary>
    void HideIndicator() {
        foreach (GameObject element in activeIndicators) {
            element.SetActive(false);
        }
    }

}
