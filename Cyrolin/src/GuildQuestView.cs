/*
 * Builds two pages of the guild panel with UI Toolkit elements added to the shared body, footer
 * and list containers. The buff page lists every buff type with its bonus and remaining time, and
 * shows cost and buy buttons for the selected buff. The guild egg section and its paged list run a
 * two-step flow. A purchase or placement button calls ConfirmEgg, which stores the pending action
 * and calls Render(). Render then shows RenderEggConfirmation in place of the normal egg body
 * until Confirm or Cancel clears _eggConfirmation. Egg actions re-check role, feature flag and
 * guild ownership each time, and the town helpers filter the current guild's town rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public partial class GuildQuestView
{
  /// <summary>
  /// Pending egg action: "place", "gold" or "gems". While it is non-null, the egg page shows the
  /// confirmation screen instead of its normal body.
  /// </summary>
  private string _eggConfirmation;
  /// <summary>
  /// Egg id selected when the confirmation opened. A placement is confirmed only while the
  /// inventory's current selection still equals this id.
  /// </summary>
  private string _eggConfirmationId;
  /// <summary>
  /// Last inputs used to build _eggSignatureText. When new inputs match these, the cached text is
  /// returned without rebuilding it.
  /// </summary>
  private EggSignatureInputs _eggSignatureInputs;
  private string _eggSignatureText;
  private const int HomeBuffsPerPage = 2;
  private string memberRank;
  private const float MEMBER_ROW_HEIGHT = 52;
  private VisualElement _memberRows;
  private int honorPage;
  private const int HONOR_PAGE_SIZE = 2;
  private ScrollView recordsScroll;
  private string renderedRecord;
  private const float DeathLeaderboardRowHeight = 88;
  private const float DeathLeaderboardTextSpace = 72;
  private float _nextOrbTownRefresh;
  private PlayerGuild _warGuild;
  private int _warLookup;
  private int _warTargetId;
  private string _warTargetName;
  private string _warContext;
  private JObject _warFoes;
  private JObject _warAllies;
  private int _warRead;
  private int _warWrite;
  private int _warConfirmTarget;
  private int _warPage;
  private long _warConfirmFee;
  private bool _warFoesDone;
  private bool _warAlliesDone;
  private float _warDeadline;
  private float _warNextCommand;
  private long? _warChargedFee;
  private VisualElement _warBody;
  private VisualElement _warLists;
  private VisualElement _warMatchList;
  private ComingSoonView _warComingSoon;
  private TextField _warTarget;
  private Label _warFee;
  private Label _warNotice;
  private Label _warConfirmation;
  private Label _warResolved;
  private Button _warFind;
  private Button _warFoeButton;
  private Button _warAllyButton;
  private Button _warRefreshButton;
  private Button _warConfirmButton;
  private const int WAR_PAGE_SIZE = 2;
  private readonly GuildPanelController controller;
  private readonly Func<PlayerGuild> guildSource;
  private readonly VisualElement list;
  private readonly VisualElement body;
  private readonly VisualElement footer;
  private readonly VisualElement legacy;
  private readonly VisualElement pages;
  private readonly IVisualElementScheduledItem refresh;
  private readonly IVisualElementScheduledItem keyboardPoll;
  private float keyboardLift;
  private GuildPanelController.GuildTab route;
  private string selectedName;
  private string signature;
  private int page;
  private int buffPage;
  private string selectedRank;
  private bool followSelected;
  private const int PAGE_SIZE = 8;
  private const float PageLabelUnits = 96f;
  private float lastBodyHeight;

  /// <summary>
  /// Splits the body into a primary column of buff rows and a side rail of details. It then decides
  /// where the buy buttons go, based on the height available.
  /// </summary>
  private void RenderBuffsPage(PlayerGuild guild)
  {
    int level = Mathf.FloorToInt(guild.Guild_level);
    int size = guild.PlayerGuildSize_v2;
    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    VisualElement columns = new();
    columns.AddToClassList("gq-columns");
    body.Add(columns);
    VisualElement primary = new();
    primary.AddToClassList("gq-grow");
    columns.Add(primary);
    VisualElement rail = new();
    rail.AddToClassList("gq-rail");
    rail.AddToClassList("gq-wide-rail");
    columns.Add(rail);
    // The ID check separates a real match from the default value FirstOrDefault gives when the
    // guild has no entry of this type. A buff counts as active only if its expiry is still in the
    // future.
    foreach (Guild.bonus bonus in BuffTypes)
    {
      int type = (int)bonus;
      Guild.bonuses state = guild.guildBonuses.FirstOrDefault(b => b.ID == type);
      bool active = state.ID == type && state.expiry_date > now;
      // Clicking a row only changes selectedBuff and redraws the whole panel, so the detail rail
      // always follows the selection.
      Button row = new(() => { selectedBuff = type; Render(); }) { name = "Guild/BuffRow/" + type };
      row.AddToClassList("ll-btn");
      row.AddToClassList("ll-v3-button");
      row.AddToClassList("gq-button");
      row.AddToClassList("gq-row");
      row.EnableInClassList("gq-selected", type == selectedBuff);
      row.style.marginBottom = 0;
      SizeRow(row, BuffTypes.Length, 0f, 0f);
      row.Add(SpriteIcon(GuildBuffsTab.GetGuildBuffSprite(bonus), "Guild/BuffIcon/" + type));
      Label percent = Text(GuildBuffPercentageCalculator.FormatBonusPct(bonus, level, size), "gq-row-title");
      percent.AddToClassList("gq-grow");
      row.Add(percent);
      row.Add(Text(active
        ? RemainingText(state.expiry_date - now)
        : L("ui.guild.quest.inactive", "Inactive"), active ? "gq-value" : "gq-muted"));
      primary.Add(row);
    }
    CompactDetails();
    Set("Title", L("ui.guild.activebuffs", "Active buffs"));
    // Height needed to show the purchase grid in the footer: one touch unit per buff type, one
    // extra unit, and 113 fixed units. For example, with 4 types and touchUnits 44, the budget is
    // 4*44 + 44 + 60 + 53 = 333.
    float budget = BuffTypes.Length * touchUnits + touchUnits + 60f + 53f;
    // A height of zero or less means Details has not been laid out yet, so the grid is shown
    // anyway. The footer is hidden when the grid does not fit, and the buttons then go into the
    // rail.
    bool showGrid = Q("Details").layout.height <= 0f || budget <= Q("Details").layout.height;
    Visible(footer, showGrid);
    RenderBuffDetails(rail, guild, level, size, showGrid ? footer : rail);
  }

  /// <summary>
  /// Gives only the largest whole unit, truncated. For example, 90000 s gives "1d" and 5400 s gives
  /// "1h". Negative input is clamped, so anything under a minute, including past expiries, gives
  /// "0m".
  /// </summary>
  private static string RemainingText(long seconds)
  {
    TimeSpan left = TimeSpan.FromSeconds(Math.Max(0, seconds));
    if (left.TotalDays >= 1) return ((int)left.TotalDays) + "d";
    if (left.TotalHours >= 1) return ((int)left.TotalHours) + "h";
    return ((int)left.TotalMinutes) + "m";
  }

  private void RenderBuffDetails(VisualElement rail, PlayerGuild guild, int level, int size, VisualElement buttons)
  {
    int type = selectedBuff;
    // Fills gold, premium price, a linear fraction and a whole percent for the selected buff at
    // the guild's level and size. These values drive the explanation text and both price buttons.
    GuildBuffsPurchaseGrid.ComputeCost((Guild.bonus)type, level, size, out int gold, out int iap, out float linear, out int pct);
    Section(rail, L("ui.guild.bonus.title." + type, "Bonus " + type));
    // Converts the fraction to a percent rounded to two places through decimal, so 0.125 becomes
    // 12.5.
    float percent = (float)Math.Round((decimal)(linear * 100f), 2);
    string explain = GuildUiLocalization.LocalizeFormat("ui.guild.bonus.explain." + type, "Bonus " + type, percent, pct);
    // On the phone-floor layout, the small-size spacer markup is reduced to a single break before
    // breaks become newlines.
    if (Root.ClassListContains("gq-phone-floor"))
      explain = explain.Replace("<br><size=80%><br>", "<br>").Replace("</size>", "");
    Label deed = Text(explain.Replace("<br>", "\n"), "gq-help");
    deed.name = "Guild/BuffExplain";
    deed.enableRichText = true;
    rail.Add(deed);
    Section(rail, L("ui.guild.quest.cost", "Cost"));
    Stat(rail, L("ui.guild.dashboard.section.gold", "Gold"), gold.ToString("#,##0"));
    Stat(rail, L("ui.guild.dashboard.section.gems", "Premium"), iap.ToString("#,##0"));
    // Members with a role below 3 still see the cost but get no buy buttons.
    if (guild.PlayerGuildRole < 3) return;
    PriceButton(buttons, "BuyBuffGold", "ui.guild.bonus.activ.with.gold.uitk", gold, true, () => BuyBuff(type, gold, true));
    PriceButton(buttons, "BuyBuffGems", "ui.guild.bonus.activ.with.iap.uitk", iap, false, () => BuyBuff(type, iap, false));
  }

  /// <summary>
  /// Goes through the local player's ObjectHelper. It returns without doing anything when there is
  /// no local player, no PlayerGeneral component or no helper.
  /// </summary>
  private void BuyBuff(int id, int price, bool gold)
  {
    NetworkIdentity identity = NetworkClient.localPlayer;
    PlayerGeneral player = identity != null ? identity.GetComponent<PlayerGeneral>() : null;
    ObjectHelper helper = player != null ? player.ObjectHelper : null;
    if (helper == null) return;
    if (gold) helper.guild_buy_bonus_gold_confirmation(id, price);
    else helper.guild_buy_bonus_iap_confirmation(id, price);
  }

  /// <summary>
  /// Builds a buy button whose label keeps only the localized text before "{0}". The price itself
  /// is set by the currency helper.
  /// </summary>
  private void PriceButton(VisualElement parent, string name, string key, int amount, bool gold, System.Action action)
  {
    Button button = new(action) { name = "Guild/" + name };
    button.AddToClassList("ll-btn");
    button.AddToClassList("ll-v3-button");
    button.AddToClassList("gq-buff-buy");
    button.EnableInClassList("ll-btn-main", gold);
    Touch(button);
    parent.Add(button);
    // For "Activate with {0}", this takes "Activate with ". If the translation has no placeholder,
    // the whole string is used as the prefix.
    string prefix = L(key, "Activate with {0}").Split(new[] { "{0}" }, 2, StringSplitOptions.None)[0];
    if (gold)
    {
      CurrencyButtonHelper.SetButtonGoldPrice(button, prefix, amount.ToString("#,##0"));
      GuildCurrencyIconHelper.ApplyButtonCurrency(button, 7700);
    }
    else
    {
      CurrencyButtonHelper.SetButtonIapPrice(button, prefix, amount.ToString("#,##0"));
      GuildCurrencyIconHelper.ApplyButtonCurrency(button, 7701);
    }
  }

  /// <summary>
  /// Egg feature flags are read from the PlayerGeneral on the same object as the guild. The result
  /// is null when the guild or that component is missing.
  /// </summary>
  private static string GuildEggFeatures(PlayerGuild guild)
  {
    return guild?.GetComponent<PlayerGeneral>()?.enabledFeatures;
  }

  private void ClearEggConfirmation()
  {
    _eggConfirmation = null;
    _eggConfirmationId = null;
  }

  /// <summary>
  /// Gate for every egg action. The guild must exist, the role must be at least 3, the inventory
  /// must sit on the same object as the current guild, and the egg feature must be on. On failure,
  /// the pending confirmation is dropped so it cannot outlive lost access.
  /// </summary>
  private bool GuildEggActionsAvailable(PlayerInventory inventory)
  {
    PlayerGuild guild = guildSource();
    if (guild != null && guild.PlayerGuildRole >= 3 && inventory != null &&
        inventory.GetComponent<PlayerGuild>() == guild &&
        FeatureStateReader.Read(GuildEggFeatures(guild), "orb_eggs_v1").IsOn) return true;
    ClearEggConfirmation();
    return false;
  }

  /// <summary>
  /// Returns an empty string outside the egg section of the home view. Otherwise it asks the
  /// inventory for fresh egg state and returns a string that changes whenever any listed egg input
  /// changes.
  /// </summary>
  private string GuildEggSignature(PlayerGuild guild)
  {
    if (!ShowGuildEggPresentation || !IsHome || section != "eggs" || guild == null)
    {
      ClearEggConfirmation();
      return "";
    }
    FeatureStateReader.State egg = FeatureStateReader.Read(GuildEggFeatures(guild), "orb_eggs_v1");
    bool access = egg.IsOn && guild.PlayerGuildRole >= 3;
    if (!access) ClearEggConfirmation();
    PlayerInventory inventory = access ? guild.GetComponent<PlayerInventory>() : null;
    if (inventory != null) inventory.RequestGuildEggState();
    EggSignatureInputs inputs = new(guild, inventory, egg.IsOn, egg.Date);
    // Rebuilding the joined string is skipped while the new inputs match the cached ones.
    if (_eggSignatureText != null && inputs.Matches(_eggSignatureInputs)) return _eggSignatureText;
    _eggSignatureInputs = inputs;
    string baseText = egg.IsOn + ":" + egg.Date;
    // Without inventory access, only the feature flag and its date form the text. Otherwise every
    // input is appended, along with each row's id and state.
    _eggSignatureText = inventory == null ? baseText :
      baseText + ":" + inputs.CanPurchase + ":" + inputs.CanPlace + ":" + inputs.Status + ":" +
      inputs.PlacementReason + ":" + inputs.PlacementStatus + ":" + inputs.Expiry + ":" + inputs.Hours + ":" +
      inputs.SelectedId + ":" + inputs.Page + ":" + inputs.HasNext + ":" + inputs.CanSelect + ":" +
      inputs.HasInventory + ":" +
      string.Join(";", inputs.Rows.Select(row => row.id + row.state));
    return _eggSignatureText;
  }

  /// <summary>
  /// The heading is always drawn. Guild members with a role below 3 see nothing else.
  /// </summary>
  private void RenderGuildEggs(PlayerGuild guild)
  {
    Heading(
      L("ui.guild.quest.guildhome", "Guild home"),
      L("ui.egg.title", "Guild egg"),
      guild?.PlayerGuildName ?? "");
    if (guild == null || guild.PlayerGuildRole < 3) return;
    if (!FeatureStateReader.Read(GuildEggFeatures(guild), "orb_eggs_v1").IsOn)
    {
      ClearEggConfirmation();
      // The coming-soon view gets a callback that re-reads the feature flags from whatever guild
      // is current when it runs.
      body.Add(new ComingSoonView("orb_eggs_v1", () => GuildEggFeatures(guildSource())));
      return;
    }
    PlayerInventory inventory = guild.GetComponent<PlayerInventory>();
    if (inventory == null) return;
    inventory.RequestGuildEggState();
    // A pending confirmation replaces the whole normal egg body.
    if (_eggConfirmation != null)
    {
      RenderEggConfirmation(inventory);
      return;
    }
    body.Add(Text(L("ui.egg.bank", "From the guild bank."), "gq-egg-text"));
    EggPurchaseButton("gold", inventory);
    EggPurchaseButton("gems", inventory);
    long expiry = inventory.GuildEggLatestExpiry;
    body.Add(Text(expiry > 0
      ? string.Format(L("ui.egg.selected_expiry", "Selected egg: up to {0} hours left."), EggHours(expiry))
      : L("ui.egg.no_selection", "Select a guild egg."), "gq-egg-text"));
    body.Add(Text(L("ui.egg.nearby", "Placement: stand within 3 units of an egg spot."), "gq-egg-text"));
    // The status line is omitted when the inventory only reports that nothing is selected, because
    // the selection text above already covers that case.
    if (inventory.GuildEggStatusKey != "ui.egg.no_selection")
      body.Add(Text(L(inventory.GuildEggStatusKey, "Waiting for server confirmation."), "gq-egg-text"));
    string reason = inventory.GuildEggPlacementReason;
    if (!string.IsNullOrEmpty(reason))
    {
      string message = EggPlacementReasonText(reason);
      string placementStatus = inventory.GuildEggPlacementStatus;
      // When the placement status differs from the reason, its text is placed in front of the
      // reason text in the same label.
      if (!string.IsNullOrEmpty(placementStatus) && placementStatus != reason)
        message = EggPlacementReasonText(placementStatus) + " " + message;
      Label reasonLabel = Text(message, "gq-egg-text");
      reasonLabel.name = "Guild/EggPlacementReason";
      body.Add(reasonLabel);
    }
    Button place = EggButton(footer, "EggPlace", L("ui.egg.place", "Request placement"),
      () => ConfirmEgg("place"));
    place.SetEnabled(inventory.CanPlaceGuildEgg);
  }

  /// <summary>
  /// Maps a reason or status code to localized text. The code must be non-null, and a leading
  /// "ui.egg." is removed first, so "ui.egg.OCCUPIED" looks up "ui.egg.reason.OCCUPIED".
  /// </summary>
  private static string EggPlacementReasonText(string code)
  {
    if (code.StartsWith("ui.egg.", StringComparison.Ordinal))
      code = code.Substring(7);
    // This code is the only one looked up under its own key instead of the reason prefix.
    if (code == "request_pending")
      return L("ui.egg.request_pending", "Request sent. Waiting for server confirmation.");
    string fallback;
    switch (code)
    {
      case "EGGS_DISABLED":
      case "DISABLED":
        fallback = "Egg placement is disabled.";
        break;
      case "NO_SELECTED_EGG":
        fallback = "Select a guild egg first.";
        break;
      case "EGG_NOT_AVAILABLE":
      case "EGG_UNAVAILABLE":
        fallback = "The selected egg is not available.";
        break;
      case "EGG_NOT_FOUND":
        fallback = "The selected egg was not found.";
        break;
      case "EGG_ITEM_UNAVAILABLE":
        fallback = "The egg item is not available in your bag.";
        break;
      case "EGG_EXPIRED":
      case "EXPIRED":
        fallback = "The selected egg has expired.";
        break;
      case "REWARD_EXPIRED":
        fallback = "The egg reward has expired.";
        break;
      case "EGG_WORLD_UNAVAILABLE":
        fallback = "Egg placement is not available here now.";
        break;
      case "SEASON":
        fallback = "Egg placement is not available now.";
        break;
      case "EGG_SPOT_UNAVAILABLE":
        fallback = "The nearby egg spot is unavailable.";
        break;
      case "SPOT_NOT_READY":
        fallback = "The egg spot is not ready.";
        break;
      case "NO_APPROVED_EGG_SPOT_WITHIN_3_UNITS":
        fallback = "Stand within 3 units of an approved egg spot.";
        break;
      case "GUILD_CHANGED":
        fallback = "Your guild has changed. Select the egg again.";
        break;
      case "ROLE":
        fallback = "Your guild role cannot place this egg.";
        break;
      case "EXPIRY_CONFLICT":
        fallback = "The egg expiry changed. Select the egg again.";
        break;
      case "OWNER_CHANGED":
        fallback = "The egg owner has changed.";
        break;
      case "OCCUPIED":
        fallback = "The egg spot is occupied.";
        break;
      case "HOSTED_EVENT":
        fallback = "An event prevents egg placement at this spot.";
        break;
      case "unconfirmed":
        fallback = "No current server confirmation. Wait before another request.";
        break;
      case "unavailable":
        fallback = "Purchase or placement is unavailable.";
        break;
      case "no_selection":
        fallback = "Select an egg from your inventory.";
        break;
      case "place_pending":
        fallback = "Placement pending. Wait for server confirmation.";
        break;
      case "purchase_pending":
        fallback = "Purchase pending. Do not repeat the purchase.";
        break;
      case "purchase_refused":
        fallback = "Purchase refused. Check bag space and the guild bank and your guild role.";
        break;
      case "placed":
        fallback = "Placement confirmed. Defend the egg and defeat its boss.";
        break;
      case "ended":
        fallback = "This egg encounter has ended.";
        break;
      case "place_refused":
        fallback = "Placement refused. No egg was consumed by this request.";
        break;
      case "state_available":
        fallback = "Available";
        break;
      case "state_placed":
        fallback = "Placed";
        break;
      case "state_completed":
        fallback = "Completed";
        break;
      case "state_failed":
        fallback = "Failed";
        break;
      case "state_expired":
        fallback = "Expired";
        break;
      case "state_season_ended":
        fallback = "Closed";
        break;
      default:
        // Unrecognized codes all share one key, so unknown values never build new localization
        // keys.
        code = "UNKNOWN";
        fallback = "Placement not possible now.";
        break;
    }
    return L("ui.egg.reason." + code, fallback);
  }

  /// <summary>
  /// The home entry always comes first. The egg rows and pager appear only while
  /// GuildEggActionsAvailable passes, and the pager is hidden otherwise.
  /// </summary>
  private void RenderEggList(PlayerGuild guild)
  {
    Entry("home", L("ui.guild.quest.guildhome", "Guild home"), "", "guild_v3_hall", () => Home("home"));
    PlayerInventory inventory = guild?.GetComponent<PlayerInventory>();
    if (!GuildEggActionsAvailable(inventory))
    {
      Visible(pages, false);
      return;
    }
    int number = 0;
    if (inventory.HasGuildEggInventory)
    {
      foreach (GuildEggInventoryView.Row row in inventory.GuildEggRows)
      {
        string id = row.id;
        // Display numbers continue across pages as page * 6 plus the running count. The third row
        // on page index 1 becomes "Egg 9".
        Entry("egg/" + id, string.Format(L("ui.egg.number", "Egg {0}"), inventory.GuildEggPage * 6 + (++number)),
          L("ui.egg.state_" + row.state, "Waiting for server confirmation."),
          "guild_v3_hall", () =>
          {
            // Access is checked again at click time because role or guild may have changed since
            // the row was drawn. Selecting a row drops any pending confirmation before the
            // request.
            if (!GuildEggActionsAvailable(inventory)) return;
            _eggConfirmation = null;
            inventory.RequestGuildEggSelection(id);
            Render();
          });
        // rows[^1] is the row that Entry just added. Rows are disabled while the inventory does
        // not allow selection.
        rows[^1].EnableInClassList("gq-selected", id == inventory.GuildEggSelectedId);
        rows[^1].SetEnabled(inventory.CanSelectGuildEgg);
      }
      // A confirmed inventory whose current page has no rows gets a placeholder instead of an
      // empty list.
      if (number == 0)
      {
        VisualElement empty = new();
        empty.AddToClassList("gq-egg-empty");
        empty.Add(Icon("guild_v3_hall"));
        empty.Add(Text(L("ui.egg.empty_page", "No guild eggs on this page."), "gq-egg-text"));
        list.Add(empty);
      }
    }
    else list.Add(Text(L("ui.egg.unconfirmed", "Waiting for server confirmation."), "gq-egg-text"));
    // The pager shows only when the inventory is confirmed and another page exists. The page label
    // is shown one-based.
    Visible(pages, inventory.HasGuildEggInventory && (inventory.GuildEggHasPrevious || inventory.GuildEggHasNext));
    Set("Page", (inventory.GuildEggPage + 1).ToString());
    ((Button)Q("Previous")).SetEnabled(inventory.CanSelectGuildEgg && inventory.GuildEggHasPrevious);
    ((Button)Q("Next")).SetEnabled(inventory.CanSelectGuildEgg && inventory.GuildEggHasNext);
  }

  /// <summary>
  /// Any pending confirmation is dropped before asking the inventory for the next or previous page,
  /// so a confirmation never carries over to another page.
  /// </summary>
  private void EggPage(bool next)
  {
    PlayerInventory inventory = guildSource()?.GetComponent<PlayerInventory>();
    if (!GuildEggActionsAvailable(inventory)) return;
    _eggConfirmation = null;
    inventory.RequestGuildEggPage(next);
  }

  /// <summary>
  /// Stores the chosen action and the current selection, then redraws so RenderGuildEggs shows the
  /// confirmation screen.
  /// </summary>
  private void ConfirmEgg(string action)
  {
    PlayerInventory inventory = guildSource()?.GetComponent<PlayerInventory>();
    if (!GuildEggActionsAvailable(inventory)) return;
    _eggConfirmation = action;
    _eggConfirmationId = inventory.GuildEggSelectedId;
    Render();
  }

  /// <summary>
  /// The closures capture choice, so Confirm sends the action that was shown even if the field
  /// changes later. Placement uses the id captured in ConfirmEgg, not the live selection.
  /// </summary>
  private void RenderEggConfirmation(PlayerInventory inventory)
  {
    if (!GuildEggActionsAvailable(inventory)) return;
    string choice = _eggConfirmation;
    string key = choice == "place" ? "ui.egg.confirm_selected" : "ui.egg.confirm_buy";
    string substitute = choice == "place"
      ? "Place the selected guild egg here? Defend it for 15 minutes. If it breaks, the guild loses its cost."
      : "Spend these resources from the guild bank?";
    body.Add(Text(L(key, substitute), "gq-egg-text"));
    if (choice != "place") EggFee(body, choice);
    VisualElement confirm = EggButton(footer, "EggConfirm", L("ui.egg.confirm", "Confirm"), () =>
    {
      if (!GuildEggActionsAvailable(inventory)) return;
      _eggConfirmation = null;
      if (choice == "place") inventory.RequestGuildEggPlacement(_eggConfirmationId);
      else inventory.RequestGuildEggPurchase(choice);
      Render();
    });
    confirm.AddToClassList("gq-egg-confirm");
    // Placement is confirmable only while placing is allowed and the selection has not changed
    // since the confirmation opened. Purchases depend only on CanPurchaseGuildEgg.
    confirm.SetEnabled(choice == "place"
      ? inventory.CanPlaceGuildEgg && _eggConfirmationId == inventory.GuildEggSelectedId
      : inventory.CanPurchaseGuildEgg);
    // Cancel only clears the pending action and redraws. No request is sent.
    EggButton(footer, "EggCancel", L("ui.egg.cancel", "Cancel"), () => { _eggConfirmation = null; Render(); });
  }

  /// <summary>
  /// Puts the purchase label and its fee inside the button itself. Clicking it opens the
  /// confirmation for this payment kind instead of buying directly.
  /// </summary>
  private void EggPurchaseButton(string payment, PlayerInventory inventory)
  {
    VisualElement button = EggButton(body, payment == "gold" ? "EggGold" : "EggGems", "", () => ConfirmEgg(payment));
    button.Add(Text(L("ui.egg.buy", "Purchase"), "gq-egg-buy-label"));
    EggFee(button, payment);
    button.SetEnabled(inventory.CanPurchaseGuildEgg);
  }

  /// <summary>
  /// The "gold" payment shows two amounts joined by "+". Any other payment value shows a single
  /// amount.
  /// </summary>
  private static void EggFee(VisualElement parent, string payment)
  {
    // Ignoring picking lets clicks on the fee row reach the button it sits inside.
    VisualElement row = new() { pickingMode = PickingMode.Ignore };
    row.AddToClassList("gq-egg-fee");
    parent.Add(row);
    if (payment == "gold")
    {
      EggCurrency(row, "120", 29321);
      row.Add(Text("+", "gq-egg-amount"));
      EggCurrency(row, 250000.ToString("N0"), 7700);
      return;
    }
    EggCurrency(row, "200", 7701);
  }

  /// <summary>
  /// The icon for id 7700 comes from a named atlas sprite, and other ids use the item icon. Without
  /// a resource database, the sprite passed is null.
  /// </summary>
  private static void EggCurrency(VisualElement row, string amount, int itemId)
  {
    row.Add(Text(amount, "gq-egg-amount"));
    list_of_resourcesDB db = list_of_resourcesDB.instance;
    VisualElement icon = SpriteIcon(db == null ? null :
      itemId == 7700 ? db.getSpriteFromAllAtlas("quest_gold_reward_icon") : db.getItemIcon(itemId), null);
    icon.AddToClassList("gq-egg-currency");
    row.Add(icon);
  }

  /// <summary>
  /// Rounds the hours left upward, so 3601 seconds left gives 2. An expiry already in the past
  /// gives 0.
  /// </summary>
  private static long EggHours(long expiry)
  {
    return Math.Max(0, (long)Math.Ceiling((expiry - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) / 3600d));
  }

  private static Button EggButton(VisualElement parent, string name, string text, System.Action action)
  {
    Button button = new(action) { name = "Guild/" + name, text = text };
    button.AddToClassList("ll-btn");
    button.AddToClassList("ll-v3-button");
    button.AddToClassList("gq-button");
    button.AddToClassList("gq-egg-button");
    parent.Add(button);
    return button;
  }

  /// <summary>
  /// Returns a new list of the current guild's non-null town rows. It is empty when there is no
  /// guild.
  /// </summary>
  private List<TownRowWire> AllTowns()
  {
    return guildSource()?.TownRows.Where(town => town != null).ToList() ?? new List<TownRowWire>();
  }

  /// <summary>
  /// A guild id of zero or less counts as no guild, so no towns are owned. Otherwise only rows
  /// whose guildId matches are kept.
  /// </summary>
  private List<TownRowWire> OwnedTowns()
  {
    PlayerGuild guild = guildSource();
    return guild == null || guild.PlayerGuildID <= 0
      ? new List<TownRowWire>()
      : guild.TownRows.Where(t => t != null && t.guildId == guild.PlayerGuildID).ToList();
  }
}
