/*
 * Writes and reads this player's seventeen synchronized fields, either all at once or only those
 * whose dirty bit is set, and declares three nested data records. The writing and reading methods
 * must agree field for field: the same order, matching writer and reader calls per type, and the
 * same bit per field, from 1 for BossRingPower up to 0x10000 for enabledFeatures. Both call the
 * base method first, so the base class data always comes before this class's data in the stream.
 * On the reading side some fields also pass a hook method to the helper.
 */
using System;
using Mirror;
using UnityEngine;

public partial class PlayerGeneral : NetworkBehaviour
{
	/// <summary>
	/// With forceAll the fields are written with no mask in front. Otherwise a 64-bit dirty mask
	/// comes first, followed only by the fields whose bits are set.
	/// </summary>
	public override void SerializeSyncVars(NetworkWriter writer, bool forceAll)
	{
		base.SerializeSyncVars(writer, forceAll);
		if (forceAll)
		{
			GeneratedNetworkCode._Write_BossJewelPower(writer, BossRingPower);
			GeneratedNetworkCode._Write_BossJewelPower(writer, BossNeckPower);
			GeneratedNetworkCode._Write_ElementType(writer, BossJewelElement);
			writer.WriteBool(BossRingBoost);
			writer.WriteBool(BossNeckBoost);
			GeneratedNetworkCode._Write_UniqueEquipmentPower(writer, UniqueFollowerPower);
			GeneratedNetworkCode._Write_ElementType(writer, UniqueFollowerElement);
			writer.WriteBool(UniqueFollowerStunned);
			writer.WriteInt(PlayerTitleInUse);
			writer.WriteInt(MilestoneIconIndex);
			writer.WriteString(_partyID);
			writer.WriteBool(isPartyLeader);
			writer.WriteString(serverDifficulty);
			writer.WriteBool(serverPvpEnabled);
			writer.WriteInt(seasonalCurrentSeason);
			writer.WriteBool(seasonalItemTrackActive);
			writer.WriteString(enabledFeatures);
			return;
		}
		// The mask goes first so the reader knows which fields follow. For example, dirty bits
		// 0x101 write the mask, then BossRingPower, then PlayerTitleInUse, and nothing else.
		writer.WriteULong(syncVarDirtyBits);
		if ((syncVarDirtyBits & (ulong)(1L)) != 0L)
		{
			// Both boss jewel powers use the same writer, so only their position tells them apart;
			// swapping these blocks would swap the two values on the reader's side.
			GeneratedNetworkCode._Write_BossJewelPower(writer, BossRingPower);
		}
		if ((syncVarDirtyBits & (ulong)(2L)) != 0L)
		{
			GeneratedNetworkCode._Write_BossJewelPower(writer, BossNeckPower);
		}
		if ((syncVarDirtyBits & (ulong)(4L)) != 0L)
		{
			GeneratedNetworkCode._Write_ElementType(writer, BossJewelElement);
		}
		if ((syncVarDirtyBits & (ulong)(8L)) != 0L)
		{
			writer.WriteBool(BossRingBoost);
		}
		if ((syncVarDirtyBits & (ulong)(0x10L)) != 0L)
		{
			writer.WriteBool(BossNeckBoost);
		}
		if ((syncVarDirtyBits & (ulong)(0x20L)) != 0L)
		{
			GeneratedNetworkCode._Write_UniqueEquipmentPower(writer, UniqueFollowerPower);
		}
		if ((syncVarDirtyBits & (ulong)(0x40L)) != 0L)
		{
			GeneratedNetworkCode._Write_ElementType(writer, UniqueFollowerElement);
		}
		if ((syncVarDirtyBits & (ulong)(0x80L)) != 0L)
		{
			writer.WriteBool(UniqueFollowerStunned);
		}
		if ((syncVarDirtyBits & (ulong)(0x100L)) != 0L)
		{
			writer.WriteInt(PlayerTitleInUse);
		}
		if ((syncVarDirtyBits & (ulong)(0x200L)) != 0L)
		{
			writer.WriteInt(MilestoneIconIndex);
		}
		if ((syncVarDirtyBits & (ulong)(0x400L)) != 0L)
		{
			// Strings go out through WriteString and come back through ReadString in the matching
			// branch of DeserializeSyncVars.
			writer.WriteString(_partyID);
		}
		if ((syncVarDirtyBits & (ulong)(0x800L)) != 0L)
		{
			writer.WriteBool(isPartyLeader);
		}
		if ((syncVarDirtyBits & (ulong)(0x1000L)) != 0L)
		{
			writer.WriteString(serverDifficulty);
		}
		if ((syncVarDirtyBits & (ulong)(0x2000L)) != 0L)
		{
			writer.WriteBool(serverPvpEnabled);
		}
		if ((syncVarDirtyBits & (ulong)(0x4000L)) != 0L)
		{
			writer.WriteInt(seasonalCurrentSeason);
		}
		if ((syncVarDirtyBits & (ulong)(0x8000L)) != 0L)
		{
			writer.WriteBool(seasonalItemTrackActive);
		}
		if ((syncVarDirtyBits & (ulong)(0x10000L)) != 0L)
		{
			// Bit 0x10000 is the last field. A new field would need the next bit here, a line in
			// the forceAll branch, and matching lines in both reading branches.
			writer.WriteString(enabledFeatures);
		}
	}

