using UnityEngine;
using Assets.SimpleLocalization;
using System;
using System.Collections.Generic;
/// <summary>
/// This manager manages all the warning and information messages for the UI
/// </summary>
public class UIWarningsHandlers : MonoBehaviour
{
    public ObjectHelper ObjectHelper;
    private Func<string> localizedWarning;
    /// <summary>
    /// Resolved on every read, so a language change shows without re-presenting. Empty when nothing
    /// has been presented.
    /// </summary>
    public string WarningText => localizedWarning?.Invoke() ?? "";
    public event Action<string, Func<string>> ServerNoticeReceived;

    public const float GatherLevelNoticeCooldownSeconds = 10f;
    public const string GatherLevelNoticeKeyPrefix = "gather.level.";
    public const float AttackRefusalSeconds = 5f;
    private const string PortalLevelRefusalKey = "server.tp.req.level-not-met";
    public const string NotEnoughManaKey = "ui.not-enough.mana";
    public const float NotEnoughManaCooldownSeconds = 3f;
    /// <summary>
    /// The smallest mana requirement seen while the mana notice is held. 0 means none, and
    /// re-arming then waits for any rise in mana.
    /// </summary>
    private float notEnoughManaThreshold;
    public const float ActionRefusalCooldownSeconds = 3f;

