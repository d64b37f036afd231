/*
 * Client side of the server-to-owner RPCs: it handles achievement unlocks, daily login state,
 * instance reward choices, instance handoff, world-load completion, and server notices routed to
 * chat and the notification banner. Daily login values are written into _dailyLoginData before any
 * UI is queued, so the windows read current data. The reward list arrives as bytes and is rebuilt
 * through a type-restricting binder, and the pick goes back through CmdInstanceSelectReward.
 * TargetLoadFinish sets server_load_finish, which the notice handlers read to decide whether a
 * notice counts as a sign-in refusal.
 */
using Assets.SimpleLocalization;
using Mirror;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using TMPro;
using UnityEngine.Purchasing;

public partial class PlayerGeneral : NetworkBehaviour
{
    // MARK: PLAYER_TO_CLIENT_LOGIC_SECTION

    [TargetRpc]
    public void TargetAchievementUnlocked(NetworkConnection target, int achievementID, int tier, bool isGuild)
    {
        // Guild unlocks come from the definition registry rather than the personal progress cache,
        // so a temporary ClientAchievementData is built only to feed the notification.
        if (isGuild)
        {
            // Guild achievement unlocked
            var definition = AchievementDefinitions.GetGuildAchievement(achievementID);
            // An unknown guild ID is logged and dropped, and no notification is shown.
            if (definition == null)
            {
                Debug.LogWarning($"[WARNING][PlayerGeneral][TargetAchievementUnlocked] Guild achievement ID {achievementID} not found in registry");
                return;
            }

            // Show guild achievement unlock notification
            if (ObjectHelper.AchievementNotificationController != null)
            {
                // Create a temporary ClientAchievementData for notification display
                var notificationData = new ClientAchievementData(definition);
                // Tier and unlock time go on the temporary copy only; the time is the client's
                // current UTC clock, not a server timestamp.
                notificationData.currentTier = tier;
                notificationData.unlockedAt = DateTime.UtcNow;

                // The guild path passes the built data object and the flag true, while the
                // personal path below uses the ID-based overload.
                ObjectHelper.AchievementNotificationController.ShowUnlockNotification(notificationData, tier, true);
            }
        }
        else
        {
            // Personal achievement unlocked - update local cache and show notification
            if (AchievementProgress.TryGetValue(achievementID, out ClientAchievementData clientData))
            {
                // The cached entry is changed in place. An ID missing from AchievementProgress is
                // ignored, so it gets no notification and no panel refresh.
                clientData.currentTier = tier;
                // unlockedAt is only set on the first unlock, so a later tier upgrade keeps the
                // original unlock time.
                if (!clientData.unlockedAt.HasValue)
                {
                    clientData.unlockedAt = DateTime.UtcNow;
                }

                // Show notification
                if (ObjectHelper.AchievementNotificationController != null)
                {
                    ObjectHelper.AchievementNotificationController.ShowUnlockNotification(achievementID, tier);
                }

                // Refresh UI
                if (ObjectHelper.AchievementPanelController != null)
                {
                    // The panel is told after the cache update, so it sees the new tier.
                    ObjectHelper.AchievementPanelController.OnAchievementUnlocked(achievementID, tier);
                }
            }
        }
    }