	/// <summary>
	/// initialState must match the forceAll used when writing. Otherwise the reader would take a
	/// mask where a field was written, or a field where the mask was, and every later read would be
	/// shifted.
	/// </summary>
	public override void DeserializeSyncVars(NetworkReader reader, bool initialState)
	{
		base.DeserializeSyncVars(reader, initialState);
		// The full state is read in exactly the order the forceAll branch wrote it, with no mask
		// to consult.
		if (initialState)
		{
			GeneratedSyncVarDeserialize(ref BossRingPower, null, GeneratedNetworkCode._Read_BossJewelPower(reader));
			GeneratedSyncVarDeserialize(ref BossNeckPower, null, GeneratedNetworkCode._Read_BossJewelPower(reader));
			GeneratedSyncVarDeserialize(ref BossJewelElement, null, GeneratedNetworkCode._Read_ElementType(reader));
			GeneratedSyncVarDeserialize(ref BossRingBoost, null, reader.ReadBool());
			GeneratedSyncVarDeserialize(ref BossNeckBoost, null, reader.ReadBool());
			GeneratedSyncVarDeserialize(ref UniqueFollowerPower, null, GeneratedNetworkCode._Read_UniqueEquipmentPower(reader));
			GeneratedSyncVarDeserialize(ref UniqueFollowerElement, null, GeneratedNetworkCode._Read_ElementType(reader));
			GeneratedSyncVarDeserialize(ref UniqueFollowerStunned, null, reader.ReadBool());
			// PlayerTitleInUse is the first field with a hook (UpdateTitle); fields that pass null
			// have no hook.
			GeneratedSyncVarDeserialize(ref PlayerTitleInUse, UpdateTitle, reader.ReadInt());
			GeneratedSyncVarDeserialize(ref MilestoneIconIndex, UpdateMilestoneIcon, reader.ReadInt());
			GeneratedSyncVarDeserialize(ref _partyID, UpdateParty, reader.ReadString());
			GeneratedSyncVarDeserialize(ref isPartyLeader, UpdatePartyLeader, reader.ReadBool());
			GeneratedSyncVarDeserialize(ref serverDifficulty, UpdateServerDifficulty, reader.ReadString());
			GeneratedSyncVarDeserialize(ref serverPvpEnabled, null, reader.ReadBool());
			GeneratedSyncVarDeserialize(ref seasonalCurrentSeason, UpdateSeasonalCurrentSeason, reader.ReadInt());
			GeneratedSyncVarDeserialize(ref seasonalItemTrackActive, null, reader.ReadBool());
			GeneratedSyncVarDeserialize(ref enabledFeatures, UpdateEnabledFeatures, reader.ReadString());
			return;
		}
		// The mask is written as ulong and cast to long here. The tests give the same result
		// either way, since only bits 0 to 16 are checked.
		long num = (long)reader.ReadULong();
		// Bits are tested in ascending order so reads line up with writes. Skipping the read for a
		// bit whose data was written would misalign every field after it.
		if ((num & 1L) != 0L)
		{
			GeneratedSyncVarDeserialize(ref BossRingPower, null, GeneratedNetworkCode._Read_BossJewelPower(reader));
		}
		if ((num & 2L) != 0L)
		{
			GeneratedSyncVarDeserialize(ref BossNeckPower, null, GeneratedNetworkCode._Read_BossJewelPower(reader));
		}
		if ((num & 4L) != 0L)
		{
			GeneratedSyncVarDeserialize(ref BossJewelElement, null, GeneratedNetworkCode._Read_ElementType(reader));
		}
		if ((num & 8L) != 0L)
		{
			GeneratedSyncVarDeserialize(ref BossRingBoost, null, reader.ReadBool());
		}
		if ((num & 0x10L) != 0L)
		{
			GeneratedSyncVarDeserialize(ref BossNeckBoost, null, reader.ReadBool());
		}
		if ((num & 0x20L) != 0L)
		{
			GeneratedSyncVarDeserialize(ref UniqueFollowerPower, null, GeneratedNetworkCode._Read_UniqueEquipmentPower(reader));
		}
		if ((num & 0x40L) != 0L)
		{
			GeneratedSyncVarDeserialize(ref UniqueFollowerElement, null, GeneratedNetworkCode._Read_ElementType(reader));
		}
		if ((num & 0x80L) != 0L)
		{
			GeneratedSyncVarDeserialize(ref UniqueFollowerStunned, null, reader.ReadBool());
		}
		if ((num & 0x100L) != 0L)
		{
			GeneratedSyncVarDeserialize(ref PlayerTitleInUse, UpdateTitle, reader.ReadInt());
		}
		if ((num & 0x200L) != 0L)
		{
			GeneratedSyncVarDeserialize(ref MilestoneIconIndex, UpdateMilestoneIcon, reader.ReadInt());
		}
		if ((num & 0x400L) != 0L)
		{
			GeneratedSyncVarDeserialize(ref _partyID, UpdateParty, reader.ReadString());
		}
		if ((num & 0x800L) != 0L)
		{
			GeneratedSyncVarDeserialize(ref isPartyLeader, UpdatePartyLeader, reader.ReadBool());
		}
		if ((num & 0x1000L) != 0L)
		{
			// serverDifficulty arrives as text and goes through UpdateServerDifficulty, in the
			// same order in both branches.
			GeneratedSyncVarDeserialize(ref serverDifficulty, UpdateServerDifficulty, reader.ReadString());
		}
		if ((num & 0x2000L) != 0L)
		{
			GeneratedSyncVarDeserialize(ref serverPvpEnabled, null, reader.ReadBool());
		}
		if ((num & 0x4000L) != 0L)
		{
			GeneratedSyncVarDeserialize(ref seasonalCurrentSeason, UpdateSeasonalCurrentSeason, reader.ReadInt());
		}
		if ((num & 0x8000L) != 0L)
		{
			GeneratedSyncVarDeserialize(ref seasonalItemTrackActive, null, reader.ReadBool());
		}
		if ((num & 0x10000L) != 0L)
		{
			// enabledFeatures is the last value in the stream for this class, matching its place
			// in SerializeSyncVars.
			GeneratedSyncVarDeserialize(ref enabledFeatures, UpdateEnabledFeatures, reader.ReadString());
		}
	}

