/*
 * Sends one party member the reward tier that was paid against the tier they selected.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Pathfinding;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class PlayerGeneral : NetworkBehaviour
{
    // The server tells a party member which reward tier was paid for the selected tier.
    [TargetRpc]
    public void TargetPartyRewardTier(NetworkConnection target, int selectedTier, int paidTier)
    {
        using NetworkWriterPooled writer = NetworkWriterPool.Get();
        // selectedTier is written before paidTier, and the client reads them back in that order.
        writer.WriteInt(selectedTier);
        writer.WriteInt(paidTier);
        // No explicit Return is needed: the using declaration disposes the writer at the end of
        // the method, which hands it back to the pool after this send.
        SendTargetRPCInternal(target,
            "System.Void PlayerGeneral::TargetPartyRewardTier(Mirror.NetworkConnection,System.Int32,System.Int32)",
            316465025, writer, 0);
    }
}
