/*
 * Client-side inventory controller that turns the player's item lists into UI data and server
 * requests. It holds the bag, equipped, bank, pet-book and material lists and the locally locked
 * item IDs. It builds per-item action menus whose callbacks check locks, level, class, PK status
 * and capacity before sending commands through PlayerInventory or opening confirmation popups. It
 * formats item text and compares a candidate item with what is equipped, applying PvP and
 * set-bonus caps. It also tracks a pending "close after use" expectation and pending or cached
 * chat item links, and broadcasts list changes through the static ListsChanged event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.SceneManagement;

public class Inventory : MonoBehaviour {
    /// <summary>
    /// Static, so it is shared by every instance. ResolveCurrentSeasonForBindCheck sets it on the
    /// first failed lookup, so its warning is logged once per process rather than on every call.
    /// </summary>
    private static bool hasLoggedSeasonResolutionFailure;

    [HideInInspector]
    public InventoryItem InventoryItem;
    public ObjectHelper ObjectHelper;
    public PlayerStats PlayerStats;
    public PlayerInventory PlayerInventory;
    public Sprite empty_bg_potions;
    /// <summary>
    /// Current item-window mode. changeInventoryAction sets it for the sell and deposit modes, and
    /// Start and resetInventoryAction put it back to inventory.
    /// </summary>
    public itemLocation actionToLoad;
    /// <summary>
    /// Remembered by OpenNPCDialog so that the "buy" menu action can request that vendor's stock.
    /// </summary>
    private GameObject vendorNpc;
    /// <summary>
    /// Last bank NPC passed to OpenBankDialog. It is kept even after bankFromNpc is cleared, and
    /// both IsNearBankNpc overloads measure distance to it.
    /// </summary>
    private GameObject bankNpc;
    /// <summary>
    /// True only after OpenBankDialog receives a non-null NPC. OpenNPCDialog, ClearBankNpc and the
    /// "deposit" menu action clear it, so IsAtPhysicalBankNpc is false for a bank opened any other
    /// way.
    /// </summary>
    private bool bankFromNpc;
    /// <summary>
    /// World-unit radius for the parameterless IsNearBankNpc. It is compared with Vector2.Distance,
    /// so it is a plain distance, not a squared one.
    /// </summary>
    public const float BankNpcRange = 2f;
    /// <summary>
    /// Length of the window after a use request during which a matching close signal is still
    /// honoured; see ExpectUseClose and TakeUseClose.
    /// </summary>
    internal const float USE_CLOSE_WAIT_SECONDS = 5f;
    /// <summary>
    /// CloseKindFor maps this item ID to UseCloseKind.OtherWindow, which TakeMilestoneSkinUseClose
    /// consumes.
    /// </summary>
    internal const int MILESTONE_SKIN_TOKEN_ID = 29320;
    /// <summary>
    /// Together with useCloseUntil this forms a single pending expectation. A new use overwrites
    /// any earlier one, and ClearUseClose resets the pair to None and 0.
    /// </summary>
    private UseCloseKind useCloseKind;
    private float useCloseUntil;
    /// <summary>
    /// When set, SendUse calls this with (uid, "use", -1) instead of sending the server command.
    /// The use-close expectation has already been recorded by then.
    /// </summary>
    internal Action<int, string, int> invActionForTests;
    /// <summary>
    /// Age in Time.time seconds after which PrunePendingLinkItems drops a link request that has had
    /// no server reply.
    /// </summary>
    private const float PENDING_LINK_ITEM_TIMEOUT_SECONDS = 30f;
    /// <summary>
    /// Age after which PruneLinkItemCache drops a minted link code. Pruning only runs when a new
    /// code is cached, so older entries can linger until then.
    /// </summary>
    private const float LINK_ITEM_CACHE_LIFETIME_SECONDS = 600f;
    /// <summary>
    /// Each ...Key/...Text pair is a localization key and the English text used when the key has no
    /// translation. MassSellConfirmation and PotionSellConfirmation fill the {0} and {1}
    /// placeholders.
    /// </summary>
    public const string MassSellKeptKey = "ui.vendor.sale.kept";
    public const string MassSellKeptText = "Kept: upgraded, enchanted or locked gear, rings, necklaces, and gear of quality {0} or higher.";
    public const string PotionSellTitleKey = "ui.items.trash.sell_potions.title";
    public const string PotionSellTitleText = "Sell potions";
    public const string PotionSellConfirmKey = "ui.items.trash.sell_potions.confirm";
    public const string PotionSellConfirmText = "Sell potions ({0}) for {1} gold?";

    public List<InventoryItem> PetBookList = new List<InventoryItem>();
    /// <summary>
    /// Client copies of the item lists. MassSell removes sold entries from InventoryList before the
    /// server answers, and the bank actions compare the InventoryList and BankList counts with
    /// invSize and bankSize.
    /// </summary>
    public List<InventoryItem> InventoryList = new List<InventoryItem>();
    public List<InventoryItem> EquippedList = new List<InventoryItem>();
    public List<InventoryItem> BankList = new List<InventoryItem>();
    public List<material> MaterialsList = new List<material>();
    /// <summary>
    /// Unique IDs of items the player has locked. Awake loads them from PlayerPrefs,
    /// lock_unlock_slot and LockAllInventoryItems edit them, and SaveLockedItems writes them back
    /// unless the server handles locks. Sell, drop, destroy, trade, plant and tailoring actions
    /// check this list before acting.
    /// </summary>
    public List<int> locked_items_UID = new List<int>();
    [HideInInspector]
    public int itemsModUpgradeModifier = 1;

    /// <summary>
    /// Raw text from the gold-offer input. OfferGold parses it and rejects anything that is not a
    /// positive integer below the held gold.
    /// </summary>
    public string TradeGoldAmount { get; set; } = "0";

    /// <summary>
    /// Reused result buffer for Physics2D.OverlapCircle in IsNearBankNpc, so the scan does not
    /// allocate a new list on each call.
    /// </summary>
    private readonly List<Collider2D> nearbyBankHits = new List<Collider2D>();
    internal readonly List<(ItemAction action, Sprite icon)> SkillEquipActions = new List<(ItemAction action, Sprite icon)>();
    /// <summary>
    /// Link requests still waiting for a server-minted code, keyed by item unique ID and holding
    /// the Time.time each was sent. A key here disables the "link" action for that item through
    /// AddAction's enabled check.
    /// </summary>
    private readonly Dictionary<int, (InventoryItem item, float requestedAt)> _pendingLinkItems = new Dictionary<int, (InventoryItem item, float requestedAt)>();
    /// <summary>
    /// Maps each minted link code to the item it was minted for, with the time it was cached, so
    /// TryGetCachedLinkItem can return the item for a code.
    /// </summary>
    private readonly Dictionary<string, (InventoryItem item, float cachedAt)> _linkItemCache = new Dictionary<string, (InventoryItem item, float cachedAt)>();

    /// <summary>
    /// Raised by NotifyListsChanged, which lock changes and draw_materials_v2 call, for views that
    /// redraw from these lists.
    /// </summary>
    public static event Action ListsChanged;
    /// <summary>
    /// Raised whenever a pending link request is resolved or pruned, so views can re-enable the
    /// link action.
    /// </summary>
    public static event Action LinkPendingChanged;

    /// <summary>
    /// Set by showGoldTrading. It is cleared when a gold offer is sent or when any item description
    /// is shown.
    /// </summary>
    public bool GoldOfferOpen { get; set; }

    /// <summary>
    /// True only when the bank was opened from an NPC and the player is still within BankNpcRange
    /// of it. Walking away makes it false without clearing bankFromNpc.
    /// </summary>
    public bool IsAtPhysicalBankNpc {
        get { return bankFromNpc && IsNearBankNpc(); }
    }

    /// <summary>
    /// Classic or V2 body and weapon skins that carry the NOT_tradeable restriction.
    /// ReadItemActions gives these an exchange action in place of drop or destroy.
    /// </summary>
    public static bool ExchangesForGems(Item item) {
        return (item.useAs == Item.UseAs.SkinBody || item.useAs == Item.UseAs.SkinWeapon || item.useAs == Item.UseAs.SkinBodyV2 || item.useAs == Item.UseAs.SkinWeaponV2)
            && item.restrictions.Contains(Item.Restrictions.NOT_tradeable);
    }

    /// <summary>
    /// An item counts as a training orb when ProgressionLimits maps its ID to a stat index of 0 or
    /// more. TryUseConsumableFromInventory lets these items skip the durability check.
    /// </summary>
    private static bool IsTrainingOrbItem(int itemID) {
        return ProgressionLimits.TrainingOrbStatIndex(itemID) >= 0;
    }

    public static void NotifyListsChanged() {
        ListsChanged?.Invoke();
    }

    /// <summary>
    /// Short static wrapper around ArmoryLocalizationHelper.LocalizeWithFallback, used for the
    /// tailoring confirmation text.
    /// </summary>
    internal static string L(string key, string fallback) {
        return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
    }

    /// <summary>
    /// Restores the locked IDs from PlayerPrefs as a comma-separated list. With no saved value the
    /// default "0" yields a list holding 0. Empty entries are skipped, and every other entry must
    /// parse as an int or int.Parse throws here.
    /// </summary>
    private void Awake() {
        locked_items_UID = PlayerPrefs.GetString("inv_locked_items_0", "0")
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(int.Parse)
            .ToList();
    }

    private void Start() {
        actionToLoad = itemLocation.inventory;
    }

    /// <summary>
    /// Calls ItemsWindowController.CloseOwned, the same step resetInventoryAction performs,
    /// whenever this component is disabled.
    /// </summary>
    private void OnDisable() {
        ItemsWindowController.CloseOwned();
    }

    /// <summary>
    /// Opens the gold-offer view. The amount is typed into TradeGoldAmount and submitted through
    /// OfferGold.
    /// </summary>
    public void showGoldTrading() {
        GoldOfferOpen = true;
        ItemDescriptionView.OnLegacyGoldTrading();
    }

    /// <summary>
    /// Checks run in this order: a server-side offer must exist, or the method returns silently;
    /// neither side may be trade-locked; the player may not be PK; and the amount must parse and
    /// lie strictly between 0 and the held gold. Offering all of one's gold is therefore refused.
    /// On success the local trade gold is set and the trade panel is refreshed.
    /// </summary>
    public void OfferGold() {
        if (!this.PlayerInventory.HasServerOffer) {
            return;
        }
        if (this.PlayerInventory.remote_trade_locked || this.PlayerInventory.trade_locked) {
            this.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("ui.tradelocked.short"));
            return;
        }
        if (this.ObjectHelper.PlayerGeneral.PlayerAccountInfo.isPlayerPK) {
            this.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("pkcanttradegold"));
            return;
        }
        int amount;
        if (!int.TryParse(TradeGoldAmount, out amount) || amount <= 0 || amount >= this.PlayerInventory.Gold) {
            this.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("ui.not-enough.gold"));
            return;
        }
        GoldOfferOpen = false;
        ItemDescriptionBridge.Hide();
        this.PlayerInventory.SendOfferGold(amount);
        this.PlayerInventory.LocalTradeGold = amount;
        TradePanelController.RefreshState(this.PlayerInventory);
    }

    /// <summary>
    /// Any item description replaces the gold-offer view, so GoldOfferOpen is cleared first. The
    /// four-argument overload passes a null slot.
    /// </summary>
    public void showItemDescription(Item item, int ItemUID, itemLocation itemLocation, InventoryItem InventoryItem, GameObject slot) {
        GoldOfferOpen = false;
        ItemDescriptionBridge.TryShow(item, ItemUID, itemLocation, InventoryItem, slot);
    }

    public void showItemDescription(Item Item, int ItemUID, itemLocation itemLocation, InventoryItem InventoryItem) {
        showItemDescription(Item, ItemUID, itemLocation, InventoryItem, null);
    }

    /// <summary>
    /// Returns two tooltip lines. Line [0] is the localized skill description with the skill's
    /// multipliers substituted into its placeholders. Line [1] is an "MP Cast CD" line, with a PWR
    /// value appended for damage and heal types. Cast and cooldown times reduced by player stats
    /// are wrapped in green colour tags.
    /// </summary>
    public string[] load_skill_descriptions(int skillID) {
        skill skillData = this.ObjectHelper.skillDB.FetchSkillByID(skillID);
        int level = this.PlayerStats.PlayerLevel;
        // Level counts toward mana only up to 300. Example: baseMana 20 at level 150 gives
        // round(20 + 15) = 35 MP, while at level 400 the cap gives 20 + 30 = 50.
        if (level > 300) {
            level = 300;
        }
        int mana = Mathf.RoundToInt(skillData.baseMana + level / 10f);
        // At level 24 or below the level term is dropped and the base mana is shown unchanged;
        // this test uses the uncapped PlayerLevel.
        if (this.PlayerStats.PlayerLevel <= 24) {
            mana = skillData.baseMana;
        }
        // For this skill ID the cost becomes a percentage of maximum mana taken from
        // multipliers[0]. For example, MaxMana 800 and a multiplier of 5 give 40.
        if (skillID == 63014) {
            mana = Mathf.RoundToInt(this.PlayerStats.MaxMana * skillData.multipliers[0] / 100f);
        }
        string cooldownText = skillData.cd.ToString();
        // The reduction is a percentage. Example: cd 10 with CD_reduction 15 gives 10 × 0.85 =
        // 8.5. The result is rounded to one decimal away from zero through decimal, so 8.25
        // becomes 8.3.
        if (this.PlayerStats.CD_reduction > 0f) {
            float cooldown = skillData.cd * (1f - this.PlayerStats.CD_reduction / 100f);
            cooldown = (float)Math.Round((decimal)cooldown, 1, MidpointRounding.AwayFromZero);
            cooldownText = string.Format("<color=green>{0}</color>", cooldown);
        }
        string castText = skillData.casting.ToString();
        if (this.PlayerStats.casting_reduction > 0f) {
            float casting = skillData.casting * (1f - this.PlayerStats.casting_reduction / 100f);
            casting = (float)Math.Round((decimal)casting, 1, MidpointRounding.AwayFromZero);
            castText = string.Format("<color=green>{0}</color>", casting);
        }
        // descriptions[0] first holds the raw localized template and is then overwritten with the
        // formatted version. The multipliers are passed as strings, so each {n} placeholder
        // receives the float's default text.
        string[] descriptions = new string[] {
            LocalizationManager.Localize(string.Format("item.desc.{0}", skillID)),
            string.Format("MP:{0} Cast:{1}s CD:{2}s", mana, castText, cooldownText),
        };
        object[] multipliers = skillData.multipliers.Select(x => x.ToString()).ToArray();
        descriptions[0] = string.Format(LocalizationManager.Localize(string.Format("item.desc.{0}", skillID)), multipliers);
        // Only these skill types get a power figure: multipliers[0] scaled by the class's damage
        // stat in get_skill_power.
        skill.Stype[] powerTypes = new skill.Stype[] {
            skill.Stype.target_damage,
            skill.Stype.AOE_damage,
            skill.Stype.trap,
            skill.Stype.selfHeal_over_time,
            skill.Stype.AOE_heal,
            skill.Stype.target_DOT,
        };
        if (powerTypes.Contains(skillData.type)) {
            descriptions[1] = descriptions[1] + string.Format(" PWR:{0}", get_skill_power(skillData.multipliers[0]));
        }
        return descriptions;
    }

    /// <summary>
    /// Hunter and Warrior scale with Damage_str, and Wizard and Paladin with Damage_int. Any other
    /// class leaves power at 0. Example: Damage_int 200 with multiplier 1.5 returns 300.
    /// </summary>
    private int get_skill_power(float damage_multiplier) {
        float power = 0f;
        switch (this.PlayerStats.PlayerSelectedClass_now) {
            case PlayerStats.PlayerClass.Hunter:
                power = this.PlayerStats.Damage_str * damage_multiplier;
                break;
            case PlayerStats.PlayerClass.Wizard:
                power = this.PlayerStats.Damage_int * damage_multiplier;
                break;
            case PlayerStats.PlayerClass.Paladin:
                power = this.PlayerStats.Damage_int * damage_multiplier;
                break;
            case PlayerStats.PlayerClass.Warrior:
                power = this.PlayerStats.Damage_str * damage_multiplier;
                break;
        }
        return Mathf.RoundToInt(power);
    }

    public void changeInventoryAction(itemLocation itemLocation) {
        actionToLoad = itemLocation;
    }

    /// <summary>
    /// Full reset of the item window: it closes the window, returns the mode to inventory and
    /// clears the ObjectHelper's open flag.
    /// </summary>
    public void resetInventoryAction() {
        ItemsWindowController.CloseOwned();
        actionToLoad = itemLocation.inventory;
        this.ObjectHelper.is_inventory_open = false;
    }

    /// <summary>
    /// Needs both a remembered, active bank NPC and a local player object; if either is missing the
    /// result is false.
    /// </summary>
    public bool IsNearBankNpc() {
        if (bankNpc == null || !bankNpc.activeInHierarchy) {
            return false;
        }
        GameObject localPlayer = this.ObjectHelper != null ? this.ObjectHelper.LocalPlayerObject : null;
        if (localPlayer == null) {
            return false;
        }
        return Vector2.Distance(localPlayer.transform.position, bankNpc.transform.position) <= BankNpcRange;
    }

    public void ClearBankNpc() {
        bankFromNpc = false;
    }

    /// <summary>
    /// Opens the vendor menu and records the NPC for later "buy" requests. Clearing bankFromNpc
    /// here means a vendor visit ends any NPC-bound bank session.
    /// </summary>
    public void OpenNPCDialog(GameObject NPC) {
        vendorNpc = NPC;
        bankFromNpc = false;
        NpcVendorController.OpenMenu(this.ObjectHelper, false);
        this.ObjectHelper.tutorialPopup?.NoteHarbourSignal(TutorialPopupController.HarbourSignal.VendorOpened, NPC, -1);
    }

    /// <summary>
    /// A null NPC still opens the bank menu, but it leaves the previous bankNpc and bankFromNpc
    /// untouched.
    /// </summary>
    public void OpenBankDialog(GameObject NPC) {
        if (NPC != null) {
            bankNpc = NPC;
            bankFromNpc = true;
        }
        NpcVendorController.OpenMenu(this.ObjectHelper, true);
        this.ObjectHelper.tutorialPopup?.NoteHarbourSignal(TutorialPopupController.HarbourSignal.BankOpened, NPC, -1);
    }

    /// <summary>
    /// Proximity test from a position, using a squared radius. The remembered bank NPC is checked
    /// first. Otherwise every collider within the radius, triggers included, is scanned, and any
    /// whose GameObject name starts with "Bank" counts. Example: maxDistanceSq 4 means a radius of
    /// 2.
    /// </summary>
    public bool IsNearBankNpc(float x, float y, float maxDistanceSq) {
        Vector2 origin = new Vector2(x, y);
        if (bankNpc != null && bankNpc.activeInHierarchy) {
            Vector2 offset = (Vector2)bankNpc.transform.position - origin;
            if (offset.sqrMagnitude <= maxDistanceSq) {
                return true;
            }
        }
        ContactFilter2D filter = new ContactFilter2D { useTriggers = true };
        // OverlapCircle fills nearbyBankHits with this call's hits. The per-hit test below
        // measures the object's transform position, which can lie outside the radius even when its
        // collider overlaps the circle.
        Physics2D.OverlapCircle(origin, Mathf.Sqrt(maxDistanceSq), filter, nearbyBankHits);
        foreach (Collider2D hit in nearbyBankHits) {
            GameObject candidate = hit.gameObject;
            if (candidate.name.StartsWith("Bank", StringComparison.Ordinal)) {
                Vector2 offset = (Vector2)candidate.transform.position - origin;
                if (offset.sqrMagnitude <= maxDistanceSq) {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Dispatches a vendor or bank menu choice by its string id; unknown ids do nothing. "buy"
    /// targets the NPC saved by OpenNPCDialog. "withdraw" shows a loading notice before asking the
    /// server to open the bank.
    /// </summary>
    public void RunNpcMenuAction(string action) {
        switch (action) {
            case "buy":
                this.ObjectHelper.LocalPlayerObject.GetComponent<PlayerBuyingFromNPC>().CmdrequestNPCVendorItems(vendorNpc);
                break;
            case "buyback":
                this.ObjectHelper.LocalPlayerObject.GetComponent<PlayerBuyingFromNPC>().CmdBuyBackItems();
                break;
            case "sell":
                OpenInventorySellMode();
                break;
            case "sell-unlocked":
                this.ObjectHelper.mass_sell_unlocked();
                break;
            // Deposit ends any NPC-bound bank session, requests the current bank list and switches
            // the item window to deposit mode.
            case "deposit":
                bankFromNpc = false;
                this.ObjectHelper.LocalPlayerObject.GetComponent<PlayerInventory>().CmdGetBankList();
                OpenInventoryDepositMode();
                break;
            case "withdraw":
                this.ObjectHelper.NotificationHandler?.UpdateLocalizedInfo(() => LocalizationManager.Localize("ui.loading.bank.now"));
                this.ObjectHelper.LocalPlayerObject.GetComponent<PlayerInventory>().CmdOpenBank();
                break;
        }
    }

    /// <summary>
    /// Maps an item to a rarity tier from 0 to 4. Upgrade level decides first: +1–6 is 1, +7–9 is
    /// 2, +10–12 is 3, and +13 or more is 4. An unupgraded item with any mods is 1. Otherwise a
    /// fixed item-ID table sets the tier, and some ID ranges plus pixel pets are 4. Example: a +8
    /// item is 2 regardless of its mods. getItemRarityAndColor_noUpgrades and getItemRarityColor
    /// repeat these thresholds and IDs, so the three methods must be changed together.
    /// </summary>
    public int getItemRarity(int itemPlus, int amount_of_mods, int itemID) {
        int rarity = 0;
        if (itemPlus > 0) {
            if (itemPlus >= 1 && itemPlus <= 6) {
                rarity = 1;
            } else if (itemPlus >= 7 && itemPlus <= 9) {
                rarity = 2;
            } else if (itemPlus >= 10 && itemPlus <= 12) {
                rarity = 3;
            } else if (itemPlus >= 13) {
                rarity = 4;
            }
        } else if (amount_of_mods > 0) {
            rarity = 1;
        } else {
            switch (itemID) {
                case 3300:
                case 3304:
                case 3308:
                case 3312:
                case 3350:
                    rarity = 1;
                    break;
                case 3301:
                case 3305:
                case 3309:
                case 3313:
                case 3351:
                    rarity = 2;
                    break;
                case 3302:
                case 3306:
                case 3310:
                case 3314:
                case 3352:
                    rarity = 3;
                    break;
                case 3303:
                case 3307:
                case 3311:
                case 3315:
                    rarity = 4;
                    break;
                default:
                    if ((itemID >= 500 && itemID <= 516)
                        || PixelPetCatalog.Find(itemID) != null
                        || (itemID >= 4010 && itemID <= 4013)
                        || (itemID >= 29100 && itemID <= 29110)) {
                        rarity = 4;
                    }
                    break;
            }
        }
        return rarity;
    }

    /// <summary>
    /// Joins the localized names of the required classes with "/", or returns the localized "any"
    /// text when the list is empty. Example: [Wizard, Paladin] gives the class.wizard and
    /// class.paladin texts joined as "A/B".
    /// </summary>
    private string getItemClass(Item item) {
        string classText = string.Empty;
        if (item.requiredClass.Length == 0) {
            classText = LocalizationManager.Localize("class.any");
        } else if (item.requiredClass.Length == 1) {
            classText = LocalizationManager.Localize(string.Format("class.{0}", item.requiredClass[0].ToString().ToLower()));
        } else if (item.requiredClass.Length > 1) {
            classText = LocalizationManager.Localize(string.Format("class.{0}", item.requiredClass[0].ToString().ToLower()));
            for (int i = 1; i < item.requiredClass.Length; i++) {
                classText = classText + "/" + LocalizationManager.Localize(string.Format("class.{0}", item.requiredClass[i].ToString().ToLower()));
            }
        }
        return classText;
    }

    /// <summary>
    /// Localized usage name, keyed by the lower-cased UseAs value.
    /// </summary>
    private string getItemPart(Item item) {
        return LocalizationManager.Localize(string.Format("item.useas.{0}", item.useAs.ToString().ToLower()));
    }

    /// <summary>
    /// Same decision tree as getItemRarity, but it returns the localized rarity name wrapped in its
    /// colour tag. Tier 0 is the plain "common" text with no tag.
    /// </summary>
    private string getItemRarityAndColor_noUpgrades(int itemPlus, int amount_of_mods, int itemID) {
        string uncommon = string.Format("<color=#1eff00>{0}</color>", LocalizationManager.Localize("item.rarity.uncommon"));
        string rarity = LocalizationManager.Localize("item.rarity.common");
        if (itemPlus > 0) {
            if (itemPlus >= 1 && itemPlus <= 6) {
                rarity = uncommon;
            } else if (itemPlus >= 7 && itemPlus <= 9) {
                rarity = string.Format("<color=#0070ff>{0}</color>", LocalizationManager.Localize("generic.legacy.7"));
            } else if (itemPlus >= 10 && itemPlus <= 12) {
                rarity = string.Format("<color=#a335ee>{0}</color>", LocalizationManager.Localize("item.rarity.epic"));
            } else if (itemPlus >= 13) {
                rarity = string.Format("<color=#ff8000>{0}</color>", LocalizationManager.Localize("generic.legacy.9"));
            }
        } else if (amount_of_mods > 0) {
            rarity = uncommon;
        } else {
            switch (itemID) {
                case 3300:
                case 3304:
                case 3308:
                case 3312:
                case 3350:
                    rarity = uncommon;
                    break;
                case 3301:
                case 3305:
                case 3309:
                case 3313:
                case 3351:
                    rarity = string.Format("<color=#0070ff>{0}</color>", LocalizationManager.Localize("generic.legacy.7"));
                    break;
                case 3302:
                case 3306:
                case 3310:
                case 3314:
                case 3352:
                    rarity = string.Format("<color=#a335ee>{0}</color>", LocalizationManager.Localize("item.rarity.epic"));
                    break;
                case 3303:
                case 3307:
                case 3311:
                case 3315:
                    rarity = string.Format("<color=#ff8000>{0}</color>", LocalizationManager.Localize("generic.legacy.9"));
                    break;
                default:
                    if ((itemID >= 500 && itemID <= 516)
                        || PixelPetCatalog.Find(itemID) != null
                        || (itemID >= 4010 && itemID <= 4013)
                        || (itemID >= 29100 && itemID <= 29110)) {
                        rarity = string.Format("<color=#ff8000>{0}</color>", LocalizationManager.Localize("generic.legacy.9"));
                    }
                    break;
            }
        }
        return rarity;
    }

    /// <summary>
    /// Same tiers again, returning only the opening colour tag, which is white for tier 0. Callers
    /// must add the closing tag themselves.
    /// </summary>
    public string getItemRarityColor(int itemPlus, int amount_of_mods, int itemID) {
        string color = "<color=white>";
        if (itemPlus > 0) {
            if (itemPlus >= 1 && itemPlus <= 6) {
                color = "<color=#1eff00>";
            } else if (itemPlus >= 7 && itemPlus <= 9) {
                color = "<color=#0070ff>";
            } else if (itemPlus >= 10 && itemPlus <= 12) {
                color = "<color=#a335ee>";
            } else if (itemPlus >= 13) {
                color = "<color=#ff8000>";
            }
        } else if (amount_of_mods > 0) {
            color = "<color=#1eff00>";
        } else {
            switch (itemID) {
                case 3300:
                case 3304:
                case 3308:
                case 3312:
                case 3350:
                    color = "<color=#1eff00>";
                    break;
                case 3301:
                case 3305:
                case 3309:
                case 3313:
                case 3351:
                    color = "<color=#0070ff>";
                    break;
                case 3302:
                case 3306:
                case 3310:
                case 3314:
                case 3352:
                    color = "<color=#a335ee>";
                    break;
                case 3303:
                case 3307:
                case 3311:
                case 3315:
                    color = "<color=#ff8000>";
                    break;
                default:
                    if ((itemID >= 500 && itemID <= 516)
                        || PixelPetCatalog.Find(itemID) != null
                        || (itemID >= 4010 && itemID <= 4013)
                        || (itemID >= 29100 && itemID <= 29110)) {
                        color = "<color=#ff8000>";
                    }
                    break;
            }
        }
        return color;
    }

    /// <summary>
    /// Elemental lines resolved for the current display season, one per line, with a leading
    /// newline so the block can be appended directly. Returns an empty string when there are none.
    /// </summary>
    private string getItemElementalText(Item item, InventoryItem inventoryItem) {
        List<string> lines = ItemElementalDisplay.BuildLines(item, inventoryItem, ResolveDisplaySeason(), this.ObjectHelper);
        if (lines.Count != 0) {
            return "\n" + string.Join("\n", lines);
        }
        return string.Empty;
    }

    /// <summary>
    /// Equipment slots get their resolved stat lines, and potions get a recovery percentage. Any
    /// other usage yields an empty string.
    /// </summary>
    private string constructAttributeText(Item item, InventoryItem InventoryItem) {
        string statsText = string.Empty;
        switch (item.useAs) {
            case Item.UseAs.RightHand:
            case Item.UseAs.LeftHand:
            case Item.UseAs.Helmet:
            case Item.UseAs.Belt:
            case Item.UseAs.Chest:
            case Item.UseAs.Gloves:
            case Item.UseAs.Pants:
            case Item.UseAs.Boots:
            case Item.UseAs.Neck:
            case Item.UseAs.Ring:
            case Item.UseAs.SafeGuardStone:
                statsText = getStatsOnText(item, InventoryItem, statsText);
                break;
            case Item.UseAs.HPPotion:
            case Item.UseAs.MPPotion:
                statsText = getStatsOnText_potions(item, InventoryItem, statsText);
                break;
        }
        return statsText;
    }

    /// <summary>
    /// The heal or mana percentage depends on item level, upgrade and quality, and is shown with at
    /// most one decimal, such as 12.5 or 12. Any item reaching the else branch is treated as an MP
    /// potion. The text here is fixed English rather than a localization key.
    /// </summary>
    private string getStatsOnText_potions(Item item, InventoryItem inventoryItem, string ItemStatsToShow) {
        if (item.useAs == Item.UseAs.HPPotion) {
            float healPercent = PotionPercentHeal.HealPercent(item.ItemLevel, inventoryItem.itemUpgrade, inventoryItem.quality);
            ItemStatsToShow = string.Format("Recovers {0}% of max HP", healPercent.ToString("0.#"));
        } else {
            float manaPercent = PotionPercentHeal.ManaPercent(item.ItemLevel, inventoryItem.itemUpgrade, inventoryItem.quality);
            ItemStatsToShow = string.Format("Recovers {0}% of max MP", manaPercent.ToString("0.#"));
        }
        return ItemStatsToShow;
    }

    /// <summary>
    /// Resolved stat = base + upgrade bonus + quality bonus, where each bonus is a percentage of
    /// the base rounded to two decimals. Example: base 10 with a 30% upgrade and 4% quality gives
    /// 10 + 3 + 0.4 = 13.4, which is then rounded to 13. Stat indexes 1 and 7 skip this final
    /// rounding and keep their decimals.
    /// </summary>
    private float getResolvedItemStat(float stat_base, int upgrade, int quality, int statIndex) {
        float value = stat_base + getItemUpgrade(stat_base, upgrade, quality) + getItemQualityStats(stat_base, quality);
        if (statIndex != 1 && statIndex != 7) {
            value = Mathf.Round(value);
        }
        return value;
    }

    /// <summary>
    /// Upgrade bonus is stat_base × the percentage from ObjectHelper.item_upgrade_stat_increase /
    /// 100, rounded to two decimals away from zero through decimal.
    /// </summary>
    private float getItemUpgrade(float stat_base, int upgrade, int quality) {
        return (float)Math.Round((decimal)(stat_base * this.ObjectHelper.item_upgrade_stat_increase(upgrade, quality) / 100f), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Quality bonus, computed the same way from the QualityVariables multiplier for the quality.
    /// </summary>
    private float getItemQualityStats(float stat_base, int quality) {
        return (float)Math.Round((decimal)(stat_base * QualityVariables.GetStatMultiplierForQuality(quality) / 100f), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Appends one "value name" line per non-zero base stat to the incoming text. The stat's array
    /// index selects its localized name.
    /// </summary>
    private string getStatsOnText(Item item, InventoryItem inventoryItem, string ItemStatsToShow) {
        if (item.ItemStats.Length != 0) {
            for (int i = 0; i < item.ItemStats.Length; i++) {
                if (item.ItemStats[i] != 0f) {
                    float value = getResolvedItemStat(item.ItemStats[i], inventoryItem.itemUpgrade, inventoryItem.quality, i);
                    ItemStatsToShow += string.Format("{0} {1}\n", value, LocalizationManager.Localize(string.Format("generic.stats.{0}", i)));
                }
            }
        }
        return ItemStatsToShow;
    }

    /// <summary>
    /// Builds one coloured line per mod. The first three mods may be tempered: the token's tier
    /// scales the value and sets a tier colour plus an icon sprite at index tier − 1. Untempered
    /// lines are green, and from the first negative value onward they are red. Mods that cannot be
    /// resolved are skipped. An item with no mods returns "None" in white.
    /// </summary>
    private string getItemModsText(List<int> itemMods, int item_lvl, int corruption, SeasonalItemToken temperToken = null) {
        List<modDescriptions> descriptions = new List<modDescriptions>();
        if (itemMods.Count == 0) {
            return "<color=white>None</color>";
        }
        for (int i = 0; i < itemMods.Count; i++) {
            int mod = itemMods[i];
            // Example: for a token with tiers [2, 0, 1], mod 0 uses TemperTiers.MultiplierFor(2),
            // mod 1 uses the tier-0 multiplier, and mod 3 onward always uses 1.
            float multiplier = temperToken != null && i < 3 ? TemperTiers.MultiplierFor(temperToken.tiers[i]) : 1f;
            if (corruption == 1) {
                descriptions.Add(getModsDescriptions(mod, item_lvl, corruption, true, true, multiplier));
            } else {
                descriptions.Add(getModsDescriptions(mod, item_lvl, corruption, false, false, multiplier));
            }
        }
        string modsText = string.Empty;
        string color = "<color=#1eff00>";
        for (int i = 0; i < descriptions.Count; i++) {
            modDescriptions description = descriptions[i];
            if (description == null) {
                continue;
            }
            if (description.value < 0f) {
                color = "<color=red>";
            }
            int tier = temperToken != null && i < 3 ? temperToken.tiers[i] : 0;
            string lineColor = tier > 0 ? "<color=#" + ArmoryColorHelper.GetTemperTierColorHex(tier) + ">" : color;
            string valueText = description.value.ToString("0.##");
            string tierIcon = tier > 0 ? " <sprite=\"ui_icons_v2\" index=" + (tier - 1).ToString() + ">" : string.Empty;
            string line = lineColor + valueText + " " + description.description + tierIcon + "</color>\n";
            if (i == 0) {
                modsText = line;
            } else {
                modsText = modsText + line;
            }
        }
        return modsText;
    }

    /// <summary>
    /// Returns null when either the text or the final value cannot be resolved, and callers treat
    /// null as "skip this mod". The value shown is the temper-scaled final value after the display
    /// cap, not the base value.
    /// </summary>
    private modDescriptions getModsDescriptions(int mod, int item_lvl, int quality, bool negative, bool double_it, float temperMultiplier = 1f) {
        string description;
        float baseValue;
        float finalValue;
        if (!ArmoryModTextHelper.TryResolveModValueAndDescription(mod, item_lvl, quality, 0, out baseValue, out description)) {
            return null;
        }
        if (!ItemModDefinitions.ResolveFinalValueWithTemperMultiplier(mod, item_lvl, quality, temperMultiplier, out finalValue)) {
            return null;
        }
        return new modDescriptions(ArmoryModTextHelper.CappedForDisplay(mod, finalValue), description);
    }

    /// <summary>
    /// Builds an item's action buttons for one window context. Five slots (primary, disposal, link,
    /// lock, salvage) are filled per location. AddAction then keeps only the visible slots that
    /// have a callback, in that order, and an inventory "trash" toggle may follow. Several
    /// callbacks re-check the lock when pressed, because the lock state can change after the menu
    /// is built. Returns an empty list when ObjectHelper or PlayerGeneral is absent.
    /// </summary>
    internal List<ItemAction> ReadItemActions(itemLocation itemLocation, InventoryItem InventoryItem, Item Item_object, GameObject slot_selected) {
        List<ItemAction> actions = new List<ItemAction>();
        if (this.ObjectHelper == null || this.ObjectHelper.PlayerGeneral == null) {
            return actions;
        }
        ActionEntry primary = new ActionEntry();
        ActionEntry disposal = new ActionEntry();
        ActionEntry link = new ActionEntry();
        ActionEntry lockEntry = new ActionEntry();
        ActionEntry salvage = new ActionEntry();
        // The rebirths needed depend on quality, and a null instance counts as quality 0.
        int rebirthsRequiredToEquip = TierRewardRules.RebirthRequiredToEquip(Item_object, InventoryItem?.quality ?? 0);
        int expansion = craftingRecipesDatabase.ExpansionIndex(Item_object.ItemID);
        int satchel = craftingRecipesDatabase.SatchelIndex(Item_object.ItemID);
        int minionExpansion = craftingRecipesDatabase.MinionExpansionIndex(Item_object.ItemID);
        bool minionBank = Item_object.ItemID == craftingRecipesDatabase.MINION_BANK_EXPANSION_ITEM;
        // An item counts as tailoring when any of the expansion, satchel or minion-expansion
        // lookups returns 0 or more, or when it is the minion bank expansion item.
        bool isTailoringItem = expansion >= 0 || satchel >= 0 || minionExpansion >= 0 || minionBank;
        bool isBundle = MaterialBoxes.TryGetBundle(Item_object.ItemID, out _);
        bool isSmithKit = SmithingRules.IsKit(Item_object.ItemID) && this.PlayerInventory?.SmithKitsServerOn == true;
        // Seed planting applies only in the bag, and it needs readable seed data on the instance
        // and the minion_seed_plant_v1 feature.
        bool isMinionSeed = itemLocation == Inventory.itemLocation.inventory
            && InventoryItem?.ReadMinionSeed() != null
            && this.ObjectHelper.PlayerGeneral.FeatureOn("minion_seed_plant_v1");

        switch (itemLocation) {
            // In the bag the first matching kind sets the primary action, in this order: seed,
            // smith kit, tailoring item, bundle, usable item, then eat or equip for everything
            // else.
            case Inventory.itemLocation.inventory: {
                if (isMinionSeed) {
                    primary.Label = LocalizeInventoryText("ui.minion.plant", "Plant");
                    primary.Visible = !locked_items_UID.Contains(InventoryItem.itemUniqueID);
                    primary.Run = () => ConfirmPlantSeed(InventoryItem);
                    primary.OpensConfirmation = true;
                } else if (isSmithKit) {
                    primary.Label = LocalizationManager.Localize("ui.use");
                    primary.Visible = !locked_items_UID.Contains(InventoryItem.itemUniqueID);
                    primary.Run = () => {
                        ItemDescriptionBridge.Hide();
                        if (EnchantUpgradePanelController.OpenKitFromBag(this.ObjectHelper, InventoryItem)) {
                            ItemsWindowController.CloseOwned();
                        }
                    };
                } else if (isTailoringItem) {
                    primary.Label = LocalizationManager.Localize("ui.use");
                    // Visible only when the feature gates in CanUseTailoringItem pass and the item
                    // is unlocked. Satchels act at once, while expansions open a confirmation
                    // first.
                    primary.Visible = CanUseTailoringItem(satchel, minionExpansion, minionBank) && !locked_items_UID.Contains(InventoryItem.itemUniqueID);
                    primary.Run = () => ConfirmTailoringItem(InventoryItem, expansion, satchel, minionExpansion, minionBank);
                    primary.OpensConfirmation = expansion >= 0 || minionExpansion >= 0 || minionBank;
                } else if (isBundle) {
                    primary.Label = LocalizeInventoryText("ui.items.bundle.open", "Open");
                    primary.Visible = !locked_items_UID.Contains(InventoryItem.itemUniqueID);
                    primary.Run = () => {
                        if (locked_items_UID.Contains(InventoryItem.itemUniqueID)) {
                            return;
                        }
                        ItemDescriptionBridge.Hide();
                        ClearUseClose();
                        this.PlayerInventory.CmdInvActions(InventoryItem.itemUniqueID, "use", -1);
                    };
                } else if (Item_object.useAs == Item.UseAs.Consumable || Item_object.useAs == Item.UseAs.Teleport || Item_object.useAs == Item.UseAs.Summon || Item_object.useAs == Item.UseAs.RewardChest || Item_object.useAs == Item.UseAs.UpgradeStone) {
                    string useKey = "ui.use";
                    if (Item_object.useAs == Item.UseAs.UpgradeStone) {
                        useKey = "ui.stash";
                    }
                    primary.Label = LocalizationManager.Localize(useKey);
                    // When pressed, summons do nothing while minions are enabled, and consumables
                    // go through TryUseConsumableFromInventory. One specific item ID asks for a
                    // plain confirmation, and shards that would exceed their cap ask for a final
                    // confirmation. Everything else is sent at once. Each send records the
                    // expected window-close kind.
                    primary.Run = () => {
                        if (Item_object.useAs == Item.UseAs.Summon && this.ObjectHelper.MinionsEnabled) {
                            return;
                        }
                        if (Item_object.useAs == Item.UseAs.Consumable) {
                            TryUseConsumableFromInventory(InventoryItem, Item_object);
                            return;
                        }
                        if (Item_object.ItemID == 29012) {
                            ItemDescriptionBridge.Hide();
                            SharedPopupController.Show(this.ObjectHelper, () => new SharedPopupController.Content {
                                Title = LocalizationManager.Localize("ui.confirm"),
                                Message = LocalizationManager.Localize("generic.legacy.82"),
                            }, () => SendUse(InventoryItem, CloseKindFor(Item_object.ItemID, Item_object.useAs)), null);
                            return;
                        }
                        ItemDescriptionBridge.Hide();
                        int shardAccepted;
                        // For a retired jewel whose shard is already at its cap, accepted is 0, so
                        // the popup reports 0 of 1.
                        if (RetiredJewelShardCapped(Item_object.ItemID, MaterialsList, out shardAccepted)) {
                            SharedPopupController.Show(this.ObjectHelper, () => new SharedPopupController.Content {
                                Title = LocalizationManager.Localize("ui.popup.final"),
                                Message = LocalizationManager.Localize("ui.popup.proceed"),
                                Subject = LocalizationManager.Localize("item.name." + InventoryItem.itemID.ToString()),
                                Detail = string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.item.use.shard.cap", "Your shards are nearly full: you will get {0} of {1}. Use it anyway?"), shardAccepted, 1),
                                Caution = LocalizationManager.Localize("ui.popup.irreversible"),
                                Confirm = LocalizationManager.Localize("ui.confirm"),
                                Cancel = LocalizationManager.Localize("ui.autogen.Cancel"),
                            }, () => SendUse(InventoryItem, CloseKindFor(Item_object.ItemID, Item_object.useAs)), null);
                            return;
                        }
                        SendUse(InventoryItem, CloseKindFor(Item_object.ItemID, Item_object.useAs));
                    };
                    // Summons are hidden while minions are enabled. Inside a map instance
                    // teleports are hidden, and summons are hidden unless misc_data[0] is 1, 3 or
                    // 8.
                    primary.Visible = Item_object.useAs != Item.UseAs.Summon || !this.ObjectHelper.MinionsEnabled;
                    if (this.ObjectHelper.PlayerGeneral.PlayerGuild.is_map_instance) {
                        if (Item_object.useAs == Item.UseAs.Teleport) {
                            primary.Visible = false;
                        } else if (Item_object.useAs == Item.UseAs.Summon && Item_object.misc_data[0] != 8 && Item_object.misc_data[0] != 3 && Item_object.misc_data[0] != 1) {
                            primary.Visible = false;
                        }
                    }
                } else {
                    // Skins and skills never get an equip button here, and neither do upgrade
                    // stones, eggs, misc items or reward chests.
                    bool isSkinOrSkill = Item_object.useAs == Item.UseAs.SkinBody || Item_object.useAs == Item.UseAs.SkinWeapon || Item_object.useAs == Item.UseAs.SkillMain || Item_object.useAs == Item.UseAs.SkillSecondary;
                    // This item ID gets an "Eat" action when the cooking_meals feature is on; it
                    // sends a dedicated meal command.
                    if (Item_object.ItemID == 29816 && this.ObjectHelper.PlayerGeneral.FeatureOn("cooking_meals")) {
                        primary.Label = ArmoryLocalizationHelper.LocalizeWithFallback("ui.item.eat", "Eat");
                        primary.Run = () => {
                            ItemDescriptionBridge.Hide();
                            ClearUseClose();
                            this.PlayerInventory.CmdEatWorkMeal(InventoryItem.itemUniqueID);
                        };
                        primary.Visible = true;
                    } else if (Item_object.useAs != Item.UseAs.UpgradeStone && Item_object.useAs != Item.UseAs.Egg && Item_object.useAs != Item.UseAs.Misc && Item_object.useAs != Item.UseAs.RewardChest && !isSkinOrSkill) {
                        primary.Label = LocalizationManager.Localize("ui.equip");
                        // Equip checks run in this order: rebirths, then level (the item level
                        // must not exceed the player level), then the class and PK swap rules. The
                        // class and PK checks post their own warnings when they refuse. On success
                        // the description closes and the equip sound plays.
                        primary.Run = () => {
                            if (this.PlayerStats.Total_rebirths < rebirthsRequiredToEquip) {
                                this.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => string.Format(LocalizeInventoryText("ui.equip.rebirth.required", "Needs rebirth {0} to equip (quality {1})."), rebirthsRequiredToEquip, InventoryItem.quality));
                                return;
                            }
                            if (this.PlayerStats.PlayerLevel >= Item_object.ItemLevel) {
                                if (is_class_correct(Item_object) && !IsPKEquipSwapBlocked(Item_object)) {
                                    ItemDescriptionBridge.Hide();
                                    this.PlayerInventory.CmdInvActions(InventoryItem.itemUniqueID, "equip", -1);
                                    this.ObjectHelper.trigger_SFX_UI("equip");
                                }
                            } else {
                                this.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => string.Format(LocalizationManager.Localize("ui.item-level.show.short"), Item_object.ItemLevel));
                            }
                        };
                        primary.Visible = true;
                        // Competitive instances hide the equip action entirely.
                        if (this.ObjectHelper.PlayerGeneral.PlayerGuild.is_instance_competitive) {
                            primary.Visible = false;
                        }
                    }
                }
                // Disposal is offered only for unlocked items outside map instances. Tradeable
                // items can be dropped. Non-tradeable, non-premium safeguard stones, consumables
                // and upgrade stones can be destroyed. Other items get no disposal.
                if (!locked_items_UID.Contains(InventoryItem.itemUniqueID) && !this.ObjectHelper.PlayerGeneral.PlayerGuild.is_map_instance) {
                    if (IsItemTradeableByQuality(InventoryItem, Item_object)) {
                        disposal.Label = LocalizationManager.Localize("ui.drop.important");
                        disposal.Run = () => {
                            if (locked_items_UID.Contains(InventoryItem.itemUniqueID)) {
                                this.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("ui.item.locked"));
                                return;
                            }
                            this.ObjectHelper.Confirm_drop_item(InventoryItem);
                        };
                        disposal.Visible = true;
                    } else if (Item_object.restrictions.Contains(Item.Restrictions.NOT_tradeable) && !Item_object.isPremium) {
                        if (Item_object.useAs == Item.UseAs.SafeGuardStone || Item_object.useAs == Item.UseAs.Consumable || Item_object.useAs == Item.UseAs.UpgradeStone) {
                            disposal.Label = "<color=red>Destroy</color>";
                            disposal.Run = () => {
                                if (locked_items_UID.Contains(InventoryItem.itemUniqueID)) {
                                    this.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("ui.item.locked"));
                                    return;
                                }
                                this.ObjectHelper.Confirm_destroy_item(InventoryItem, Item_object);
                            };
                            disposal.Visible = true;
                        }
                    }
                }
                // This label reflects the lock state when the menu is built. AddAction also gives
                // ItemDescriptionView.ActionText a live lock check for when the label is resolved.
                if (locked_items_UID.Contains(InventoryItem.itemUniqueID)) {
                    lockEntry.Label = LocalizationManager.Localize("ui.unlock.important");
                } else {
                    lockEntry.Label = LocalizationManager.Localize("ui.lock.important");
                }
                lockEntry.Run = () => {
                    lock_unlock_slot(InventoryItem);
                    ItemDescriptionBridge.Hide();
                };
                lockEntry.Visible = true;
                // Gem-exchange skins replace any disposal chosen above and are offered even for
                // locked items, but the callback refuses while the item is locked.
                if (ExchangesForGems(Item_object)) {
                    disposal.Label = LocalizationManager.Localize("ui.exchange.important");
                    disposal.Run = () => {
                        if (locked_items_UID.Contains(InventoryItem.itemUniqueID)) {
                            this.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("ui.item.locked"));
                            return;
                        }
                        this.ObjectHelper.Confirm_exchange_premium_item_1(InventoryItem, Item_object);
                    };
                    disposal.Visible = true;
                }
                Prepare_item_linking(link, InventoryItem);
                bool smithSalvage = this.PlayerInventory != null && this.PlayerInventory.SmithingServerOn;
                int previewResidueAmount = 0;
                // Salvage needs an unlocked item, plus either a temper residue of at least 1 or
                // the smithing server flag. The residue call fills previewResidueAmount in both
                // cases, and the value is passed on to the confirmation.
                if (!locked_items_UID.Contains(InventoryItem.itemUniqueID) && (TryGetB22SalvageResidueAmount(InventoryItem, out previewResidueAmount) | smithSalvage)) {
                    // The comparison uses the UseAs enum order, so every usage value declared at
                    // or before Ring qualifies. With smithing on, the smith confirmation is used,
                    // along with the player's smithing level.
                    if (Item_object.useAs <= Item.UseAs.Ring) {
                        salvage.Label = LocalizationManager.Localize("ui.salvage.rare");
                        salvage.Run = () => {
                            if (smithSalvage) {
                                this.ObjectHelper.Confirm_smith_salvage(InventoryItem, Item_object, previewResidueAmount, this.PlayerInventory.SmithingLevel);
                                return;
                            }
                            this.ObjectHelper.Confirm_item_salvage(InventoryItem, Item_object, previewResidueAmount);
                        };
                        salvage.Visible = true;
                    }
                }
                break;
            }
            case Inventory.itemLocation.sellingToNpc:
                // Items the vendor refuses get no sell button. The sale goes through
                // ConfirmSingleNpcSale, which may ask for confirmation first.
                if (!Item_object.VendorRefuses) {
                    primary.Label = LocalizationManager.Localize("ui.sell.important");
                    primary.Run = () => {
                        if (locked_items_UID.Contains(InventoryItem.itemUniqueID)) {
                            this.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("ui.item.locked"));
                            return;
                        }
                        ConfirmSingleNpcSale(Item_object, InventoryItem);
                    };
                    primary.Visible = true;
                }
                break;
            case Inventory.itemLocation.equipped:
                primary.Label = LocalizationManager.Localize("ui.unequip");
                // Unequipping needs at least one free bag space. PK players can unequip only
                // safeguard stones and skins; other slots show a warning. Competitive instances
                // hide the action.
                primary.Run = () => {
                    if (this.PlayerInventory.inventoryFreeSpaces() > 0) {
                        if (!this.ObjectHelper.PlayerGeneral.PlayerAccountInfo.isPlayerPK || Item_object.useAs == Item.UseAs.SafeGuardStone || Item_object.useAs == Item.UseAs.SkinBody || Item_object.useAs == Item.UseAs.SkinWeapon || Item_object.useAs == Item.UseAs.SkinBodyV2 || Item_object.useAs == Item.UseAs.SkinWeaponV2) {
                            ItemDescriptionBridge.Hide();
                            this.PlayerInventory.CmdEquipmentActions(InventoryItem.itemUniqueID, "unequip");
                            this.ObjectHelper.trigger_SFX_UI("unequip");
                            return;
                        }
                        this.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("pkcantunequip"));
                        return;
                    }
                    this.ObjectHelper.NotificationHandler.UpdateLocalizedWarningForKey("ui.inventory.full", () => LocalizationManager.Localize("ui.inventory.full"), 3f);
                };
                primary.Visible = true;
                if (this.ObjectHelper.PlayerGeneral.PlayerGuild.is_instance_competitive) {
                    primary.Visible = false;
                }
                Prepare_item_linking(link, InventoryItem);
                break;
            case Inventory.itemLocation.buyingFromNPC:
                primary.Label = LocalizationManager.Localize("ui.buy");
                // Buying passes the current buy price. Buyback passes
                // PlayerBuyingFromNPC.BuybackPrice applied to that price, together with the
                // selected slot.
                primary.Run = () => {
                    this.PlayerInventory.PlayerBuyingFromNPC.checkFundsAndBuy(InventoryItem, this.ObjectHelper.getItemBuyPrice(Item_object), false, null);
                };
                primary.Visible = true;
                link.Visible = false;
                break;
            case Inventory.itemLocation.buyback:
                primary.Label = LocalizationManager.Localize("ui.buy");
                primary.Run = () => {
                    this.PlayerInventory.PlayerBuyingFromNPC.checkFundsAndBuy(InventoryItem, PlayerBuyingFromNPC.BuybackPrice(InventoryItem, this.ObjectHelper.getItemBuyPrice(Item_object)), true, slot_selected);
                };
                primary.Visible = true;
                link.Visible = false;
                break;
            case Inventory.itemLocation.trading:
                primary.Label = LocalizationManager.Localize("ui.trade.important");
                // Trade-offer checks run in this order: lock, trade locks on either side,
                // tradeability, then the 24-item offer limit. Reaching the limit opens the
                // offer-full notice instead of adding the item.
                primary.Run = () => {
                    if (locked_items_UID.Contains(InventoryItem.itemUniqueID)) {
                        this.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("ui.item.locked"));
                        return;
                    }
                    if (this.PlayerInventory.trade_locked || this.PlayerInventory.remote_trade_locked) {
                        this.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("ui.tradelocked.short"));
                        return;
                    }
                    if (!IsItemTradeableByQuality(InventoryItem, Item_object)) {
                        this.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("ui.iapitem.cant.trade"));
                        return;
                    }
                    if (this.PlayerInventory.number_of_offered_items < 24) {
                        this.PlayerInventory.offerItemToTrade(InventoryItem, Item_object);
                        ItemDescriptionBridge.Hide();
                        return;
                    }
                    TradePanelController.ShowOfferFull(this.ObjectHelper);
                };
                primary.Visible = true;
                if (locked_items_UID.Contains(InventoryItem.itemUniqueID)) {
                    lockEntry.Label = LocalizationManager.Localize("ui.unlock.important");
                } else {
                    lockEntry.Label = LocalizationManager.Localize("ui.lock.important");
                }
                lockEntry.Run = () => {
                    lock_unlock_slot(InventoryItem);
                    ItemDescriptionBridge.Hide();
                };
                lockEntry.Visible = true;
                break;
            case Inventory.itemLocation.bankDeposit:
                primary.Label = LocalizationManager.Localize("ui.deposit");
                primary.Run = () => {
                    // A pet that is currently summoned cannot be deposited. Deposit needs BankList
                    // below bankSize and uses bank move 1. Withdraw needs InventoryList below
                    // invSize and uses bank move 2.
                    if (this.ObjectHelper.PlayerGeneral.pets_alive_UID.Contains(InventoryItem.itemUniqueID)) {
                        this.ObjectHelper.NotificationHandler.UpdateLocalizedWarningForKey("ui.pet-summoned", () => LocalizationManager.Localize("ui.pet-summoned"), 3f);
                        return;
                    }
                    if (BankList.Count < this.PlayerInventory.bankSize) {
                        ItemDescriptionBridge.Hide();
                        this.PlayerInventory.TrySendBankMove(1, InventoryItem);
                        return;
                    }
                    this.ObjectHelper.NotificationHandler.UpdateLocalizedWarningForKey("ui.bank.full", () => LocalizationManager.Localize("ui.bank.full"), 3f);
                };
                primary.Visible = true;
                break;
            case Inventory.itemLocation.bankWithdraw:
                primary.Label = LocalizationManager.Localize("ui.withdraw");
                primary.Run = () => {
                    if (InventoryList.Count < this.PlayerInventory.invSize) {
                        ItemDescriptionBridge.Hide();
                        this.PlayerInventory.TrySendBankMove(2, InventoryItem);
                        return;
                    }
                    this.ObjectHelper.NotificationHandler.UpdateLocalizedWarningForKey("ui.inventory.full", () => LocalizationManager.Localize("ui.inventory.full"), 3f);
                };
                primary.Visible = true;
                Prepare_item_linking(link, InventoryItem);
                break;
            // Items opened from a chat link get no actions at all.
            case Inventory.itemLocation.itemLinking:
                primary.Visible = false;
                disposal.Visible = false;
                link.Visible = false;
                lockEntry.Visible = false;
                salvage.Visible = false;
                break;
            // Listing on the trade board depends on tradepost_v1, which is checked for visibility
            // and again when pressed.
            case Inventory.itemLocation.boards:
                primary.Label = LocalizationManager.Localize("ui.list");
                primary.Run = () => {
                    if (this.ObjectHelper?.PlayerGeneral?.FeatureOn("tradepost_v1") != true) {
                        return;
                    }
                    TradePostController.TryOpen(this.ObjectHelper, TradeTab.Sell);
                    ItemDescriptionBridge.Hide();
                };
                primary.Visible = this.ObjectHelper?.PlayerGeneral?.FeatureOn("tradepost_v1") == true;
                break;
            case Inventory.itemLocation.empty:
                primary.Visible = false;
                disposal.Visible = false;
                lockEntry.Visible = false;
                salvage.Visible = false;
                link.Visible = false;
                break;
            // Other locations hide primary and disposal only. The link, lock and salvage slots
            // keep their defaults (hidden, no callback), so AddAction drops them as well.
            default:
                primary.Visible = false;
                disposal.Visible = false;
                break;
        }

        // Retired upgrade stones keep their menu but lose the primary action in the bag.
        if (itemLocation == Inventory.itemLocation.inventory && Item.IsRetiredUpgradeStone(Item_object.ItemID)) {
            primary.Visible = false;
        }
        // labelKey lets AddAction localize the primary with a specific key (plant, stash or bundle
        // open) instead of the generic action text. A null key falls back to
        // ItemDescriptionView.ActionText.
        string labelKey = isMinionSeed
            ? "ui.minion.plant"
            : Item_object.useAs == Item.UseAs.UpgradeStone
                ? "ui.stash"
                : itemLocation == Inventory.itemLocation.inventory && isBundle ? "ui.items.bundle.open" : null;
        // In the bag the primary's id is "use" for use-type items and "equip" otherwise. Other
        // locations take their id from ItemDescriptionView.PrimaryId.
        string primaryId = itemLocation == Inventory.itemLocation.inventory
            ? (isMinionSeed || isTailoringItem || isSmithKit || isBundle || ItemDescriptionView.IsUseItem(Item_object) ? "use" : "equip")
            : ItemDescriptionView.PrimaryId(itemLocation);
        AddAction(actions, primary, primaryId, InventoryItem, labelKey);
        AddAction(actions, disposal, ItemDescriptionView.DisposalId(this, Item_object, InventoryItem), InventoryItem, null);
        AddAction(actions, link, "link", InventoryItem, null);
        AddAction(actions, lockEntry, "lock", InventoryItem, null);
        AddAction(actions, salvage, "salvage", InventoryItem, null);
        // The trash toggle is added directly, bypassing AddAction. It appears only in the bag,
        // when the trash server flag is on and the item is markable and unlocked. Its label
        // follows the current trash state each time it is resolved, and pressing it flips that
        // state.
        if (itemLocation == Inventory.itemLocation.inventory
            && this.PlayerInventory != null
            && this.PlayerInventory.TrashServerOn
            && PlayerInventory.TrashMarkable(Item_object)
            && !locked_items_UID.Contains(InventoryItem.itemUniqueID)) {
            int trashUid = InventoryItem.itemUniqueID;
            actions.Add(new ItemAction("trash", "Mark as trash", () => true, () => {
                this.PlayerInventory.RequestTrashMark(new int[] { trashUid }, !this.PlayerInventory.IsTrash(trashUid));
            }) {
                ResolveLabel = () => this.PlayerInventory.IsTrash(trashUid)
                    ? LocalizeInventoryText("ui.items.trash.unmark", "Not trash")
                    : LocalizeInventoryText("ui.items.trash.mark", "Mark as trash"),
            });
        }
        return actions;
    }

    /// <summary>
    /// Gates for tailoring items. tailoring_v1 must be on. Minion expansions and the minion bank
    /// also need minions enabled. The minion bank is blocked when its retirement feature is on.
    /// Satchels additionally need both material_limit_v1 and satchel_use_v1, while other items pass
    /// once the earlier checks pass.
    /// </summary>
    private bool CanUseTailoringItem(int satchel, int minionExpansion, bool minionBank) {
        if (this.ObjectHelper?.PlayerGeneral?.FeatureOn("tailoring_v1") != true) {
            return false;
        }
        if ((minionExpansion >= 0 || minionBank) && !this.ObjectHelper.MinionsEnabled) {
            return false;
        }
        if (minionBank && this.ObjectHelper.PlayerGeneral.FeatureOn("minion_bank_expansion_retired_v1")) {
            return false;
        }
        return satchel < 0 || (this.ObjectHelper.PlayerGeneral.FeatureOn("material_limit_v1") && this.ObjectHelper.PlayerGeneral.FeatureOn("satchel_use_v1"));
    }

    /// <summary>
    /// Satchels are used straight away. Minion items confirm a slot count (10 for the minion bank,
    /// 1 otherwise) and a per-slot cost from the recipe tables. Other expansions compute the slots
    /// added from the current gold-bought bag or bank size and the recipe's limit, and warn and
    /// stop when that is 0 or less. Example: 5 slots at 2,000 gold each are confirmed as 10,000
    /// gold.
    /// </summary>
    private void ConfirmTailoringItem(InventoryItem item, int expansion, int satchel, int minionExpansion, bool minionBank) {
        if (!CanUseTailoringItem(satchel, minionExpansion, minionBank) || locked_items_UID.Contains(item.itemUniqueID)) {
            return;
        }
        if (satchel >= 0) {
            ItemDescriptionBridge.Hide();
            ClearUseClose();
            this.PlayerInventory.CmdUseSatchel(item.itemUniqueID);
            return;
        }
        string message;
        if (minionExpansion >= 0 || minionBank) {
            int slots = minionBank ? 10 : 1;
            int costPerSlot = minionBank ? CraftingData.LegacyMinionBankRecipe.Item4 : craftingRecipesDatabase.MinionExpansions[minionExpansion].Item4;
            message = string.Format(CraftingData.Text("loom.room.confirm", "Add up to {0} slots for {1:N0} gold per slot?"), slots, costPerSlot);
        } else {
            var recipe = craftingRecipesDatabase.Expansions[expansion];
            int slots = craftingRecipesDatabase.ExpansionSlots(recipe.Item2 ? this.PlayerInventory.goldInvSize : this.PlayerInventory.goldBankSize, recipe.Item5);
            if (slots <= 0) {
                this.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => string.Format(L("server.expansion.limit", "Expansions end at {0} slots."), recipe.Item5));
                return;
            }
            message = string.Format(L("ui.tailoring.expansion.confirm", "Add {0} slots for {1:N0} gold?"), slots, slots * recipe.Item4);
        }
        SharedPopupController.Show(this.ObjectHelper, () => new SharedPopupController.Content {
            Title = L("ui.confirm", "Confirm"),
            Subject = L("item.name." + item.itemID.ToString(), ""),
            Message = message,
            Confirm = L("ui.use", "Use"),
            Cancel = L("ui.autogen.Cancel", "Cancel"),
        }, () => {
            // The gates and the lock are checked again on confirm, since either can change while
            // the popup is open.
            if (!CanUseTailoringItem(satchel, minionExpansion, minionBank) || locked_items_UID.Contains(item.itemUniqueID)) {
                return;
            }
            ItemDescriptionBridge.Hide();
            ItemsWindowController.HideExpansionSelection(item.itemUniqueID);
            this.PlayerInventory.CmdUseExpansion(item.itemUniqueID);
        }, null);
    }

    /// <summary>
    /// The unique ID is captured now. On confirm the seed must still be unlocked, the feature still
    /// on and the item still in InventoryList, otherwise nothing is sent.
    /// </summary>
    private void ConfirmPlantSeed(InventoryItem item) {
        int uid = item.itemUniqueID;
        SharedPopupController.Show(this.ObjectHelper, () => new SharedPopupController.Content {
            Title = LocalizeInventoryText("ui.confirm", "Confirm"),
            Subject = LocalizeInventoryText("item.name." + item.itemID.ToString(), "Minion Seed"),
            Message = LocalizeInventoryText("ui.minion.plant.confirm", "Plant this seed in an awakening slot?"),
            Confirm = LocalizeInventoryText("ui.minion.plant", "Plant"),
            Cancel = LocalizeInventoryText("ui.autogen.Cancel", "Cancel"),
        }, () => {
            if (locked_items_UID.Contains(uid)
                || !this.ObjectHelper.PlayerGeneral.FeatureOn("minion_seed_plant_v1")
                || !InventoryList.Exists(entry => entry.itemUniqueID == uid)) {
                return;
            }
            ItemDescriptionBridge.Hide();
            ItemsWindowController.HideExpansionSelection(uid);
            this.PlayerInventory.CmdPlantMinionSeed(uid);
        }, null);
    }

    /// <summary>
    /// Skips entries that are hidden or have no callback. The enabled check only affects "link",
    /// which stays disabled while a link request for that item is pending. Labels are computed each
    /// time ResolveLabel is called, not when the action is created.
    /// </summary>
    private void AddAction(List<ItemAction> result, ActionEntry entry, string id, InventoryItem instance, string labelKey = null) {
        if (!entry.Visible || entry.Run == null) {
            return;
        }
        result.Add(new ItemAction(id, entry.Label, () => id != "link" || !_pendingLinkItems.ContainsKey(instance.itemUniqueID), entry.Run) {
            OpensConfirmation = entry.OpensConfirmation,
            ResolveLabel = () => {
                if (labelKey == null) {
                    return ItemDescriptionView.ActionText(id, entry.Label, () => locked_items_UID.Contains(instance.itemUniqueID));
                }
                return LocalizeInventoryText(labelKey, entry.Label);
            },
        });
    }

    /// <summary>
    /// Treats an empty result, "...", or the key echoed back as a missing translation and returns
    /// the fallback. Any exception from the localizer also yields the fallback.
    /// </summary>
    internal string LocalizeInventoryText(string key, string fallback) {
        try {
            string text = LocalizationManager.Localize(key);
            return string.IsNullOrEmpty(text) || text == "..." || text == key ? fallback : text;
        } catch (Exception) {
            return fallback;
        }
    }

    /// <summary>
    /// Records which close signal to expect after a use, with a deadline 5 seconds after now. A
    /// zero uid or the None kind clears any earlier expectation instead.
    /// </summary>
    internal void ExpectUseClose(int uid, float now, UseCloseKind kind) {
        if (uid == 0 || kind == UseCloseKind.None) {
            ClearUseClose();
            return;
        }
        useCloseKind = kind;
        useCloseUntil = now + USE_CLOSE_WAIT_SECONDS;
    }

    private void ClearUseClose() {
        useCloseKind = UseCloseKind.None;
        useCloseUntil = 0f;
    }

    /// <summary>
    /// One-shot check. A different kind returns false and leaves the expectation in place. A
    /// matching kind always clears it and returns whether it arrived in time. Example: after a
    /// Teleport use at t=10, a call at t=13 returns true and a call at t=16 returns false, and
    /// either call clears it.
    /// </summary>
    private bool TakeUseClose(UseCloseKind kind, float now) {
        if (useCloseKind != kind) {
            return false;
        }
        bool stillWaiting = now <= useCloseUntil;
        ClearUseClose();
        return stillWaiting;
    }

    internal bool TakeTeleportUseClose(float now) {
        return TakeUseClose(UseCloseKind.Teleport, now);
    }

    internal bool TakeMilestoneSkinUseClose(float now) {
        return TakeUseClose(UseCloseKind.OtherWindow, now);
    }

    /// <summary>
    /// Teleports expect a teleport close, the milestone skin token expects another window, and
    /// everything else expects nothing.
    /// </summary>
    internal static UseCloseKind CloseKindFor(int itemId, Item.UseAs useAs) {
        if (useAs == Item.UseAs.Teleport) {
            return UseCloseKind.Teleport;
        }
        if (itemId == MILESTONE_SKIN_TOKEN_ID) {
            return UseCloseKind.OtherWindow;
        }
        return UseCloseKind.None;
    }

    /// <summary>
    /// The expectation is stamped with Time.unscaledTime before the command goes out, so callers of
    /// the Take...UseClose methods must pass unscaled time as well.
    /// </summary>
    private void SendUse(InventoryItem item, UseCloseKind closeKind) {
        ExpectUseClose(item.itemUniqueID, Time.unscaledTime, closeKind);
        if (invActionForTests != null) {
            invActionForTests(item.itemUniqueID, "use", -1);
            return;
        }
        this.PlayerInventory.CmdInvActions(item.itemUniqueID, "use", -1);
    }

    /// <summary>
    /// Training orbs are used regardless of durability. Otherwise durability must be above 0: IDs
    /// 29100–29110 go through the ObjectHelper VIP confirmation, and the rest are used. With no
    /// durability the description closes and nothing is sent.
    /// </summary>
    internal void TryUseConsumableFromInventory(InventoryItem inventoryItem, Item itemObject) {
        if (IsTrainingOrbItem(itemObject.ItemID)) {
            continue_with_item_use(inventoryItem);
            return;
        }
        if (inventoryItem.itemDurability > 0) {
            if (itemObject.ItemID >= 29100 && itemObject.ItemID <= 29110) {
                this.ObjectHelper.confirm_vip_sub_apply_from_item(inventoryItem, itemObject);
                return;
            }
            continue_with_item_use(inventoryItem);
            return;
        }
        ItemDescriptionBridge.Hide();
    }

    /// <summary>
    /// Public entry point that hides the description and sends the use with the close kind for a
    /// consumable of this item ID.
    /// </summary>
    public void continue_with_item_use(InventoryItem InventoryItem) {
        ItemDescriptionBridge.Hide();
        SendUse(InventoryItem, CloseKindFor(InventoryItem.itemID, Item.UseAs.Consumable));
    }

    /// <summary>
    /// List.Remove returns true when the ID was present, so nowLocked is its negation: a locked
    /// item is unlocked and an unlocked item is locked. Locking also clears a trash mark. The
    /// server is told the new state, prefs are saved when applicable, and listeners are notified.
    /// </summary>
    private void lock_unlock_slot(InventoryItem InventoryItem) {
        bool nowLocked = !locked_items_UID.Remove(InventoryItem.itemUniqueID);
        if (nowLocked) {
            locked_items_UID.Add(InventoryItem.itemUniqueID);
            if (this.PlayerInventory != null && this.PlayerInventory.IsTrash(InventoryItem.itemUniqueID)) {
                this.PlayerInventory.RequestTrashMark(new int[] { InventoryItem.itemUniqueID }, false);
            }
        }
        if (this.PlayerInventory != null) {
            this.PlayerInventory.RequestItemLock(new int[] { InventoryItem.itemUniqueID }, nowLocked);
        }
        SaveLockedItems();
        NotifyListsChanged();
    }

    /// <summary>
    /// First clears the trash mark from every marked inventory item. Then it locks each unique ID
    /// above 0 that is not already locked. Only the newly locked IDs are sent to the server, as an
    /// empty array if there are none. Returns how many were newly locked, for example 3 when 10
    /// items are held and 7 were already locked.
    /// </summary>
    public int LockAllInventoryItems() {
        int lockedCount = 0;
        int[] trashed = this.PlayerInventory == null
            ? new int[0]
            : InventoryList.Where(held => this.PlayerInventory.IsTrash(held.itemUniqueID)).Select(held => held.itemUniqueID).ToArray();
        if (trashed.Length != 0) {
            this.PlayerInventory.RequestTrashMark(trashed, false);
        }
        List<int> newlyLocked = new List<int>();
        for (int i = 0; i < InventoryList.Count; i++) {
            int uid = InventoryList[i].itemUniqueID;
            if (uid > 0 && !locked_items_UID.Contains(uid)) {
                locked_items_UID.Add(uid);
                newlyLocked.Add(uid);
                lockedCount++;
            }
        }
        if (this.PlayerInventory != null) {
            this.PlayerInventory.RequestItemLock(newlyLocked.ToArray(), true);
        }
        NotifyListsChanged();
        SaveLockedItems();
        return lockedCount;
    }

    /// <summary>
    /// With server-side locks on, nothing is written locally. Otherwise the list is saved at once
    /// as comma-separated text under the same key Awake reads.
    /// </summary>
    private void SaveLockedItems() {
        if (this.PlayerInventory != null && this.PlayerInventory.LockServerOn) {
            return;
        }
        PlayerPrefs.SetString("inv_locked_items_0", string.Join(",", locked_items_UID));
        PlayerPrefs.Save();
    }

    /// <summary>
    /// The link action asks the server to mint a link code. Stale entries are pruned, then the item
    /// is stored in _pendingLinkItems with the request time, so OnItemLinkMintResult can map the
    /// reply back to this instance. Without a local player it logs a warning and sends nothing.
    /// </summary>
    private void Prepare_item_linking(ActionEntry link, InventoryItem InventoryItem) {
        link.Label = LocalizationManager.Localize("ui.linktochat");
        link.Visible = true;
        link.Run = () => {
            PlayerGeneral localPlayer = this.ObjectHelper.LocalPlayerObject != null ? this.ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>() : null;
            if (localPlayer == null) {
                Debug.LogWarning("[WARNING][" + gameObject.scene.name + "][Inventory][Prepare_item_linking] Cannot request item link — local player is null");
                return;
            }
            PrunePendingLinkItems();
            // A second request for the same item overwrites the earlier entry and resets its
            // timer.
            _pendingLinkItems[InventoryItem.itemUniqueID] = (InventoryItem, Time.time);
            localPlayer.CmdRequestItemLink(InventoryItem.itemUniqueID);
            this.ObjectHelper.NotificationHandler.UpdateLocalizedInfoTimed(() => LocalizationManager.Localize("ui.itemlink.requesting"), 1f);
            ItemDescriptionBridge.Hide();
        };
    }

    /// <summary>
    /// Handles the server reply to a link request. IDs with no pending entry, whether already
    /// answered or pruned, are logged and ignored. The pending entry is removed and
    /// LinkPendingChanged is raised even when the code is blank. Only a non-blank code is cached,
    /// and the cache is pruned before the code is added.
    /// </summary>
    public void OnItemLinkMintResult(int itemUniqueID, string code) {
        (InventoryItem item, float requestedAt) pending;
        if (!_pendingLinkItems.TryGetValue(itemUniqueID, out pending)) {
            Debug.LogWarning(string.Format("[WARNING][{0}][Inventory][OnItemLinkMintResult] No pending request found for itemUniqueID={1} (already delivered or evicted as stale)", gameObject.scene.name, itemUniqueID));
            return;
        }
        _pendingLinkItems.Remove(itemUniqueID);
        LinkPendingChanged?.Invoke();
        if (!string.IsNullOrWhiteSpace(code)) {
            PruneLinkItemCache();
            _linkItemCache[code] = (pending.item, Time.time);
        }
    }

    /// <summary>
    /// Lookup only: age is not checked here, so an entry older than the cache lifetime is still
    /// returned until the next prune.
    /// </summary>
    public bool TryGetCachedLinkItem(string code, out InventoryItem item) {
        (InventoryItem item, float cachedAt) cached;
        if (_linkItemCache.TryGetValue(code, out cached)) {
            item = cached.item;
            return true;
        }
        item = null;
        return false;
    }

    /// <summary>
    /// Collects expired keys first and removes them afterwards, because a Dictionary cannot be
    /// changed while it is being enumerated. LinkPendingChanged fires only when something was
    /// removed. Example: with requests at t=5 and t=40, pruning at t=50 drops only the first, since
    /// 45 s exceeds 30 s.
    /// </summary>
    private void PrunePendingLinkItems() {
        List<int> stale = null;
        foreach (KeyValuePair<int, (InventoryItem item, float requestedAt)> entry in _pendingLinkItems) {
            if (Time.time - entry.Value.requestedAt > PENDING_LINK_ITEM_TIMEOUT_SECONDS) {
                if (stale == null) {
                    stale = new List<int>();
                }
                stale.Add(entry.Key);
            }
        }
        if (stale == null) {
            return;
        }
        for (int i = 0; i < stale.Count; i++) {
            _pendingLinkItems.Remove(stale[i]);
        }
        LinkPendingChanged?.Invoke();
    }

    /// <summary>
    /// Same two-pass pruning for the code cache, using the 600-second lifetime; no event is raised.
    /// </summary>
    private void PruneLinkItemCache() {
        List<string> stale = null;
        foreach (KeyValuePair<string, (InventoryItem item, float cachedAt)> entry in _linkItemCache) {
            if (Time.time - entry.Value.cachedAt > LINK_ITEM_CACHE_LIFETIME_SECONDS) {
                if (stale == null) {
                    stale = new List<string>();
                }
                stale.Add(entry.Key);
            }
        }
        if (stale == null) {
            return;
        }
        for (int i = 0; i < stale.Count; i++) {
            _linkItemCache.Remove(stale[i]);
        }
    }

    /// <summary>
    /// Joins the mods with commas, so [12, 7] gives "12,7". An item with no mods gives "0".
    /// </summary>
    private static string converModsToLinkingCompatible(InventoryItem InventoryItem) {
        string mods = string.Join(",", new List<int>(InventoryItem.itemMods).ConvertAll(i => i.ToString()).ToArray());
        if (mods == string.Empty) {
            mods = "0";
        }
        return mods;
    }

    /// <summary>
    /// Builds the text "#item@id@upgrade@mods@enchants@quality#". For example, item 100 at +3 with
    /// mods 12,7, 0 enchants and quality 2 gives "#item@100@3@12,7@0@2#".
    /// </summary>
    [Obsolete("Dead as of B16b PR 2a — the #item@ grammar this produces is refused at send time. Use Prepare_item_linking (server-minted #itemref@) instead.")]
    public string ConvertItemToLinkCode(InventoryItem inventoryItem) {
        string mods = converModsToLinkingCompatible(inventoryItem);
        return "#item@" + inventoryItem.itemID.ToString() + "@" + inventoryItem.itemUpgrade.ToString() + "@" + mods + "@" + inventoryItem.enchants.ToString() + "@" + inventoryItem.quality.ToString() + "#";
    }

    /// <summary>
    /// For PK players, equipping is blocked whenever an item with the same usage is already
    /// equipped, so only empty slots can be filled. Safeguard stones and skins are exempt. A block
    /// posts the PK warning and returns true.
    /// </summary>
    private bool IsPKEquipSwapBlocked(Item item) {
        if (!this.ObjectHelper.PlayerGeneral.PlayerAccountInfo.isPlayerPK) {
            return false;
        }
        if (item.useAs == Item.UseAs.SafeGuardStone || item.useAs == Item.UseAs.SkinBody || item.useAs == Item.UseAs.SkinWeapon || item.useAs == Item.UseAs.SkinBodyV2 || item.useAs == Item.UseAs.SkinWeaponV2) {
            return false;
        }
        if (this.PlayerInventory.Inventory.EquippedList.Exists(eq => {
            Item equippedItem = this.ObjectHelper.ItemDatabase.FetchItemByID(eq.itemID);
            return equippedItem != null && equippedItem.useAs == item.useAs;
        })) {
            this.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("pkcantunequip"));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Allowed when the item's required classes include the player's current class or Any. A null
    /// PlayerStats gives false, and so does an empty required-class array, which is why
    /// UnchangedEquippedModTotals checks for an empty array before calling.
    /// </summary>
    public bool IsClassAllowed(Item item) {
        return this.PlayerStats != null
            && (Array.IndexOf(item.requiredClass, this.PlayerStats.PlayerSelectedClass_now) >= 0
                || Array.IndexOf(item.requiredClass, PlayerStats.PlayerClass.Any) >= 0);
    }

    /// <summary>
    /// On refusal, posts a warning that lists the item's classes from getItemClass.
    /// </summary>
    private bool is_class_correct(Item item) {
        if (IsClassAllowed(item)) {
            return true;
        }
        this.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => string.Format(LocalizationManager.Localize("ui.item-class.show"), getItemClass(item)));
        return false;
    }

    /// <summary>
    /// Both modes set the action context first and then open the items window.
    /// </summary>
    public void OpenInventorySellMode() {
        changeInventoryAction(itemLocation.sellingToNpc);
        ItemsWindowController.OpenFromLegacy();
    }

    public void OpenInventoryDepositMode() {
        changeInventoryAction(itemLocation.bankDeposit);
        ItemsWindowController.OpenFromLegacy();
    }

    /// <summary>
    /// Returns three preview layers: [0] body, [1] left weapon and [2] right weapon, with unused
    /// layers left null. V2 skins fill only their own layers, at scale 2. Classic skins use the
    /// item's first required class. When that class matches the player's current class, the skin
    /// not being previewed comes from the player's animator; otherwise "-1" is requested. Wizards
    /// get no left-weapon layer.
    /// </summary>
    public SkinLayer[] ReadSkinLayers(Item item) {
        SkinLayer[] layers = new SkinLayer[3];
        list_of_resourcesDB resources = this.ObjectHelper.list_of_resourcesDB;
        if (item.useAs == Item.UseAs.SkinBodyV2) {
            layers[0] = PreviewLayer(resources.get_player_skins_v2_body(item.ItemID.ToString()), 2f);
            return layers;
        }
        if (item.useAs == Item.UseAs.SkinWeaponV2) {
            layers[1] = PreviewLayer(resources.get_player_skins_v2_weapon_l(item.ItemID.ToString()), 2f);
            layers[2] = PreviewLayer(resources.get_player_skins_v2_weapon_r(item.ItemID.ToString()), 2f);
            return layers;
        }
        PlayerStats.PlayerClass skinClass = item.requiredClass[0];
        PlayerAnimatorC animator = this.PlayerStats != null && skinClass.ToString() == this.PlayerStats.PlayerSelectedClass && this.ObjectHelper.LocalPlayerObject != null
            ? this.ObjectHelper.LocalPlayerObject.GetComponent<PlayerAnimatorC>()
            : null;
        string armorSkin = item.useAs == Item.UseAs.SkinBody ? item.ItemID.ToString() : animator != null ? animator.PlayerArmorSkin.ToString() : "-1";
        string weaponSkin = item.useAs == Item.UseAs.SkinWeapon ? item.ItemID.ToString() : animator != null ? animator.PlayerWeaponSkin.ToString() : "-1";
        layers[0] = PreviewLayer(resources.get_player_skins_armor(armorSkin, skinClass), 1f);
        if (skinClass != PlayerStats.PlayerClass.Wizard) {
            layers[1] = PreviewLayer(resources.get_player_skins_weapon_L(weaponSkin, skinClass), 1f);
        }
        layers[2] = PreviewLayer(resources.get_player_skins_weapon_R(weaponSkin, skinClass), 1f);
        return layers;
    }

    /// <summary>
    /// Uses the second sprite of the set as the preview frame, so the set needs at least two
    /// sprites. Otherwise the layer has no sprite and its flag is false.
    /// </summary>
    private static SkinLayer PreviewLayer(Sprite[] sprites, float scale) {
        Sprite sprite = sprites != null && sprites.Length > 1 ? sprites[1] : null;
        return new SkinLayer(sprite, Vector2.one * scale, sprite != null);
    }

    /// <summary>
    /// Opens the trade post on the sell tab when tradepost_v1 is on. _trigger_update_boards opens
    /// the buy tab, and only when open_close is true.
    /// </summary>
    public void populateBoardsInventory() {
        if (this.ObjectHelper?.PlayerGeneral?.FeatureOn("tradepost_v1") == true) {
            TradePostController.TryOpen(this.ObjectHelper, TradeTab.Sell);
        }
    }

    public void _trigger_update_boards(bool open_close) {
        if (open_close && this.ObjectHelper?.PlayerGeneral?.FeatureOn("tradepost_v1") == true) {
            TradePostController.TryOpen(this.ObjectHelper, TradeTab.Buy);
        }
    }

    /// <summary>
    /// Each mod is paired with its temper multiplier and tier before the list is sorted by mod ID,
    /// so a tier stays with the mod that held one of the first three positions. A null item or null
    /// mods give an empty list. A season of 0 or less yields no token, so every pair gets tier 0.
    /// </summary>
    private List<ModTemperPair> BuildSortedModTemperPairs(InventoryItem item, int currentSeason) {
        List<ModTemperPair> pairs = new List<ModTemperPair>();
        if (item == null || item.itemMods == null) {
            return pairs;
        }
        SeasonalItemToken token = ResolveDisplayTemperToken(item.meta_data, currentSeason);
        for (int i = 0; i < item.itemMods.Count; i++) {
            int tier = token != null && i < 3 ? token.tiers[i] : 0;
            pairs.Add(new ModTemperPair(item.itemMods[i], TemperTiers.MultiplierFor(tier), tier));
        }
        pairs.Sort((a, b) => a.modId.CompareTo(b.modId));
        return pairs;
    }

    /// <summary>
    /// Null when orb_loop_v1 is off, and CappedCompareModValue then counts PvP mods as 0. Otherwise
    /// it sums the visible PvP mod values over the other equipped items.
    /// </summary>
    internal Dictionary<int, float> UnchangedPvpModTotals(InventoryItem replaced, int season) {
        if (!OrbRewardFeatureState.IsEnabled("orb_loop_v1")) {
            return null;
        }
        return UnchangedEquippedModTotals(replaced, season, mod => PvpItemMods.IsMod(mod) && !OrbRewardRules.IsModHidden(mod), null, null);
    }

    /// <summary>
    /// Gathers the cap inputs for a comparison: PvP totals from the other equipped items, totals of
    /// display-capped mods on items that stay equipped, and capped set-bonus totals with the
    /// replaced item and with the added item. The kept-ID list from the second pass feeds both set
    /// totals. Without PlayerStats the two set maps stay empty.
    /// </summary>
    internal CompareCaps CappedCompareCaps(InventoryItem replaced, InventoryItem added, int season) {
        CompareCaps caps = new CompareCaps {
            Pvp = UnchangedPvpModTotals(replaced, season),
            KeptRolls = new Dictionary<int, float>(),
            EquippedSets = new Dictionary<int, float>(),
            SelectedSets = new Dictionary<int, float>(),
        };
        List<int> keptIds = new List<int>();
        UnchangedEquippedModTotals(replaced, season, ArmoryModTextHelper.IsDisplayCapped, caps.KeptRolls, keptIds);
        if (this.PlayerStats == null) {
            return caps;
        }
        caps.EquippedSets = SetBonusCappedModTotals(keptIds, replaced != null ? replaced.itemID : 0, this.PlayerStats.PlayerSelectedClass_now);
        caps.SelectedSets = SetBonusCappedModTotals(keptIds, added != null ? added.itemID : 0, this.PlayerStats.PlayerSelectedClass_now);
        return caps;
    }

    /// <summary>
    /// Only these two set-bonus stat names map to mod IDs whose totals are capped. Any other name
    /// returns 0, which callers skip.
    /// </summary>
    private static int CappedSetBonusMod(string stat) {
        switch (stat) {
            case "HP_ON_KILL":
                return 14;
            case "MP_ON_KILL":
                return 15;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Asks LevelHundredSets.Resolve which sets are active for the kept items plus the added item
    /// (an ID of 0 adds nothing) and keeps only the capped stats. The input list is copied, so the
    /// caller's list is unchanged. Example: a set total of HP_ON_KILL 5 gives {14: 5}.
    /// </summary>
    internal static Dictionary<int, float> SetBonusCappedModTotals(List<int> equippedIds, int addedItemId, PlayerStats.PlayerClass playerClass) {
        Dictionary<int, float> totals = new Dictionary<int, float>();
        List<int> ids = equippedIds != null ? new List<int>(equippedIds) : new List<int>();
        if (addedItemId != 0) {
            ids.Add(addedItemId);
        }
        List<LevelHundredSets.Active> activeSets = LevelHundredSets.Resolve(ids);
        if (activeSets.Count == 0) {
            return totals;
        }
        Dictionary<string, float> statTotals = new Dictionary<string, float>();
        float unused;
        LevelHundredSets.Sum(activeSets, playerClass, statTotals, out unused);
        foreach (KeyValuePair<string, float> stat in statTotals) {
            int mod = CappedSetBonusMod(stat.Key);
            if (mod != 0) {
                totals[mod] = stat.Value;
            }
        }
        return totals;
    }

    /// <summary>
    /// Walks EquippedList and skips null entries and the replaced instance. It also skips items
    /// whose definition is absent, that are not a quality gear slot, that are unavailable by
    /// expiry, that the player's class cannot use, or that need more rebirths than the player has.
    /// Every remaining item ID goes into keptIds even when the item has no wanted mod. Wanted mods
    /// are summed by ID with their temper tier, so two items giving 3 each total 6.
    /// </summary>
    private Dictionary<int, float> UnchangedEquippedModTotals(InventoryItem replaced, int season, Func<int, bool> wantsMod, Dictionary<int, float> into = null, List<int> keptIds = null) {
        Dictionary<int, float> totals = into ?? new Dictionary<int, float>();
        if (EquippedList == null || this.PlayerStats == null) {
            return totals;
        }
        foreach (InventoryItem equipped in EquippedList) {
            // ReferenceEquals means a different object with identical data is still counted.
            if (equipped == null || ReferenceEquals(equipped, replaced)) {
                continue;
            }
            Item definition = this.ObjectHelper.ItemDatabase.FetchItemByID(equipped.itemID);
            if (definition == null || !Item.IsQualityGearSlot(definition.useAs) || ItemExpiry.IsUnavailable(definition, equipped.meta_data)) {
                continue;
            }
            bool hasClassRequirement = definition.requiredClass != null && definition.requiredClass.Length != 0;
            if (hasClassRequirement && !IsClassAllowed(definition)) {
                continue;
            }
            if (TierRewardRules.RebirthRequiredToEquip(definition, equipped.quality) > this.PlayerStats.Total_rebirths) {
                continue;
            }
            keptIds?.Add(equipped.itemID);
            if (equipped.itemMods == null || !equipped.itemMods.Exists(mod => wantsMod(mod))) {
                continue;
            }
            SeasonalItemToken token = ResolveDisplayTemperToken(equipped.meta_data, season);
            for (int i = 0; i < equipped.itemMods.Count; i++) {
                int mod = equipped.itemMods[i];
                if (!wantsMod(mod)) {
                    continue;
                }
                int tier = token != null && i < 3 ? token.tiers[i] : 0;
                float value;
                if (ItemModDefinitions.ResolveFinalValue(mod, definition.ItemLevel, equipped.quality, tier, out value)) {
                    float existing;
                    totals.TryGetValue(mod, out existing);
                    totals[mod] = existing + value;
                }
            }
        }
        return totals;
    }

    /// <summary>
    /// Non-PvP mods pass through unchanged, and with no PvP totals the value is 0. Otherwise the
    /// slot value is added to the other items' total and clamped to [0, cap]. Example: with cap 10,
    /// others 7 and slot 5 the result is 10, so the slot adds only 3 over the 7 already held.
    /// </summary>
    internal static float CappedCompareModValue(int mod, float slotValue, Dictionary<int, float> unchanged) {
        if (!PvpItemMods.IsMod(mod)) {
            return slotValue;
        }
        if (unchanged == null) {
            return 0f;
        }
        float others;
        unchanged.TryGetValue(mod, out others);
        return Mathf.Clamp(others + slotValue, 0f, PvpItemMods.Cap(mod));
    }

    /// <summary>
    /// PvP mods use the PvP totals. Other display-capped mods are capped together with the kept
    /// rolls and the set totals for the side being scored: selected for the new item, equipped for
    /// the current one. Uncapped mods pass through.
    /// </summary>
    internal static float CappedCompareValue(int mod, float slotValue, CompareCaps caps, bool selected) {
        if (PvpItemMods.IsMod(mod)) {
            return CappedCompareModValue(mod, slotValue, caps?.Pvp);
        }
        if (!ArmoryModTextHelper.IsDisplayCapped(mod)) {
            return slotValue;
        }
        return ArmoryModTextHelper.CappedForComparison(mod, slotValue, caps?.OtherTotal(mod, selected) ?? 0f);
    }

    /// <summary>
    /// Merges duplicate mods into one total per ID, keeping first-seen order and counting
    /// occurrences; a merged total loses its single tier. If more than one boss jewelry mod
    /// appears, all boss jewelry totals become 0. Each total is then capped for display. Example:
    /// two copies worth 4 and 6 give total 10, count 2 and singleTier 0.
    /// </summary>
    private List<ModTotal> SumModTotals(List<ModTemperPair> pairs, int itemLevel, int quality, bool negativeMod, bool doubleMod) {
        List<ModTotal> totals = new List<ModTotal>();
        Dictionary<int, ModTotal> byMod = new Dictionary<int, ModTotal>();
        int bossJewelryMods = 0;
        for (int i = 0; i < pairs.Count; i++) {
            ModTemperPair pair = pairs[i];
            if (BossJewelry.IsMod(pair.modId)) {
                bossJewelryMods++;
            }
            modDescriptions description = getModsDescriptions(pair.modId, itemLevel, quality, negativeMod, doubleMod, pair.multiplier);
            if (description == null) {
                continue;
            }
            ModTotal existing;
            if (byMod.TryGetValue(pair.modId, out existing)) {
                existing.total += description.value;
                existing.count++;
                existing.singleTier = 0;
            } else {
                ModTotal total = new ModTotal(pair.modId, description.description, description.value, pair.tier);
                byMod[pair.modId] = total;
                totals.Add(total);
            }
        }
        for (int i = 0; i < totals.Count; i++) {
            ModTotal total = totals[i];
            if (bossJewelryMods > 1 && BossJewelry.IsMod(total.modId)) {
                total.total = 0f;
            }
            total.total = ArmoryModTextHelper.CappedForDisplay(total.modId, total.total);
        }
        return totals;
    }

    /// <summary>
    /// Tempered lines use the tier colour and others the named colour. The sign is prepended, and
    /// the value is printed with up to two decimals.
    /// </summary>
    private static string BuildTierTintedCompareLine(float value, string description, int tier, string untemperedColorName, string directionSign) {
        string color = tier > 0 ? "#" + ArmoryColorHelper.GetTemperTierColorHex(tier) : untemperedColorName;
        return "<color=" + color + ">" + directionSign + value.ToString("0.##") + description + "</color>\n";
    }

    /// <summary>
    /// Produces the coloured stat and mod differences for equipping new_item, against the first
    /// item in EquippedList with the same usage. When such an item exists, stat differences come
    /// first, then mod deltas for the new item's mods, then mods found only on the current item as
    /// losses. Without one, every stat and mod is a gain. Elemental differences are appended. A
    /// localized fallback is returned when nothing differs, and the season defaults to
    /// ResolveDisplaySeason.
    /// </summary>
    public string CompareStats(InventoryItem new_item, int? resolvedSeason = null) {
        string result = string.Empty;
        float difference = 0f;
        string color = "<color=green>+";
        int season = resolvedSeason.HasValue ? resolvedSeason.Value : ResolveDisplaySeason();
        List<ModTemperPair> newPairs = BuildSortedModTemperPairs(new_item, season);
        bool negativeMod = false;
        bool doubleMod = false;
        Item newItem = this.ObjectHelper.ItemDatabase.FetchItemByID(new_item.itemID);
        InventoryItem equipped = FetchItemWithUseAs(newItem.useAs, EquippedList);
        CompareCaps caps = CappedCompareCaps(equipped, new_item, season);
        if (equipped != null) {
            Item equippedItem = this.ObjectHelper.ItemDatabase.FetchItemByID(equipped.itemID);
            List<ModTemperPair> equippedPairs = BuildSortedModTemperPairs(equipped, season);
            for (int stat = 0; stat < newItem.ItemStats.Length; stat++) {
                // Stats are compared index by index over the new item's stat array, so the
                // equipped item's array must be at least as long. Example: resolved 13 against 10
                // shows a green "+3 <name>", and 8 against 10 shows a red "-2".
                difference = getResolvedItemStat(newItem.ItemStats[stat], new_item.itemUpgrade, new_item.quality, stat)
                    - getResolvedItemStat(equippedItem.ItemStats[stat], equipped.itemUpgrade, equipped.quality, stat);
                if (difference != 0f) {
                    color = difference < 0f ? "<color=red>" : "<color=green>+";
                    result += color + difference.ToString() + " " + LocalizationManager.Localize(string.Format("generic.stats.{0}", stat)) + "</color>\n";
                }
            }
            List<ModTotal> newTotals = SumModTotals(newPairs, newItem.ItemLevel, new_item.quality, negativeMod, doubleMod);
            List<ModTotal> equippedTotals = SumModTotals(equippedPairs, equippedItem.ItemLevel, equipped.quality, negativeMod, doubleMod);
            Dictionary<int, ModTotal> equippedByMod = new Dictionary<int, ModTotal>();
            for (int i = 0; i < equippedTotals.Count; i++) {
                equippedByMod[equippedTotals[i].modId] = equippedTotals[i];
            }
            HashSet<int> seenMods = new HashSet<int>();
            for (int i = 0; i < newTotals.Count; i++) {
                ModTotal added = newTotals[i];
                seenMods.Add(added.modId);
                ModTotal current;
                equippedByMod.TryGetValue(added.modId, out current);
                // Both sides go through the same caps: the new total against the selected-side set
                // bonuses and the current total against the equipped-side ones. Deltas smaller
                // than 0.005 in magnitude count as no change.
                float delta = CappedCompareValue(added.modId, added.total, caps, true) - CappedCompareValue(added.modId, current != null ? current.total : 0f, caps, false);
                if (Mathf.Abs(delta) < 0.005f) {
                    continue;
                }
                // A mod that is new to the slot and appears once is tinted by its temper tier.
                // Otherwise the line is plain green or red, depending on the delta's sign.
                if (current == null && added.count == 1) {
                    result += BuildTierTintedCompareLine(delta, added.description, added.singleTier, "green", "+");
                } else {
                    color = delta < 0f ? "<color=red>" : "<color=green>+";
                    result = result + color + delta.ToString("0.##") + added.description + "</color>\n";
                }
            }
            for (int i = 0; i < equippedTotals.Count; i++) {
                ModTotal removed = equippedTotals[i];
                if (seenMods.Contains(removed.modId)) {
                    continue;
                }
                // For mods found only on the current item the delta is the amount lost, printed
                // after a leading "-".
                float delta = CappedCompareValue(removed.modId, removed.total, caps, false) - CappedCompareValue(removed.modId, 0f, caps, true);
                if (Mathf.Abs(delta) < 0.005f) {
                    continue;
                }
                if (removed.count == 1) {
                    result += BuildTierTintedCompareLine(delta, removed.description, removed.singleTier, "red", "-");
                } else {
                    result = result + "<color=red>-" + delta.ToString("0.##") + removed.description + "</color>\n";
                }
            }
        } else {
            for (int stat = 0; stat < newItem.ItemStats.Length; stat++) {
                difference = getResolvedItemStat(newItem.ItemStats[stat], new_item.itemUpgrade, new_item.quality, stat);
                if (difference != 0f) {
                    result += color + difference.ToString() + " " + LocalizationManager.Localize(string.Format("generic.stats.{0}", stat)) + "</color>\n";
                }
            }
            List<ModTotal> newTotals = SumModTotals(newPairs, newItem.ItemLevel, new_item.quality, negativeMod, doubleMod);
            for (int i = 0; i < newTotals.Count; i++) {
                ModTotal added = newTotals[i];
                float delta = CappedCompareValue(added.modId, added.total, caps, true) - CappedCompareValue(added.modId, 0f, caps, false);
                if (Mathf.Abs(delta) < 0.005f) {
                    continue;
                }
                if (added.count == 1) {
                    result += BuildTierTintedCompareLine(delta, added.description, added.singleTier, "green", "+");
                } else {
                    result = result + "<color=green>+" + delta.ToString("0.##") + added.description + "</color>\n";
                }
            }
        }
        // Elemental totals are compared after the stat and mod lines in both branches, so they
        // appear even when nothing is equipped in that slot.
        float[] newElements = ItemElementalDisplay.Totals(ItemElementalDisplay.Resolve(newItem, new_item, season, this.ObjectHelper));
        float[] equippedElements = ItemElementalDisplay.Totals(ItemElementalDisplay.Resolve(equipped != null ? this.ObjectHelper.ItemDatabase.FetchItemByID(equipped.itemID) : null, equipped, season, this.ObjectHelper));
        result += ItemElementalDisplay.Compare(newElements, equippedElements);
        if (!string.IsNullOrEmpty(result)) {
            return result;
        }
        return LocalizationManager.Localize("generic.legacy.1");
    }

    /// <summary>
    /// Returns the first item in the list whose definition has the given usage, or null. Items
    /// without a definition are skipped.
    /// </summary>
    public InventoryItem FetchItemWithUseAs(Item.UseAs useAs, List<InventoryItem> List) {
        for (int i = 0; i < List.Count; i++) {
            if (this.ObjectHelper?.ItemDatabase?.FetchItemByID(List[i].itemID)?.useAs == useAs) {
                return List[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Linear search by unique ID; returns null when the ID is absent.
    /// </summary>
    public InventoryItem FetchItemInListBy_UID(int itemUID, List<InventoryItem> List) {
        for (int i = 0; i < List.Count; i++) {
            if (List[i].itemUniqueID == itemUID) {
                return List[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Positions of every occurrence of the mod. For example, mods [5, 9, 5] and mod 5 give [0, 2].
    /// </summary>
    public List<int> FetchSameModsIndex(int mod, InventoryItem item) {
        List<int> indexes = new List<int>();
        for (int i = 0; i < item.itemMods.Count; i++) {
            if (item.itemMods[i] == mod) {
                indexes.Add(i);
            }
        }
        return indexes;
    }

    /// <summary>
    /// Keeps the list's order rather than the order of the ID list, and ignores IDs with no match.
    /// </summary>
    public List<InventoryItem> FetchItemsInListBy_UIDs(List<int> itemUID, List<InventoryItem> List) {
        List<InventoryItem> found = new List<InventoryItem>();
        for (int i = 0; i < List.Count; i++) {
            if (itemUID.Contains(List[i].itemUniqueID)) {
                found.Add(List[i]);
            }
        }
        return found;
    }

    /// <summary>
    /// Leaves the vendor view except in buyback. Enchant transfer and upgrade open their panel and
    /// return without sorting. Otherwise the list is sorted by rarity, then item level, then item
    /// ID, all descending, and only buyback uses the result.
    /// </summary>
    public void populateEnchantTransferBag(List<InventoryItem> sorted_list, itemLocation action, int slots_amount) {
        if (action != itemLocation.buyback) {
            NpcVendorController.Leave(this.ObjectHelper);
        }
        if (action == itemLocation.enchant_transfer || action == itemLocation.item_upgrade) {
            bool isUpgrade = action == itemLocation.item_upgrade;
            EnchantUpgradePanelController.Open(this.ObjectHelper, isUpgrade);
            return;
        }
        sorted_list = sorted_list
            .OrderByDescending(items => getItemRarity(items.itemUpgrade, items.itemMods.Count, items.itemID))
            .ThenByDescending(items => this.ObjectHelper.ItemDatabase.FetchItemByID(items.itemID).ItemLevel)
            .ThenByDescending(items => items.itemID)
            .ToList();
        if (action == itemLocation.buyback) {
            NpcVendorController.OpenBuyback(this.ObjectHelper, sorted_list);
        }
    }

    /// <summary>
    /// Decides which items may enter a modification context. Enchant transfer takes unlocked gear
    /// and potions. Upgrades take the same plus upgrade stones, excluding retired jewels. Buyback
    /// takes everything, and any other context takes nothing.
    /// </summary>
    public bool items_allowed(itemLocation action, Item item, InventoryItem InventoryItem) {
        switch (action) {
            case itemLocation.enchant_transfer:
                if (!locked_items_UID.Contains(InventoryItem.itemUniqueID)) {
                    if (item.useAs == Item.UseAs.RightHand || item.useAs == Item.UseAs.LeftHand || item.useAs == Item.UseAs.Helmet || item.useAs == Item.UseAs.Belt || item.useAs == Item.UseAs.Chest || item.useAs == Item.UseAs.Gloves || item.useAs == Item.UseAs.Pants || item.useAs == Item.UseAs.Boots || item.useAs == Item.UseAs.Neck || item.useAs == Item.UseAs.Ring || item.useAs == Item.UseAs.HPPotion || item.useAs == Item.UseAs.MPPotion) {
                        return true;
                    }
                }
                break;
            case itemLocation.item_upgrade:
                if (craftingRecipesDatabase.IsRetiredJewel(item.ItemID)) {
                    return false;
                }
                if (!locked_items_UID.Contains(InventoryItem.itemUniqueID)) {
                    if (item.useAs == Item.UseAs.RightHand || item.useAs == Item.UseAs.LeftHand || item.useAs == Item.UseAs.Helmet || item.useAs == Item.UseAs.Belt || item.useAs == Item.UseAs.Chest || item.useAs == Item.UseAs.Gloves || item.useAs == Item.UseAs.Pants || item.useAs == Item.UseAs.Boots || item.useAs == Item.UseAs.Neck || item.useAs == Item.UseAs.Ring || item.useAs == Item.UseAs.HPPotion || item.useAs == Item.UseAs.MPPotion || item.useAs == Item.UseAs.UpgradeStone) {
                        return true;
                    }
                }
                break;
            case itemLocation.buyback:
                return true;
            default:
                return false;
        }
        return false;
    }

    /// <summary>
    /// Coroutine run after the server's enchant-transfer reply. It waits half a second and treats
    /// uid -1 as "nothing happened". Otherwise it plays success or fail feedback, reports the
    /// result to the panel, empties the local inventory and starts a delayed redraw.
    /// </summary>
    public IEnumerator enchant_trasnfer_reply(bool success, int item_uid) {
        yield return new WaitForSeconds(0.5f);
        if (item_uid == -1) {
            EnchantUpgradePanelController.NothingHappened(this.ObjectHelper);
            yield break;
        }
        if (success) {
            this.ObjectHelper.NotificationHandler.UpdateLocalizedInfo(() => LocalizationManager.Localize("ui.success.success"));
            this.ObjectHelper.trigger_SFX_UI("enchant_success");
        } else {
            this.ObjectHelper.trigger_SFX_UI("enchant_fail");
            this.ObjectHelper.NotificationHandler.UpdateLocalizedInfo(() => LocalizationManager.Localize("ui.ench-trans.result.fail"));
        }
        EnchantUpgradePanelController.Result(this.ObjectHelper, false, success, item_uid);
        this.PlayerInventory.EmptyInventory();
        StartCoroutine(this.PlayerInventory.delayed_itemDraw());
    }

    /// <summary>
    /// Same flow for item upgrades, without the -1 case.
    /// </summary>
    public IEnumerator item_upgrade_reply(bool success, int item_uid) {
        yield return new WaitForSeconds(0.5f);
        if (success) {
            this.ObjectHelper.NotificationHandler.UpdateLocalizedInfo(() => LocalizationManager.Localize("ui.success.success"));
            this.ObjectHelper.trigger_SFX_UI("item_upgrade_success");
        } else {
            this.ObjectHelper.NotificationHandler.UpdateLocalizedInfo(() => LocalizationManager.Localize("ui.upgrade.failed"));
            this.ObjectHelper.trigger_SFX_UI("item_upgrade_fail");
        }
        EnchantUpgradePanelController.Result(this.ObjectHelper, true, success, item_uid);
        this.PlayerInventory.EmptyInventory();
        StartCoroutine(this.PlayerInventory.delayed_itemDraw());
    }

    /// <summary>
    /// Materials are drawn by listeners of ListsChanged, so this method only raises the event.
    /// </summary>
    public void draw_materials_v2() {
        NotifyListsChanged();
    }

    /// <summary>
    /// With a remote sale percentage of 0 the item sells at once. Otherwise a confirmation shows
    /// the price at that percentage plus an optional note, and the text is built when it is
    /// displayed. The sale callback re-checks the lock, then sends the sell command. A missing
    /// price is passed to the format as null.
    /// </summary>
    private void ConfirmSingleNpcSale(Item item, InventoryItem instance) {
        Action sell = () => {
            if (locked_items_UID.Contains(instance.itemUniqueID)) {
                return;
            }
            ItemDescriptionBridge.Hide();
            this.ObjectHelper.tutorialPopup?.NoteHarbourSignal(TutorialPopupController.HarbourSignal.SaleSent, null, -1);
            this.PlayerInventory.CmdInvActions(instance.itemUniqueID, "sell", -1);
            this.ObjectHelper.trigger_SFX_UI("sell");
        };
        if (this.ObjectHelper.RemoteNpcSalePercent() == 0) {
            sell();
            return;
        }
        this.ObjectHelper.ShowBuyConfirmation(() => {
            int percent = this.ObjectHelper.RemoteNpcSalePercent();
            int? price = ObjectHelper.NpcSalePrice(item, instance, percent);
            string text = CollectionText.Format("ui.vendor.sale.confirm_one", "Sell for {0} gold?", new object[] { price.HasValue ? price.Value.ToString("N0") : null });
            string note = ObjectHelper.RemoteNpcSaleNote(percent);
            if (note != null) {
                return text + "\n" + note;
            }
            return text;
        }, sell);
    }

    /// <summary>
    /// Only mode 0 is supported: it returns how many items a mass sale would include. Other modes
    /// return 0.
    /// </summary>
    public int pre_mass_sell(int mode) {
        if (mode != 0) {
            return 0;
        }
        return GetMassSellItems().Count;
    }

    /// <summary>
    /// Mass-sell candidates are unupgraded, unenchanted, unlocked equipment below the user's
    /// quality threshold, excluding rings, necklaces and items the vendor refuses. A threshold of 0
    /// or less, or no user config, returns nothing. The list is built from the end, so it is in
    /// reverse bag order. Example: a threshold of 3 includes only quality 0–2 items.
    /// </summary>
    public List<InventoryItem> GetMassSellItems() {
        List<InventoryItem> items = new List<InventoryItem>();
        int qualityLimit = this.ObjectHelper.UserConfigs != null ? this.ObjectHelper.UserConfigs.quality_sell_under : 0;
        if (qualityLimit <= 0) {
            return items;
        }
        for (int i = InventoryList.Count - 1; i >= 0; i--) {
            InventoryItem held = InventoryList[i];
            if (held.itemUpgrade == 0 && held.enchants <= 0 && held.quality < qualityLimit && !locked_items_UID.Contains(held.itemUniqueID)) {
                Item definition = this.ObjectHelper.ItemDatabase.FetchItemByID(held.itemID);
                if (definition != null && TierRewardRules.IsEquipment(definition.useAs) && definition.useAs != Item.UseAs.Ring && definition.useAs != Item.UseAs.Neck && !definition.VendorRefuses) {
                    items.Add(held);
                }
            }
        }
        return items;
    }

    /// <summary>
    /// All unlocked HP and MP potions that the vendor accepts, in reverse bag order. Returns an
    /// empty list when the item database is absent.
    /// </summary>
    public List<InventoryItem> GetPotionSellItems() {
        List<InventoryItem> items = new List<InventoryItem>();
        if (this.ObjectHelper.ItemDatabase == null) {
            return items;
        }
        for (int i = InventoryList.Count - 1; i >= 0; i--) {
            InventoryItem held = InventoryList[i];
            if (held == null || locked_items_UID.Contains(held.itemUniqueID)) {
                continue;
            }
            Item definition = this.ObjectHelper.ItemDatabase.FetchItemByID(held.itemID);
            if (definition != null && (definition.useAs == Item.UseAs.HPPotion || definition.useAs == Item.UseAs.MPPotion) && !definition.VendorRefuses) {
                items.Add(held);
            }
        }
        return items;
    }

    /// <summary>
    /// Definitions and the sorted distinct usage kinds are captured now. The text is built only
    /// when the returned function runs, so the sale percentage is current. With percent 0 no price
    /// is shown. Otherwise prices are summed as a long, with missing prices counting as 0. The
    /// kept-items note always ends the text.
    /// </summary>
    public Func<string> MassSellConfirmation(IReadOnlyList<InventoryItem> items) {
        Item[] definitions = items.Select(item => this.ObjectHelper.ItemDatabase.FetchItemByID(item.itemID)).ToArray();
        Item.UseAs[] kinds = definitions.Select(item => item.useAs).Distinct().OrderBy(kind => kind).ToArray();
        return () => {
            int percent = this.ObjectHelper.RemoteNpcSalePercent();
            string kindList = string.Join(", ", kinds.Select(kind => CollectionText.Localize("item.useas." + kind.ToString().ToLowerInvariant(), kind.ToString())));
            int qualityLimit = this.ObjectHelper.UserConfigs != null ? this.ObjectHelper.UserConfigs.quality_sell_under : 0;
            string kept = "\n\n" + CollectionText.Format(MassSellKeptKey, MassSellKeptText, new object[] { qualityLimit });
            if (percent == 0) {
                return CollectionText.Format("ui.vendor.sale.confirm", "Sell {0} eligible items from your inventory?", new object[] { items.Count }) + "\n" + kindList + kept;
            }
            long total = 0L;
            for (int i = 0; i < items.Count; i++) {
                total += ObjectHelper.NpcSalePrice(definitions[i], items[i], percent).GetValueOrDefault();
            }
            return CollectionText.Format("ui.items.trash.sell.confirm", "Sell {0} items for {1} gold?", new object[] { items.Count, total.ToString("N0") }) + "\n" + kindList + "\n" + ObjectHelper.RemoteNpcSaleNote(percent) + kept;
        };
    }

    /// <summary>
    /// Sells only items that were confirmed and still qualify at the moment of the call.
    /// </summary>
    public void MassSell(IReadOnlyList<InventoryItem> confirmedItems) {
        MassSell(confirmedItems, GetMassSellItems());
    }

    public void MassSellPotions(IReadOnlyList<InventoryItem> confirmedItems) {
        MassSell(confirmedItems, GetPotionSellItems());
    }

    public Func<string> PotionSellConfirmation(IReadOnlyList<InventoryItem> items) {
        Item[] definitions = items.Select(item => this.ObjectHelper.ItemDatabase.FetchItemByID(item.itemID)).ToArray();
        return () => {
            int percent = this.ObjectHelper.RemoteNpcSalePercent();
            long total = 0L;
            for (int i = 0; i < items.Count; i++) {
                total += ObjectHelper.NpcSalePrice(definitions[i], items[i], percent).GetValueOrDefault();
            }
            return CollectionText.Format(PotionSellConfirmKey, PotionSellConfirmText, new object[] { items.Count, total.ToString("N0") });
        };
    }

    /// <summary>
    /// Intersects the confirmed items with a fresh selection by unique ID, so items locked or
    /// changed since confirmation are left out. Sold items are removed from InventoryList before
    /// the server command is sent. An empty result warns and sends nothing.
    /// </summary>
    private void MassSell(IReadOnlyList<InventoryItem> confirmedItems, List<InventoryItem> selection) {
        HashSet<int> confirmedIds = new HashSet<int>(confirmedItems.Select(item => item.itemUniqueID));
        int[] sellIds = selection.Select(item => item.itemUniqueID).Where(confirmedIds.Contains).ToArray();
        if (sellIds.Length == 0) {
            this.ObjectHelper.NotificationHandler?.UpdateLocalizedWarnings(() => CollectionText.Localize("server.mass.sell.none", "No items to sell"));
            return;
        }
        this.ObjectHelper.tutorialPopup?.NoteHarbourSignal(TutorialPopupController.HarbourSignal.MassSaleSent, null, sellIds.Length);
        InventoryList.RemoveAll(item => sellIds.Contains(item.itemUniqueID));
        this.PlayerInventory.CmdInvMassSell(sellIds);
    }

    /// <summary>
    /// Uses the local player's current season for the bind check.
    /// </summary>
    public static bool IsItemTradeableByQuality(InventoryItem inventoryItem, Item itemData) {
        return IsItemTradeableByQuality(inventoryItem, itemData, ResolveCurrentSeasonForBindCheck());
    }

    /// <summary>
    /// Not tradeable when a seasonal token binds the item for this season, or when its ID is parked
    /// or hidden. Otherwise it is tradeable only if its restrictions include tradeable.
    /// </summary>
    public static bool IsItemTradeableByQuality(InventoryItem inventoryItem, Item itemData, int currentSeason) {
        if (SeasonalItemTokenReader.IsBound(inventoryItem, currentSeason)) {
            return false;
        }
        if (PvpEquipment.IsParked(itemData.ItemID) || OrbRewardRules.IsHidden(itemData.ItemID)) {
            return false;
        }
        return itemData.restrictions.Contains(Item.Restrictions.tradeable);
    }

    public static bool IsItemBoundBySeasonOrQuality(InventoryItem inventoryItem, int currentSeason) {
        return SeasonalItemTokenReader.IsBound(inventoryItem, currentSeason);
    }

    /// <summary>
    /// Returns the local player's current season, or 0 when no local player is found. A season of 0
    /// also makes ResolveDisplayTemperToken return null.
    /// </summary>
    public static int ResolveCurrentSeasonForBindCheck() {
        PlayerGeneral localPlayer = ArmoryIconHelper.FindLocalPlayer(ObjectHelper.Current);
        if (localPlayer == null) {
            if (!hasLoggedSeasonResolutionFailure) {
                hasLoggedSeasonResolutionFailure = true;
                Debug.LogWarning("[WARNING][" + SceneManager.GetActiveScene().name + "][Inventory][ResolveCurrentSeasonForBindCheck] Local player could not be resolved -- season for the bound-token gate falls back to 0 (fail-closed: every bound:1 token now reads as bound regardless of its season).");
            }
            return 0;
        }
        return localPlayer.seasonalCurrentSeason;
    }

    /// <summary>
    /// The residue is the sum of temper tiers in a token readable for the current season, and the
    /// result is true only when that sum is at least 1. For example, tiers [2, 1, 0] give 3.
    /// </summary>
    public static bool TryGetB22SalvageResidueAmount(InventoryItem inventoryItem, out int residueAmount) {
        residueAmount = 0;
        if (inventoryItem == null) {
            return false;
        }
        int season = ResolveCurrentSeasonForBindCheck();
        SeasonalItemToken token;
        if (!SeasonalItemTokenReader.TryParseTemper(inventoryItem.meta_data, season, out token)) {
            return false;
        }
        residueAmount = SeasonalItemTokenReader.TierSum(token);
        return residueAmount >= 1;
    }

    /// <summary>
    /// For retired jewel items with a shard mapping, reports how many shards (0 or 1) can still be
    /// taken under the material cap, and returns true when none can. Example: with a cap of 50 and
    /// 49 held, accepted is 1 and the result is false; with 50 held, accepted is 0 and the result
    /// is true. Other items return false with accepted set to 1.
    /// </summary>
    public static bool RetiredJewelShardCapped(int itemID, List<material> materials, out int accepted) {
        material.material_translation shard;
        accepted = 1;
        switch (itemID) {
            case 3300:
                shard = material.material_translation.shard_jw_a;
                break;
            case 3301:
                shard = material.material_translation.shard_jw_b;
                break;
            case 3302:
                shard = material.material_translation.shard_jw_c;
                break;
            case 3350:
                shard = material.material_translation.shard_cjw_a;
                break;
            case 3351:
                shard = material.material_translation.shard_cjw_b;
                break;
            case 3352:
                shard = material.material_translation.shard_cjw_c;
                break;
            default:
                return false;
        }
        int held = 0;
        material heldShard = materials?.Find(m => m != null && m.Material_name == shard);
        if (heldShard != null) {
            held = heldShard.Amount_held;
        }
        accepted = Math.Max(0, Math.Min(MaterialCaps.Limits[shard] - held, 1));
        return accepted < 1;
    }

    /// <summary>
    /// Display code uses the same season as the bind check.
    /// </summary>
    public static int ResolveDisplaySeason() {
        return ResolveCurrentSeasonForBindCheck();
    }

    /// <summary>
    /// Returns no token for seasons 0 or below. Otherwise it returns the parsed temper token, or
    /// null when parsing fails.
    /// </summary>
    public static SeasonalItemToken ResolveDisplayTemperToken(string metaData, int currentSeason) {
        if (currentSeason <= 0) {
            return null;
        }
        SeasonalItemToken token;
        SeasonalItemTokenReader.TryParseTemper(metaData, currentSeason, out token);
        return token;
    }

    /// <summary>
    /// An item is fully tempered when its tier sum reaches 5, for example tiers [2, 2, 1].
    /// </summary>
    public static bool IsItemFullyTempered(InventoryItem inventoryItem, int currentSeason) {
        if (inventoryItem == null) {
            return false;
        }
        SeasonalItemToken token = ResolveDisplayTemperToken(inventoryItem.meta_data, currentSeason);
        if (token == null) {
            return false;
        }
        return SeasonalItemTokenReader.TierSum(token) >= 5;
    }

    /// <summary>
    /// Value and text of one mod line, as produced by getModsDescriptions.
    /// </summary>
    [Serializable]
    public class modDescriptions {
        public float value;
        public string description;

        public modDescriptions(float value, string description) {
            this.value = value;
            this.description = description;
        }
    }

    /// <summary>
    /// One action slot assembled by ReadItemActions. By default it is hidden and has no callback,
    /// so AddAction drops any slot left untouched.
    /// </summary>
    private sealed class ActionEntry {
        public string Label;
        public bool Visible;
        public bool OpensConfirmation;
        public Action Run;
    }

    /// <summary>
    /// A mod ID together with the temper multiplier and tier from its original position, kept
    /// paired through sorting.
    /// </summary>
    private sealed class ModTemperPair {
        public readonly int modId;
        public readonly float multiplier;
        public readonly int tier;

        public ModTemperPair(int modId, float multiplier, int tier) {
            this.modId = modId;
            this.multiplier = multiplier;
            this.tier = tier;
        }
    }

    /// <summary>
    /// Running total for one mod ID in SumModTotals. count is the number of copies merged, and
    /// singleTier keeps the temper tier only while count is 1.
    /// </summary>
    private sealed class ModTotal {
        public readonly int modId;
        public readonly string description;
        public float total;
        public int count;
        public int singleTier;

        public ModTotal(int modId, string description, float value, int tier) {
            this.modId = modId;
            this.description = description;
            total = value;
            count = 1;
            singleTier = tier;
        }
    }

    /// <summary>
    /// Cap inputs for one comparison: PvP totals, display-capped mod totals from kept items, and
    /// set totals for the current gear and for the new gear.
    /// </summary>
    internal sealed class CompareCaps {
        public Dictionary<int, float> Pvp;
        public Dictionary<int, float> KeptRolls;
        public Dictionary<int, float> EquippedSets;
        public Dictionary<int, float> SelectedSets;

        /// <summary>
        /// Sum of the kept rolls and the chosen side's set total for the mod. Null maps and absent
        /// keys count as 0.
        /// </summary>
        public float OtherTotal(int mod, bool selected) {
            float kept = 0f;
            float sets = 0f;
            KeptRolls?.TryGetValue(mod, out kept);
            Dictionary<int, float> setTotals = selected ? SelectedSets : EquippedSets;
            setTotals?.TryGetValue(mod, out sets);
            return kept + sets;
        }
    }

    /// <summary>
    /// Which close signal a use should trigger; None means no expectation is recorded.
    /// </summary>
    internal enum UseCloseKind {
        None = 0,
        Teleport = 1,
        OtherWindow = 2,
    }

    /// <summary>
    /// Context in which an item is viewed. ReadItemActions branches on it for the action menu, and
    /// items_allowed uses it to filter modification windows.
    /// </summary>
    public enum itemLocation {
        empty = 0,
        ignore = 1,
        inventory = 2,
        equipped = 3,
        trading = 4,
        upgrading = 5,
        crafting = 6,
        sellingToNpc = 7,
        buyingFromNPC = 8,
        bankWithdraw = 9,
        bankDeposit = 10,
        itemLinking = 11,
        boards = 12,
        enchant_transfer = 13,
        cancel_item_modification = 14,
        item_upgrade = 15,
        buyback = 16,
    }
}
