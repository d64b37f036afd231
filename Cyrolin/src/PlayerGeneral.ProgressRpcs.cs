/*
 * Client-side handlers for RPCs the server sends to this player or to all clients: party chat
 * room, online count, area effects, town zaps, progress snapshots, professions, fishing and
 * achievements. Daily login, tutorial, dungeon, buff and fishing snapshots arrive as
 * BinaryFormatter bytes read through GameDataBinder, and each one replaces its cached field whole.
 * Professions arrive as JSON. Several handlers keep the previous value before they overwrite it,
 * so that notices and panel announcements can compare the old state with the new one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Mirror;
using Newtonsoft.Json;
using TMPro;
using Unity.Services.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class PlayerGeneral : NetworkBehaviour
{

    /// <summary>
    /// Sets the server-named flag and the new room before any UI check, so the stored room and the
    /// roster notice stay current even for non-local players or when the chat UI is missing. A null
    /// room is stored as empty, and the room being left is passed on so the chat UI can switch from
    /// it.
    /// </summary>
    [TargetRpc]
    void TargetPartyChatRoom(NetworkConnection target, string room)
    {
        ServerNamesPartyRoom = true;
        var previous = PartyChatRoom;
        PartyChatRoom = room ?? string.Empty;
        partyRosterNotices.RoomChanged();
        if (!isLocalPlayer || ObjectHelper == null || ObjectHelper.IRC_UI == null) return;

        ObjectHelper.IRC_UI.SetPartyChannel(previous, PartyChatRoom, notify: true);
        FlushPartyRaidChatNotice();
    }

    [TargetRpc]
    void TargetOnlinePlayerCount(NetworkConnection target, int playersOnline)
    {
        // Fills the localized template with the count, for example 12 gives "Online Players: 12"
        // with the fallback text, and injects it as a system chat line.
        ObjectHelper.IRC_engine.injectChat_text(
            string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.cmd.online.count", "Online Players: {0}"),
                playersOnline), "System", "system");
    }

    /// <summary>
    /// As a ClientRpc this runs on every client, so every player sees the same area effect at the
    /// same position, delay and size.
    /// </summary>
    [ClientRpc]
    void RpcAOE(Vector2 pos, float delay, float size, AoeVisualFX visualfx)
    {
        ObjectHelper.AOEManager.spawnaoe(pos, delay, size, visualfx);
    }

    [TargetRpc]
    void TargetTownZap(NetworkConnection target, TownTotemZap zap)
    {
        TownTotemZapFx.Receive(zap.Totem, zap.Town, zap.Origin, zap.Targets);
    }

    [TargetRpc]
    void TargetUpdateMetadata(NetworkConnection target, byte[] metadataBytes)
    {
    }

    [TargetRpc]
    public void TargetUpdateDailyLoginData(NetworkConnection target, byte[] data)
    {
        // Replaces the whole daily login record, then refreshes the daily login panel only if one
        // exists.
        var bf = new BinaryFormatter { Binder = new GameDataBinder() };
        var ms = new MemoryStream(data);
        _dailyLoginData = (DailyLoginData)bf.Deserialize(ms);
        ObjectHelper.DailyLoginUI?.RefreshFromDailyLoginData();
    }

    [TargetRpc]
    public void TargetUpdateTutorialProgress(NetworkConnection target, byte[] data)
    {
        var bf = new BinaryFormatter { Binder = new GameDataBinder() };
        var ms = new MemoryStream(data);
        _tutorialProgress = (TutorialProgress)bf.Deserialize(ms);
        // A snapshot can arrive without a completed list, so an empty one is put in its place to
        // keep the field non-null after each update.
        if (_tutorialProgress.completedTutorials == null)
        {
            _tutorialProgress.completedTutorials = new List<string>();
        }
    }

    [TargetRpc]
    public void TargetUpdateDungeonProgress(NetworkConnection target, byte[] data)
    {
        var bf = new BinaryFormatter { Binder = new GameDataBinder() };
        var ms = new MemoryStream(data);
        _dungeonProgress = (PlayerDungeonProgress)bf.Deserialize(ms);
    }

    [TargetRpc]
    public void TargetUpdatePlayerBuffData(NetworkConnection target, byte[] data)
    {
        var bf = new BinaryFormatter { Binder = new GameDataBinder() };
        var ms = new MemoryStream(data);
        _playerBuffData = (PlayerBuffData)bf.Deserialize(ms);
        // Scroll buffs are pushed to the shared stats cache as soon as the snapshot lands.
        PlayerStatsCache.Instance.NotifyScrollBuffs(_playerBuffData);
    }

    [TargetRpc]
    public void TargetUpdateFishingData(NetworkConnection target, byte[] data)
    {
        var bf = new BinaryFormatter { Binder = new GameDataBinder() };
        var ms = new MemoryStream(data);
        // The previous data counts only after a first snapshot, so the first reply hands null to
        // the fishing announcer.
        var prev = _fishingReceived ? _fishingData : null;
        _fishingData = (FishingData)bf.Deserialize(ms);
        // Runs on the fresh object before the book UI or the announcer read it.
        _fishingData.RestoreFromSerialization();
        _fishingReceived = true;
        if (ObjectHelper != null && ObjectHelper.FishBookUIController != null)
        {
            ObjectHelper.FishBookUIController.RefreshFishingData(_fishingData);
        }
        ProfessionsPanelController.AnnounceFishing(ObjectHelper, Professions, prev, _fishingData);
        ProfessionsChanged?.Invoke();
    }

    [TargetRpc]
    public void TargetUpdateProfessions(NetworkConnection target, string json, int highestTier, bool gatheringOpen)
    {
        // If parsing throws, the warning is logged and the method returns, leaving professions,
        // tier and the gathering flag unchanged. A null parse result becomes a default
        // ProfessionData.
        ProfessionData received;
        try
        {
            received = JsonUtility.FromJson<ProfessionData>(json) ?? new ProfessionData();
        }catch(Exception e)
        {
            Debug.LogWarning("[WARNING][PlayerGeneral][TargetUpdateProfessions] bad data: " + e.Message);
            return;
        }
        received.Normalize();

        // The old data and tier are captured here, before the overwrite, for the comparisons
        // below.
        ProfessionData prev = Professions;
        int prevTier = ProfessionHighestTier;
        Professions = received;
        WorkMealHud.Received(received.MealLeft, received.MealGen);
        // When the flag is on, inventory lists are renotified on the first reply or when the
        // satchel steps differ, for example [1,2] then [1,3].
        if (FeatureOn("material_limit_v1") && (prev?.SatchelSteps == null ||
                !prev.SatchelSteps.SequenceEqual(received.SatchelSteps)))
            Inventory.NotifyListsChanged();

        ProfessionHighestTier = highestTier;
        ProfessionGatheringOpen = gatheringOpen;

        // Suppressions reset on the first reply, on a tier change, or on a Mining or Herbalism
        // level change. A change to another skill alone does not reset them.
        if (prev == null || highestTier != prevTier
                         || received.Level(ProfessionSkill.Mining) != prev.Level(ProfessionSkill.Mining)
                         || received.Level(ProfessionSkill.Herbalism) != prev.Level(ProfessionSkill.Herbalism))
            ObjectHelper?.NotificationHandler?.ResetGatherLevelSuppressions();
        ProfessionsPanelController.AnnounceSkills(ObjectHelper, prev, received, ReceivedFishing);
        GatheringFeel.SkillsReply(prev, received);

        // Raised last, so listeners see every field already updated.
        ProfessionsChanged?.Invoke();
    }

    [TargetRpc]
    void TargetFishSelected(NetworkConnection target, string fishInstanceJson)
    {
        // If the controller is missing, the server-chosen fish is dropped and only an error is
        // logged.
        var fishInstance = JsonUtility.FromJson<FishingMinigameData>(fishInstanceJson);
        var ctrl = ObjectHelper.FishingMinigameController;

        if (ctrl != null)
        {
            ctrl.StartMinigameWithServerFish(fishInstance);
        }
        else
        {
            UnityEngine.Debug.LogError("[Fishing] FishingMinigameController not found!");
        }
    }

    [TargetRpc]
    void TargetFishingResult(NetworkConnection target,
        bool success,
        int fishSpeciesId,
        float weight,
        float length,
        float qualityScore,
        int expGained,
        bool perfectCatch,
        bool treasureCaught,
        bool isNewRecord)
    {
        var ctrl = ObjectHelper.FishingMinigameController;
        if (ctrl != null)
        {
            ctrl.ShowServerResult(success, fishSpeciesId, weight, length,
                qualityScore, expGained, perfectCatch, treasureCaught, isNewRecord);
        }
        else
        {
            UnityEngine.Debug.LogError("[Fishing] FishingMinigameController not found!");
        }
    }

    [TargetRpc]
    void TargetFishingError(NetworkConnection target, string errorCode)
    {
        // The error is logged even when no controller is present to handle it.
        UnityEngine.Debug.LogWarning("[Fishing] Server error: " + errorCode);

        var ctrl = ObjectHelper.FishingMinigameController;
        if (ctrl != null)
        {
            ctrl.HandleServerError(errorCode);
        }
    }

    [TargetRpc]
    void TargetFishingCancelled(NetworkConnection target)
    {
        var ctrl = ObjectHelper.FishingMinigameController;
        if (ctrl != null)
        {
            ctrl.HandleServerCancellation();
        }
    }

    [TargetRpc]
    void TargetSendAchievements(NetworkConnection target, string definitions, string progress)
    {
        // Parse achievement progress
        ParseAchievementProgress(progress);

        // Update UI
        if (ObjectHelper.AchievementPanelController != null)
        {
            ObjectHelper.AchievementPanelController.OnAchievementDataReceived();
        }
    }

    [TargetRpc]
    void TargetAchievementProgress(NetworkConnection target, int achievementID, long progressValue, int currentTier)
    {
        // Only IDs already in the dictionary are updated. An unknown ID is ignored and the panel
        // is not notified.
        if (AchievementProgress.TryGetValue(achievementID, out var achievement))
        {
            achievement.progress = progressValue;
            achievement.currentTier = currentTier;

            // Update UI
            if (ObjectHelper.AchievementPanelController != null)
            {
                ObjectHelper.AchievementPanelController.OnAchievementProgressUpdated(achievementID);
            }
        }
    }
}