	/// <summary>
	/// Serializable record of orb movement sending state: readiness and ownership flags, frame and
	/// message counters, interval and timing values, precision, direction and space names, and the
	/// player, target and last sent positions.
	/// </summary>
	[Serializable]
	private sealed class OrbMovementSendSnapshot
	{
		public bool active;

		public bool present;

		public bool enabled;

		public bool authority;

		public bool owned;

		public bool client;

		public bool server;

		public bool ready;

		public bool connectionReady;

		public bool loadingScene;

		public bool inOwnedSet;

		public bool targetsPlayer;

		public bool dirty;

		public bool changed;

		public int lateFrames;

		public int eligibleFrames;

		public int scheduledFrames;

		public int dirtyFrames;

		public int entityMessages;

		public int transformMessages;

		public int componentIndex;

		public int behaviourCount;

		public int sendRate;

		public int sampleFrame;

		public uint intervalCounter;

		public uint intervalMultiplier;

		public ulong lastMessageMask;

		public double startTime;

		public double sampleTime;

		public double lastIntervalTime;

		public float syncInterval;

		public float positionPrecision;

		public string direction;

		public string coordinateSpace;

		public Vector3 playerPosition;

		public Vector3 targetPosition;

		public Vector3 lastSnapshotPosition;

		public Vector3 lastSerializedPosition;
	}

	/// <summary>
	/// Pairs a code string with a JSON text for one mail command reply; both stay null until they
	/// are assigned.
	/// </summary>
	public sealed class MailCommandReply
	{
		public string Code;

		public string Json;
	}

	/// <summary>
	/// Snapshot of live event data: a ready flag, the source server, a server UTC value and a local
	/// receive time, then arrays of values, flags, effect and group ids, descriptions and expiry
	/// times, plus gem product ids with base and current min/max lists.
	/// </summary>
	public sealed class LiveEventsSnapshot
	{
		public bool ready;

		public string sourceServer;

		public long serverUtc;

		public float receivedAtTime;

		public float[] values;

		public bool[] enabled;

		public string[] effectTypes;

		public string[] effectIds;

		public string[] groupIds;

		public string[] descriptions;

		public long[] expiryUtc;

		public string[] gemProductIds;

		public int[] gemBaseMin;

		public int[] gemBaseMax;

		public int[] gemCurrentMin;

		public int[] gemCurrentMax;
	}
}
