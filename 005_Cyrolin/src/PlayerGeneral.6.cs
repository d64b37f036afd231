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

    [TargetRpc]
    public void TargetAchievementUnlocked(NetworkConnection target,
        int achievementID, int tier, bool isGuild) {
        // A guild milestone reaches every online member, not just the
        // player whose action completed the tier.
        var data = AchievementDefinitions.Get(achievementID);
        string entityKey = isGuild ? "name_guild" : "name_title";
        string scope = isGuild ? Assets.SimpleLocalization.LocalizationManager.Localize("achievements.scope_guild") : Assets.SimpleLocalization.LocalizationManager.Localize("achievements.scope_account");
        string title = Assets.SimpleLocalization.LocalizationManager.Localize(entityKey);
        string reward = "";
        var tierData = data?.GetTier(tier);
        if (tierData?.RewardCoins > 0) {
            reward =
                Assets.SimpleLocalization.LocalizationManager.Localize("achievements.reward_coins",
                    GameManager.NumberWithCommas(tierData.RewardCoins));
        } else if (tierData?.RewardGold > 0) {
            reward =
                Assets.SimpleLocalization.LocalizationManager.Localize("achievements.reward_coins",
                    GameManager.NumberWithCommas(
                        (long)tierData.RewardGold *
                        GlobalSettings.Values.Currency.CoinsPerGold));
        } else if (tierData?.TitleID > 0) {
            reward =
                (isGuild
                    ? Assets.SimpleLocalization.LocalizationManager.Localize("achievements.reward_guild")
                    : Assets.SimpleLocalization.LocalizationManager.Localize("achievements.reward_title",
                        TitleDefinitions.GetTitle(tierData.TitleID).Name));
        }

        string banner = Assets.SimpleLocalization.LocalizationManager.Localize("achievements.unlocked", scope, title,
            data?.NameForTier(tier) ?? Assets.SimpleLocalization.LocalizationManager.Localize("achievements.tier", tier));
        if (!string.IsNullOrEmpty(reward))
            banner += " — " + reward + "!";

        ObjectHelper.NotificationHandler.UpdateLocalizedInfo(() => banner,
            10f);
        ObjectHelper.IRC_engine.injectChat_text(
            "<color=orange><b>" + banner + "</b></color>", "System", "system");

        bool isToday = tierData?.RewardItems != null &&
                       tierData.RewardItems.Contains("-1");
        if (isToday) {
            Debug.Log("[Achievements] Showing store prompt for item_id: " + tierData.TitleID);
            CmdCheckShownAchievementItem(tierData.TitleID);
        }

        AudioManager.PlayAchievementUnlocked();
    }

    // The server reports account achievement progress on load; character
    // advances arrive as packets.
    private void ParseAchievementProgress(string progress) {
        AchievementProgress.Clear();
        foreach (var entry in AchievementDefinitions.All)
            AchievementProgress[entry.Key] =
                new ClientAchievementData(entry.Value);

        if (!string.IsNullOrEmpty(progress) && progress != "empty") {
            string[] entries = progress.Split(new char[] { '[', ']' },
                StringSplitOptions.RemoveEmptyEntries);
            foreach (string entryString in entries) {
                if (string.IsNullOrWhiteSpace(entryString)) continue;
                string[] parts = entryString.Split(';');
                if (parts.Length >= 3) {
                    try {
                        int id = int.Parse(parts[0].Trim());
                        long val = long.Parse(parts[1].Trim());
                        int tier = int.Parse(parts[2].Trim());
                        DateTime? uAt = null;
                        if (parts.Length > 3 &&
                            !string.IsNullOrWhiteSpace(parts[3]) &&
                            DateTime.TryParse(parts[3].Trim(), out var d)) {
                            uAt = d;
                        }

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

        ObjectHelper._DailyLoginPanel.ProcessDailyLogin(
            claimedWeekDay, currentWeekDay, totalWeeksCompleted,
            consecutiveStreak, totalStreakDays, streakMilestoneClaimed,
            milestone1Claimed, milestone2Claimed, milestone3Claimed, vipTier,
            streakLost, streakProtectionUsed, streakCycleComplete,
            previousStreak, activeRewardSetId);
    }

    /// <summary>
    /// Debug: simula login de próximo dia, avança streak e ajusta milestones conforme target do VIP
    /// </summary>
    [Command]
    public void CmdDebugSimulateNextDayLogin(int vipTierOverride) {
        if (!GameManager._instance.isServer)
            return;

        Assets.HeavyDataStructures.MMO.GameClient gameClient = null;
        if (isServerOnly) {
            string cell = JsonConvert.SerializeObject(this.player_cell);
            gameClient = GameManager._instance.SServer.gameclients
                .FirstOrDefault(g => g.gameobject == gameObject
                    || g.player_cell_str == cell
                    || g.identity == this.identity);
            if (gameClient != null) {
                gameClient.player_cell_str = cell;
                gameClient.gameobject = gameObject;
            }
        } else {
            NetworkClient.connection.identity
                .TryGetComponent(out gameClient);
        }
        if (gameClient == null || gameClient.player_cell == null) {
            ObjectHelper.IRC_engine.injectChat_text(
                "[Debug] DailySimNext rejected (no client cell)",
                "System", "system");
            return;
        }

        DateTime today = GameManager.getDateTimeUTC().Date;
        DateTime yesterday = today.AddDays(-1);
        gameClient.player_cell.last_checkin_date = yesterday;

        if (gameClient.player_cell.login_streak < 1)
            gameClient.player_cell.login_streak = 1;

        int setId = gameClient.player_cell.daily_login_reward_set_id;
        DailyLoginPanelController panel =
            CommandHelpers.FindObjectIncludingInactive<DailyLoginPanelController>();
        if (panel != null && panel.rewardSets != null && panel.rewardSets.Count > 0) {
            setId = panel.GetActiveSetId();
            gameClient.player_cell.daily_login_reward_set_id = setId;
            gameClient.player_cell.streak_milestone_claimed = 0;
            for (int milestone = 10; milestone <= 30; milestone += 10) {
                int key = setId * 100 + milestone;
                if (!gameClient.player_cell.daily_milestone_claims.Contains(key))
                    gameClient.player_cell.daily_milestone_claims.Add(key);
            }
            DailyLoginResetChecker resetChecker = FindObjectOfType<DailyLoginResetChecker>();
            resetChecker?.ForceSetRewardId(setId);
        }

        CharacterDataService.SaveDailyLogin(gameClient.player_cell, false);

        // Preview the NEXT day's reward (day after claiming yesterday)
        int previewDayNext =
            CalendarRewardProgress.ComputeWeeklyPreviewDay(gameClient.player_cell, today);

        int claimedWeekDayNext =
            CalendarRewardProgress.GetCurrentWeekDay(gameClient.player_cell,
                gameClient.player_cell.last_checkin_date);
        int currentWeekDayNext = previewDayNext;
        int totalWeeksCompletedNext = gameClient.player_cell.total_weeks_completed;
        int consecutiveStreakNext = gameClient.player_cell.login_streak;
        int streakMilestoneClaimedNext = gameClient.player_cell.streak_milestone_claimed;
        int totalStreakDaysNext = Mathf.Max(0, consecutiveStreakNext - 1);
        bool m10ClaimedNext = gameClient.player_cell.IsMilestoneClaimed(setId, 10);
        bool m20ClaimedNext = gameClient.player_cell.IsMilestoneClaimed(setId, 20);
        bool m30ClaimedNext = gameClient.player_cell.IsMilestoneClaimed(setId, 30);

        TargetDailyLoginReward(
            connectionToClient,
            claimedWeekDayNext,
            currentWeekDayNext,
            totalWeeksCompletedNext,
            consecutiveStreakNext,
            totalStreakDaysNext,
            streakMilestoneClaimedNext,
            m10ClaimedNext,
            m20ClaimedNext,
            m30ClaimedNext,
            vipTierOverride,
            false,
            false,
            CalendarRewardProgress.IsWeeklyCycleComplete(gameClient.player_cell.last_checkin_date),
            consecutiveStreakNext,
            true,
            gameClient.player_cell.daily_login_reward_set_id);

        string msg = $"[{base.GetComponent<CharacterGlobalKeys>()._character.character_name}] [DailySimNext] ✅ Login simulado: lastCheck={yesterday:dd/MM/yyyy}, vipOverride={vipTierOverride}";
        Debug.Log(msg);
        ObjectHelper.IRC_engine.injectChat_text(msg, "System", "system");
    }

    /// <summary>
    /// Debug: simula perda de streak com login no próximo dia, sem alterar milestones
    /// </summary>
    [Command]
    public void CmdDebugSimulateStreakLoss(int vipTierOverride) {
        if (!GameManager._instance.isServer)
            return;

        Assets.HeavyDataStructures.MMO.GameClient gameClient = null;
        if (isServerOnly) {
            string cell = JsonConvert.SerializeObject(this.player_cell);
            gameClient = GameManager._instance.SServer.gameclients
                .FirstOrDefault(g => g.gameobject == gameObject
                    || g.player_cell_str == cell
                    || g.identity == this.identity);
            if (gameClient != null) {
                gameClient.player_cell_str = cell;
                gameClient.gameobject = gameObject;
            }
        } else {
            NetworkClient.connection.identity
                .TryGetComponent(out gameClient);
        }
        if (gameClient == null || gameClient.player_cell == null) {
            ObjectHelper.IRC_engine.injectChat_text(
                "[Debug] DailySimLoss rejected (no client cell)",
                "System", "system");
            return;
        }

        DateTime today = GameManager.getDateTimeUTC().Date;
        DateTime lossBase = today.AddDays(-3); // simula perda de streak ao logar amanhã
        gameClient.player_cell.last_checkin_date = lossBase;

        DailyLoginPanelController panel =
            CommandHelpers.FindObjectIncludingInactive<DailyLoginPanelController>();
        if (panel != null && panel.rewardSets != null && panel.rewardSets.Count > 0) {
            gameClient.player_cell.daily_login_reward_set_id = panel.GetActiveSetId();
        }

        CharacterDataService.SaveDailyLogin(gameClient.player_cell, false);

        // Let the server decide whether it lands in the protection window
        DailyLoginResetChecker resetChecker =
            FindObjectOfType<DailyLoginResetChecker>();
        if (resetChecker != null)
            resetChecker.CheckAndResetStreakIfNeeded(gameClient.player_cell);

        int claimedWeekDayNext =
            CalendarRewardProgress.GetCurrentWeekDay(
                gameClient.player_cell, gameClient.player_cell.last_checkin_date);
        int currentWeekDayNext =
            CalendarRewardProgress.ComputeWeeklyPreviewDay(
                gameClient.player_cell, today);
        int totalWeeksCompletedNext =
            gameClient.player_cell.total_weeks_completed;
        int consecutiveStreakNext =
            gameClient.player_cell.login_streak;
        int streakMilestoneClaimedNext =
            gameClient.player_cell.streak_milestone_claimed;
        int totalStreakDaysNext = Mathf.Max(0, consecutiveStreakNext - 1);
        int lossSetId = gameClient.player_cell.daily_login_reward_set_id;
        bool m10ClaimedNext = gameClient.player_cell.IsMilestoneClaimed(lossSetId, 10);
        bool m20ClaimedNext = gameClient.player_cell.IsMilestoneClaimed(lossSetId, 20);
        bool m30ClaimedNext = gameClient.player_cell.IsMilestoneClaimed(lossSetId, 30);

        bool streakLost = gameClient.player_cell.login_streak == 1;
        bool protectionUsed = streakLost
            && gameClient.player_cell.streak_protection_uses > 0;
        bool lossResetSucceeded = streakLost && !protectionUsed;

        TargetDailyLoginReward(
            connectionToClient,
            claimedWeekDayNext,
            currentWeekDayNext,
            totalWeeksCompletedNext,
            consecutiveStreakNext,
            totalStreakDaysNext,
            streakMilestoneClaimedNext,
            m10ClaimedNext,
            m20ClaimedNext,
            m30ClaimedNext,
            vipTierOverride,
            lossResetSucceeded,
            protectionUsed,
            CalendarRewardProgress.IsWeeklyCycleComplete(gameClient.player_cell.last_checkin_date),
            gameClient.player_cell.previous_streak_before_reset,
            true,
            gameClient.player_cell.daily_login_reward_set_id);

        string msg = $"[{base.GetComponent<CharacterGlobalKeys>()._character.character_name}] [DailySimLoss] 💔 Login simulado com perda de streak: vipOverride={vipTierOverride}";
        Debug.Log(msg);
        if (ObjectHelper?.IRC_engine != null)
            ObjectHelper.IRC_engine.injectChat_text(msg, "System", "system");
    }

    /// <summary>
    /// Debug: define last_checkin_date sem login real, usado para testes consecutivos.
    /// Uso: /debug daily streak set N (dias consecutivos ATÉ ontem), depois /debug daily simnext.
    /// </summary>
    [Command]
    public void CmdDebugDailySetStreak(int targetStreak) {
        if (!GameManager._instance.isServer)
            return;

        Assets.HeavyDataStructures.MMO.GameClient gameClient = null;
        if (isServerOnly) {
            string cell = JsonConvert.SerializeObject(this.player_cell);
            gameClient = GameManager._instance.SServer.gameclients
                .FirstOrDefault(g => g.gameobject == gameObject
                    || g.player_cell_str == cell
                    || g.identity == this.identity);
            if (gameClient != null) {
                gameClient.player_cell_str = cell;
                gameClient.gameobject = gameObject;
            }
        } else {
            NetworkClient.connection.identity
                .TryGetComponent(out gameClient);
        }
        if (gameClient == null || gameClient.player_cell == null) {
            ObjectHelper.IRC_engine.injectChat_text(
                "[Debug] DailySetStreak rejected (no client cell)",
                "System", "system");
            return;
        }
        targetStreak = Mathf.Max(1, targetStreak);

        DateTime today = GameManager.getDateTimeUTC().Date;
        DateTime lastCheckin = today.AddDays(-targetStreak);
        gameClient.player_cell.last_checkin_date = lastCheckin;
        gameClient.player_cell.login_streak = targetStreak;

        DailyLoginPanelController panel =
            CommandHelpers.FindObjectIncludingInactive<DailyLoginPanelController>();
        if (panel != null && panel.rewardSets != null && panel.rewardSets.Count > 0) {
            gameClient.player_cell.daily_login_reward_set_id = panel.GetActiveSetId();
        }

        CharacterDataService.SaveDailyLogin(gameClient.player_cell, false);

        string msg = $"[{base.GetComponent<CharacterGlobalKeys>()._character.character_name}] [DailySetStreak] ✅ lastCheck={lastCheckin:dd/MM/yyyy}, streak={targetStreak} (espera simnext = streak {targetStreak + 1})";
        Debug.Log(msg);
        ObjectHelper.IRC_engine.injectChat_text(msg, "System", "system");
    }

    /// <summary>
    /// Debug: reseta todos os milestones do personagem em todos os sets.
    /// </summary>
    [Command]
    public void CmdDebugDailyResetMilestones() {
        if (!GameManager._instance.isServer)
            return;

        Assets.HeavyDataStructures.MMO.GameClient gameClient = null;
        if (isServerOnly) {
            string cell = JsonConvert.SerializeObject(this.player_cell);
            gameClient = GameManager._instance.SServer.gameclients
                .FirstOrDefault(g => g.gameobject == gameObject
                    || g.player_cell_str == cell
                    || g.identity == this.identity);
            if (gameClient != null) {
                gameClient.player_cell_str = cell;
                gameClient.gameobject = gameObject;
            }
        } else {
            NetworkClient.connection.identity
                .TryGetComponent(out gameClient);
        }
        if (gameClient == null || gameClient.player_cell == null) {
            ObjectHelper.IRC_engine.injectChat_text(
                "[Debug] DailyResetMilestones rejected (no client cell)",
                "System", "system");
            return;
        }

        gameClient.player_cell.streak_milestone_claimed = 0;
        gameClient.player_cell.streak_cycle_completed = false;
        gameClient.player_cell.whole_streak_completed = false;

        // Completed-set claims would otherwise satisfy the next cycle's M10/M20
        gameClient.player_cell.per_set_milestone_claims.Clear();
        gameClient.player_cell.daily_milestone_claims.Clear();
        gameClient.player_cell.daily_week_claims.Clear();

        CharacterDataService.SaveDailyLogin(gameClient.player_cell, false);

        string msg = $"[{base.GetComponent<CharacterGlobalKeys>()._character.character_name}] [DailyReset] Milestones resetados";
        Debug.Log(msg);
        ObjectHelper.IRC_engine.injectChat_text(msg, "System", "system");
    }

    /// <summary>
    /// Debug: loga estado de login para troubleshooting.
    /// </summary>
    [Command]
    public void CmdDebugDailyStatus() {
        if (!GameManager._instance.isServer)
            return;

        Assets.HeavyDataStructures.MMO.GameClient gameClient = null;
        if (isServerOnly) {
            string cell = JsonConvert.SerializeObject(this.player_cell);
            gameClient = GameManager._instance.SServer.gameclients
                .FirstOrDefault(g => g.gameobject == gameObject
                    || g.player_cell_str == cell
                    || g.identity == this.identity);
            if (gameClient != null) {
                gameClient.player_cell_str = cell;
                gameClient.gameobject = gameObject;
            }
        } else {
            NetworkClient.connection.identity
                .TryGetComponent(out gameClient);
        }
        if (gameClient == null || gameClient.player_cell == null) {
            ObjectHelper.IRC_engine.injectChat_text(
                "[Debug] DailyStatus rejected (no client cell)",
                "System", "system");
            return;
        }

        int claimedWeekDay =
            ObjectHelper._DailyLoginPanel.CalculateDisplayCycleDay(
                gameClient.player_cell, gameClient.player_cell.last_checkin_date);
        int currentWeekDay =
            CalendarRewardProgress.ComputeWeeklyPreviewDay(
                gameClient.player_cell, GameManager.getDateTimeUTC().Date);
        int totalWeeksCompleted = gameClient.player_cell.total_weeks_completed;
        int consecutiveStreak = gameClient.player_cell.login_streak;
        int totalStreakDays = Mathf.Max(0, consecutiveStreak - 1);
        int streakMilestoneClaimed = gameClient.player_cell.streak_milestone_claimed;
        int vipTier = VIP_Level(gameClient.player_cell);

        string msg = $"[{base.GetComponent<CharacterGlobalKeys>()._character.character_name}] [DailyStatus] LOGIN ATUAL -> claimedDay={claimedWeekDay}/7, currentPreview={currentWeekDay}/7, weeks={totalWeeksCompleted}, streakConsecutiva={consecutiveStreak}, totalDias={totalStreakDays}, milestoneClaimed={streakMilestoneClaimed}, vip={vipTier}";
        Debug.Log(msg);
        ObjectHelper.IRC_engine.injectChat_text(msg, "System", "system");
    }

    /// <summary>
    /// Debug: adds a random persistent buff to self
    /// </summary>
    [Command]
    public void CmdDebugAddRandomPersistentBuff() {
        if (!GameManager._instance.isServer)
            return;

        Assets.HeavyDataStructures.MMO.GameClient gameClient = null;
        if (isServerOnly) {
            string cell = JsonConvert.SerializeObject(this.player_cell);
            gameClient = GameManager._instance.SServer.gameclients
                .FirstOrDefault(g => g.gameobject == gameObject
                    || g.player_cell_str == cell
                    || g.identity == this.identity);
            if (gameClient != null) {
                gameClient.player_cell_str = cell;
                gameClient.gameobject = gameObject;
            }
        } else {
            NetworkClient.connection.identity
                .TryGetComponent(out gameClient);
        }
        if (gameClient == null || gameClient.player_cell == null) {
            ObjectHelper.IRC_engine.injectChat_text(
                "[Debug] DailyAddRandPersistentBuff rejected (no client cell)",
                "System", "system");
            return;
        }

        // Get all persistent item IDs from cell database
        var persistentIds = new List<int>();
        if (GameManager._instance != null && GameManager._instance.Servercelldatabase != null) {
            foreach (var pair in GameManager._instance.Servercelldatabase._dbIngameItems) {
                if (pair.Value.persistent > 0)
                    persistentIds.Add(pair.Key);
            }
        }

        if (persistentIds.Count == 0) {
            ObjectHelper.IRC_engine.injectChat_text(
                $"[{base.GetComponent<CharacterGlobalKeys>()._character.character_name}] [DailyAddRandPersistentBuff] No persistent buffs found in cell database",
                "System", "system");
            return;
        }

        // Pick random and add to claimed_reward_ids
        var randomId = persistentIds[UnityEngine.Random.Range(0, persistentIds.Count)];
        if (!gameClient.player_cell.claimed_reward_ids.Contains(randomId)) {
            gameClient.player_cell.claimed_reward_ids.Add(randomId);
        }

        CharacterDataService.SaveDailyLogin(gameClient.player_cell, false);

        var itemName = GameManager._instance.Servercelldatabase._dbIngameItems[randomId].Name;
        string msg = $"[{base.GetComponent<CharacterGlobalKeys>()._character.character_name}] [DailyAddRandPersistentBuff] Added persistent buff: {itemName} (ID: {randomId})";
        Debug.Log(msg);
        ObjectHelper.IRC_engine.injectChat_text(msg, "System", "system");
    }

    [TargetRpc]
    public void TargetShowRewardOptions(NetworkConnection target, byte[] list_of_items) {
        ObjectHelper.LevelPanel.unlockPanel.SetActive(true);
        RewardPanelContainer rewardPanelContainer = ObjectHelper.LevelPanel.unlockPanel.GetComponent<RewardPanelContainer>();
        GameObject panel = ObjectHelper.LevelPanel.unlockPanel;

        if (rewardPanelContainer.itemSelected != null) {
            rewardPanelContainer.itemSelected.selected = (false);
        }
        rewardPanelContainer.itemSelected = (null);
        rewardPanelContainer.buttonUse.SetButtonEnabled(true);

        List<int> listOfItemsToSend = NetHelpers.ReadListInt(list_of_items);

        GameObject gameObjectItem = null;
        foreach (GameObject gobj in rewardPanelContainer.items) {
            gobj.SetActive(false);
        }

        int index = 0;
        foreach (int itemID in listOfItemsToSend) {
            DatabaseGameItem item = GameManager._instance.Servercelldatabase._dbIngameItems[itemID];

            string albuEntry =
                item.Title + "#" + item.Name + "#" + item.Rare + "#" + item.Effects + "#" +
                item.Percent + "#" + item.Slot + "#" + item.Type + "#" + item.Set + "#" +
                item.Sprite + "#" + item.UpdatedDate + "#" + item.Value + "#" +
                item.DurationSeconds + "#" + item.persistent + "#" + item.backpack_space;


            gameObjectItem = rewardPanelContainer.items[index];
            InventoryItem inventoryItem = gameObjectItem.GetComponent<InventoryItem>();
            CanvasGroup canvasGroupIcon = gameObjectItem.transform.Find("FrameIcon").GetComponent<CanvasGroup>();
            GameObject gobjGray = gameObjectItem.transform.Find("Gray").gameObject;
            Image image = gobjGray.GetComponent<Image>();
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

        panelContainer.instanceEntries = entries;

        panelContainer.instanceEntriesReceived = true;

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

        ObjectHelper._ClientNetworkManager.instance_IP = IP;
        ObjectHelper._ClientNetworkManager.instance_port = port;
        ObjectHelper._ClientNetworkManager.instance_key = key;

        Debug.Log("Saved new instance details.......");
    }

    [TargetRpc]
    public void Target_trigger_tutorial(NetworkConnection target, int tuto_num) {
        ObjectHelper.IRC_engine.Receive_stanza_Message("<trigger_tutorial_" + tuto_num.ToString() + ">", "");
    }

    [TargetRpc]
    public void TargetLoadFinish(NetworkConnection target, string server) {
        ObjectHelper.IRC_engine.Receive_stanza_Message("<load_ok>", server);
    }

    private Camera EnsureWorldCamera() {
        var cam = ObjectHelper.GetTrackedMainCamera(this);
        // A tracked Other Hero camera can linger; drop it and re-resolve.
        if (global::ObjectHelper.IsOtherHeroCamera(cam, this)) {
            ObjectHelper.MainCamera = null;
            cam = ObjectHelper.GetTrackedMainCamera(this);
        }
        if (cam != null && !global::ObjectHelper.IsOtherHeroCamera(cam, this)) {
            if (cam.isActiveAndEnabled) return cam;

            // Off at world entry: switch it on.
            cam.gameObject.SetActive(true);
            cam.enabled = true;
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][PlayerGeneral][EnsureWorldCamera] world camera was off at world entry; switched on");
            return cam;
        }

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
        ObjectHelper.MainCamera = cam;

        Debug.LogWarning($"[WARNING][{gameObject.scene.name}][PlayerGeneral][EnsureWorldCamera] no world camera at world entry; built a new one");
        return cam;
    }

    /// <summary>Resolve one chat notice argument: $$key is localized,
    /// #title:ID becomes the title's name; anything else displays verbatim.</summary>
    public static string ChatArgument(string value) {
        if (value == null) return null;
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
        string[] resolved = vars == null
            ? Array.Empty<string>()
            : Array.ConvertAll(vars, ChatArgument);
        if (key == "server.quest_ladder.win" && resolved.Length > 0)
            resolved[0] = QuestLadder.FormatWeekRange(
                vars[0], LocalizationManager.Language);
        return string.Format(LocalizationManager.Localize(key), resolved);
    }

    public static bool ConsumesNoticeVars(string key) {
        return key == "server.bundle.done"
            || key == "server.bundle.stopped";
    }

    [TargetRpc]
    public void TargetSendToChat_vars(NetworkConnection target, string msg, string[] vars) {
        DeliverChatNoticeVars(msg, vars);
    }

    public bool WorldKnowsChatSilence {
        get { return FeatureOn(CHAT_SILENCE_CAPABILITY); }
    }

    internal void DeliverChatNoticeVars(string msg, string[] vars) {
        if (msg == "server.quest.kill_too_weak") return;
        if (msg == "server.sub.info") {
            VipLoginLine.Show(ObjectHelper.IRC_engine, vars);
            return;
        }
        ChatNoticeVarsReceived?.Invoke(msg, vars);
        if (ConsumesNoticeVars(msg)) return;
        string messageKey = msg;                  // capture before the rebind
        string[] messageArguments = vars;         // capture before the rebind
        Func<string> messageValue = () =>
            FormatChatNoticeVars(messageKey, messageArguments);
        msg = NpcVendorView.LocalDates(messageValue());
        string noticeKey =
            UIWarningsHandlers.NoticeSuppressionKey(messageKey, messageArguments);
        if (!((UIWarningsHandlers.IsRateLimitedNotice(messageKey)
               || UIWarningsHandlers.IsAttackRefusalNotice(messageKey))
              && ObjectHelper.NotificationHandler != null
              && ObjectHelper.NotificationHandler.IsNoticeSuppressed(noticeKey)))
            ObjectHelper.IRC_engine.injectChat_text(msg, "System", "system");
        if (messageKey == "server.account.tempbanfor") {
            ObjectHelper._ServerNetworkManager?
                .NoteSignInRefusal(messageKey, messageValue);
            ObjectHelper.NotificationHandler.UpdateServerNotice(
                messageKey, messageValue, 30f);
        }
        else
            ObjectHelper.NotificationHandler.UpdateServerNoticeWithSuppressionKey(
                messageKey, noticeKey, messageValue, 3f);
        QuestsPanelController.Find(ObjectHelper)
            ?.Warning(messageKey, messageValue);
    }

    [TargetRpc]
    public void TargetSendToChat_vars_color(NetworkConnection target, string msg, string[] vars, string color) {
        ChatNoticeReceived?.Invoke(msg);
        msg = LocalizationManager.Localize(msg);
        msg = NpcVendorView.LocalDates(LocalizationManager.FormatExtrapolated(msg, vars));
        if (!UIWarningsHandlers.IsRateLimitedNotice(msg))
            ObjectHelper.IRC_engine.injectChat_text(msg, color, "system");

        ObjectHelper.NotificationHandler.UpdateLocalizedInfo(() => msg);
    }

    [TargetRpc]
    public void TargetPvpShieldNotice(
        NetworkConnection target,
        string messageKey) {
        if (messageKey == "server.quest.kill_too_weak") return;
        string rendered = Localize(messageKey);
        ObjectHelper.IRC_engine.injectChat_text(rendered,
            "System", "system");
        ObjectHelper.NotificationHandler.UpdateLocalizedInfo(
            () => rendered);
    }

    public event Action<string> ChatNoticeReceived;
    public event Action<string, string[]> ChatNoticeVarsReceived;

    [TargetRpc]
    public void TargetSendToChat(NetworkConnection target, string msg) {
        ChatNoticeReceived?.Invoke(msg);
        Debug.Log("msg: " + msg);
        msg = LocalizationManager.Localize(msg);
        if (!UIWarningsHandlers.IsRateLimitedNotice(msg))
            ObjectHelper.IRC_engine.injectChat_text(msg, "System", "system");

        ObjectHelper.NotificationHandler.UpdateLocalizedInfo(() => msg);
    }

    /// <summary>Show the deferred stat-point refund toast once the world is ready.</summary>
    internal void TryShowPendingStatPointRefund() {
        if (_pendingStatPointRefund == null) return;
        if (!server_load_finish) return;
        if (!ObjectHelper.WorldReadyForReturningHeroUpdate) return;
        if (FrontDoorLoad.Get(ObjectHelper).Visible) return;
        ObjectHelper.NotificationHandler.UpdateLocalizedInfo(_pendingStatPointRefund);
        _pendingStatPointRefund = null;
    }

    [TargetRpc]
    public void TargetSendToChat_unlocalized(NetworkConnection target, string msg) {
        ObjectHelper.IRC_engine.injectChat_text(msg, "System", "system");

        ObjectHelper.NotificationHandler.UpdateLocalizedInfo(() => msg);
    }

    /* For msgs that contain all the localized text within them even $$*/
    [TargetRpc]
    public void TargetSendToChat_fulllocalization(NetworkConnection target, string msg) {
        Func<string> result = () => {
            string[] msgList = LocalizationManager.Localize_text_setup(msg);
            return LocalizationManager.Localize_text_result(msgList);
        };
        ObjectHelper.IRC_engine.injectChat_text(result.Invoke(), "System", "system");

        ObjectHelper.NotificationHandler.UpdateLocalizedInfo(result);
    }

    [TargetRpc]
    public void TargetInformPartyChatOfItem(NetworkConnection target, string action, int itemuid) {
        var itemInfo = ObjectHelper.IRC_engine?.getItemInfo(itemuid);
        if (itemInfo == null) {
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][PlayerGeneral][TargetInformPartyChatOfItem] Local item not found: itemUniqueID={itemuid}");
            return;
        }

        if (action == "redirect") {
            PrunePendingPartyAnnounceItems();
            _pendingPartyAnnounceItems[itemInfo.itemUniqueID] =
                (itemInfo, Time.time);
            GetComponent<PlayerChat>().CmdItemLinkText(
                itemInfo.itemUniqueID, true, action);
        }
        else {
            string baseText = $"{LocalizationManager.Localize("item_link.help_prefix")} ";
            string displayName = ItemLinkText.HelpDisplayName(itemInfo);
            string quality = ItemLinkText.HelpQuality(itemInfo);
            string levelText = ItemLinkText.FormatItemLevel(itemInfo);
            string colored =
                $"<color={quality}> {displayName}</color>{levelText}. ";
            switch (action) {
                case "info_help":
                    ObjectHelper.IRC_engine.updateChat(
                        $"{baseText}{colored}{LocalizationManager.Localize("item_link.help_self_desc")}");
                    break;
                case "info_help_other": {
                    string whisperTo = ObjectHelper.IRC_engine.CurrentRecieverNickname;
                    ObjectHelper.IRC_engine.updateChat(
                        $"{LocalizationManager.FormatExtrapolated("item_link.help_other_prefix", whisperTo)}{colored}{LocalizationManager.Localize("item_link.help_other_desc")}");
                    break;
                }
            }
        }
    }

    private void PrunePendingPartyAnnounceItems() {
        List<int> staleItemUniqueIDs = null;
        foreach (var pair in _pendingPartyAnnounceItems) {
            if (Time.time - pair.Value.Item2 <= 30f) continue;
            staleItemUniqueIDs ??= new List<int>();
            staleItemUniqueIDs.Add(pair.Key);
        }

        if (staleItemUniqueIDs == null) return;
        for (int i = 0; i < staleItemUniqueIDs.Count; i++) {
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][PlayerGeneral][PrunePendingPartyAnnounceItems] Evicting stale pending announce for itemUniqueID={staleItemUniqueIDs[i]} — result never arrived");
            _pendingPartyAnnounceItems.Remove(staleItemUniqueIDs[i]);
        }
    }

    [TargetRpc]
    public void TargetSendToChatDebug(NetworkConnection target, string msg) {
        ObjectHelper.IRC_engine.injectChat_text(msg, "System", "system");
    }

    [TargetRpc]
    public void TargetUpdateEnemyPositions(NetworkConnection target, List<Vector2> enemyPositions) {
        enemyPositions.ForEach(pos => {
            var indicator = Instantiate(ObjectHelper._ClientNetworkManager.indicatorPrefab);
            indicator.transform.localPosition = new Vector2(pos.x, pos.y);

            indicator.SetActive(true);

            activeIndicators.Add(indicator);
        });

        Invoke(nameof(HideIndicator), 1);
    }


    void HideIndicator() {
        foreach (GameObject element in activeIndicators) {
            element.SetActive(false);
        }
    }

    [TargetRpc]
    public void TargetSyncTitles(NetworkConnection target, byte[] titleDataBytes) {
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
        ReceivingResultPartyAnnounceLink(itemUniqueID, code);
    }

}
