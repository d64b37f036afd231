/*
 * Client-side helpers for a player: a one-at-a-time item link preview request, conversion of a
 * potion infusion result into a localized player message and a debug string, and party raid chat
 * notices with low-health tracking. The preview request and its cancel share pendingItemLinkSource
 * and cancelledItemLinkPreview, so a cancel only counts once a request is in flight. Raid health
 * updates feed PartyRaidLowHealth and PartyList, and alerts are formatted from the same low-health
 * test so both agree.
 */
using Cyrolin.UI.Hud;
using Mirror;
using System;
using UnityEngine;

public partial class PlayerGeneral : NetworkBehaviour
{
    /// <summary>
    /// The cancel flag is set only while a request is pending, so cancelling with nothing in flight
    /// leaves no stale flag. The chat preview is hidden in both cases.
    /// </summary>
    public void CancelItemLinkPreview()
    {
        if (pendingItemLinkSource.HasValue)
            cancelledItemLinkPreview = true;
        ItemDescriptionBridge.HideChatPreview();
    }

    public void RequestItemLinkPreview(string code, Rect source)
    {
        // Only the local player's instance may send the load command.
        if (!isLocalPlayer)
            return;
        // A second request while one is pending is not queued. The player just sees the localized
        // loading notice.
        if (pendingItemLinkSource.HasValue)
        {
            ObjectHelper?.NotificationHandler?.UpdateLocalizedInfo(()=>Assets.SimpleLocalization.LocalizationManager.Localize("ui.loading"));
            return;
        }

        // The stored source doubles as the in-flight guard checked above, so it must be set before
        // the command goes out.
        pendingItemLinkSource = source;
        // Clears any cancel left over from an earlier request so it cannot suppress this one.
        cancelledItemLinkPreview = false;
        CmdRequestItemLinkLoad(code);
    }

    private string BuildPotionInfusionAttemptUserMessage(bool success, int matchCount, string payload)
    {
        // Clamping keeps the "n/3" text in range: a matchCount of 5 shows as 3 and -1 shows as 0.
        int safeMatchCount = Mathf.Clamp(matchCount, 0, 3);
        // A null or empty payload falls through to the default branch and yields the generic
        // failure message.
        string safePayload = string.IsNullOrEmpty(payload) ? string.Empty : payload;

        // On success the payload is ignored entirely.
        if (success)
            return ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.infusion.potion.infusion.succeeded",
                "Potion infusion succeeded.");

