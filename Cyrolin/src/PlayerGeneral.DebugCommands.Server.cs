/*
 * Rewrites a character's saved daily-login state on the server so that streak, weekly-calendar and
 * milestone behaviour can be tested without waiting real days. Each command first finds the
 * GameClient that holds the player cell. On a dedicated server it searches the server's client
 * list; on a host it takes the client from the local connection. The command then edits the cell,
 * saves it with CharacterDataService.SaveDailyLogin, and reports to the log and the chat; the two
 * simulate commands also push a reward preview to the caller through TargetDailyLoginReward.
 * DebugCommandAllowed gates every command except the status one, and the intended sequence is set
 * streak, then simulate next day, then status to inspect.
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
    /// Debug: simula login de próximo dia, avança streak e ajusta milestones conforme target do VIP
    /// </summary>
    [Command]
    public void CmdDebugSimulateNextDayLogin(int vipTierOverride) {
        // Returns without any chat message when not running on the server or when the caller fails
        // DebugCommandAllowed.
        if (!GameManager._instance.isServer || !DebugCommandAllowed())
            return;

        Assets.HeavyDataStructures.MMO.GameClient gameClient = null;
        // On a dedicated server the caller's entry matches by game object, by the JSON of its
        // current cell, or by network identity. A match is then re-bound to this object and to the
        // fresh JSON, so the next lookup succeeds on the first test.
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
            // On a host the GameClient component is read from the local connection's identity
            // object.
            NetworkClient.connection.identity
                .TryGetComponent(out gameClient);
        }
        // Without a client or a cell the command stops here with a chat notice, and nothing is
        // saved.
        if (gameClient == null || gameClient.player_cell == null) {
            ObjectHelper.IRC_engine.injectChat_text(
                "[Debug] DailySimNext rejected (no client cell)",
                "System", "system");
            return;
        }

        // The UTC date has its time stripped, so "yesterday" is exactly one calendar day back
        // whatever the current hour is.
        DateTime today = GameManager.getDateTimeUTC().Date;
        DateTime yesterday = today.AddDays(-1);
        // A last check-in dated yesterday makes a login today count as consecutive.
        gameClient.player_cell.last_checkin_date = yesterday;

        // A streak of zero or below is raised to 1, and any higher value is kept as it is.
        if (gameClient.player_cell.login_streak < 1)
            gameClient.player_cell.login_streak = 1;

        int setId = gameClient.player_cell.daily_login_reward_set_id;
        DailyLoginPanelController panel =
            CommandHelpers.FindObjectIncludingInactive<DailyLoginPanelController>();
        // The stored set id is replaced only when the panel exists and has at least one reward
        // set. Otherwise the saved id is used and milestone claims stay as they are.
        if (panel != null && panel.rewardSets != null && panel.rewardSets.Count > 0) {
            setId = panel.GetActiveSetId();
            gameClient.player_cell.daily_login_reward_set_id = setId;
            gameClient.player_cell.streak_milestone_claimed = 0;
            // Marks milestones 10, 20 and 30 of the active set as claimed, using the key
            // setId*100+milestone; set 3 gives 310, 320 and 330. The Contains check keeps repeat
            // runs from adding duplicates, and streak_milestone_claimed has just been reset to 0.
            for (int milestone = 10; milestone <= 30; milestone += 10) {
                int key = setId * 100 + milestone;
                if (!gameClient.player_cell.daily_milestone_claims.Contains(key))
                    gameClient.player_cell.daily_milestone_claims.Add(key);
            }
            // The reset checker may be absent from the scene, in which case the null-conditional
            // call skips pushing the set id.
            DailyLoginResetChecker resetChecker = FindObjectOfType<DailyLoginResetChecker>();
            resetChecker?.ForceSetRewardId(setId);
        }

        // The save happens before the preview values are read, so the client is shown the state
        // that was just written.
        CharacterDataService.SaveDailyLogin(gameClient.player_cell, false);

        // Preview the NEXT day's reward (day after claiming yesterday)
        int previewDayNext =
            CalendarRewardProgress.ComputeWeeklyPreviewDay(gameClient.player_cell, today);

        // The claimed day is computed from the backdated check-in, and the preview day from today.
        int claimedWeekDayNext =
            CalendarRewardProgress.GetCurrentWeekDay(gameClient.player_cell,
                gameClient.player_cell.last_checkin_date);
        int currentWeekDayNext = previewDayNext;
        int totalWeeksCompletedNext = gameClient.player_cell.total_weeks_completed;
        int consecutiveStreakNext = gameClient.player_cell.login_streak;
        int streakMilestoneClaimedNext = gameClient.player_cell.streak_milestone_claimed;
        // Streak 1 gives 0 days and streak 5 gives 4; Max keeps the result at 0 when the streak is
        // 0.
        int totalStreakDaysNext = Mathf.Max(0, consecutiveStreakNext - 1);
        bool m10ClaimedNext = gameClient.player_cell.IsMilestoneClaimed(setId, 10);
        bool m20ClaimedNext = gameClient.player_cell.IsMilestoneClaimed(setId, 20);
        bool m30ClaimedNext = gameClient.player_cell.IsMilestoneClaimed(setId, 30);

        // Sent only to the calling connection. Both reset flags are false because no loss is
        // simulated here, and the current streak is passed in the slot where the loss command
        // passes previous_streak_before_reset.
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
        if (!GameManager._instance.isServer || !DebugCommandAllowed())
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
        // Three days back leaves two missed days between the last check-in and today.
        DateTime lossBase = today.AddDays(-3); // simula perda de streak ao logar amanhã
        gameClient.player_cell.last_checkin_date = lossBase;

        DailyLoginPanelController panel =
            CommandHelpers.FindObjectIncludingInactive<DailyLoginPanelController>();
        // Only the set id is refreshed here; milestone claims are kept as saved.
        if (panel != null && panel.rewardSets != null && panel.rewardSets.Count > 0) {
            gameClient.player_cell.daily_login_reward_set_id = panel.GetActiveSetId();
        }

        // The backdated date is saved before the reset checker evaluates it.
        CharacterDataService.SaveDailyLogin(gameClient.player_cell, false);

        // Let the server decide whether it lands in the protection window
        DailyLoginResetChecker resetChecker =
            FindObjectOfType<DailyLoginResetChecker>();
        // With no checker in the scene the streak is left unchanged, and the loss flags below then
        // depend on its earlier value.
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
        // The milestone flags use the set id as stored after the optional panel update.
        int lossSetId = gameClient.player_cell.daily_login_reward_set_id;
        bool m10ClaimedNext = gameClient.player_cell.IsMilestoneClaimed(lossSetId, 10);
        bool m20ClaimedNext = gameClient.player_cell.IsMilestoneClaimed(lossSetId, 20);
        bool m30ClaimedNext = gameClient.player_cell.IsMilestoneClaimed(lossSetId, 30);

        // A streak of exactly 1 after the check counts as lost. Streak 1 with 2 protection uses
        // gives protectionUsed true and lossResetSucceeded false; streak 1 with 0 uses gives the
        // reverse; streak 4 makes both false.
        bool streakLost = gameClient.player_cell.login_streak == 1;
        bool protectionUsed = streakLost
            && gameClient.player_cell.streak_protection_uses > 0;
        bool lossResetSucceeded = streakLost && !protectionUsed;

        // Unlike the next-day command, this passes previous_streak_before_reset as the pre-reset
        // streak value, together with the two loss flags.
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
        // Here the chat post is skipped when ObjectHelper or its IRC engine is null; the log line
        // is still written.
        if (ObjectHelper?.IRC_engine != null)
            ObjectHelper.IRC_engine.injectChat_text(msg, "System", "system");
    }

    /// <summary>
    /// Debug: define last_checkin_date sem login real, usado para testes consecutivos.
    /// Uso: /debug daily streak set N (dias consecutivos ATÉ ontem), depois /debug daily simnext.
    /// </summary>
    [Command]
    public void CmdDebugDailySetStreak(int targetStreak) {
        if (!GameManager._instance.isServer || !DebugCommandAllowed())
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
        // Zero or negative input becomes 1, which means the last check-in is set to yesterday.
        targetStreak = Mathf.Max(1, targetStreak);

        DateTime today = GameManager.getDateTimeUTC().Date;
        // N=5 sets the last check-in five days before today and the streak to 5. A later simnext
        // moves the check-in to yesterday without changing a streak of 1 or more.
        DateTime lastCheckin = today.AddDays(-targetStreak);
        gameClient.player_cell.last_checkin_date = lastCheckin;
        gameClient.player_cell.login_streak = targetStreak;

        DailyLoginPanelController panel =
            CommandHelpers.FindObjectIncludingInactive<DailyLoginPanelController>();
        if (panel != null && panel.rewardSets != null && panel.rewardSets.Count > 0) {
            // Same rule as the other commands: the panel's active set is used only when it has
            // reward sets.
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
        if (!GameManager._instance.isServer || !DebugCommandAllowed())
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

        // Resets the streak-milestone counter and both completion flags for the character.
        gameClient.player_cell.streak_milestone_claimed = 0;
        gameClient.player_cell.streak_cycle_completed = false;
        gameClient.player_cell.whole_streak_completed = false;

        // Completed-set claims would otherwise satisfy the next cycle's M10/M20
        gameClient.player_cell.per_set_milestone_claims.Clear();
        // Empties the milestone and week claims for every set, not only the active one.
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
        // Only the server flag is checked; this command reads the state and saves nothing.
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

        // The claimed day comes from the login panel's display calculation rather than
        // CalendarRewardProgress, and it relies on ObjectHelper._DailyLoginPanel being set.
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
        // The VIP tier is read from the cell here, because this command takes no override.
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
        if (!GameManager._instance.isServer || !DebugCommandAllowed())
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
        // Scans the server item database and counts an item as a persistent buff when its
        // persistent value is above zero.
        if (GameManager._instance != null && GameManager._instance.Servercelldatabase != null) {
            foreach (var pair in GameManager._instance.Servercelldatabase._dbIngameItems) {
                if (pair.Value.persistent > 0)
                    persistentIds.Add(pair.Key);
            }
        }

        // An empty database, or one with no such items, ends the command here without saving.
        if (persistentIds.Count == 0) {
            ObjectHelper.IRC_engine.injectChat_text(
                $"[{base.GetComponent<CharacterGlobalKeys>()._character.character_name}] [DailyAddRandPersistentBuff] No persistent buffs found in cell database",
                "System", "system");
            return;
        }

        // Pick random and add to claimed_reward_ids
        var randomId = persistentIds[UnityEngine.Random.Range(0, persistentIds.Count)];
        // An id that is already held is not added twice, but the save and the message still
        // happen.
        if (!gameClient.player_cell.claimed_reward_ids.Contains(randomId)) {
            gameClient.player_cell.claimed_reward_ids.Add(randomId);
        }

        CharacterDataService.SaveDailyLogin(gameClient.player_cell, false);

        // The name is read from the same dictionary the id was drawn from, so the key is present.
        var itemName = GameManager._instance.Servercelldatabase._dbIngameItems[randomId].Name;
        string msg = $"[{base.GetComponent<CharacterGlobalKeys>()._character.character_name}] [DailyAddRandPersistentBuff] Added persistent buff: {itemName} (ID: {randomId})";
        Debug.Log(msg);
        ObjectHelper.IRC_engine.injectChat_text(msg, "System", "system");
    }

    /// <summary>
    /// The server repeats the chat's gate for the debug commands that change saved data: the admin
    /// team, or anyone on a beta build.
    /// </summary>
    bool DebugCommandAllowed() {
        // The nickname is lowercased before the membership test, so the admin list needs lowercase
        // names to match. The beta check is a case-sensitive substring test on the client version
        // string.
        return ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) ||
            ObjectHelper.ServerManager.client_for_game_version.Contains("beta");
    }
}
