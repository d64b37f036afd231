/*
 * Turns the server's feature message into per-key on/off states, with an optional date and, for
 * one key, a set of NPC ids. Only keys in a fixed whitelist are ever reported; any other key reads
 * as off. The parse result for the most recent message is cached, and a different message string
 * replaces the whole cache. Changed is raised only by NotifyChanged, never by Read, so callers
 * that change the message must notify listeners themselves.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Reads feature flags and their states from the server message. An empty message leaves every flag off.
/// </summary>
public static class FeatureStateReader
{
	internal const string HarbourReturnFlag = "harbour_return_v1";

	/// <summary>
	/// Whitelist used both for queries and for parsing; a flag the server sends that is not listed
	/// here is dropped.
	/// </summary>
	private static readonly HashSet<string> Known = new HashSet<string>(StringComparer.Ordinal)
	{
		"mail_v1",
		"potion_infusion_v1",
		"guild_war_v1",
		"tradepost_v1",
		"new_maps_v1:abyss",
		"new_maps_v1:volcano",
		"new_maps_v1:cemetery",
		"tempering_v1",
		"leagues_v1",
		"hero_slots_v1",
		"orb_events_v1",
		"orb_loop_v1",
		"orb_eggs_v1",
		"orb_totem_v1",
		"rare_monsters_v1",
		"gather_progress_v1",
		"alchemy_v1",
		"alchemy_extract_amount_v1",
		"beta_rebirth_cap_v1",
		"beta_gear_enchant_v1",
		"pet_copies_v1",
		"item_link_names_v1",
		"item_link_marks_v1",
		"smelt_v1",
		"smith_grade_bars_v1",
		"smith_kits_v1",
		"smith_ore_pieces_v1",
		"tailoring_v1",
		"bundles_v1",
		"material_limit_v1",
		"minions_v1",
		"minions_window",
		"minion_cage",
		"minion_services_v1",
		"minion_special_stats_v1",
		"minion_wild_seeds_v1",
		"cooking_v1",
		"world_craft_feedback_v1",
		"crafting_stations_v1",
		"minion_seed_plant_v1",
		"minion_one_out_v1",
		"minion_wild_fight_power_v1",
		"minion_wild_roster_v2",
		"minion_tuned_passives_v1",
		"chat_silence_left_v1",
		"report_reminder_v1",
		"duel_v1",
		"chat_audit_v1",
		"chat_translate_v1",
		"story_npc_roster_v1",
		"loom_orders_v1",
		"loom_room_v1",
		"loom_minion_room_v1",
		"essence_alchemy_v1",
		"hooks_forge_v1",
		"minion_bank_expansion_retired_v1",
		"satchel_craft_v1",
		"satchel_use_v1",
		"cooking_treats",
		"cooking_meals",
		"tradepost_removed_orders_v1",
		"cook_batch_50",
		"craft_order_amount_v1",
		"recipe_bars_v1",
		"craft_price_v1",
		"party_pickup_server_v1",
		"look_around_meadow_v1",
		"inn_fort_libra_v1",
		HarbourReturnFlag,
		"world_hunt_current_tier_v1",
		"karma_reset_level_one",
		"heal_enchant_limits_v1",
		"enchant_fixes_v2",
		"town_travel_town_only_v1",
		"town_travel_field_v1",
		MinionRules.SERVICE_OWNED_FLAGS[0],
		MinionRules.SERVICE_OWNED_FLAGS[1],
		MinionRules.SERVICE_OWNED_FLAGS[2],
		MinionRules.SERVICE_OWNED_FLAGS[3]
	};
	/// <summary>
	/// Only one message is cached. Alternating between two message strings reparses on every call.
	/// </summary>
	private static string cachedMessage;
	private static readonly Dictionary<string, State> Cached = new Dictionary<string, State>(StringComparer.Ordinal);

	public static event Action Changed;

	public readonly struct State
	{
		public readonly bool IsOn;
		public readonly string Date;
		/// <summary>
		/// Filled only for orb_loop_v1. It is left empty for every other key.
		/// </summary>
		private readonly HashSet<int> npcIds;

		public State(bool on, string date, HashSet<int> npcIds = null)
		{
			IsOn = on;
			// Date is never null, so callers can compare it or print it without a null check.
			Date = date ?? "";
			this.npcIds = npcIds;
		}

		public bool ContainsNpc(int npcId)
		{
			// Zero and negative ids are always rejected.
			return npcId > 0 && npcIds != null && npcIds.Contains(npcId);
		}
	}

	public static bool ShowOrbPresentation = false;

	public static bool OrbHidden(string message, string key)
	{
		// The ShowOrbPresentation override shows orb content regardless of the flag.
		return !ShowOrbPresentation && !IsOn(message, key);
	}

	public static void NotifyChanged()
	{
		Changed?.Invoke();
	}

	public static bool IsOn(string message, string key)
	{
		return Read(message, key).IsOn;
	}

	public static bool IsOrbAltar(string message, int npcId)
	{
		// This checks only the NPC list and not IsOn. An orb_loop_v1 entry in the coming_soon
		// state still carries its ids.
		return Read(message, "orb_loop_v1").ContainsNpc(npcId);
	}

	public static State Read(string message, string key)
	{
		if (key == null || !Known.Contains(key))
			return new State(false, "");
		// Null is treated as an empty message. Its only piece, "", is not a known flag, so every
		// key reads off.
		message = message ?? "";
		if (cachedMessage != message)
		{
			Cached.Clear();
			// The new message is recorded before parsing. A message that fails to parse stays
			// cached as all-off until a different message arrives.
			cachedMessage = message;
			try
			{
				string envelope = null;
				// A comma-separated list of plain flags, optionally with one base64 JSON states envelope.
				// A corrupt or duplicate envelope clears all flags.
				foreach (string parsedFlag in message.Split(','))
				{
					if (parsedFlag.StartsWith("@states:", StringComparison.Ordinal))
					{
						if (envelope != null)
							throw new FormatException("Duplicate feature states");
						// 8 is the length of the "@states:" prefix, so only the base64 payload
						// remains.
						envelope = parsedFlag.Substring(8);
					}
					else if (Known.Contains(parsedFlag))
					{
						Cached[parsedFlag] = new State(true, "");
					}
				}
				if (envelope != null)
				{
					// The strict decoder throws DecoderFallbackException on invalid UTF-8 instead
					// of substituting characters. The catch below then clears every flag.
					var utf8 = new System.Text.UTF8Encoding(false, true);
					var document = JObject.Parse(utf8.GetString(Convert.FromBase64String(envelope)));
					if (!(document["features"] is JArray items))
						throw new FormatException("Missing feature states");
					HashSet<string> parsedKeys = new HashSet<string>(StringComparer.Ordinal);
					foreach (JToken raw in items)
					{
						if (raw is not JObject item || item["key"] == null || item["key"].Type != JTokenType.String)
							throw new FormatException("Missing feature key");
						string itemKey = (string)item["key"];
						if (Known.Contains(itemKey))
						{
							// A missing or non-string state or date is treated as absent, not as
							// an error.
							string itemState = item["state"] is { Type: JTokenType.String } ? (string)item["state"] : null;
							string date = item["date"] is { Type: JTokenType.String } ? (string)item["date"] : "";
							// Only the first entry for a key can be on. A repeated key sets the
							// state to off, and because entries are written in order, that later
							// write replaces the first.
							bool on = parsedKeys.Add(itemKey) && (itemState == "on" || itemState == "coming_soon");
							HashSet<int> ids = new HashSet<int>();
							if (on && itemKey == "orb_loop_v1" && item["npc_ids"] is JArray altars)
							{
								foreach (JToken altar in altars)
								{
									// Integer tokens too large for int fail TryParse and are
									// skipped, as are non-integer tokens.
									if (altar.Type == JTokenType.Integer && int.TryParse(altar.ToString(), out int npcId) && npcId > 0)
										ids.Add(npcId);
								}
							}
							// A coming_soon entry keeps its date but reports IsOn false, while an
							// on entry reports true. Dates are cut to 40 characters. Envelope
							// entries run after the plain flags, so they override a plain flag
							// with the same key.
							Cached[itemKey] = new State(on && itemState == "on", on ? date[..Math.Min(40, date.Length)] : "", ids);
						}
					}
				}
			}
			catch (Exception error) when (error is FormatException or JsonException or System.Text.DecoderFallbackException)
			{
				// A bad envelope also discards the plain flags parsed before it. For example,
				// "mail_v1,@states:A,@states:B" leaves mail_v1 off.
				Cached.Clear();
			}
		}
		return Cached.TryGetValue(key, out State state) ? state : new State(false, "");
	}
}
