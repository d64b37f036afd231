/*
 * Routes the owning player's trade and mail requests to the server, drives per-frame visuals,
 * wires sibling components at startup, picks hit sounds, and reacts to feature-flag changes.
 * SendTradePostCommand maps a request kind to one of the Command methods, each of which writes its
 * arguments into a pooled writer and sends them to the server. LateUpdate pumps the bug report
 * upload, draws boss jewels and keeps a follower sprite trailing behind the hero.
 * UpdateEnabledFeatures stores the new flag string first, because FeatureOn reads it, then flips
 * static legacy switches and refreshes caches only for flags whose state changed.
 */
using System;
using System.Linq;
using Mirror;
using Assets.SimpleLocalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
public partial class PlayerGeneral : NetworkBehaviour
{
/// <summary>
/// Each command writes its arguments in parameter order, sends them with the method signature and
/// hash on channel 0 with authority required, then returns the writer to the pool.
/// </summary>
[Command] public void CmdTradeRemove(string requestId, long listingId) { NetworkWriterPooled _writer = NetworkWriterPool.Get(); _writer.WriteString(requestId); _writer.WriteLong(listingId); SendCommandInternal("System.Void PlayerGeneral::CmdTradeRemove(System.String,System.Int64)", 423611910, _writer, 0, true); NetworkWriterPool.Return(_writer); }
[Command] public void CmdTradeOrderPost(string requestId, string json) { NetworkWriterPooled _writer = NetworkWriterPool.Get(); _writer.WriteString(requestId); _writer.WriteString(json); SendCommandInternal("System.Void PlayerGeneral::CmdTradeOrderPost(System.String,System.String)", -1265842604, _writer, 0, true); NetworkWriterPool.Return(_writer); }
[Command] public void CmdTradeOrderFill(string requestId, long orderId, int itemUid) { NetworkWriterPooled _writer = NetworkWriterPool.Get(); _writer.WriteString(requestId); _writer.WriteLong(orderId); _writer.WriteInt(itemUid); SendCommandInternal("System.Void PlayerGeneral::CmdTradeOrderFill(System.String,System.Int64,System.Int32)", 477796648, _writer, 0, true); NetworkWriterPool.Return(_writer); }
[Command] public void CmdTradeOrderCancel(string requestId, long orderId) { NetworkWriterPooled _writer = NetworkWriterPool.Get(); _writer.WriteString(requestId); _writer.WriteLong(orderId); SendCommandInternal("System.Void PlayerGeneral::CmdTradeOrderCancel(System.String,System.Int64)", 364968522, _writer, 0, true); NetworkWriterPool.Return(_writer); }
/// <summary>
/// Query commands carry a sequence number, while commands that change state carry a request id.
/// </summary>
[Command] public void CmdTradeOrders(int seq, string json) { NetworkWriterPooled _writer = NetworkWriterPool.Get(); _writer.WriteInt(seq); _writer.WriteString(json); SendCommandInternal("System.Void PlayerGeneral::CmdTradeOrders(System.Int32,System.String)", -1685423334, _writer, 0, true); NetworkWriterPool.Return(_writer); }
[Command] public void CmdTradeOrdersMine(int seq) { NetworkWriterPooled _writer = NetworkWriterPool.Get(); _writer.WriteInt(seq); SendCommandInternal("System.Void PlayerGeneral::CmdTradeOrdersMine(System.Int32)", 1700469009, _writer, 0, true); NetworkWriterPool.Return(_writer); }
[Command] public void CmdTradeStatus(string requestId) { NetworkWriterPooled _writer = NetworkWriterPool.Get(); _writer.WriteString(requestId); SendCommandInternal("System.Void PlayerGeneral::CmdTradeStatus(System.String)", 857818770, _writer, 0, true); NetworkWriterPool.Return(_writer); }

/// <summary>
/// Unknown kinds are ignored silently. ListingId also carries order ids and mail ids, so
/// "order_fill" sends request.ListingId as the orderId and "collect" sends it as the mail id.
/// </summary>
public void SendTradePostCommand(TradePostRequest request){switch(request.Kind){case"search":CmdTradeSearch(request.Seq,request.Json);break;case"mine":CmdTradeMine(request.Seq);break;case"quote":CmdTradeQuote(request.Seq,request.ItemUid);break;case"history":CmdTradeHistory(request.Seq,request.ItemId,request.Upgrade,request.Quality);break;case"list":CmdTradeList(request.Id,request.ItemUid,request.Price,request.Note,request.Premium,request.RateBp);break;case"buy":CmdTradeBuy(request.Id,request.ListingId,request.Price);break;case"remove":CmdTradeRemove(request.Id,request.ListingId);break;case"order_post":CmdTradeOrderPost(request.Id,request.Json);break;case"order_fill":CmdTradeOrderFill(request.Id,request.ListingId,request.ItemUid);break;case"order_cancel":CmdTradeOrderCancel(request.Id,request.ListingId);break;case"orders":CmdTradeOrders(request.Seq,request.Json);break;case"orders_mine":CmdTradeOrdersMine(request.Seq);break;case"status":CmdTradeStatus(request.Id);break;case"inbox":CmdMailInbox(request.Id,request.Page);break;case"mail-read":CmdMailRead(request.Id,request.ListingId);break;case"collect":CmdMailCollect(request.Id,request.ListingId);break;}}

void LateUpdate()
 {
  PumpBugReportUpload(Time.realtimeSinceStartupAsDouble);
  DrawBossJewels();
  // The follower shows only while a unique power is set and the hero is alive. For SteadfastHelmet
  // it also needs the stunned flag.
  string sprite_name=UniqueFollowerPower!=UniqueEquipmentPower.None&&PlayerStats!=null&&PlayerStats.CurrentHP>0&&(UniqueFollowerPower!=UniqueEquipmentPower.SteadfastHelmet||UniqueFollowerStunned)?UniqueEquipmentArt.FollowerSprite(UniqueFollowerElement):null;
  if(string.IsNullOrEmpty(sprite_name))
  {
   // Hiding clears the placed flag and records the current position, so the next appearance is
   // placed fresh and does not take its direction from a stale position.
   if(_uniqueFollowerSprite!=null)
    ShowOrb(_uniqueFollowerSprite,ref _uniqueFollowerShown,false);
   _uniqueFollowerPlaced=false;
   _uniqueLastPosition=transform.position;
   return;
  }
  // The orb is created once as a child with local placement and is reused after that.
  if(_uniqueFollowerSprite==null)
  {
   GameObject orb=new GameObject("UniqueEquipmentFollower");
   orb.transform.SetParent(transform,false);
   orb.transform.localScale=Vector3.one;
   _uniqueFollowerSprite=orb.AddComponent<SpriteRenderer>();
   _uniqueFollowerSprite.sortingLayerName="AlwaysAbovePlayer";
   _uniqueFollowerShown=true;
   _uniqueFollowerPlaced=false;
  }
  // The sprite is reloaded only when the element changes. If the resource database is missing, the
  // frame returns before the element is recorded, so the next frame tries again.
  if(_uniqueVisualElement!=UniqueFollowerElement)
  {
   list_of_resourcesDB resources=list_of_resourcesDB.instance;
   if(resources==null)
    return;
   _uniqueFollowerSprite.sprite=resources.getSpriteFromAllAtlas(sprite_name);
   _uniqueVisualElement=UniqueFollowerElement;
  }
  Vector3 heroAt=transform.position;
  // Movement below 0.01 units per frame keeps the previous direction, so a hero standing still
  // keeps the orb where it was. Moving from (0,0) to (3,4) gives direction (0.6,0.8), and the orb
  // goes 2 units back at (1.8,2.4).
  Vector2 heroStep=(Vector2)heroAt-_uniqueLastPosition;
  if(heroStep.sqrMagnitude>0.0001f)
   _uniqueFollowDirection=heroStep.normalized;
  _uniqueLastPosition=heroAt;
  // The orb is repositioned only when the hero's position changed or it has not been placed yet.
  if(!_uniqueFollowerPlaced||!heroAt.Equals(_uniqueFollowerHeroAt))
  {
   _uniqueFollowerSprite.transform.position=heroAt-(Vector3)(_uniqueFollowDirection*2f);
   _uniqueFollowerHeroAt=heroAt;
   _uniqueFollowerPlaced=true;
  }
  // The orb becomes visible only once a sprite has actually loaded.
  ShowOrb(_uniqueFollowerSprite,ref _uniqueFollowerShown,_uniqueFollowerSprite.sprite!=null);
 }
void Awake()
{
	// Caches sibling components for the rest of the partial class. ObjectHelper.Current and
	// PlayerInventory must exist, or the inventory assignment below throws.
	ObjectHelper = ObjectHelper.Current;
	PlayerInventory = GetComponent<PlayerInventory>();
	PlayerStats = GetComponent<PlayerStats>();
	PlayerAccountInfo = GetComponent<PlayerAccountInfo>();
	PlayerTargetController = GetComponent<PlayerTargetController>();
	PlayerManualMov = GetComponent<CustomJoystick.PlayerManualMov>();
	PlayerSkills = GetComponent<PlayerSkills>();
	PlayerGuild = GetComponent<PlayerGuild>();
	PlayerQuestInfo = GetComponent<PlayerQuestInfo>();
	PlayerAnimatorC = GetComponent<PlayerAnimatorC>();
	PlayerStatistics PlayerStatistics = GetComponent<PlayerStatistics>();
	if (PlayerStatistics != null)
	{
		// PlayerStatistics gets a back reference to this component only when it is present.
		PlayerStatistics.PlayerGeneral = this;
	}
	PlayerInventory.Inventory = ObjectHelper.Inventory;
	ObjectHelper.PlayersAround.Add(gameObject);
}

/// <summary>
/// For every skill, compares the VFX family from VfxSkillMap with the resolver's art element mapped
/// through FamilyOf. A skill with no art element must map to None, and each mismatch is logged
/// without changing anything.
/// </summary>
void AssertSkillElements()
{
	if (ObjectHelper == null || ObjectHelper.skillDB == null || ObjectHelper.skillDB.Skills == null)
	{
		Debug.LogWarning("[WARNING][" + gameObject.scene.name + "][PlayerGeneral][AssertSkillElements] skillDB unavailable, skipping drift check.");
		return;
	}
	foreach (skill entry in ObjectHelper.skillDB.Skills)
	{
		bool hasArt = PlayerElementResolver.TryGetArtElement(entry.SkillID, out ElementType artElement);
		VfxElementFamily resolved = hasArt ? FamilyOf(artElement) : VfxElementFamily.None;
		VfxElementFamily effect = VfxSkillMap.ElementOf(entry.SkillID);
		if (effect != resolved)
			Debug.LogWarning(string.Format("[WARNING][{0}][PlayerGeneral][AssertSkillElements] drift detected skillID={1} effectFamily=\"{2}\" resolverArtElement={3}", gameObject.scene.name, entry.SkillID, effect, hasArt ? artElement.ToString() : "none"));
	}
}

static VfxElementFamily FamilyOf(ElementType element)
{
	// Only Fire, Ice and Poison have families; every other element resolves to None.
	switch (element)
	{
		case ElementType.Fire: return VfxElementFamily.Fire;
		case ElementType.Ice: return VfxElementFamily.Ice;
		case ElementType.Poison: return VfxElementFamily.Poison;
		default: return VfxElementFamily.None;
	}
}

void PlayHitSounds(string text, string occasion, ElementalDamage[] elementalParts, uint attackerNetId)
{
	// A miss is recognised from either the occasion or the icon that the text maps to.
	if (occasion == "miss" || VfxNumberFormat.IconFor(text) == VfxNumberIcon.Miss)
	{
		GameAudio.Play("action_miss", transform.position, isLocalPlayer);
		return;
	}
	if (occasion != "damage") return;
	if (isLocalPlayer) enterInCombat();
	// Player conditions are looked up only when the attacker id is 0, the only case DotTickSound
	// uses them.
	string sound = DotTickSound(elementalParts, attackerNetId, attackerNetId == 0u && TryGetComponent<PlayerConditions>(out var conditions) ? conditions : null);
	if (sound != null)
	{
		GameAudio.Play(sound, transform.position, isLocalPlayer);
		return;
	}
	// The fallback cue is local-only and is skipped for "Absorbed"; "Dodged" gets the dodge sound.
	if (isLocalPlayer && text != "Absorbed") ObjectHelper.trigger_SFX(text == "Dodged" ? "combat_dodge_roll" : "combat_hit_rx", transform.position, true);
}

/// <summary>
/// A zero attacker id is treated as a periodic tick. Elemental parts are checked first and the
/// first positive poison or fire part wins, so [Ice 5, Fire 3] gives the burn tick. Otherwise the
/// listed de_buff ids are scanned in order, and anything else gives null.
/// </summary>
internal static string DotTickSound(ElementalDamage[] elementalParts, uint attackerNetId, PlayerConditions conditions)
{
	if (attackerNetId != 0u) return null;
	if (elementalParts != null) for (int i = 0; i < elementalParts.Length; i++) if (elementalParts[i].magnitude > 0f)
	{
		if (elementalParts[i].element == ElementType.Poison) return "action_poison_tick";
		if (elementalParts[i].element == ElementType.Fire) return "action_burn_tick";
	}
	if (conditions != null && conditions.de_buffs != null) for (int i = 0; i < conditions.de_buffs.Count; i++)
	{
		int buff = conditions.de_buffs[i];
		if (buff == 9010 || buff == 9011 || buff == 9012) return "action_poison_tick";
		if (buff == 9020 || buff == 9013) return "action_burn_tick";
	}
	return null;
}

public int LoginBundleCalls { get; private set; }

public float LoginBundleReadySeconds { get; private set; }

public bool ServerNamesPartyRoom { get; private set; }

/// <summary>
/// With no party the channel is empty. Otherwise it is the server-named room when
/// ServerNamesPartyRoom is set, or the party id itself.
/// </summary>
public string PartyChatChannel => _partyID == string.Empty ? string.Empty : (ServerNamesPartyRoom ? PartyChatRoom : _partyID);
public bool FeatureOn(string key) => FeatureStateReader.IsOn(enabledFeatures, key);

/// SyncVar hook; refreshes every switch that reads the flags.
void UpdateEnabledFeatures(string previous, string enabled)
{
	// Set first, because every FeatureOn call below reads the stored flag string.
	NetworkenabledFeatures = enabled;
	if (isLocalPlayer)
	{
		// These switches are inverted: when a flag is on, the matching legacy behaviour is off.
		MinionRules.UsePreviousWildRoster = !FeatureOn("minion_wild_roster_v2");
		global::CodeSwitches.ApplyMessage(enabled);
		ObjectHelper?.ItemDatabase?.SetLegacyKarmaResetPotionLevel(!FeatureOn("karma_reset_level_one"));
		PotionPercentHeal.UseLegacyHealEnchantRules = !FeatureOn("heal_enchant_limits_v1");
		PotionPercentHeal.UseLegacyEnchantFixes = !FeatureOn("enchant_fixes_v2");
		if (!global::CodeSwitches.BestiaryOn && BestiaryWindowController.IsOpen)
			BestiaryWindowController.Close();
	}
	// Runs for every player instance, not only the local one.
	FeatureStateReader.NotifyChanged();
	// Comparing the previous string with the new one makes the refresh fire only when this flag
	// actually flipped.
	if (isLocalPlayer && FeatureStateReader.IsOn(previous, "minion_services_v1") != FeatureOn("minion_services_v1"))
		LocalizationManager.NotifyVipStreakRewardChanged();
	// The enchant-flag result is reused below so that inventory lists also refresh when enchant
	// rules change.
	bool armChanged = isLocalPlayer
		&& (FeatureStateReader.IsOn(previous, "heal_enchant_limits_v1") != FeatureOn("heal_enchant_limits_v1")
		    || FeatureStateReader.IsOn(previous, "enchant_fixes_v2") != FeatureOn("enchant_fixes_v2"));
	if (armChanged) ObjectHelper?.arm_enchant_descriptions();
	if (isLocalPlayer && (FeatureStateReader.IsOn(previous, "material_limit_v1") != FeatureOn("material_limit_v1")
	    || FeatureStateReader.IsOn(previous, "alchemy_v1") != FeatureOn("alchemy_v1")
	    || FeatureStateReader.IsOn(previous, "tailoring_v1") != FeatureOn("tailoring_v1")
	    || FeatureStateReader.IsOn(previous, "satchel_use_v1") != FeatureOn("satchel_use_v1") || armChanged))
		Inventory.NotifyListsChanged();
	if (isLocalPlayer) StorySceneNpcs.ApplyLoaded(FeatureOn("story_npc_roster_v1"));
	// Item link names are dropped on any change to the flag string, even when no listed flag
	// flipped.
	if (isLocalPlayer && previous != enabled) ItemLinkNames.Forget();
}


public bool IsInCombat => in_combat;

/// <summary>
/// Returns null once unscaled time reaches partyRaidNoticeUntil.
/// </summary>
public string PartyRaidNotice => Time.unscaledTime < partyRaidNoticeUntil ? partyRaidNotice : null;

public LiveEventsSnapshot ActiveEventsState { get; private set; }

public event Action ActiveEventsStateChanged;
}
