/*
 * Client-side glue on the shared ObjectHelper for quests, the instance tracker, quest reward chat
 * lines, localization version checks and guild and social confirmations. Most guild and social
 * actions follow one path: a Func<string> that builds a localized message, plus an accept
 * callback, go to ShowBuyConfirmation, which opens SharedPopupController. The network command on
 * PlayerGeneral runs only inside that callback, after the player confirms. Quest data arrives
 * through populate_available_quests, which reads and clears the requesting flags before opening
 * QuestsPanelController, while the QuestTrackingSupervisor coroutine refreshes the tracker once a
 * second. localization_awake_checks loads the local strings and records their version, and
 * localization_start_checks later compares that version with the one stored in PlayerPrefs.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Collections;
using Mirror;
using System.Net.Sockets;
using YamlDotNet.Core.Tokens;
using Newtonsoft.Json;
using UnityEngine.UIElements;
using UnityEngine.UI;
using Firebase;
using YamlDotNet.Core.Events;
using Assets.SimpleLocalization;
using System.Globalization;
using UnityEngine.Rendering;
using System.Runtime.CompilerServices;

public partial class ObjectHelper : MonoBehaviour
{
        /// <summary>
        /// Opens the quests panel with the server's available quest ids and where each is
        /// available. The flags are cleared here, so the next response starts with neither a
        /// pending request nor a pet origin.
        /// </summary>
        public void populate_available_quests(int[] data, int[] available_in, int NPCID)
        {
            // The pet flag is read before it is cleared two lines below. Swapping the order would
            // lose the -100 NPC override for pet-originated requests.
            if (this.requesting_quest_from_pet)
            {
                NPCID = -100;
            }
            this.requesting_quests = false;
            this.requesting_quest_from_pet = false;
            QuestsPanelController.Open(this).ShowAvailable(data, available_in, NPCID);
            // The loading notice is dismissed only after the panel has been opened with the data.
            NotificationHandler.DismissLocalizedWarning(() => LocalizationManager.Localize("ui.notice.quests.loading"));
        }

        public void populate_current_quests()
        {
            QuestsPanelController.Open(this).ShowAccepted();
        }

        public void SetTrackerEnabled(bool enabled)
        {
            this.TrackerEnabled = enabled;
        }

        /// <summary>
        /// Written only by updateInstanceStatistics: false when the title is "hide", true
        /// otherwise.
        /// </summary>
        public bool InstanceTrackerVisible { get; private set; }

        public bool InstanceLeaveAvailable { get; set; }

        /// <summary>
        /// A title of exactly "hide" only flips visibility. The stored title, subtitle and lines
        /// are left as they were, so they still hold the previous values while hidden.
        /// </summary>
        public void updateInstanceStatistics(string title, string subtitle, List<string[]> entries)
        {
            this.InstanceTrackerVisible = title != "hide";
            if (!this.InstanceTrackerVisible)
            {
                return;
            }
            // Title and subtitle go through InstanceTrackerText, so prefixed keys are localized
            // and any other text is shown as sent.
            this.instanceStatsTitle = ObjectHelper.InstanceTrackerText(title);
            this.instanceStatsSubtitle = ObjectHelper.InstanceTrackerText(subtitle);
            // A null list counts as empty. Rows that are null or shorter than 2 are dropped,
            // elements past the second are ignored, and at most 10 rows are kept. The rows are
            // flattened into label/value pairs, so the array has an even length of at most 20.
            // Example: {["a","1"], null, ["b"], ["c","2","x"]} becomes ["a","1","c","2"], and null
            // texts become empty strings.
            this.instanceStatsLines = ((entries ?? new List<string[]>()).Where<string[]>((string[] e) => e != null && e.Length >= 2).Take(10).SelectMany((string[] e) => new string[]
            {
                ObjectHelper.InstanceTrackerText(e[0]) ?? string.Empty,
                ObjectHelper.InstanceTrackerText(e[1]) ?? string.Empty
            })).ToArray<string>();
        }

        /// <summary>
        /// Localizes only text that starts with the tracker prefix; everything else, null included,
        /// is returned unchanged. The part before the first '|' is the key, and everything after
        /// it, further '|' included, becomes the single {0} argument. Example:
        /// "ui.hud.dungeon.tracker.x|3/5" localizes the key and formats it with "3/5". A key with
        /// no translation falls back to the key itself.
        /// </summary>
        public static string InstanceTrackerText(string text)
        {
            if (text == null || !text.StartsWith("ui.hud.dungeon.tracker.", StringComparison.Ordinal))
            {
                return text;
            }
            int separatorIndex = text.IndexOf('|');
            string key = (separatorIndex < 0) ? text : text.Substring(0, separatorIndex);
            string format = ArmoryLocalizationHelper.LocalizeWithFallback(key, key);
            if (separatorIndex >= 0)
            {
                return string.Format(format, text.Substring(separatorIndex + 1));
            }
            return format;
        }

        /// <summary>
        /// Coroutine that refreshes the quest tracker about once per second for as long as
        /// PlayerGeneral and its PlayerQuestInfo exist. It ends by itself once either becomes null.
        /// </summary>
        public IEnumerator QuestTrackingSupervisor()
        {
            while (!(this.PlayerGeneral == null) && !(this.PlayerGeneral.PlayerQuestInfo == null))
            {
                yield return this.one_second_wait;
                // The check is repeated after the wait because either object can go away during
                // that second. Without it, RefreshTracker could run against a missing player.
                if (!(this.PlayerGeneral == null) && !(this.PlayerGeneral.PlayerQuestInfo == null))
                {
                    QuestsPanelController.RefreshTracker(this);
                }
            }
            yield break;
        }

        //reward_quest_prospect
       internal static string FormatQuestItemRewardChatLine(ItemDatabase itemDatabase, int itemId, string itemLink)
       {
           string labelKey = RewardNotification.QuestItemRewardLabelKey(itemDatabase, itemId);
           string localized = ArmoryLocalizationHelper.LocalizeWithFallback(labelKey, RewardNotification.QuestItemRewardLabelFallback(labelKey));
           return string.Format("---{1}: {0}", itemLink, localized);
       }

       /// <summary>
       /// Returns null for a null title, and reward_quest skips null or empty lines. The title name
       /// is wrapped in a color tag taken from the title's rarity.
       /// </summary>
       internal static string FormatQuestTitleRewardChatLine(TitleData title)
       {
           if (title == null)
           {
               return null;
           }
           string titleLabel = ArmoryLocalizationHelper.LocalizeWithFallback("ui.newtitle", "New Title!");
           return string.Format("---{2}: <color={0}>{1}</color>", title.GetRarityColorHex(), TitleCollectionText.Name(title), titleLabel);
       }

       /// <summary>
       /// Announces the completed quest in chat, plays the completion sound and shows the reward
       /// popup. It then posts one chat line per reward in this order: crate items, the starter
       /// weapon, XP, gold and the title. The quest must already have an entry in
       /// PlayerQuestInfo.QuestLogs, because its Quest and ds fields supply all the reward data.
       /// </summary>
       public void reward_quest(int quest_id)
       {
           
           // The localized legacy template is formatted with the localized quest title and posted
           // as a System message.
           IRC_engine.injectChat_text(string.Format(LocalizationManager.Localize(string.Format("generic.legacy.{0}", 60)),
                LocalizationManager.Localize(string.Format("quest.title.{0}", quest_id))) 
                ,"System","system");
           QuestLogs quest_log_es = PlayerGeneral.PlayerQuestInfo.QuestLogs.Find((QuestLogs x) => x.Quest._quest_ID == quest_id);
           Quest _quest_talk = quest_log_es.Quest;
           // The log's ds value is used as the quest level for both the popup and the XP
           // calculation below.
           int quest_level = quest_log_es.ds;
           // Null when PlayerGeneral or PlayerStats is missing; otherwise the player's currently
           // selected class. It is passed as-is to both the popup and StarterWeaponFor.
           PlayerStats.PlayerClass? questReward = ((!(PlayerGeneral != null) || !(PlayerGeneral.PlayerStats != null)) ? null : new PlayerStats.PlayerClass?(PlayerGeneral.PlayerStats.PlayerSelectedClass_now));
           trigger_SFX_UI("quest_complete");
           RewardNotification.ShowQuest(_quest_talk, list_of_resourcesDB, quest_level, ItemDatabase, questReward);

           if (_quest_talk.crates_IDs_awarded != null && _quest_talk.crates_IDs_awarded.Count > 0)
           {
               foreach (int unlocked_item_id in _quest_talk.crates_IDs_awarded)
               {
                   // Zero entries in the crate list are skipped, so they produce no chat line.
                   if (unlocked_item_id == 0)
                   {
                       continue;
                   }
                   IRC_engine.injectChat_text(FormatQuestItemRewardChatLine(ItemDatabase, unlocked_item_id,
                        return_item_linking(unlocked_item_id, null, 0, 0)),"System","system"
                    );

               }
           }

           // Only quest 1004 can yield a starter weapon, which is chosen from the item database by
           // the selected class. A null result, for example with no class known, simply posts no
           // line.
           Item starterWeapon = _quest_talk._quest_ID == 1004
               ? RewardNotification.StarterWeaponFor(ItemDatabase, questReward)
               : null;
           if (starterWeapon != null)
           {
               IRC_engine.injectChat_text(FormatQuestItemRewardChatLine(ItemDatabase, starterWeapon.ItemID,
                    return_item_linking(starterWeapon.ItemID, null, 0, 0)),"System","system"
                );
           }

           // XP depends on the quest level from the log and on the total rebirth count from
           // PlayerStatsCache, so the same quest can report different amounts for different
           // players.
           long quest_xp_amount = _quest_talk.ExpFor(quest_level, PlayerStatsCache.Instance.TotalRebirths);
           if (quest_xp_amount > 0)
           {
               IRC_engine.injectChat_text(string.Format("---{1}: {0}", quest_xp_amount, LocalizationManager.Localize("generic.legacy.43")),"System","system"
                );
           }
           if (_quest_talk.gold_awarded > 0)
           {
               IRC_engine.injectChat_text(string.Format("---{1}: {0}", _quest_talk.gold_awarded, LocalizationManager.Localize("generic.legacy.45")),"System","system"
                );
           }


           // A positive title id is looked up in TitleDefinitions. If the lookup gives no title,
           // FormatQuestTitleRewardChatLine returns null and no line is posted.
           if (_quest_talk.title_awarded > 0)
           {
               string titleLine = FormatQuestTitleRewardChatLine(TitleDefinitions.GetTitle(_quest_talk.title_awarded));
               if (!string.IsNullOrEmpty(titleLine))
               {
                   IRC_engine.injectChat_text(titleLine,"System","system");
               }
           }
       }

    /// <summary>
    /// Builds a rich-text item link, "item@id@upgrades@mods@enchants", wrapped in the rarity color
    /// prefix and a closing &lt;/color&gt;. Example: id 42, mods [3,7], upgrades 2, enchants 0
    /// gives link text "item@42@2@3,7@0".
    /// </summary>
    private string return_item_linking(int ItemID, List<int> mods_list, int upgrades, int item_enchants)
    {
        string _text = string.Empty;
        if (mods_list != null)
        {
            // A non-null but empty list also writes "0" into the link text, yet its Count of 0 is
            // what goes to the rarity color lookup.
            _text = string.Join(",", mods_list.ToArray());
            if (_text == string.Empty)
            {
                _text = "0";
            }
        }
        else
        {
            // A null list is replaced by {0}, so the color lookup sees a Count of 1 and the link
            // text is "0".
            mods_list = new List<int>() { 0 };
            _text = "0";
        }

        return string.Format("{0}[<link=\"item@{1}@{2}@{3}@{4}\">{5}</link>]</color>",
        Inventory.getItemRarityColor(upgrades, mods_list.Count, ItemID),
        ItemID,
        upgrades,
        _text,
        item_enchants,
        LocalizationManager.Localize(string.Format("item.name.{0}", ItemID))
        );
    }

    /// <summary>
    /// Groups thousands with the current culture's separator and no decimals. For example, 1234567
    /// is "1,234,567" under an English culture and negatives keep their minus sign.
    /// </summary>
    public string format_number(Int64 number)
    {
        return string.Format("{0:#,##0}", number);
    }

    /// <summary>
    /// Loads the bundled strings and records their version. The version string is parsed with the
    /// invariant culture, so "1.5" parses the same on every device locale. If parsing fails,
    /// TryParse writes 0 into localization_version_in_use.
    /// </summary>
    void localization_awake_checks()
    {
        LocalizationManager.Read(true);
        float.TryParse(LocalizationManager.Localize("generic.localization.version"), NumberStyles.Any, CultureInfo.InvariantCulture, out ServerManager.localization_version_in_use);

        LocalizationSync.download_status = 0; //Forcing enter
    }

    /// <summary>
    /// Runs after the awake checks. When PlayerPrefs records a downloaded version newer than the
    /// one in use, the strings are read again with Read(false) and the version in use is updated,
    /// but only if the reloaded version text parses. The default of 0 means a device with no
    /// recorded download never triggers a reload while the version in use is 0 or higher.
    /// </summary>
    void localization_start_checks()
    {
        //Checking   
        float new_version = PlayerPrefs.GetFloat("latest_localization_downloaded_version", 0);
        if (new_version > ServerManager.localization_version_in_use)
        {
            Debug.Log("Latest version: " + new_version + " in use:" + ServerManager.localization_version_in_use + " URL: " + _endpoint_LocalsURL);
            LocalizationManager.Read(false);


            float local_json_version;
            if (float.TryParse(LocalizationManager.Localize("generic.localization.version"), NumberStyles.Any, CultureInfo.InvariantCulture, out local_json_version))
            {
                ServerManager.localization_version_in_use = local_json_version;
            }
        }
    }

    /// <summary>
    /// The enchant descriptions are rebuilt right after the language changes so they are produced
    /// in the new language.
    /// </summary>
    public void SetLocalization(string set_lang)
    {
        LocalizationManager.Language = set_lang;
        this.arm_enchant_descriptions();
    }

    public void LogCustom_user_ratingEvent(string rating, int player_level, double time_played)
    {
    }

    public void Log_new_user_ratingEvent(string rating, string reply, double time_played)
    {
    }

    public void LogCompleteRegistrationEvent(string registrationMethod)
    {
    }

    public void LogTutorialStage(string stage)
    {
    }

    public void tutorial_finished()
    {
        LogTutorialStage("tutorial_5_finished_inventory_opened");
    }

    /// <summary>
    /// Only guild roles of 3 or higher get the confirmation popup; lower roles get a warning and no
    /// command is sent. The price is shown formatted but is not sent; the server command receives
    /// only the bonus id.
    /// </summary>
    public void guild_buy_bonus_gold(int bonus_id, int price)
    {
        if (PlayerGeneral.PlayerGuild.PlayerGuildRole >= 3)
        {
            Func<string> resolve = () => string.Format(LocalizationManager.Localize("ui.guild.bonus.buying.gold"), format_number(price));
            ShowBuyConfirmation(resolve, delegate
            {
                PlayerGeneral.PlayerGuild.CmdActivateGuildBonusGold(bonus_id);
            });
        }
        else
        {
            NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("ui.guild.bonus.modorabove"));
        }
    }

    /// <summary>
    /// Same flow as guild_buy_bonus_gold, but with the gem-priced message and
    /// CmdActivateGuildBonusIAP.
    /// </summary>
    public void guild_buy_bonus_iap(int bonus_id, int price)
    {
        if (PlayerGeneral.PlayerGuild.PlayerGuildRole >= 3)
        {
            Func<string> resolve = () => string.Format(LocalizationManager.Localize("ui.guild.bonus.buying.iap"), format_number(price));
            ShowBuyConfirmation(resolve, delegate
            {
                PlayerGeneral.PlayerGuild.CmdActivateGuildBonusIAP(bonus_id);
            });
        }
        else
        {
            NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("ui.guild.bonus.modorabove"));
        }
    }

    /// <summary>
    /// Returns true only when the invite command was sent, which requires a role above 0. True does
    /// not mean the server accepted the invite.
    /// </summary>
    public bool invite_to_guild(string friend)
    {
        if (PlayerGeneral.PlayerGuild.PlayerGuildRole > 0)
        {
            PlayerGeneral.PlayerGuild.CmdInvitePlayerGuild(friend);
            return true;
        }

        NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("guild.invite.min.rank"));
        return false;
    }

    /// <summary>
    /// Leaving goes through the chat command handler with "/gleave" rather than a PlayerGuild
    /// command, and only after confirmation.
    /// </summary>
    public void guild_leave()
    {
        Func<string> resolve = () => LocalizationManager.Localize("ui.guild.leave.confirmation");
        ShowBuyConfirmation(resolve, delegate
        {
            IRC_commands.IRCCommand("/gleave");
        });
    }

    /// <summary>
    /// Does nothing at all while NicknameGateActive is set. This popup is built directly so it can
    /// set ConfirmFirst and use the party-invite title instead of the generic confirmation title.
    /// </summary>
    public void invite_to_party_confirmation(string player)
    {
        if (NicknameGateActive)
        {
            return;
        }
        SharedPopupController.Show(this, () => new SharedPopupController.Content
        {
            ConfirmFirst = true,
            Title = LocalizationManager.Localize("ui.hud.invite.player"),
            Message = string.Format(LocalizationManager.Localize("ui.invite.to.party.confirmation"), player),
            Confirm = LocalizationManager.Localize("ui.confirm"),
            Cancel = LocalizationManager.Localize("ui.autogen.Cancel")
        }, delegate
        {
            PlayerGeneral.InviteToParty(player);
        });
    }

    public void trade_request_confirmation(string player)
    {
        // ExplainLock returning true stops the request before any popup appears.
        if (GuestAccount.ExplainLock(this))
        {
            return;
        }
        Func<string> resolve = () => string.Format(LocalizationManager.Localize("ui.trade.request.confirmation"), player);
        ShowBuyConfirmation(resolve, delegate
        {
            PlayerGeneral.PlayerInventory.CmdSendTradeRequest_name(player);
            PlayerGeneral.ObjectHelper.NotificationHandler
                .UpdateLocalizedInfo(() => LocalizationManager.Localize(string.Format("ui.request.sent.now")));
        });
    }

    /// <summary>
    /// After the promote command, CmdGetguildInfo is asked for fresh guild data so the member list
    /// can reflect the change.
    /// </summary>
    public void guild_promote_confirmation(string player)
    {
        Func<string> resolve = () => string.Format(LocalizationManager.Localize("ui.guild.promote.confirmation"), player);
        ShowBuyConfirmation(resolve, delegate
        {
            PlayerGeneral.PlayerGuild.CmdPromotePlayerGuild(player);
            PlayerGeneral.ObjectHelper.NotificationHandler
                .UpdateLocalizedInfo(() => LocalizationManager.Localize(string.Format("ui.request.sent.now")));
            PlayerGeneral.PlayerGuild.CmdGetguildInfo(3f);
        });
    }

    public void guild_demote_confirmation(string player)
    {
        Func<string> resolve = () => string.Format(LocalizationManager.Localize("ui.guild.demote.confirmation"), player);
        ShowBuyConfirmation(resolve, delegate
        {
            PlayerGeneral.PlayerGuild.CmdDemotePlayerGuild(player);
            PlayerGeneral.ObjectHelper.NotificationHandler
                .UpdateLocalizedInfo(() => LocalizationManager.Localize(string.Format("ui.request.sent.now")));
            PlayerGeneral.PlayerGuild.CmdGetguildInfo(3f);
        });
    }

    public void guild_kick_confirmation(string player)
    {
        Func<string> resolve = () => string.Format(LocalizationManager.Localize("ui.guild.kick.confirmation"), player);
        ShowBuyConfirmation(resolve, delegate
        {
            PlayerGuild guild = PlayerGeneral.PlayerGuild;
            // The pending flag is captured before CmdKickPlayerGuild, so it reflects the state
            // before this kick was sent. The "request sent" notice is shown only when nothing was
            // already pending, while the guild info refresh is requested either way.
            bool hadPendingMutation = guild.HasPendingGuildMembershipMutation;
            guild.CmdKickPlayerGuild(player);
            if (!hadPendingMutation)
            {
                PlayerGeneral.ObjectHelper.NotificationHandler.UpdateLocalizedInfo(
                    () => LocalizationManager.Localize(string.Format("ui.request.sent.now")));
            }
            guild.CmdGetguildInfo(3f);
        });
    }

    /// <summary>
    /// Null or empty input is returned unchanged. Example: ("abcdef", 3) gives "abc" and ("ab", 3)
    /// gives "ab". A negative maxLength on a non-empty value makes Substring throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static string Truncate(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value)) return value;
        return value.Length > maxLength ? value.Substring(0, maxLength) : value;
    }

    public void guild_CmdBuyGuildUpgrade(Guild.bonus_currency _currency, Guild.upgrades _upgrade, int amount)
    {
        string currency = string.Empty;

        // Only gold and iap get an icon; any other currency value leaves the icon empty in the
        // message.
        switch (_currency)
        {
            case Guild.bonus_currency.gold:
                {
                    currency = LocalizationManager.Localize("ui.gold.icon");

                    break;
                }
            case Guild.bonus_currency.iap:
                {
                    currency = LocalizationManager.Localize("ui.iap.icon");
                    break;
                }
        }

        Func<string> resolve = () => string.Format(LocalizationManager.Localize("guild.buyupgrade.confirm"), format_number(amount), currency);
        ShowBuyConfirmation(resolve, delegate
        {
            //Checking if you got enough to buy the upgrade
            if (_currency == Guild.bonus_currency.gold && PlayerGeneral.PlayerGuild.Guild_bank_gold < amount)
            {
                PlayerGeneral.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("ui.not-enough.gold"));
                return;
            }
            else if (_currency == Guild.bonus_currency.iap && PlayerGeneral.PlayerGuild.Guild_bank_IAP_gems < amount)
            {
                PlayerGeneral.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("ui.iap.not.enoughgems"));
                return;
            }

            PlayerGeneral.PlayerGuild.CmdBuyGuildUpgrade((int)_currency, (int)_upgrade);
            PlayerGeneral.ObjectHelper.NotificationHandler
                .UpdateLocalizedInfo(() => LocalizationManager.Localize(string.Format("ui.request.sent.now")));
        });
    }

    public void guild_clearDwhook()
    {
        PlayerGeneral.PlayerGuild.CmdSaveDwhook(string.Empty);
    }

    public void guild_clearDiscordInvite()
    {
        PlayerGeneral.PlayerGuild.CmdSaveDinvite(string.Empty);
    }

    /// <summary>
    /// Shared confirmation popup used by most actions in this file. The content is passed as a
    /// factory and resolve runs inside it, so the message text is built when the factory is invoked
    /// rather than at call time. The message goes through CurrencyWords before display, and accept
    /// runs only on confirm.
    /// </summary>
    public void ShowBuyConfirmation(Func<string> resolve, System.Action accept)
    {
        SharedPopupController.Show(this, () => new SharedPopupController.Content
        {
            Title = LocalizationManager.Localize("ui.confirm"),
            Message = SharedPopupController.CurrencyWords(resolve()),
            Confirm = LocalizationManager.Localize("ui.confirm"),
            Cancel = LocalizationManager.Localize("ui.autogen.Cancel")
        }, accept);
    }

    /// <summary>
    /// Looks for a SharedPopupController on this same GameObject and asks it to refresh; if there
    /// is none, nothing happens.
    /// </summary>
    public void RefreshGuildConfirmationText()
    {
        var popup = GetComponent<SharedPopupController>();
        if (popup != null) popup.Refresh();
    }

    /// <summary>
    /// Logs both when the popup opens and when it is confirmed. The gold amount goes in the first
    /// slot of CmdDonateToGuild, and the other slots are zero.
    /// </summary>
    public void guild_donate_gold_confirmation(int amount)
    {
        Debug.Log($"[INFO][{gameObject.scene.name}][ObjectHelper][guild_donate_gold_confirmation] guild_confirmation_opened action=donate_gold amount={amount}");
        Func<string> resolve = () => string.Format(LocalizationManager.Localize("ui.guild.donate.gold.confirmation"), format_number(amount));
        ShowBuyConfirmation(resolve, () =>
        {
            Debug.Log($"[INFO][{gameObject.scene.name}][ObjectHelper][guild_donate_gold_confirmation] guild_confirmation_confirmed action=donate_gold amount={amount}");
            PlayerGeneral.PlayerGuild.CmdDonateToGuild(amount, 0, 0, 0);
            NotificationHandler.UpdateLocalizedInfo(() => LocalizationManager.Localize("ui.request.sent.now"));
        });
    }

    /// <summary>
    /// Same as the gold donation, but the amount goes in the second slot of CmdDonateToGuild.
    /// </summary>
    public void guild_donate_iap_confirmation(int amount)
    {
        Debug.Log($"[INFO][{gameObject.scene.name}][ObjectHelper][guild_donate_iap_confirmation] guild_confirmation_opened action=donate_iap amount={amount}");
        Func<string> resolve = () => string.Format(LocalizationManager.Localize("ui.guild.donate.iap.confirmation"), format_number(amount));
        ShowBuyConfirmation(resolve, () =>
        {
            Debug.Log($"[INFO][{gameObject.scene.name}][ObjectHelper][guild_donate_iap_confirmation] guild_confirmation_confirmed action=donate_iap amount={amount}");
            PlayerGeneral.PlayerGuild.CmdDonateToGuild(0, amount, 0, 0);
            NotificationHandler.UpdateLocalizedInfo(() => LocalizationManager.Localize("ui.request.sent.now"));
        });
    }

    /// <summary>
    /// The role check runs before any popup, so members below role 3 only see the warning and
    /// nothing is logged as confirmed.
    /// </summary>
    public void guild_buy_bonus_gold_confirmation(int bonusId, int price)
    {
        Debug.Log($"[INFO][{gameObject.scene.name}][ObjectHelper][guild_buy_bonus_gold_confirmation] guild_confirmation_opened action=buy_bonus_gold bonusId={bonusId}");
        if (PlayerGeneral.PlayerGuild.PlayerGuildRole < 3)
        {
            NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("ui.guild.bonus.modorabove"));
            return;
        }
        Func<string> resolve = () => string.Format(LocalizationManager.Localize("ui.guild.bonus.buying.gold"), format_number(price));
        ShowBuyConfirmation(resolve, () =>
        {
            Debug.Log($"[INFO][{gameObject.scene.name}][ObjectHelper][guild_buy_bonus_gold_confirmation] guild_confirmation_confirmed action=buy_bonus_gold bonusId={bonusId}");
            PlayerGeneral.PlayerGuild.CmdActivateGuildBonusGold(bonusId);
        });
    }

    public void guild_buy_bonus_iap_confirmation(int bonusId, int price)
    {
        Debug.Log($"[INFO][{gameObject.scene.name}][ObjectHelper][guild_buy_bonus_iap_confirmation] guild_confirmation_opened action=buy_bonus_iap bonusId={bonusId}");
        if (PlayerGeneral.PlayerGuild.PlayerGuildRole < 3)
        {
            NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("ui.guild.bonus.modorabove"));
            return;
        }
        Func<string> resolve = () => string.Format(LocalizationManager.Localize("ui.guild.bonus.buying.iap"), format_number(price));
        ShowBuyConfirmation(resolve, () =>
        {
            Debug.Log($"[INFO][{gameObject.scene.name}][ObjectHelper][guild_buy_bonus_iap_confirmation] guild_confirmation_confirmed action=buy_bonus_iap bonusId={bonusId}");
            PlayerGeneral.PlayerGuild.CmdActivateGuildBonusIAP(bonusId);
        });
    }

    /// <summary>
    /// Takes raw ints and casts them to the enums without checking them. Any currency other than
    /// gold shows the gem icon here, whereas guild_CmdBuyGuildUpgrade leaves the icon empty for
    /// unknown values. Balances are checked at confirm time, as in that method.
    /// </summary>
    public void guild_buy_upgrade_confirmation(int currencyEnum, int upgradeEnum, int amount)
    {
        Debug.Log($"[INFO][{gameObject.scene.name}][ObjectHelper][guild_buy_upgrade_confirmation] guild_confirmation_opened action=buy_upgrade currencyEnum={currencyEnum} upgradeEnum={upgradeEnum} amount={amount}");
        var currency = (Guild.bonus_currency)currencyEnum;
        var upgrade = (Guild.upgrades)upgradeEnum;
        string currencyIcon = currency == Guild.bonus_currency.gold
            ? LocalizationManager.Localize("ui.gold.icon")
            : LocalizationManager.Localize("ui.iap.icon");
        Func<string> resolve = () => string.Format(LocalizationManager.Localize("guild.buyupgrade.confirm"), format_number(amount), currencyIcon);
        ShowBuyConfirmation(resolve, () =>
        {
            if (currency == Guild.bonus_currency.gold && PlayerGeneral.PlayerGuild.Guild_bank_gold < amount)
            {
                NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("ui.not-enough.gold"));
                return;
            }
            else if (currency == Guild.bonus_currency.iap && PlayerGeneral.PlayerGuild.Guild_bank_IAP_gems < amount)
            {
                NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("ui.iap.not.enoughgems"));
                return;
            }
            Debug.Log($"[INFO][{gameObject.scene.name}][ObjectHelper][guild_buy_upgrade_confirmation] guild_confirmation_confirmed action=buy_upgrade currencyEnum={currencyEnum} upgradeEnum={upgradeEnum}");
            PlayerGeneral.PlayerGuild.CmdBuyGuildUpgrade((int)currency, (int)upgrade);
            NotificationHandler.UpdateLocalizedInfo(() => LocalizationManager.Localize("ui.request.sent.now"));
        });
    }

    /// <summary>
    /// Only adds the open log; the popup and the "/gleave" command come from guild_leave.
    /// </summary>
    public void guild_leave_confirmation()
    {
        Debug.Log($"[INFO][{gameObject.scene.name}][ObjectHelper][guild_leave_confirmation] guild_confirmation_opened action=leave_guild");
        guild_leave();
    }

    /// <summary>
    /// Confirmation for clearing the saved dinvite value; on confirm, CmdSaveDinvite is sent an
    /// empty string.
    /// </summary>
    public void guild_clear_dinvite_confirmation()
    {
        Debug.Log($"[INFO][{gameObject.scene.name}][ObjectHelper][guild_clear_dinvite_confirmation] guild_confirmation_opened action=clear_dinvite");
        Func<string> resolve = () => LocalizationManager.Localize("ui.guild.dinvite.clear.confirmation");
        ShowBuyConfirmation(resolve, () =>
        {
            Debug.Log($"[INFO][{gameObject.scene.name}][ObjectHelper][guild_clear_dinvite_confirmation] guild_confirmation_confirmed action=clear_dinvite");
            PlayerGeneral.PlayerGuild.CmdSaveDinvite(string.Empty);
            NotificationHandler.UpdateLocalizedInfo(() => LocalizationManager.Localize("ui.dwhook.cleared"));
        });
    }

    public void guild_clear_dwhook_confirmation()
    {
        Debug.Log($"[INFO][{gameObject.scene.name}][ObjectHelper][guild_clear_dwhook_confirmation] guild_confirmation_opened action=clear_dwhook");
        Func<string> resolve = () => LocalizationManager.Localize("ui.guild.dwhook.clear.confirmation");
        ShowBuyConfirmation(resolve, () =>
        {
            Debug.Log($"[INFO][{gameObject.scene.name}][ObjectHelper][guild_clear_dwhook_confirmation] guild_confirmation_confirmed action=clear_dwhook");
            PlayerGeneral.PlayerGuild.CmdSaveDwhook(string.Empty);
            NotificationHandler.UpdateLocalizedInfo(() => LocalizationManager.Localize("ui.dwhook.cleared"));
        });
    }

    /// <summary>
    /// Same shape as the dwhook clear, but for the dkillwh value, with its own confirmation and
    /// notice keys.
    /// </summary>
    public void guild_clear_dkillwh_confirmation()
    {
        Debug.Log($"[INFO][{gameObject.scene.name}][ObjectHelper][guild_clear_dkillwh_confirmation] guild_confirmation_opened action=clear_dkillwh");
        Func<string> resolve = () => LocalizationManager.Localize("ui.guild.dkillwh.clear.confirmation");
        ShowBuyConfirmation(resolve, () =>
        {
            Debug.Log($"[INFO][{gameObject.scene.name}][ObjectHelper][guild_clear_dkillwh_confirmation] guild_confirmation_confirmed action=clear_dkillwh");
            PlayerGeneral.PlayerGuild.CmdSaveDkillwh(string.Empty);
            NotificationHandler.UpdateLocalizedInfo(() => LocalizationManager.Localize("ui.guild.dkillwh.cleared"));
        });
    }

    /// <summary>
    /// Uses the same CmdLeaderLeaveGuild command as the ownership transfer below, with an empty
    /// name instead of a new owner. Unlike the transfer, it shows no info notice after sending.
    /// </summary>
    public void guild_disband_confirmation()
    {
        Debug.Log($"[INFO][{gameObject.scene.name}][ObjectHelper][guild_disband_confirmation] guild_confirmation_opened action=disband");
        Func<string> resolve = () => LocalizationManager.Localize("ui.guild.disband.confirmation");
        ShowBuyConfirmation(resolve, () =>
        {
            Debug.Log($"[INFO][{gameObject.scene.name}][ObjectHelper][guild_disband_confirmation] guild_confirmation_confirmed action=disband");
            PlayerGeneral.PlayerGuild.CmdLeaderLeaveGuild(string.Empty);
        });
    }

    public void guild_transfer_ownership_confirmation(string newOwner)
    {
        Debug.Log($"[INFO][{gameObject.scene.name}][ObjectHelper][guild_transfer_ownership_confirmation] guild_confirmation_opened action=transfer_ownership newOwner={newOwner}");
        Func<string> resolve = () => string.Format(LocalizationManager.Localize("ui.guild.transfer.confirmation"), newOwner);
        ShowBuyConfirmation(resolve, () =>
        {
            Debug.Log($"[INFO][{gameObject.scene.name}][ObjectHelper][guild_transfer_ownership_confirmation] guild_confirmation_confirmed action=transfer_ownership newOwner={newOwner}");
            PlayerGeneral.PlayerGuild.CmdLeaderLeaveGuild(newOwner);
            NotificationHandler.UpdateLocalizedInfo(() => LocalizationManager.Localize("ui.request.sent.now"));
        });
    }
    /// <summary>
    /// Pure check over its inputs: true while the guided start is active, and otherwise true until
    /// QuestsCenter.WelcomeClaimed reports the welcome as claimed for these level, rebirth and flag
    /// values.
    /// </summary>
    public static bool IsReviewGuidedStart(bool inGuidedStart, int level, int rebirths, bool logged1012, bool? newHeroMarked)
    {
        if (inGuidedStart)
        {
            return true;
        }

        return !QuestsCenter.WelcomeClaimed(level, rebirths, logged1012, newHeroMarked);
    }
}