    /// <summary>
    /// Only the week, streak, milestone and reward-set values persist in _dailyLoginData.
    /// claimedWeekDay, vipTier and the streak-loss flags reach the UI only through the queued
    /// callbacks.
    /// </summary>
    [TargetRpc]
    public void TargetDailyLoginReward(NetworkConnection target, int claimedWeekDay, int currentWeekDay, int totalWeeksCompleted, int consecutiveStreak, int totalStreakDays, int streakMilestoneClaimed, bool milestone1Claimed, bool milestone2Claimed, bool milestone3Claimed, int vipTier, bool streakLost, bool streakProtectionUsed, bool streakCycleComplete, int previousStreak, bool shouldShowUI, int activeRewardSetId)
    {
        // The cache is written first and unconditionally, so it stays current even when no UI
        // exists.
        _dailyLoginData.currentWeekDay = currentWeekDay;
        _dailyLoginData.totalWeeksCompleted = totalWeeksCompleted;
        _dailyLoginData.consecutiveStreak = consecutiveStreak;
        _dailyLoginData.totalStreakDays = totalStreakDays;
        _dailyLoginData.streakMilestone1Claimed = milestone1Claimed;
        _dailyLoginData.streakMilestone2Claimed = milestone2Claimed;
        _dailyLoginData.streakMilestone3Claimed = milestone3Claimed;
        _dailyLoginData.activeRewardSetId = activeRewardSetId;

        DailyLoginUIController dailyUI = this.ObjectHelper.DailyLoginUI;
        // With a UI and shouldShowUI set, two deferred builders are queued: one opens the full
        // claim window and one yields the notice text. Both capture this call's arguments.
        if (dailyUI != null && shouldShowUI)
        {
            dailyUI.QueueRewardWindow(
                this,
                () => dailyUI.ShowRewardClaimed(
                    claimedWeekDay, currentWeekDay, totalWeeksCompleted,
                    consecutiveStreak, totalStreakDays,
                    streakMilestoneClaimed,
                    milestone1Claimed, milestone2Claimed, milestone3Claimed,
                    vipTier, streakLost, streakProtectionUsed,
                    streakCycleComplete, previousStreak, activeRewardSetId),
                () => DailyLoginUIController.RewardNoticeText(claimedWeekDay, vipTier, activeRewardSetId));
            // The early return keeps the quiet path below from also queuing a notice for the same
            // claim.
            return;
        }

        // In the quiet case the window refreshes from the cache just written and only a short
        // notice is queued. If dailyUI is null, only the cache update happens.
        if (!shouldShowUI && dailyUI != null)
        {
            dailyUI.RefreshFromDailyLoginData();
            dailyUI.QueueRewardNotice(this, claimedWeekDay, vipTier, activeRewardSetId);
        }
    }

    [Command]
    public void CmdDebugSimulateNextDayLogin(int vipTierOverride) { }

    [Command]
    public void CmdDebugSimulateStreakLoss(int vipTierOverride) { }

    [Command]
    public void CmdDebugDailySetStreak(int targetStreak) { }

    [Command]
    public void CmdDebugDailyResetMilestones() { }

    [Command]
    public void CmdDebugDailyStatus() { }

    [Command]
    public void CmdDebugAddRandomPersistentBuff() { }

    [Command]
    public void CmdDebugUnlockTitle(int titleId) { }

    [Command]
    public void CmdDebugUnlockAllTitles() { }

    [Command]
    public void CmdDebugListTitles() { }

    [Command]
    public void CmdDebugUnlockCategoryTitles(string categoryName) { }

    [TargetRpc]
    private void TargetShowRewardOptions(NetworkConnection target, byte[] list_of_items)
    {
        // Deserialize the list of items from the byte array
        BinaryFormatter formatter = new BinaryFormatter();
        // The binder must be set before Deserialize so that every type named in the stream goes
        // through BindToType.
        formatter.Binder = new RewardItemsBinder();
        MemoryStream dStream = new MemoryStream(list_of_items);

        // A disallowed type makes the binder throw SerializationException, which is not caught
        // here, so the method exits before any window is built.
        List<InventoryItem> list = (List<InventoryItem>)formatter.Deserialize(dStream);

        // An empty or null list shows nothing.
        if (list == null || list.Count == 0)
        {
            return;
        }

        // Finds the highest quality. For example, qualities 2, 4, 4 give 4, and both 4s are
        // flagged as best because ties are not broken.
        int best_quality_num = -1;
        foreach (InventoryItem itm in list)
        {
            if (itm.quality > best_quality_num)
            {
                best_quality_num = itm.quality;
            }
        }

        List<InstanceRewardChoice.Entry> entries = new List<InstanceRewardChoice.Entry>();
        foreach (InventoryItem itm in list)
        {
            entries.Add(InstanceRewardChoice.FromReward(itm, ObjectHelper, itm.quality == best_quality_num));
        }

        // The chosen index goes to the server as a string. The third delegate is true only while
        // this object exists, is the local player, and the client is connected.
        InstanceRewardChoice.Show(
            entries,
            index => CmdInstanceSelectReward(index.ToString()),
            () => this != null && isLocalPlayer && NetworkClient.isConnected);
    }

