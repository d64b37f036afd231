/*
 * Client-side handlers for messages the server sends to this player: potion infusion knowledge,
 * tempering results, party invites, roster and raid alerts, chat delivery, crafting completion,
 * live events and targeting. Each TargetRpc runs only on the client of the connection the server
 * names, while each ClientRpc runs on every client's copy of this player. Most handlers pass their
 * payload on to a panel controller, the HUD or the chat engine. Some also replace shared fields,
 * such as potionInfusionData, isPartyRaid, PartyRaidLowHealth and ActiveEventsState, which the
 * class's other parts read.
 */
using System;
using System.Collections.Generic;
using Assets.SimpleLocalization;
using Cyrolin.UI.Hud;
using Mirror;
using UnityEngine;
using UnityEngine.UI;

    public partial class PlayerGeneral : NetworkBehaviour {

        [TargetRpc]
        public void TargetPotionInfusionScrollLearned(NetworkConnection target, int recipeId, int part, bool complete)
        {
            PotionInfusionPanelController.ScrollLearned(recipeId, part, complete);
        }

        [TargetRpc]
        public void TargetSyncPotionInfusionDiscoveries(NetworkConnection target, int[] discoveredRecipeIds, int[] partIds)
        {
            // A sync that arrives while no data object exists still applies, because a default
            // object is created first.
            if (potionInfusionData == null) {
                potionInfusionData = PotionInfusionData.CreateDefault();
            }
            // Discoveries are cleared before the loop, so the sync replaces the local list rather
            // than merging into it, and a recipe missing from the array does not survive.
            potionInfusionData.ClearDiscoveries();
            if (discoveredRecipeIds != null) {
                for (int i = 0; i < discoveredRecipeIds.Length; i++) {
                    potionInfusionData.AddDiscovery(discoveredRecipeIds[i]);
                }
            }
            // A null partIds becomes an empty list, and the array is copied into a new list
            // instead of being kept.
            potionInfusionData.knownPartIDs = partIds == null ? new List<int>() : new List<int>(partIds);
            // Restoration runs only after both discoveries and part IDs are in place, and the
            // panel is refreshed after that.
            potionInfusionData.RestoreFromSerialization();
            PotionInfusionPanelController.RefreshKnowledge();
            Debug.Log("[INFO][" + gameObject.scene.name + "][PlayerGeneral][TargetSyncPotionInfusionDiscoveries] Synced " +
                (discoveredRecipeIds != null ? discoveredRecipeIds.Length : 0) + " discovered recipes.");
        }

        [TargetRpc]
        public void TargetTemperAttemptResult(
            NetworkConnection target,
            bool success,
            int slotIndex,
            int newTier,
            bool bound,
            string errorCode,
            int itemUid,
            int remainingEssence)
        {
            // A null or empty error code is written as "<empty>", so the log line always has the
            // same shape.
            string details = "[Temper][details] "
                + "success=" + success
                + " slot=" + slotIndex
                + " tier=" + newTier
                + " bound=" + bound
                + " err=" + (string.IsNullOrEmpty(errorCode) ? "<empty>" : errorCode)
                + " uid=" + itemUid
                + " remainingEssence=" + remainingEssence;
            // Successful attempts log at info level and failed ones at warning level, and both are
            // then forwarded unchanged.
            if (success) {
                Debug.Log("[INFO][" + gameObject.scene.name + "][PlayerGeneral][TargetTemperAttemptResult] " + details);
            } else {
                Debug.LogWarning("[WARNING][" + gameObject.scene.name + "][PlayerGeneral][TargetTemperAttemptResult] " + details);
            }

            TemperingPanelController.ForwardTemperAttemptResult(success, slotIndex, newTier, bound, errorCode, itemUid, remainingEssence);
        }

        [TargetRpc]
        public void TargetBouncePartyInvite(NetworkConnection target, string playerInviting, int playerGuildID)
        {
            // An invite from a muted player is declined through the server at once and never
            // reaches the HUD.
            if (ObjectHelper.IRC_UI != null && ObjectHelper.IRC_UI.IsMuted(playerInviting)) {
                CmdDeclineRequest(playerInviting);
                return;
            }

            if (ObjectHelper.UserConfigs.ignore_non_guild_requests) {
                // With the option on, a player with no guild (ID 0) declines every invite. A
                // player in guild 5 accepts offers only from inviters in guild 5, so an invite
                // from guild 7 is declined.
                if (PlayerGuild.PlayerGuildID == 0 || PlayerGuild.PlayerGuildID != playerGuildID) {
                    CmdDeclineRequest(playerInviting);
                    return;
                }
            }
            
            // Offer returns false when the HUD is not running. The invite is then logged and
            // dropped, and the invite sound is not played.
            if (!HudRuntimeController.Offer(ObjectHelper, "Party", playerInviting,
                    "Join their party", PARTY_INVITE_LIFETIME_SECONDS,
                    () => CmdAcceptParty(playerInviting), () => CmdDeclineRequest(playerInviting), "ui.hud.join.their.party")) {
                Debug.LogWarning("[WARNING][" + gameObject.scene.name + "][PlayerGeneral][TargetBouncePartyInvite] HUD V3 not running; party invite from " + playerInviting + " dropped");
                return;
            }
            ObjectHelper.trigger_SFX_UI("party_invite");
        }

        [TargetRpc]
        public void TargetSendFullParty(NetworkConnection target, byte[] fullParty)
        {
            ApplyPartyRoster(fullParty);
        }

        [TargetRpc]
        public void TargetChangeMemberStats(NetworkConnection target, string PlayerName, int PlayerLevel, int rebirths, int tier, float PlayerExp, float PlayerHP, float PlayerMP, bool isLeader)
        {
            ApplyPartyMemberStats(new PartyClient(PlayerName, PlayerLevel, rebirths, PlayerExp, PlayerHP, PlayerMP, isLeader, tier));
        }

        [TargetRpc]
        public void TargetPartyRaid(NetworkConnection target, bool raid, string[] lowNames, float[] lowHp)
        {
            isPartyRaid = raid;
            PartyRaidLowHealth.Clear();
            // Ending the raid clears the low-health map, the notice timer and the pending chat
            // flag, and the name and HP arrays are not read.
            if (!raid) {
                partyRaidNoticeUntil = 0f;
                _partyRaidChatPending = false;
                return;
            }

            // The loop stops at the shorter array, so three names with two HP values store only
            // two entries.
            for (int i = 0; i < lowNames.Length && i < lowHp.Length; i++) {
                SetPartyRaidHealth(lowNames[i], lowHp[i]);
            }
            partyRaidNotice = LocalizationManager.Localize("ui.party.raid.notice");
            // The notice lasts 10 seconds of unscaled time, so changes to the game's time scale do
            // not shorten or lengthen it.
            partyRaidNoticeUntil = Time.unscaledTime + 10f;
            // The pending flag is set before the flush, so the flush knows there is a raid notice
            // to post.
            _partyRaidChatPending = true;
            FlushPartyRaidChatNotice();
            var hudRuntime = ObjectHelper.GetComponent<HudRuntimeController>();
            // The timed notification is used only when the HUD runtime component is missing or
            // inactive.
            if (hudRuntime == null || !hudRuntime.Active) {
                ObjectHelper.NotificationHandler.UpdateLocalizedInfoTimed(
                    () => LocalizationManager.Localize("ui.party.raid.notice"), 10f);
            }
            // With the old HUD, each low-health member gets its own alert line in every chat.
            if (OldHudShowsRaid()) {
                foreach (var pair in PartyRaidLowHealth) {
                    ObjectHelper.IRC_engine.inject_all_chats(RaidAlert(pair.Key, pair.Value));
                }
            }
        }

        [TargetRpc]
        public void TargetPartyRaidHealth(NetworkConnection target, string PlayerName, float PlayerHP)
        {
            // An alert is posted only when SetPartyRaidHealth returns true and the old HUD shows
            // raids.
            if (SetPartyRaidHealth(PlayerName, PlayerHP) && OldHudShowsRaid()) {
                ObjectHelper.IRC_engine.inject_all_chats(RaidAlert(PlayerName, PlayerHP));
            }
        }

        [TargetRpc]
        public void TargetLocalChat(NetworkConnection target, string msg, string sender) {
            ObjectHelper.IRC_engine.injectChat_text(msg, sender, "local");
        }

        [TargetRpc]
        public void TargetChatBadges(NetworkConnection target, string nick, string vip, bool hero) {
            // Only the first character of vip is kept, and a null or empty string becomes '\0'.
            IRC_poller.RememberBadges(nick, string.IsNullOrEmpty(vip) ? '\0' : vip[0], hero);
        }

        [TargetRpc]
        public void TargetChatTranslated(NetworkConnection target, int request, ChatTranslate.Result result, string text) {
            ObjectHelper.IRC_UI.ApplyTranslation(request, result, text);
        }

        //sets IRC's password
        [TargetRpc]
        public void TargetChatPass(NetworkConnection target, string pass) {
            ObjectHelper.IRC_engine.IRC_password = pass;
        }

        [TargetRpc]
        public void TargetUntargetMe(NetworkConnection target, GameObject me, float time) {
            // Targeting is dropped only when the local player's current target is the given
            // object.
            if (PlayerTargetController.AmITarget(me)) {
                PlayerTargetController.DisableTargeting();
            }
        }

    [TargetRpc]
    void TargetServerInfo(NetworkConnection target, string content)
    {
        ShowServerNotice(content);
    }

        [TargetRpc]
        public void TargetCraftingComplete(NetworkConnection target, bool completed, int recipe_ID) {
            // The sound depends on the completed flag. The event fires next, then the crafting
            // controller is told.
            ObjectHelper.trigger_SFX_UI(completed ? "craft_done" : "craft_fail");
            CraftCompleted?.Invoke(completed, recipe_ID);
            CraftingController.Complete(ObjectHelper, completed, recipe_ID);
        }

        [TargetRpc] public void TargetLiveEvents(NetworkConnection target, float[] live_events, bool[] active_events, bool ready, string sourceServer, long serverUtc, string[] effectTypes, string[] effectIds, string[] groupIds, string[] descriptions, long[] expiryUtc, string[] gemProductIds, int[] gemBaseMin, int[] gemBaseMax, int[] gemCurrentMin, int[] gemCurrentMax) {
            // Snapshots are ignored on copies that are not the local player and when they come
            // from a server other than _activeEventsServer.
            if (!isLocalPlayer || sourceServer != _activeEventsServer) return;
            // A null effectTypes counts as empty, so map weather is cleared unless "weather_exp"
            // is among the effect types.
            if (System.Array.IndexOf(effectTypes ?? Array.Empty<string>(), "weather_exp") < 0) ClearMapWeather();
            live_events_now = live_events;
            // The whole snapshot is replaced, not merged, and it records the local receive time
            // alongside the server's UTC value.
            ActiveEventsState = new LiveEventsSnapshot {
                ready = ready, sourceServer = sourceServer, serverUtc = serverUtc, receivedAtTime = Time.realtimeSinceStartup,
                values = live_events, enabled = active_events,
                effectTypes = effectTypes, effectIds = effectIds, groupIds = groupIds,
                descriptions = descriptions, expiryUtc = expiryUtc,
                gemProductIds = gemProductIds, gemBaseMin = gemBaseMin, gemBaseMax = gemBaseMax,
                gemCurrentMin = gemCurrentMin, gemCurrentMax = gemCurrentMax
            };
            // Listeners are invoked only after both live_events_now and ActiveEventsState have
            // been set.
            ActiveEventsStateChanged?.Invoke();
        }

        [ClientRpc]
        public void RpcUnTargetMe(GameObject target) {
            // This runs on every client, and only the client that has this object targeted drops
            // its targeting.
            if (PlayerTargetController.AmITarget(target)) {
                PlayerTargetController.DisableTargeting();
            }
        }

        [ClientRpc]
        public void RpcMakeSound(string sound, Vector2 pos) {
            // isLocalPlayer is passed so the sound call can tell the local player's own sounds
            // from other players' sounds.
            ObjectHelper.trigger_SFX(sound, pos, isLocalPlayer);
        }

        //deliver chat to all clients for the bubble-over-head box
        [ClientRpc]
        public void RpcChat(string chat) {
            ShowChatBubble(chat);
        }

        //deliver private chat exchange response to client
        [TargetRpc]
        public void TargetChatBubble(NetworkConnection target, string chat) {
            ShowChatBubble(chat);
        }

        [TargetRpc]
        public void TargetPartyRewardTier(NetworkConnection target, int selectedTier, int paidTier)
        {
            ApplyPartyRewardTier(selectedTier, paidTier);
        }
    }