        switch (safePayload)
        {
            case "ERR_FEATURE_DISABLED":
                return PotionInfusionPresentation.Text("book.notavailable", "Potion infusion is not available yet.");
            case "ERR_RECIPE_UNKNOWN":
                return PotionInfusionPresentation.Text("book.choose", "Select a learned recipe.");
            case "ERR_RECIPE_NOT_FOUND":
                return PotionInfusionPresentation.Text("book.recipemissing", "Recipe not found.");
            case "ERR_SEASON_UNKNOWN":
                return PotionInfusionPresentation.Text("book.seasonmissing", "Not available right now. Try again later.");
            // Only this case uses the match count. For example, matchCount 2 produces "(2/3
            // materials matched)" through the fallback text.
            case "FAIL_NO_MATCH":
                return string.Format(
                    ArmoryLocalizationHelper.LocalizeWithFallback(
                        "ui.infusion.potion.infusion.failed.no.valid.recipe.match.0.3.materials.matched",
                        "Potion infusion failed: no valid recipe match ({0}/3 materials matched)."),
                    safeMatchCount);
            case "ERR_COMPONENTS_NOT_READY":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.is.temporarily.unavailable.please.try.again",
                    "Potion infusion is temporarily unavailable. Please try again.");
            case "ERR_POTION_NOT_FOUND":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.target.potion.was.not.found",
                    "Potion infusion failed: target potion was not found.");
            case "ERR_ITEM_NOT_POTION":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.selected.item.is.not.an.hp.mp.potion",
                    "Potion infusion failed: selected item is not an HP/MP potion.");
            case "ERR_NOT_ENOUGH_GOLD":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.not.enough.gold",
                    "Potion infusion failed: not enough gold.");
            case "ERR_NOT_ENOUGH_MATERIALS":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.missing.required.materials",
                    "Potion infusion failed: missing required materials.");
            case "ERR_CATALYST_CONSUME_FAILED":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.could.not.consume.catalyst.item",
                    "Potion infusion failed: could not consume catalyst item.");
            case "ERR_INVALID_SLOT_COUNT":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.invalid.material.slot.payload",
                    "Potion infusion failed: invalid material slot payload.");
            case "ERR_INVALID_MATERIAL_ENUM":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.one.or.more.selected.materials.are.invalid",
                    "Potion infusion failed: one or more selected materials are invalid.");
            case "ERR_INVALID_MATERIAL_AMOUNT":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.one.or.more.material.amounts.are.invalid",
                    "Potion infusion failed: one or more material amounts are invalid.");
            case "ERR_DUPLICATE_MATERIAL_TYPE":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.duplicate.material.types.are.not.allowed",
                    "Potion infusion failed: duplicate material types are not allowed.");
            case "ERR_MISSING_CATALYST":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.this.recipe.requires.a.catalyst",
                    "Potion infusion failed: this recipe requires a catalyst.");
            case "ERR_CATALYST_NOT_FOUND":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.selected.catalyst.was.not.found",
                    "Potion infusion failed: selected catalyst was not found.");
            case "ERR_INVALID_CATALYST":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.selected.catalyst.is.not.valid.for.this.recipe",
                    "Potion infusion failed: selected catalyst is not valid for this recipe.");
            case "ERR_ALCHEMY_LEVEL":
                return PotionInfusionPanelController.AlchemyLevelText();
            case "ERR_NOT_ENOUGH_EXTRACTS":
                return PotionInfusionPresentation.Text("alchemy.needextracts", "Not enough herb extracts.");
            case "ERR_PRICE_CHANGED":
                return PotionInfusionPresentation.Text("alchemy.pricechanged", "The price changed. Nothing was taken.");
            case "ERR_ALCHEMY_OFF":
                return PotionInfusionPresentation.Text("alchemy.off", "Alchemy is off now. Nothing was taken.");
            case "FAIL_ALCHEMY_ROLL":
                return PotionInfusionPresentation.Text("alchemy.failed", "Infusion failed. Gold, materials and extracts lost.");
            case "ERR_UPDATE_GAME":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.playerstats.protocolmismatch", "Update your game to continue.");
            // Payloads starting with "server.station." and the protocol-mismatch key are
            // themselves localization keys, so they are localized directly with "Crafting
            // stopped." as the fallback. Any other unknown code gets the generic retry message.
            default:
                if (safePayload.StartsWith("server.station.", StringComparison.Ordinal) ||
                    safePayload == "ui.playerstats.protocolmismatch")
                    return ArmoryLocalizationHelper.LocalizeWithFallback(safePayload, "Crafting stopped.");
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.please.review.your.setup.and.try.again",
                    "Potion infusion failed. Please review your setup and try again.");
        }
    }

    /// <summary>
    /// Builds a single log line such as "[PotionInfusion][details] success=False matchCount=3
    /// payload=FAIL_NO_MATCH". An empty payload prints as "&lt;empty&gt;" so it cannot be mistaken
    /// for a missing field, and the match count is clamped as in the user message.
    /// </summary>
    private string BuildPotionInfusionTechnicalDetails(bool success, int matchCount, string payload)
    {
        string safePayload = string.IsNullOrEmpty(payload) ? "<empty>" : payload;
        return "[PotionInfusion][details] success=" + success +
               " matchCount=" + Mathf.Clamp(matchCount, 0, 3) +
               " payload=" + safePayload;
    }

    internal void FlushPartyRaidChatNotice()
    {
        // The pending raid notice is cleared only when AddChannelNotice reports true, so a failed
        // post is retried on the next flush. Nothing is posted unless the player has a party id.
        if (_partyRaidChatPending && !string.IsNullOrEmpty(_partyID))
        {
            if (ObjectHelper.IRC_UI?.AddChannelNotice(partyRaidNotice, PartyChatChannel) == true)
                _partyRaidChatPending = false;
        }
        // Queued roster lines go to the same party channel as the raid notice.
        if (!string.IsNullOrEmpty(_partyID) && ObjectHelper?.IRC_UI != null)
            partyRosterNotices.Flush(line => ObjectHelper.IRC_UI.AddChannelNotice(line, PartyChatChannel));
    }
    /// <summary>
    /// Records a member's health and reports whether a raid alert is due. It returns true only when
    /// the low-health state flips and hp is above zero. A member dropping into low health, or
    /// recovering out of it, gives true. A member at exactly 0 gives false even though the low map
    /// is still updated.
    /// </summary>
    private bool SetPartyRaidHealth(string playerName, float hp)
    {
        bool wasLow = PartyRaidLowHealth.ContainsKey(playerName), low = PartyClient.IsLowHealth(hp);
        if (low) PartyRaidLowHealth[playerName] = hp; else PartyRaidLowHealth.Remove(playerName);
        // Only the first PartyList entry with a matching name is updated.
        for (int i = 0; i < PartyList.Count; i++) if (PartyList[i].PlayerName == playerName) { PartyList[i].PlayerHP = hp; break; }
        return low != wasLow && hp > 0f;
    }

    /// <summary>
    /// True in a party raid when the HUD controller is missing or inactive.
    /// </summary>
    private bool OldHudShowsRaid() { var hud = ObjectHelper.GetComponent<HudRuntimeController>(); return isPartyRaid && (hud == null || !hud.Active); }
    /// <summary>
    /// The percentage is hp × 100 rounded, with a floor of 1 so a living low-health member never
    /// shows 0%. For example, hp 0.25 shows 25 and hp 0.004 rounds to 0 and shows 1. The same
    /// IsLowHealth test as SetPartyRaidHealth picks the low or the recovered text.
    /// </summary>
    private static string RaidAlert(string playerName, float hp) => PartyClient.IsLowHealth(hp) ? string.Format(Assets.SimpleLocalization.LocalizationManager.Localize("ui.party.raid.low"), playerName, Mathf.Max(1, Mathf.RoundToInt(hp * 100f))) : string.Format(Assets.SimpleLocalization.LocalizationManager.Localize("ui.party.raid.recovered"), playerName);

    public event Action<bool, int> CraftCompleted;
}