    // Only lets reward item data types through deserialization
    private sealed class RewardItemsBinder : SerializationBinder
    {
        /// <summary>
        /// The type is resolved from the assembly-qualified name in the stream. An unresolvable
        /// name yields null and is rejected the same way as a disallowed type.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type = Type.GetType(typeName + ", " + assemblyName);
            if (type == null || !IsAllowed(type))
                throw new SerializationException("Type not allowed in reward list: " + typeName);
            return type;
        }

        /// <summary>
        /// Recursive check. Arrays are judged by their element type. Generics need a definition
        /// from the game assembly, or from System.Collections.Generic in List&lt;&gt;'s assembly,
        /// plus every type argument allowed. For example, List&lt;InventoryItem&gt; passes, while
        /// List&lt;object&gt; fails on object.
        /// </summary>
        private static bool IsAllowed(Type type)
        {
            if (type.IsArray)
                return IsAllowed(type.GetElementType());
            if (type.IsGenericType)
            {
                Type definition = type.GetGenericTypeDefinition();
                bool definitionAllowed = definition.Assembly == typeof(InventoryItem).Assembly ||
                    (definition.Assembly == typeof(List<>).Assembly && definition.Namespace == "System.Collections.Generic");
                if (!definitionAllowed)
                    return false;
                foreach (Type argument in type.GetGenericArguments())
                {
                    if (!IsAllowed(argument))
                        return false;
                }
                return true;
            }
            // Primitives, enums and a few fixed value types are accepted wherever they are
            // defined.
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) ||
                type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(Guid))
                return true;
            // Any other type passes only if it lives in the same assembly as InventoryItem.
            return type.Assembly == typeof(InventoryItem).Assembly;
        }
    }

    [TargetRpc]
    private void TargetSendInstanceStats(NetworkConnection target, string tile, string subTitle, List<string[]> entries)
    {
        // The arguments are forwarded unchanged.
        ObjectHelper.updateInstanceStatistics(tile, subTitle, entries);
    }

    [TargetRpc]
    private void TargetSendInstanceReadyNotice(NetworkConnection target)
    {
        ObjectHelper.confirm_joining_instance();
    }

    [TargetRpc]
    private void TargetSendInstanceDetails(NetworkConnection target, string IP, int port, string key)
    {
        // The instance address and key are stored before the connect coroutine starts.
        ObjectHelper.current_instance_ip = IP;
        ObjectHelper.current_instance_port = port;
        ObjectHelper.current_instance_key = key;
        // The departure from the open world is recorded with the current UTC time before the
        // connection is dropped.
        FullWorldPass.RecordLeave(ObjectHelper.OpenWorldServerKey, PlayerAccountInfo?.PlayerNickname, DateTime.UtcNow);
        // The flag is set before connecting so that leaving the current server is marked as
        // intentional.
        ObjectHelper._ServerNetworkManager.intentionalDisconnect = true;
        ObjectHelper.StartCoroutine(ObjectHelper.connect_to_server(true));
    }

    [TargetRpc]
    private void Target_trigger_tutorial(NetworkConnection target, int tuto_num)
    {
    }

    [TargetRpc]
    private void TargetLoadFinish(NetworkConnection target, string server)
    {
        if (isLocalPlayer) GameAudio.EnterWorld();

        Debug.Log($"[SCENE_DEBUG] TargetLoadFinish CALLED server='{server}' player_location_scene_name='{PlayerGuild.player_location_scene_name}' loaded_scenes={ObjectHelper.GetLoadedScenesDebugString()} frame={Time.frameCount}");

        // Event state is cleared only when the server name changes, so a reload on the same server
        // keeps it.
        if (_activeEventsServer != server)
        {
            ClearActiveEventsState();
            _activeEventsServer = server;
        }

        // MARK: SEND_FLAG_SERVER_FULL_LOAD
        server_load_finish = true;
        // The stored coroutine handle stops a second reminder loop from starting on repeated load
        // RPCs.
        if (isLocalPlayer && _reportReminderRoutine == null)
            _reportReminderRoutine = StartCoroutine(CheckReportReminderRoutine());

        if (isLocalPlayer) PlayerGuild?.ReportHonorNudgeMuteAfterLoad();

        if (isLocalPlayer) PlayerAccountInfo?.RequestAccountReference();

        if (isLocalPlayer)
            ObjectHelper.EnsureMapLoad();

        if (isLocalPlayer) ObjectHelper.RememberOpenWorld();
        // The world-return pass is cleared when no instance leave is available.
        if (isLocalPlayer && !ObjectHelper.InstanceLeaveAvailable)
            FullWorldPass.ClearReturn(PlayerAccountInfo?.PlayerNickname);

        // Informational warnings stay quiet for 20 unscaled seconds. For example, unscaledTime 100
        // gives 120, unaffected by timeScale.
        UIWarningsHandlers.QuietInformationUntil = Time.unscaledTime + 20f;

        //After successfull switch server
        if (ObjectHelper != null) ObjectHelper._serverSwitchJoin = false;

        // Disable EventSystemManager's StandaloneInputModule immediately on login
        if (EventSystemManager.Instance != null)
        {
            EventSystemManager.Instance.DisableStandaloneInputForAndroid();
        }

        if (isLocalPlayer)
            WindowResolution.HintOnce(ObjectHelper.NotificationHandler);

        if (isLocalPlayer) GuestAccount.RemindAtWorldEntry(ObjectHelper);

        // Channel and nickname must be set before Connectchat. PlayerAccountInfo is dereferenced
        // directly here, so it has to exist by this point.
        ObjectHelper.IRC_engine.server_chan = server;
        ObjectHelper.IRC_engine.nickName = PlayerAccountInfo.PlayerNickname;
        Connectchat();

        // A null camera skips all camera setup.
        Camera _cam = EnsureWorldCamera();

        if (_cam != null)
        {
            PlayerCam playerCam = _cam.GetComponent<PlayerCam>();
            if (playerCam != null)
            {
                playerCam.lerping = true;
                playerCam.PlayerGeneral = this;
            }
            else
            {
                Debug.LogWarning($"[WARNING][{gameObject.scene.name}][PlayerGeneral][TargetLoadFinish] Resolved gameplay camera is missing PlayerCam.");
            }

            // The camera is unparented so it no longer moves with its previous parent.
            _cam.gameObject.transform.SetParent(null);

            AudioListener camAudio = _cam.GetComponent<AudioListener>();
            if (camAudio != null)
            {
                camAudio.enabled = true;
            }

            // The projection is reset before the saved size is applied, so the saved size is not
            // layered on a stale matrix.
            _cam.ResetProjectionMatrix();
            ObjectHelper.ApplySavedCameraSize(_cam);
        }

        // Purchasing should only be started from iOS.
        if (isLocalPlayer && Application.platform == RuntimePlatform.IPhonePlayer)
        {
            // Purchasing starts only for the local player on iOS.
            ObjectHelper.IAPmanager.InitializePurchasing(PlayerAccountInfo.PlayerAccount, SystemInfo.deviceUniqueIdentifier);
        }
    }

    [TargetRpc]
    private void TargetSendToChat_vars(NetworkConnection target, string msg, string[] vars)
    {
        DeliverChatNoticeVars(msg, vars);
    }

    [TargetRpc]
    private void TargetSendToChat_vars_color(NetworkConnection target, string msg, string[] vars, string color)
    {
        string messageKey = msg;
        string[] messageArguments = vars;
        // messageKey and messageArguments are copies because msg is reassigned below and a lambda
        // capturing msg would see the formatted text. The banner text is re-localized each time it
        // is read, while the chat line is formatted once.
        Func<string> displayText = () => $"<color={color}>{string.Format(LocalizationManager.Localize(messageKey), messageArguments)}</color>";
        msg = LocalizationManager.Localize(msg);
        msg = string.Format(msg, vars);
        msg = string.Format("<color={0}>{1}</color>", color, msg);
        string suppressionKey = UIWarningsHandlers.NoticeSuppressionKey(messageKey, messageArguments);

        // Chat injection is skipped only when the key is rate-limited, a handler exists, and that
        // suppression key is currently suppressed.
        if (!UIWarningsHandlers.IsRateLimitedNotice(messageKey) ||
            ObjectHelper.NotificationHandler == null ||
            !ObjectHelper.NotificationHandler.IsNoticeSuppressed(suppressionKey))
        {
            ObjectHelper.IRC_engine.injectChat_text(msg, "System", "system");
        }
        // The banner is updated even when the chat line was suppressed.
        ObjectHelper.NotificationHandler.UpdateServerNoticeWithSuppressionKey(messageKey, suppressionKey, displayText, 3f);

    }

    [TargetRpc]
    private void TargetPvpShieldNotice(NetworkConnection target, string messageKey)
    {
        // This key goes to warnings; every other key goes to info.
        if (messageKey == "ui.pvp.new-player.attack-protected")
        {
            ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize(messageKey));
            return;
        }

        ObjectHelper.NotificationHandler.UpdateLocalizedInfo(() => LocalizationManager.Localize(messageKey));
    }

    [TargetRpc]
    private void TargetSendToChat(NetworkConnection target, string msg)
    {
        ShowServerNotice(msg);
    }

    private void ShowServerNotice(string msg)
    {
        // Subscribers see every raw message, including the ones that return early below.
        ChatNoticeReceived?.Invoke(msg);
        if (msg == "server.party.left" || msg == "server.party.youkicked") partyExitHasLine = true;
        // After the party flag and subscribers, this key stops all further handling.
        if (msg == "server.sub.nosub") return;

        PlayerInventory?.ReceiveTotemOrbFeedback(msg);
        // Later checks use the display key, but the quests panel still receives the raw msg.
        string displayMessageKey = SkinBookModalManager.DisplayRefusalKey(msg);
        if (displayMessageKey == "server.cooking.meal.eaten")
            GameAudio.Play("action_eat_food", transform.position, isLocalPlayer);
        // The source is a delegate so the banner can regenerate the text. Meal-eaten notices read
        // WorkMealHud.EatenText instead of localizing the key.
        Func<string> noticeSource = displayMessageKey == "server.cooking.meal.eaten"
            ? () => WorkMealHud.EatenText
            : () => EnglishFallbackText.Translate(ArmoryLocalizationHelper.LocalizeWithFallback(displayMessageKey, displayMessageKey));
        // This notice goes to chat only: no sign-in refusal, no banner.
        if (displayMessageKey == "server.skinbox.allowned")
        {
            ObjectHelper.IRC_engine.injectChat_text(noticeSource(), "System", "system");
            return;
        }
        // Before load finishes, any notice is reported as a sign-in refusal; the banned key is
        // reported at any time.
        if (!server_load_finish || displayMessageKey == "server.account.banned")
            ObjectHelper._ServerNetworkManager?.NoteSignInRefusal(displayMessageKey, noticeSource);
        bool questsPanelOpen = QuestsPanelController.Find(ObjectHelper)?.Warning(msg) ?? false;
        msg = noticeSource();
        // The material-cap key, or a rate-limited or attack-refusal key that is currently
        // suppressed, skips the chat line.
        bool suppressEmojiOnlyNotice = displayMessageKey == "server.material.cap.full" ||
            (UIWarningsHandlers.IsRateLimitedNotice(displayMessageKey) &&
             ObjectHelper.NotificationHandler != null &&
             ObjectHelper.NotificationHandler.IsNoticeSuppressed(displayMessageKey)) ||
            (UIWarningsHandlers.IsAttackRefusalNotice(displayMessageKey) &&
             ObjectHelper.NotificationHandler != null &&
             ObjectHelper.NotificationHandler.IsNoticeSuppressed(displayMessageKey));

        if (!suppressEmojiOnlyNotice)
        {
            ObjectHelper.IRC_engine.injectChat_text(msg, "System", "system");
        }
        // The stat refund notice still reaches chat but is held in _pendingStatPointRefund instead
        // of going to the banner.
        if (displayMessageKey == STAT_POINT_REFUND_NOTICE_KEY)
        {
            _pendingStatPointRefund = noticeSource;
            return;
        }
        // The banner is skipped when the quests panel took the warning.
        if (!questsPanelOpen)
            ObjectHelper.NotificationHandler.UpdateServerNotice(displayMessageKey, noticeSource, 3f);
    }

    [TargetRpc]
    private void TargetSendToChat_unlocalized(NetworkConnection target, string msg)
    {
        // Voucher detection is an exact ordinal match on the untranslated text, so it must run
        // before translation.
        bool isVoucher = string.Equals(
            msg,
            "This VIP voucher cannot be activated. Please contact support.",
            StringComparison.Ordinal);
        // Support mentions are checked on both the raw text and the translated text.
        bool mentionsSupport = isVoucher || SupportContact.MentionsSupport(msg);
        msg = EnglishFallbackText.Translate(msg);
        ObjectHelper.IRC_engine.injectChat_text(msg, "System", "system");
        ObjectHelper.NotificationHandler.UpdateInfo(msg);
        if (mentionsSupport || SupportContact.MentionsSupport(msg))
        {
            // The voucher case gets a fixed reason and code; other support notices send an empty
            // code.
            string reason = isVoucher ? "vip_voucher_unsupported" : "server_support_notice";
            string code = isVoucher ? "server.vip.voucher.unsupported" : "";
            SupportContact.NoteServerReply("server_chat", isVoucher ? code : "support_notice");
            string captured = msg;
            // The popup content is built lazily, with Confirm listed first, and confirming starts
            // the support flow with the captured message.
            SharedPopupController.Show(
                ObjectHelper,
                () => new SharedPopupController.Content
                {
                    Title = SupportContact.ButtonLabel(),
                    Message = captured,
                    Confirm = SupportContact.ButtonLabel(),
                    Cancel = ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.close", "Close"),
                    ConfirmFirst = true
                },
                () => SupportContact.StartSupportFlow(ObjectHelper, reason, code, captured, null, true, null),
                null);
        }
    }

    [TargetRpc]
    private void TargetSendToChat_fulllocalization(NetworkConnection target, string msg)
    {
        // The key is copied because msg is overwritten below and the delegate must keep localizing
        // the key.
        string messageKey = msg;
        Func<string> noticeSource = () => LocalizationManager.Localize_auto(messageKey);
        // This uses the same sign-in refusal rule as ShowServerNotice.
        if (!server_load_finish || messageKey == "server.account.banned")
            ObjectHelper._ServerNetworkManager?.NoteSignInRefusal(messageKey, noticeSource);
        msg = LocalizationManager.Localize_auto(msg);
        // The same rate-limit rule applies as in the colored variant; the banner below updates
        // regardless.
        if (!UIWarningsHandlers.IsRateLimitedNotice(messageKey) ||
            ObjectHelper.NotificationHandler == null ||
            !ObjectHelper.NotificationHandler.IsNoticeSuppressed(messageKey))
        {
            ObjectHelper.IRC_engine.injectChat_text(msg, "System", "system");
        }
        ObjectHelper.NotificationHandler.UpdateServerNotice(messageKey, noticeSource, 3f);
    }
}
