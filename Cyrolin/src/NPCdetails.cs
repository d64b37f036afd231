/*
 * A networked NPC whose name, type and skin are synced as sync vars, with a static registry of
 * enabled instances for proximity and vendor queries. Serialization writes either all three fields
 * or a dirty mask followed by the changed fields, and the reader consumes them in the same order.
 * On a client, OnStartClient either hands the NPC to a crafting-station visual or sets labels,
 * picks an animator controller from a key derived from the name, places the labels above the
 * sprite, adds roster and job icon parts and subscribes the role label to localization changes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Mirror;
using UnityEngine;

public class NPCdetails : NetworkBehaviour
{
	public const float SALE_RANGE = 6f;
	/// <summary>
	/// Filled by OnEnable and emptied by OnDisable, so queries see only enabled NPCs.
	/// </summary>
	private static readonly List<NPCdetails> active = new List<NPCdetails>();
	public static readonly string[] VENDOR_TYPE_WORDS =
	{
		"vendor", "blacksmith", "carpenter", "tailor", "shop",
		"weapon", "armor", "bows", "staves", "misc"
	};

	/// <summary>
	/// Needs an exact, case-sensitive type match and compares squared distance on x and y only, so
	/// the caller passes the squared radius.
	/// </summary>
	public static bool IsNearType(string npcType, float x, float y,
		float maxDistanceSq)
	{
		for (int i = 0; i < active.Count; i++)
		{
			NPCdetails npc = active[i];
			if (npc == null || !npc.isActiveAndEnabled) continue;
			if (npc.NPC_type != npcType) continue;
			Vector3 p = npc.transform.position;
			float dx = p.x - x, dy = p.y - y;
			if (dx * dx + dy * dy <= maxDistanceSq) return true;
		}
		return false;
	}

	/// <summary>
	/// Case-insensitive substring match, so "Weapon Smith" or "Armory" both count because they
	/// contain a listed word.
	/// </summary>
	public static bool IsVendorType(string type)
	{
		if (type == null) return false;
		for (int i = 0; i < VENDOR_TYPE_WORDS.Length; i++)
			if (type.IndexOf(VENDOR_TYPE_WORDS[i],
					StringComparison.OrdinalIgnoreCase) >= 0)
				return true;
		return false;
	}

	/// <summary>
	/// Unlike IsNearType it accepts any vendor-like type; the range check is delegated to
	/// NpcSellPrice.InSaleRange using the squared xy distance.
	/// </summary>
	public static bool IsNearVendor(float x, float y)
	{
		for (int i = 0; i < active.Count; i++)
		{
			NPCdetails npc = active[i];
			if (npc == null || !npc.isActiveAndEnabled) continue;
			Vector3 p = npc.transform.position;
			float dx = p.x - x, dy = p.y - y;
			if (NpcSellPrice.InSaleRange(dx * dx + dy * dy, false) &&
				IsVendorType(npc.NPC_type)) return true;
		}
		return false;
	}

	private void OnEnable()
	{
		// The Contains check keeps repeated enables from adding the same NPC twice.
		if (!active.Contains(this)) active.Add(this);
	}

	private void OnDisable()
	{
		active.Remove(this);
	}
	[SyncVar] public string NPC_name;
	[SyncVar] public string NPC_type;
	/// <summary>
	/// Lowercases the trimmed name and replaces every character outside a-z and 0-9 with an
	/// underscore, so "Old Tom." becomes "npc_look_old_tom_". Null or empty returns the bare
	/// prefix.
	/// </summary>
	public static string LookKey(string npcName)
	{
		if (string.IsNullOrEmpty(npcName)) return "npc_look_";
		var key = new StringBuilder("npc_look_", 9 + npcName.Length);
		string lower = npcName.Trim().ToLowerInvariant();
		for (int i = 0; i < lower.Length; i++)
		{
			char c = lower[i];
			key.Append((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
				? c : '_');
		}
		return key.ToString();
	}

	public static string StoreLookKey(string npcName, Vector2 position)
	{
		// This one name gets a separate look key when within 0.05 units of one fixed spot (0.0025
		// is 0.05 squared); elsewhere it shares the plain key.
		if (npcName == "Mr. Broker")
		{
			if ((position - new Vector2(287.84f, -502.88f)).sqrMagnitude < 0.0025f)
				return LookKey(npcName + " (Highland)");
		}
		return LookKey(npcName);
	}

	// Sprite sorting follows the look.
	public static RuntimeAnimatorController PickLook(SpriteRenderer sprite,
		RuntimeAnimatorController look, RuntimeAnimatorController oldSkin)
	{
		// A found look sorts by pivot; the fallback skin sorts by center.
		if (sprite != null)
			sprite.spriteSortPoint = look != null
				? SpriteSortPoint.Pivot : SpriteSortPoint.Center;
		return look != null ? look : oldSkin;
	}

	public override bool Weaved()
	{
		return true;
	}

	public string NetworkNPC_name
	{
		get { return NPC_name; }
		[param: In]
		set { GeneratedSyncVarSetter(value, ref NPC_name, 1uL, null); }
	}

	public string NetworkNPC_type
	{
		get { return NPC_type; }
		[param: In]
		set { GeneratedSyncVarSetter(value, ref NPC_type, 2uL, null); }
	}

	[SyncVar]
	public int NPC_skin;

	public int NetworkNPC_skin
	{
		get { return NPC_skin; }
		[param: In]
		set { GeneratedSyncVarSetter(value, ref NPC_skin, 4uL, null); }
	}

	public override void SerializeSyncVars(NetworkWriter writer, bool forceAll)
	{
		base.SerializeSyncVars(writer, forceAll);
		// A full write sends name, type, skin without a mask; the delta form sends the dirty mask
		// first, then only flagged fields in bit order.
		if (forceAll)
		{
			writer.WriteString(NPC_name);
			writer.WriteString(NPC_type);
			writer.WriteInt(NPC_skin);
			return;
		}
		writer.WriteULong(base.syncVarDirtyBits);
		if ((base.syncVarDirtyBits & 1uL) != 0L)
			writer.WriteString(NPC_name);
		if ((base.syncVarDirtyBits & 2uL) != 0L)
			writer.WriteString(NPC_type);
		if ((base.syncVarDirtyBits & 4uL) != 0L)
			writer.WriteInt(NPC_skin);
	}

	public override void DeserializeSyncVars(NetworkReader reader, bool initialState)
	{
		base.DeserializeSyncVars(reader, initialState);
		if (initialState)
		{
			GeneratedSyncVarDeserialize(ref NPC_name, null, reader.ReadString());
			GeneratedSyncVarDeserialize(ref NPC_type, null, reader.ReadString());
			GeneratedSyncVarDeserialize(ref NPC_skin, null, reader.ReadInt());
			return;
		}
		// Reads the mask and then fields in the order SerializeSyncVars wrote them; changing one
		// side alone would misread the stream.
		long n = (long)reader.ReadULong();
		if ((n & 1L) != 0L)
			GeneratedSyncVarDeserialize(ref NPC_name, null, reader.ReadString());
		if ((n & 2L) != 0L)
			GeneratedSyncVarDeserialize(ref NPC_type, null, reader.ReadString());
		if ((n & 4L) != 0L)
			GeneratedSyncVarDeserialize(ref NPC_skin, null, reader.ReadInt());
	}
	public TMPro.TextMeshPro npcname, type;
	public Animator Animator;
	public SpriteRenderer Sprite;
	public UnityEngine.U2D.SpriteAtlas StationAtlas;
	
	public override void OnStartClient()
	{
		// Station NPCs return here only when Attach succeeds, skipping name labels, animation and
		// icons.
		if (CraftingStations.IsStationType(NPC_type) &&
			CraftingStationVisual.Attach(this, StationAtlas)) return;
		npcname.text = NPC_name;
		RefreshRoleText();
	
		// Animates regardless of visibility for the single Update(0) that applies the chosen
		// controller's first pose, then switches to full culling.
		Animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
	
		list_of_resourcesDB resources = list_of_resourcesDB.ObjectHelper.list_of_resourcesDB;
		RuntimeAnimatorController look = resources.get_run_anim_controller(
			StoreLookKey(NPC_name, transform.position));
		// The skin number is only looked up as a fallback when no name-based look exists.
		RuntimeAnimatorController oldSkin = look == null
			? resources.get_run_anim_controller($"{NPC_skin}") : null;
		Animator.runtimeAnimatorController = PickLook(Sprite, look, oldSkin);
		if (Animator.runtimeAnimatorController != null) Animator.Update(0f);
		Animator.cullingMode = AnimatorCullingMode.CullCompletely;

		if (Sprite != null)
		{
			// Sprite bounds are read after that first pose, and the name and role labels sit 0.08
			// and 0.18 units above the sprite's top edge.
			float footY = Sprite.bounds.max.y;
			npcname.transform.position = new Vector3(npcname.transform.position.x,
				footY + 0.08f, 0f);
			type.transform.position = new Vector3(type.transform.position.x,
				footY + 0.18f, 0f);
		}

		int rosterId = TownQuestRoster.NpcId(NPC_name, NPC_type);
		// The roster helper is added for any NPC with a roster id, plus one bank NPC matched by
		// type and name.
		if (rosterId != 0 || (NPC_type == "Bank" && NPC_name == "Yrsa"))
			gameObject.AddComponent<TownRosterNpc>().Initialize(this, rosterId);
		NpcJobIcon.Attach(gameObject, NpcJobIcon.JobFor(NPC_type));
		// Removing first keeps a repeated OnStartClient from leaving two handlers; delegates for
		// the same method and target compare equal.
		Assets.SimpleLocalization.LocalizationManager.LocalizationChanged -=
			new Action(RefreshRoleText);
		Assets.SimpleLocalization.LocalizationManager.LocalizationChanged +=
			new Action(RefreshRoleText);
	}

	public override void OnStopClient()
	{
		Assets.SimpleLocalization.LocalizationManager.LocalizationChanged -=
			new Action(RefreshRoleText);
		base.OnStopClient();
	}

	private void OnDestroy()
	{
		Assets.SimpleLocalization.LocalizationManager.LocalizationChanged -=
			new Action(RefreshRoleText);
	}

	private void RefreshRoleText()
	{
		this.type.text = RoleText(NPC_type);
	}

	/// <summary>
	/// Builds a key from the lowercased trimmed role with spaces as hyphens, "Weapon Shop" giving
	/// "ui.npc.type.weapon-shop", and passes the raw role as fallback; null or empty is returned
	/// unchanged.
	/// </summary>
	private static string RoleText(string role)
	{
		if (string.IsNullOrEmpty(role)) return role;
		string key = "ui.npc.type." + role.Trim().ToLowerInvariant().Replace(' ', '-');
		return ArmoryLocalizationHelper.LocalizeWithFallback(key, role);
	}
}
