/*
 * Sends server replies to one client connection: a smelt order id, smith action results, a trade
 * offer snapshot, the smith upgrade toggle, the player's own offered trade item and station work
 * timing. Each method takes a pooled writer and writes its arguments in parameter order. It then
 * sends the bytes with SendTargetRPCInternal under the method's signature string and hash on
 * channel 0, Mirror's reliable channel, and returns the writer. The client must read the same
 * types in the same order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using Firebase.Auth;
using Firebase.Extensions;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UIElements;

public partial class PlayerInventory : NetworkBehaviour
{
	[TargetRpc]
	public void TargetSmeltReplyOrder(NetworkConnection target, string orderId)
	{
		NetworkWriterPooled writer = NetworkWriterPool.Get();
		writer.WriteString(orderId);
		SendTargetRPCInternal(target, "System.Void PlayerInventory::TargetSmeltReplyOrder(Mirror.NetworkConnection,System.String)", -1147388657, writer, 0);
		NetworkWriterPool.Return(writer);
	}

	[TargetRpc]
	public void TargetSmithResult(NetworkConnection target, string attemptID, int action, int targetUID, string outcome, string messageKey)
	{
		NetworkWriterPooled writer = NetworkWriterPool.Get();
		// Fields go in parameter order: attempt id, action, target uid, outcome, message key. The
		// two ints sit between strings, so a string read short would misplace them.
		writer.WriteString(attemptID);
		writer.WriteInt(action);
		writer.WriteInt(targetUID);
		writer.WriteString(outcome);
		writer.WriteString(messageKey);
		SendTargetRPCInternal(target, "System.Void PlayerInventory::TargetSmithResult(Mirror.NetworkConnection,System.String,System.Int32,System.Int32,System.String,System.String)", -751207260, writer, 0);
		NetworkWriterPool.Return(writer);
	}

	[TargetRpc]
	public void TargetTradeOffer(NetworkConnection target, int revision, int answered, int ownGold, int partnerGold, byte[] ownItems, byte[] partnerItems)
	{
		NetworkWriterPooled writer = NetworkWriterPool.Get();
		writer.WriteInt(revision);
		writer.WriteInt(answered);
		writer.WriteInt(ownGold);
		writer.WriteInt(partnerGold);
		// WriteBytesAndSize puts a length before each item blob, so the two arrays can be split
		// apart again. A null array stays distinguishable from an empty one.
		writer.WriteBytesAndSize(ownItems);
		writer.WriteBytesAndSize(partnerItems);
		SendTargetRPCInternal(target, "System.Void PlayerInventory::TargetTradeOffer(Mirror.NetworkConnection,System.Int32,System.Int32,System.Int32,System.Int32,System.Byte[],System.Byte[])", 34765924, writer, 0);
		NetworkWriterPool.Return(writer);
	}

[TargetRpc]
public void TargetSmithUpgradeState(NetworkConnection target, bool on)
{
	NetworkWriterPooled writer = NetworkWriterPool.Get();
	writer.WriteBool(on);
	SendTargetRPCInternal(target, "System.Void PlayerInventory::TargetSmithUpgradeState(Mirror.NetworkConnection,System.Boolean)", 471303409, writer, 0);
	NetworkWriterPool.Return(writer);
}

	[TargetRpc]
	private void TargetOwnTradeItemOffered(NetworkConnection target, byte[] offeredItem)
	{
		NetworkWriterPooled writer = NetworkWriterPool.Get();
		writer.WriteBytesAndSize(offeredItem);
		SendTargetRPCInternal(target, "System.Void PlayerInventory::TargetOwnTradeItemOffered(Mirror.NetworkConnection,System.Byte[])", -588179463, writer, 0);
		NetworkWriterPool.Return(writer);
	}

	[TargetRpc]
	public void TargetStationWork(NetworkConnection target, int station, int kind, double start, double end, int stop)
	{
		NetworkWriterPooled writer = NetworkWriterPool.Get();
		writer.WriteInt(station);
		writer.WriteInt(kind);
		// start and end are written as doubles, 8 bytes each. They sit between the station and
		// kind ints and the final stop int.
		writer.WriteDouble(start);
		writer.WriteDouble(end);
		writer.WriteInt(stop);
		SendTargetRPCInternal(target, "System.Void PlayerInventory::TargetStationWork(Mirror.NetworkConnection,System.Int32,System.Int32,System.Double,System.Double,System.Int32)", 637621130, writer, 0);
		NetworkWriterPool.Return(writer);
	}
}