    // These informational notices are rule-like: each message is shown once every
    // ten minutes.
    static readonly HashSet<string> OnceRuleNotices =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "server.material.cap.full",
            "server.material.cap",
            "ui.inventory.full",
            "server.gather.full",
            "server.gather.level_mining",
            "server.gather.level_herbalism",
            "server.gather.level_cap",
            "server.noexp.afk"
        };

    // Service refusals: each message is shown once every four seconds.
    static readonly HashSet<string> ShortCooldownNotices =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "ui.skill.too.far",
            "ui.target.too.far",
            "ui.gather.too.far",
            "ui.loot.too.far",
            "ui.fishing.walk.closer.to.the.spot",
            "ui.station.too.far",
            "server.gather.far",
            "ui.bank.full",
            "ui.pet-summoned",
            "ui.bank.pending",
            "server.actions.cd",
            "ui.actions.cd.1s"
        };

    /// <summary>A once-every-ten-minutes rule notice.</summary>
    public static bool IsOnceRuleNotice(string messageKey)
    {
        // Null or empty keys never match any of these sets.
        return !string.IsNullOrEmpty(messageKey) && OnceRuleNotices.Contains(messageKey);
    }

    /// <summary>A four-second service-refusal notice.</summary>
    public static bool IsShortCooldownNotice(string messageKey)
    {
        return !string.IsNullOrEmpty(messageKey) && ShortCooldownNotices.Contains(messageKey);
    }

    /// <summary>Any spam-limited refusal: once-rule, four-second service tier or portal refusal.</summary>
    public static bool IsRateLimitedNotice(string messageKey)
    {
        return IsOnceRuleNotice(messageKey) || IsShortCooldownNotice(messageKey)
            || IsPortalRefusalNotice(messageKey);
    }

    // Server refusals of an attack or damaging action. They share a five-second
    // cooldown so repeated requests collapse to one line.
    static readonly HashSet<string> AttackRefusalNotices =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "ui.pvp.refused.guild",
            "ui.pvp.refused.party",
            "server.league.no_pvp",
            "ui.town.own",
            "ui.town.immune",
            "ui.town.refused.banner",
            "ui.town.refused.league",
            "ui.town.refused.pvp_off",
            "ui.town.refused.server_pvp_off",
            "ui.town.refused.outside_area",
            "ui.town.refused.protection",
        };

    public static bool IsAttackRefusalNotice(string messageKey)
    {
        return !string.IsNullOrEmpty(messageKey) && AttackRefusalNotices.Contains(messageKey);
    }

    // Travel refusals: shown only while the same notice is not already queued.
    static readonly HashSet<string> PortalRefusalNotices =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "server.tp.req.level-not-met",
            "server.tp.notin.combat",
            "server.tp.notin.market",
            "server.already.teleporting",
            "server.tp.map.closed",
            "server.tp.portal.no_destination",
            "server.tp.portal.unavailable",
            "server.tp.portal.orb_delivery",
            "server.volcano.gate.refused",
            "server.gauntlet.room.incomplete",
            "server.arena.exit.closed",
            "server.arena.locked",
        };

    public static bool IsPortalRefusalNotice(string messageKey)
    {
        return !string.IsNullOrEmpty(messageKey) && PortalRefusalNotices.Contains(messageKey);
    }

    internal static string NoticeSuppressionKey(
        string messageKey,
        string[] arguments)
    {
        // Only the portal level refusal is split by its first argument. For example
        // "server.tp.req.level-not-met:30" and ":40" are held separately. Other keys, and calls
        // with no arguments, keep the plain key.
        if (messageKey != PortalLevelRefusalKey
            || arguments == null || arguments.Length == 0)
            return messageKey;

        return messageKey + ":" + arguments[0];
    }

    public bool IsNoticeSuppressed(string messageKey)
    {
        return !string.IsNullOrEmpty(messageKey) && Notices.IsSuppressed(messageKey);
    }

    // Informational server notices (boosts, rewards, confirmations): shown without
    // the error sound, and swallowed during a connect quiet span.
    static readonly HashSet<string> InformationalServerNotices =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "guild.sucess.boost",
            "guild.sucess.memberupgrade",
            "guild.bonus.activated",
            "guild.bonus.expires.on",
            "guild.exp.boosted",
            "guild.logs.attention",
            "guild.logs.bonus.expired",
            "guild.logs.currency.used",
            "guild.logs.exp.changed",
            "guild.size.increased",
            "guild.logs.demoted",
            "guild.logs.donated",
            "guild.logs.promoted",
            "server.broker.gold.incoming",
            "server.broker.item.listed",
            "server.broker.remove.item",
            "server.craft.done",
            "server.crate.open",
            "server.gold.added",
            "server.iap.exchange.result",
            "server.ingot.fullyused",
            "server.guild.join.welcome",
            "server.item.added",
            "server.item.salvaged",
            "server.jewel.stashed",
            "server.karma.changed",
            "server.karma.cleared",
            "server.lp.points.reset",
            "server.rp.points.reset",
            "server.mass.sell.result",
            "server.sell.result.one",
            "server.new.skin",
            "server.new.title",
            "server.party.kicked",
            "server.party.left",
            "server.pot.exp.fullused",
            "server.pot.pot.fullused",
            "server.quest_ladder.win",
            "server.scroll.tp.fullused",
            "server.scroll.tp.used",
            "server.sub.info",
            "server.sub.nosub",
            "server.unstuck.casting",
            "skinbook.admin.granted_sender",
            "skinbook.admin.granted_target",
            "ui.dinvite.cleared",
            "ui.discord.invite.empty",
            "ui.dwhook.1.empty",
            "ui.dwhook.cleared",
            "ui.friends.add.success",
            "ui.guild.dkillwh.1.empty",
            "ui.guild.dkillwh.cleared",
            "ui.guild.donation.accepted",
            "ui.guild.honor.toast.granted",
            "ui.guild.log.honor.granted",
            "ui.guild.new.motd",
            "ui.gold.icon",
            "ui.iap.icon",
            "ui.item.bought",
            "ui.orb.pending",
            "ui.orb.delivered",
            "ui.orb.opened",
            "ui.party.invite.sent",
            "ui.rebirth.milestone.reached",
            "ui.stats.balance.refunded",
            "ui.stats.save.cofirmed",
            "ui.town.capture.hint",
            "ui.town.info",
            "ui.town.info.empty",
            "ui.trainorb.used",
            "server.dungeon.requested",
            "server.dungeon.room_completed",
            "server.dungeon.defense_started",
            "server.dungeon.defense_points",
            "server.dungeon.all_rooms_completed",
            "server.dungeon.rewards_all_picked",
            "server.update.required_soon",
        };

    /// <summary>
    /// Update UI message with the following string.
    /// </summary>
    /// <param name="warningText">The text message</param>
    public void UpdateWarnings(string warningText) => Present(() => warningText, 3f);

    /// <summary>
    /// Update UI message with the following string and force the message for a specific seconds.
    /// </summary>
    /// <param name="warningText">The text message</param>
    /// <param name="time">The seconds to keep on the warning message</param>
    public void UpdateWarnings_timed(string warningText, float time) => Present(() => warningText, time);

    public Cyrolin.UI.Hud.HudNoticeQueue Notices { get; } = new Cyrolin.UI.Hud.HudNoticeQueue();

    // Transient numeric state: HUD, not save.
    private float lastObservedMp = -1f;

    private void OnEnable()
    {
        // These subscriptions pair with OnDisable. PlayerStatsCache.Instance must exist at both
        // points.
        Inventory.ListsChanged += OnInventoryListsChanged;
        PlayerStatsCache.Instance.Changed += OnPlayerStatsChanged;
    }

    private void OnDisable()
    {
        Inventory.ListsChanged -= OnInventoryListsChanged;
        PlayerStatsCache.Instance.Changed -= OnPlayerStatsChanged;
    }

    private void OnInventoryListsChanged()
    {
        // Without an inventory nothing is re-armed, and the full notices stay held until their
        // cooldown ends.
        PlayerInventory inventory =
            ObjectHelper != null && ObjectHelper.Inventory != null
                ? ObjectHelper.Inventory.PlayerInventory
                : null;

        // Re-arm the inventory-full notices on any free space.
        if (inventory != null && inventory.inventoryFreeSpaces() > 0)
        {
            // The ".tap" keys are reset as well. UpdateLocalizedWarningForKey holds once-rule
            // notices under key + TapGateSuffix, while server notices use the plain key.
            Notices.ResetSuppression("ui.inventory.full");
            Notices.ResetSuppression("server.gather.full");
            Notices.ResetSuppression("ui.inventory.full.tap");
            Notices.ResetSuppression("server.gather.full.tap");
        }
    }

    public void ResetGatherLevelSuppressions()
    {
        Notices.ResetSuppression("server.gather.level_mining");
        Notices.ResetSuppression("server.gather.level_herbalism");
        Notices.ResetSuppression("server.gather.level_cap");
        // The prefix reset also clears any per-level keys built on "gather.level.".
        Notices.ResetSuppressionPrefix(GatherLevelNoticeKeyPrefix);
    }

    // Re-checks the mana notice whenever a new vitals snapshot arrives.
    private void OnPlayerStatsChanged(PlayerStatsCacheSection changedSection)
    {
        if (changedSection != PlayerStatsCacheSection.Vitals)
            return;

        NotifyManaChanged(PlayerStatsCache.Instance.CurrentMp);
    }

    public void NotifyManaChanged(float currentMp)
    {
        // -1 means no reading yet, so the first reading never counts as a rise. -1 then 50 is no
        // rise; 50 then 60 is.
        bool rose = lastObservedMp >= 0f && currentMp > lastObservedMp;
        // The baseline is updated before the suppression check, so it stays current even while no
        // notice is held.
        lastObservedMp = currentMp;

        if (!Notices.IsSuppressed(NotEnoughManaKey))
            return;

        // With a threshold, only reaching it re-arms. With threshold 40, 35 keeps the notice held
        // and 40 releases it. Without one, any rise re-arms.
        if (notEnoughManaThreshold > 0f)
        {
            if (currentMp < notEnoughManaThreshold)
                return;
        }
        else if (!rose)
        {
            return;
        }

        // Cleared so the next refusal starts with its own requirement.
        notEnoughManaThreshold = 0f;
        Notices.ResetSuppression(NotEnoughManaKey);
    }

    /// <summary>
    /// The mana refusal: one notice per <see cref="NotEnoughManaCooldownSeconds"/>,
    /// re-armed when mana is observed to rise or to reach the required amount.
    /// Returns whether the notice was shown this call.
    /// </summary>
    public bool WarnNotEnoughMana(float requiredMana = 0f)
    {
        if (Notices.IsSuppressed(NotEnoughManaKey))
        {
            // Keep the smallest required amount seen while the notice is held.
            if (requiredMana > 0f)
                notEnoughManaThreshold = notEnoughManaThreshold > 0f
                    ? Mathf.Min(notEnoughManaThreshold, requiredMana)
                    : requiredMana;
            return false;
        }

        // A fresh notice replaces any old threshold. A requirement of zero or less means "re-arm
        // on any rise".
        notEnoughManaThreshold = requiredMana > 0f ? requiredMana : 0f;

        // Seeds the baseline when no vitals event has arrived yet, so the next reading can count
        // as a rise.
        if (lastObservedMp < 0f)
            lastObservedMp = ObjectHelper != null && ObjectHelper.PlayerStats != null
                ? ObjectHelper.PlayerStats.CurrentMP
                : PlayerStatsCache.Instance.CurrentMp;

        return UpdateLocalizedWarningOnce(
            NotEnoughManaKey,
            () => LocalizationManager.Localize(NotEnoughManaKey),
            3f,
            NotEnoughManaCooldownSeconds);
    }

    /// <summary>
    /// Update the UI with a three-second cooldown per key: refusals of the same
    /// kind within that time show once.
    /// </summary>
    public bool UpdateLocalizedWarningShortOnce(
        string messageKey,
        Func<string> resolve,
        float seconds = 3f)
        => UpdateLocalizedWarningOnce(
            messageKey, resolve, seconds, 3f);

    /// <summary>
    /// The default cooldown is 600 seconds, ten minutes. The method returns false when resolve is
    /// null or the key is still cooling. An empty key is enqueued on every call without rate
    /// limiting. The sound and current text change only when the notice is shown.
    /// </summary>
    public bool UpdateLocalizedWarningOnce(
        string messageKey,
        Func<string> resolve,
        float seconds = 3f,
        float cooldownSeconds = 600f)
    {
        if (resolve == null)
            return false;

        if (!string.IsNullOrEmpty(messageKey))
        {
            if (!Notices.TryEnqueueOnce(
                messageKey, resolve, seconds, cooldownSeconds))
                return false;
        }
        else
        {
            Notices.Enqueue(resolve, seconds);
        }

        ObjectHelper.Current?.trigger_SFX_UI("ui_error");
        localizedWarning = resolve;
        return true;
    }

    /// <summary>
    /// Update the UI with a four-second cooldown per key: refusals of the same
    /// kind within four seconds show once.
    /// </summary>
    public bool UpdateLocalizedWarningShort(
        string messageKey,
        Func<string> resolve,
        float seconds = 3f)
    {
        return UpdateLocalizedWarningOnce(
            messageKey, resolve, seconds, 4f);
    }

    public void RefreshLocalizedText() { }

    /// <summary>Update with the cooldown tier that belongs to the key.</summary>
    public void UpdateLocalizedWarningForKey(
        string messageKey,
        Func<string> resolve,
        float seconds = 3f)
    {
        if (IsOnceRuleNotice(messageKey))
        {
            // Held under key + ".tap" with a cooldown equal to the display time. A repeat is
            // blocked only while the text is up, for example 3 seconds, not the ten minutes the
            // server path uses for the plain key.
            UpdateLocalizedWarningOnce(
                messageKey + TapGateSuffix,
                resolve,
                seconds,
                seconds);   // gate lives exactly as long as the text
            return;
        }

        if (IsShortCooldownNotice(messageKey))
        {
            UpdateLocalizedWarningShort(messageKey, resolve, seconds);
            return;
        }

        // Attack and portal refusals are not rate-limited on this path. Every call shows and plays
        // the error sound.
        Present(resolve, seconds);
    }

    /// <summary>Suffix for the held suppression key that reserves a once-notice's tap.</summary>
    public const string TapGateSuffix = ".tap";

    /// <summary>
    /// Update the warnings with a message.
    /// </summary>
    /// <param name="resolve">Message.</param>
    public void UpdateLocalizedWarnings(Func<string> resolve) => Present(resolve, 3f);

    /// <summary>
    /// Update the warnings with a message and a specific time
    /// </summary>
    /// <param name="resolve">Message.</param>
    /// <param name="time">Message lifetime - in secs</param>
    public void UpdateLocalizedWarningsTimed(Func<string> resolve, float time) => Present(resolve, time);

    public void UpdateLocalizedInfo(Func<string> resolve) => Present(resolve, 3f, playErrorSound: false);

    public void UpdateLocalizedInfoTimed(Func<string> resolve, float time) => Present(resolve, time, playErrorSound: false);

    public void UpdateInfo(string text) => Present(() => text, 3f, playErrorSound: false);

    public void UpdateInfoTimed(string text, float time) => Present(() => text, time, playErrorSound: false);

    // Length of the quiet span around login.
    public const float LOGIN_QUIET_SECONDS = 20f;

    /// <summary>
    /// Length of the quiet span started by <see cref="StartConnectQuiet"/>.
    /// </summary>
    public const float CONNECT_QUIET_SECONDS = 120f;

    /// <summary>
    /// In unscaled seconds and shared by all instances. 0 means no quiet span has been opened.
    /// </summary>
    public static float QuietInformationUntil;

    /// <summary>
    /// Opens a quiet span during which silent server notices are swallowed.
    /// </summary>
    public static void StartConnectQuiet()
    {
        // Max means a call never shortens an open span. If quiet runs until 150 and a call comes
        // at 10, 10 + 120 = 130, so it stays 150.
        QuietInformationUntil = Mathf.Max(
            QuietInformationUntil, Time.unscaledTime + CONNECT_QUIET_SECONDS);
    }

    /// <summary>
    /// A server-originated notice. Rate-limited keys (ten minutes, four seconds,
    /// attack refusals, portal refusals) use their cooldown; all others are
    /// presented directly.
    /// </summary>
    public void UpdateServerNotice(
        string messageKey,
        Func<string> resolve,
        float seconds = 3f)
    {
        UpdateServerNoticeWithSuppressionKey(messageKey, messageKey, resolve, seconds);
    }

    internal void UpdateServerNoticeWithSuppressionKey(
        string messageKey,
        string suppressionKey,
        Func<string> resolve,
        float seconds = 3f)
    {
        // The subscription info is shown as plain text; the conversion is cached
        // per source text and language.
        if (messageKey == "server.sub.info" && resolve != null)
        {
            Func<string> inner = resolve;
            string cachedSource = null;
            string cachedLanguage = null;
            string cachedText = null;
            // The conversion reruns only when the source text or the language changes. The null
            // check forces it on the first read.
            resolve = () =>
            {
                string src = inner();
                string lang = LocalizationManager.Language;
                if (cachedText == null || src != cachedSource || lang != cachedLanguage)
                {
                    cachedSource = src;
                    cachedLanguage = lang;
                    cachedText = NpcVendorView.PlainText(src);
                }
                return cachedText;
            };
        }

        if (messageKey == "server.mass.sell.result"
            || messageKey == "server.sell.result.one")
        {
            // Played before the quiet-span and rate-limit checks, so the gold sound plays even
            // when the notice itself is swallowed.
            GameAudio.PlayNotification("gold_gain");
            ObjectHelper.Current?.tutorialPopup?.NoteHarbourSignal(
                TutorialPopupController.HarbourSignal.Sold);
        }

        bool silent = IsSilentServerNotice(messageKey);

        // A silent notice inside the quiet span is not presented, but listeners
        // are still told about it below.
        if (!silent
            || Time.unscaledTime >= QuietInformationUntil)
        {
            // Checked in this order: 600 s once-rule, 4 s short, 5 s attack. A key in more than
            // one set takes the first match.
            float refusalCooldown =
                IsOnceRuleNotice(messageKey) ? 600f
                    : IsShortCooldownNotice(messageKey) ? 4f
                    : IsAttackRefusalNotice(messageKey) ? AttackRefusalSeconds
                    : 0f;

            bool portalRefusal = IsPortalRefusalNotice(messageKey);
            if (portalRefusal || refusalCooldown > 0f)
            {
                // Portal refusals have no time cooldown. They are blocked only while the same
                // suppression key is still queued. Timed tiers key on messageKey, not
                // suppressionKey.
                bool visible = portalRefusal
                    ? Notices.TryEnqueueWhileAbsent(
                        suppressionKey, resolve, seconds)
                    : Notices.TryEnqueueOnce(
                        messageKey, resolve, seconds, refusalCooldown);

                if (visible)
                {
                    // Silent notices that pass the quiet span are still shown, only without the
                    // sound.
                    if (!silent)
                        GameAudio.PlayNotification("ui_error");

                    localizedWarning = resolve;
                }
            }
            else
            {
                // Present's own sound is turned off so the audible check below decides. A null
                // resolve shows nothing and plays nothing.
                Present(resolve, seconds, playErrorSound: false);
                if (resolve != null && !silent)
                    GameAudio.PlayNotification("ui_error");
            }
        }

        // Raised after the suppression/rate-limit decision, for every notice.
        ServerNoticeReceived?.Invoke(messageKey, resolve);
    }

    /// <summary>
    /// Returns true unless at least one token is a key in the loaded language that is not
    /// informational. An unknown language or a blank key is silent.
    /// </summary>
    static bool IsSilentServerNotice(string messageKey)
    {
        // A notice with no body is kept silent.
        if (string.IsNullOrWhiteSpace(messageKey))
            return true;

        // Only keys known to the loaded language count.
        var dictionary = LocalizationManager.Dictionary;
        if (dictionary.Count == 0)
            LocalizationManager.Read(true);

        if (!dictionary.TryGetValue(LocalizationManager.Language, out var entries))
            return true;

        // A notice may carry several space-separated keys; a "$$" prefix is
        // stripped before lookup. Any known key that is not informational makes
        // the notice audible.
        foreach (var token in messageKey.Split(' '))
        {
            var candidate = token.StartsWith("$$", StringComparison.Ordinal)
                ? token.Substring(2)
                : token;

            if (entries.ContainsKey(candidate)
                && !InformationalServerNotices.Contains(candidate)
                // Guild bonus names and minion lines are informational families.
                && !candidate.StartsWith("guild.bonus.name.", StringComparison.Ordinal)
                && !candidate.StartsWith("server.minion.seed.", StringComparison.Ordinal)
                && !candidate.StartsWith("server.minion.awake.", StringComparison.Ordinal))
                return false;
        }

        return true;
    }

    /// <summary>
    /// There is no rate limiting here: every call with a non-null resolve is enqueued and becomes
    /// the current text.
    /// </summary>
    private void Present(Func<string> resolve, float seconds, bool playErrorSound = true)
    {
        if (resolve == null)
            return;

        if (playErrorSound)
            ObjectHelper.Current?.trigger_SFX_UI("ui_error");

        localizedWarning = resolve;
        // Every presented notice goes to the notice queue.
        Notices.Enqueue(resolve, seconds);
    }

    public bool HudOwnsNotices { get; set; }

    public void ClaimHudNotices()
    {
        HudOwnsNotices = true;
    }

    // Withdraws a notice whose subject has gone away, so it does not keep the
    // single notice card in the air after the thing it refers to is no longer
    // there to refer to.
    public void DismissLocalizedWarning(Func<string> resolve)
    {
        if (resolve == null)
        {
            return;
        }

        // The queue is dismissed by delegate. The current text is cleared when the resolved
        // strings match, even if the delegates differ. Both delegates are invoked to compare.
        Notices.Dismiss(resolve);

        if (localizedWarning != null && localizedWarning() == resolve())
        {
            localizedWarning = null;
        }
    }
}
