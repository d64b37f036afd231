/*
 * Handles server-to-client messages for one player connection: each TargetRpc runs only on the
 * client named by its NetworkConnection argument and turns server data into UI effects. Handlers
 * either feed notices into the chat engine (injectChat_text, updateChat or tag strings on the
 * stanza path) and the notification handler, or forward payloads to panel controllers and managers
 * held by ObjectHelper. A few stash state (instance details, reward slots, pending party item
 * links, enemy indicators) for later calls or timers. The item-link handlers at the end pass the
 * server's code to the ReceivingResult methods.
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

public partial class PlayerGeneral : NetworkBehaviour
{
    /// <summary>
    /// Builds one banner from the localized scope, title and tier name plus at most one reward
    /// phrase. It shows the banner as a notification and as an orange bold chat line, may ask the
    /// server about a store item, and then plays the unlock sound.
    /// </summary>
    [TargetRpc]
    public void TargetAchievementUnlocked(NetworkConnection target,
        int achievementID, int tier, bool isGuild) {
        // A guild milestone reaches every online member, not just the
        // player whose action completed the tier.
        var data = AchievementDefinitions.Get(achievementID);
        // The title shown comes from a generic guild-or-title key; the achievement's own wording
        // enters only through NameForTier below.
        string entityKey = isGuild ? "name_guild" : "name_title";
        string scope = isGuild ? Assets.SimpleLocalization.LocalizationManager.Localize("achievements.scope_guild") : Assets.SimpleLocalization.LocalizationManager.Localize("achievements.scope_account");
        string title = Assets.SimpleLocalization.LocalizationManager.Localize(entityKey);
        string reward = "";
        // tierData is null when the achievement or tier is unknown; the lifted comparisons below
        // then evaluate to false, so no reward phrase is added.
        var tierData = data?.GetTier(tier);
        // Only the first positive reward is described, in the order coins, gold, title; a tier
        // with both coins and a title shows only the coins.
        if (tierData?.RewardCoins > 0) {
            reward =
                Assets.SimpleLocalization.LocalizationManager.Localize("achievements.reward_coins",
                    GameManager.NumberWithCommas(tierData.RewardCoins));
        } else if (tierData?.RewardGold > 0) {
            // Gold is shown as its coin value, and the cast to long comes before the multiply so
            // large amounts cannot overflow int. For example, 5 gold at 100 coins per gold
            // displays as 500.
            reward =
                Assets.SimpleLocalization.LocalizationManager.Localize("achievements.reward_coins",
                    GameManager.NumberWithCommas(
                        (long)tierData.RewardGold *
                        GlobalSettings.Values.Currency.CoinsPerGold));
        } else if (tierData?.TitleID > 0) {
            // Guild tiers show a generic guild reward text, while account tiers show the name of
            // the title looked up by TitleID.
            reward =
                (isGuild
                    ? Assets.SimpleLocalization.LocalizationManager.Localize("achievements.reward_guild")
                    : Assets.SimpleLocalization.LocalizationManager.Localize("achievements.reward_title",
                        TitleDefinitions.GetTitle(tierData.TitleID).Name));
        }

        // When the definition is missing or gives no name for this tier, a localized generic label
        // carrying the tier number is used instead.
        string banner = Assets.SimpleLocalization.LocalizationManager.Localize("achievements.unlocked", scope, title,
            data?.NameForTier(tier) ?? Assets.SimpleLocalization.LocalizationManager.Localize("achievements.tier", tier));
        // The dash and exclamation mark are appended only when a reward phrase was produced.
        if (!string.IsNullOrEmpty(reward))
            banner += " — " + reward + "!";

        ObjectHelper.NotificationHandler.UpdateLocalizedInfo(() => banner,
            10f);
        ObjectHelper.IRC_engine.injectChat_text(
            "<color=orange><b>" + banner + "</b></color>", "System", "system");

        // isToday is true only when the tier's RewardItems contains the string "-1"; a null
        // RewardItems counts as false.
        bool isToday = tierData?.RewardItems != null &&
                       tierData.RewardItems.Contains("-1");
        if (isToday) {
            Debug.Log("[Achievements] Showing store prompt for item_id: " + tierData.TitleID);
            // Only in that case is the server sent the tier's TitleID for the shown prompt.
            CmdCheckShownAchievementItem(tierData.TitleID);
        }

        // The sound plays for every unlock, whether or not a reward or prompt applied.
        AudioManager.PlayAchievementUnlocked();
    }

    [TargetRpc]
    void TargetDailyLoginReward(NetworkConnection target,
        int claimedWeekDay, int currentWeekDay, int totalWeeksCompleted,
        int consecutiveStreak, int totalStreakDays, int streakMilestoneClaimed,
        bool milestone1Claimed, bool milestone2Claimed, bool milestone3Claimed,
        int vipTier, bool streakLost, bool streakProtectionUsed,
        bool streakCycleComplete, int previousStreak,
        bool shouldShowUI, int activeRewardSetId) {

        // Set access path flag
        GameManager._instance.dailyLoginShouldShowUI = shouldShowUI;

        // shouldShowUI is only stored on GameManager above; every other value is forwarded
        // unchanged, in the same order, to the daily login panel.
        ObjectHelper._DailyLoginPanel.ProcessDailyLogin(
            claimedWeekDay, currentWeekDay, totalWeeksCompleted,
            consecutiveStreak, totalStreakDays, streakMilestoneClaimed,
            milestone1Claimed, milestone2Claimed, milestone3Claimed, vipTier,
            streakLost, streakProtectionUsed, streakCycleComplete,
            previousStreak, activeRewardSetId);
    }

    /// <summary>
    /// Opens the unlock panel and refills its reward slots with the offered items, in the order
    /// received.
    /// </summary>
    [TargetRpc]
    public void TargetShowRewardOptions(NetworkConnection target, byte[] list_of_items) {
        ObjectHelper.LevelPanel.unlockPanel.SetActive(true);
        RewardPanelContainer rewardPanelContainer = ObjectHelper.LevelPanel.unlockPanel.GetComponent<RewardPanelContainer>();
        GameObject panel = ObjectHelper.LevelPanel.unlockPanel;

        // The previously selected slot is unmarked before the reference is cleared, so it does not
        // keep showing as selected.
        if (rewardPanelContainer.itemSelected != null) {
            rewardPanelContainer.itemSelected.selected = (false);
        }
        rewardPanelContainer.itemSelected = (null);
        rewardPanelContainer.buttonUse.SetButtonEnabled(true);

        // The payload is a serialized int list of item ids.
        List<int> listOfItemsToSend = NetHelpers.ReadListInt(list_of_items);

        GameObject gameObjectItem = null;
        // Every slot is hidden first, so slots left from a larger earlier offer do not stay
        // visible; only slots for the new ids are shown again.
        foreach (GameObject gobj in rewardPanelContainer.items) {
            gobj.SetActive(false);
        }

        int index = 0;
        foreach (int itemID in listOfItemsToSend) {
            DatabaseGameItem item = GameManager._instance.Servercelldatabase._dbIngameItems[itemID];

            // itemData is a '#'-separated record of 14 fields in fixed order, so each field's
            // position carries its meaning and the order must not change.
            string albuEntry =
                item.Title + "#" + item.Name + "#" + item.Rare + "#" + item.Effects + "#" +
                item.Percent + "#" + item.Slot + "#" + item.Type + "#" + item.Set + "#" +
                item.Sprite + "#" + item.UpdatedDate + "#" + item.Value + "#" +
                item.DurationSeconds + "#" + item.persistent + "#" + item.backpack_space;


            // Ids fill slots by position (the third id goes to items[2]), so the list must not
            // hold more ids than there are slots.
            gameObjectItem = rewardPanelContainer.items[index];
            InventoryItem inventoryItem = gameObjectItem.GetComponent<InventoryItem>();
            CanvasGroup canvasGroupIcon = gameObjectItem.transform.Find("FrameIcon").GetComponent<CanvasGroup>();
            GameObject gobjGray = gameObjectItem.transform.Find("Gray").gameObject;
            Image image = gobjGray.GetComponent<Image>();
            // The icon comes from the cache under items/<Sprite>, falling back to the default item
            // sprite, and is set on the Gray child's image.
            ImageHelper.SetSprite(image, Cache.Instance.Get(
                $"items/{item.Sprite}",
                DefaultItem.Instance._sprite));

            inventoryItem.img = (image);
            inventoryItem.itemData = albuEntry;

            gobjGray.SetActive(false);
            gameObjectItem.SetActive(true);

            index++;
        }
    }

    [TargetRpc]
    public void TargetSendInstanceStats(NetworkConnection target, string tile, string subTitle,
        List<string[]> entries) {
        HighScoreContainer panelContainer = ObjectHelper.HighScorePanel.GetComponent<HighScoreContainer>();

        // Entries are stored before the received flag is set, so code that checks the flag sees
        // this run's entries.
        panelContainer.instanceEntries = entries;

        panelContainer.instanceEntriesReceived = true;

        // Both title parts are localized first and then inserted into the run_stats.title
        // template.
        panelContainer.txtTitle.SetText(LocalizationManager.Localize("run_stats.title", Localize(tile), Localize(subTitle)));

        ObjectHelper.NotificationHandler.UpdateLocalizedInfo(() => Localize("run_stats.completed"), 3);
    }

    [TargetRpc]
    public void TargetSendInstanceReadyNotice(NetworkConnection target) {
        ObjectHelper.NotificationHandler.UpdateLocalizedInfo(() => Localize("party.instance_ready"), 10);
    }

    [TargetRpc]
    public void TargetSendInstanceDetails(NetworkConnection target, string IP, int port, string key) {
        Debug.Log("Reveiced new instance details.......");

        // The address, port and key are only stored on the client network manager; nothing
        // connects here.
        ObjectHelper._ClientNetworkManager.instance_IP = IP;
        ObjectHelper._ClientNetworkManager.instance_port = port;
        ObjectHelper._ClientNetworkManager.instance_key = key;

        Debug.Log("Saved new instance details.......");
    }

    [TargetRpc]
    public void Target_trigger_tutorial(NetworkConnection target, int tuto_num) {
        // Tutorial triggers travel as a tag message on the chat engine's stanza path; for example,
        // tuto_num 3 gives <trigger_tutorial_3>.
        ObjectHelper.IRC_engine.Receive_stanza_Message("<trigger_tutorial_" + tuto_num.ToString() + ">", "");
    }

    [TargetRpc]
    public void TargetLoadFinish(NetworkConnection target, string server) {
        ObjectHelper.IRC_engine.Receive_stanza_Message("<load_ok>", server);
    }

    [TargetRpc]
    public void TargetSendToChat_vars(NetworkConnection target, string msg, string[] vars) {
        DeliverChatNoticeVars(msg, vars);
    }

    [TargetRpc]
    public void TargetSendToChat_vars_color(NetworkConnection target, string msg, string[] vars, string color) {
        // Listeners receive the raw message key before it is localized and formatted.
        ChatNoticeReceived?.Invoke(msg);
        msg = LocalizationManager.Localize(msg);
        // The localized template is filled with vars and then passed through
        // NpcVendorView.LocalDates.
        msg = NpcVendorView.LocalDates(LocalizationManager.FormatExtrapolated(msg, vars));
        // Rate-limited notices are kept out of chat but still reach the notification below.
        if (!UIWarningsHandlers.IsRateLimitedNotice(msg))
            ObjectHelper.IRC_engine.injectChat_text(msg, color, "system");

        ObjectHelper.NotificationHandler.UpdateLocalizedInfo(() => msg);
    }

    [TargetRpc]
    public void TargetPvpShieldNotice(
        NetworkConnection target,
        string messageKey) {
        // This one key is dropped entirely, with no chat line and no notification.
        if (messageKey == "server.quest.kill_too_weak") return;
        string rendered = Localize(messageKey);
        ObjectHelper.IRC_engine.injectChat_text(rendered,
            "System", "system");
        ObjectHelper.NotificationHandler.UpdateLocalizedInfo(
            () => rendered);
    }

    [TargetRpc]
    public void TargetSendToChat(NetworkConnection target, string msg) {
        // Follows the colored variant's flow without variable substitution or date conversion,
        // passing "System" where that variant passes its color.
        ChatNoticeReceived?.Invoke(msg);
        Debug.Log("msg: " + msg);
        msg = LocalizationManager.Localize(msg);
        if (!UIWarningsHandlers.IsRateLimitedNotice(msg))
            ObjectHelper.IRC_engine.injectChat_text(msg, "System", "system");

        ObjectHelper.NotificationHandler.UpdateLocalizedInfo(() => msg);
    }

    [TargetRpc]
    public void TargetSendToChat_unlocalized(NetworkConnection target, string msg) {
        // The text is shown exactly as sent, with no localization, no rate-limit check and no
        // ChatNoticeReceived event.
        ObjectHelper.IRC_engine.injectChat_text(msg, "System", "system");

        ObjectHelper.NotificationHandler.UpdateLocalizedInfo(() => msg);
    }

    /* For msgs that contain all the localized text within them even $$*/
    [TargetRpc]
    public void TargetSendToChat_fulllocalization(NetworkConnection target, string msg) {
        // Each call of this delegate runs localization again from the original msg; chat gets one
        // evaluation now, while the notification handler receives the delegate itself.
        Func<string> result = () => {
            string[] msgList = LocalizationManager.Localize_text_setup(msg);
            return LocalizationManager.Localize_text_result(msgList);
        };
        ObjectHelper.IRC_engine.injectChat_text(result.Invoke(), "System", "system");

        ObjectHelper.NotificationHandler.UpdateLocalizedInfo(result);
    }

    [TargetRpc]
    public void TargetInformPartyChatOfItem(NetworkConnection target, string action, int itemuid) {
        // A missing chat engine and an unknown unique id both end here, with a warning and no
        // output.
        var itemInfo = ObjectHelper.IRC_engine?.getItemInfo(itemuid);
        if (itemInfo == null) {
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][PlayerGeneral][TargetInformPartyChatOfItem] Local item not found: itemUniqueID={itemuid}");
            return;
        }

        if (action == "redirect") {
            PrunePendingPartyAnnounceItems();
            // The item and the current Time.time are stored under its unique id, replacing any
            // earlier entry for that id, after stale entries are pruned and before the server is
            // asked for link text.
            _pendingPartyAnnounceItems[itemInfo.itemUniqueID] =
                (itemInfo, Time.time);
            GetComponent<PlayerChat>().CmdItemLinkText(
                itemInfo.itemUniqueID, true, action);
        }
        else {
            // Non-redirect actions build a colored item label locally, with quality supplying the
            // color value.
            string baseText = $"{LocalizationManager.Localize("item_link.help_prefix")} ";
            string displayName = ItemLinkText.HelpDisplayName(itemInfo);
            string quality = ItemLinkText.HelpQuality(itemInfo);
            string levelText = ItemLinkText.FormatItemLevel(itemInfo);
            string colored =
                $"<color={quality}> {displayName}</color>{levelText}. ";
            // Only info_help and info_help_other print anything; any other action builds the label
            // and discards it.
            switch (action) {
                case "info_help":
                    ObjectHelper.IRC_engine.updateChat(
                        $"{baseText}{colored}{LocalizationManager.Localize("item_link.help_self_desc")}");
                    break;
                case "info_help_other": {
                    // The whisper variant names whoever the chat engine currently holds as
                    // receiver.
                    string whisperTo = ObjectHelper.IRC_engine.CurrentRecieverNickname;
                    ObjectHelper.IRC_engine.updateChat(
                        $"{LocalizationManager.FormatExtrapolated("item_link.help_other_prefix", whisperTo)}{colored}{LocalizationManager.Localize("item_link.help_other_desc")}");
                    break;
                }
            }
        }
    }

    [TargetRpc]
    public void TargetSendToChatDebug(NetworkConnection target, string msg) {
        ObjectHelper.IRC_engine.injectChat_text(msg, "System", "system");
    }

    [TargetRpc]
    public void TargetUpdateEnemyPositions(NetworkConnection target, List<Vector2> enemyPositions) {
        // One indicator is instantiated per position; since it has no parent, its local position
        // equals its world position.
        enemyPositions.ForEach(pos => {
            var indicator = Instantiate(ObjectHelper._ClientNetworkManager.indicatorPrefab);
            indicator.transform.localPosition = new Vector2(pos.x, pos.y);

            indicator.SetActive(true);

            activeIndicators.Add(indicator);
        });

        // HideIndicator runs one second later, and every call schedules its own run, even for an
        // empty list.
        Invoke(nameof(HideIndicator), 1);
    }

    [TargetRpc]
    public void TargetSyncTitles(NetworkConnection target, byte[] titleDataBytes) {
        // This sync and the four below forward raw bytes or a hash to a panel controller; when
        // Find returns null, the payload is dropped.
        TitlePanelController.Find()?.ApplyServerData(titleDataBytes);
    }

    [TargetRpc]
    public void TargetSyncSkins(NetworkConnection target, byte[] skinDataBytes) {
        SkinPanelController.Find()?.ApplyServerData(skinDataBytes);
    }

    [TargetRpc]
    public void TargetSyncLoadouts(NetworkConnection target, byte[] data) {
        SkillTreePanelController.Find()?.ApplyServerData(data);
    }

    [TargetRpc]
    public void TargetShareBuildResult(NetworkConnection target, string hash) {
        SkillTreePanelController.Find()?.ApplyShareResult(hash);
    }

    [TargetRpc]
    public void TargetSnapshotData(NetworkConnection target, byte[] data) {
        SkillTreePanelController.Find()?.ApplySnapshotData(data);
    }

    [TargetRpc]
    public void TargetItemLinkResult(NetworkConnection target, int itemUniqueID, string code) {
        ReceivingResultLink(code);
    }

    [TargetRpc]
    public void TargetItemLinkWhisperResult(NetworkConnection target, string code, string vendorNickname) {
        ReceivingResultWhisperLink(code, vendorNickname);
    }

    [TargetRpc]
    public void TargetItemLinkPartyAnnounceResult(NetworkConnection target, int itemUniqueID, string code) {
        // Unlike the plain link result, the party-announce result passes the unique id along with
        // the code.
        ReceivingResultPartyAnnounceLink(itemUniqueID, code);
    }
}
