/*
 * Holds the per-player state of the networked inventory component: guild egg view data, trash and
 * lock flags keyed by integer ids, trade item lists, and buffers for nearby pickups.
 */
using System.Collections.Generic;
using Firebase.Auth;
using Mirror;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pathfinding;
using UnityEngine;
using UnityEngine.UI;

public partial class PlayerInventory : NetworkBehaviour
{
	/// <summary>
	/// Starting at negative infinity means any elapsed time measured from it, such as Time.time
	/// minus this value, is infinite until a first send is recorded.
	/// </summary>
	private float bankMoveSentAt = float.NegativeInfinity;

	private string _guildEggStatus = "ui.egg.loading";

	private GuildEggInventoryView _guildEggView = new GuildEggInventoryView();

	/// <summary>
	/// The cursor list starts with one entry, so it is never empty when constructed.
	/// </summary>
	private readonly List<string> _guildEggCursors = new List<string>
	{
		""
	};

	private readonly HashSet<int> trashUids = new HashSet<int>();

	private readonly Dictionary<int, bool> trashPending = new Dictionary<int, bool>();

	private readonly Dictionary<int, bool> trashSent = new Dictionary<int, bool>();

	private readonly Dictionary<int, bool> lockPending = new Dictionary<int, bool>();

	private readonly Dictionary<int, bool> lockSent = new Dictionary<int, bool>();

	private readonly HashSet<int> deviceLocksToImport = new HashSet<int>();

	private readonly Dictionary<int, bool> deviceLockEdits = new Dictionary<int, bool>();

	public readonly List<InventoryItem> TradeLocalItems = new List<InventoryItem>(); public readonly List<InventoryItem> TradeRemoteItems = new List<InventoryItem>();

	/// <summary>
	/// This array holds at most 16 colliders; unlike the surrounding fields it is not readonly.
	/// </summary>
	private Collider2D[] nearbyPickupHits = new Collider2D[16];
	private readonly Dictionary<GameObject, float> _pickupRequestedAt = new Dictionary<GameObject, float>();

	private readonly List<droppedItemInfo> _pickupScan = new List<droppedItemInfo>();
}
