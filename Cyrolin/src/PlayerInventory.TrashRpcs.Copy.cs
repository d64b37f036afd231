/*
 * Server-to-one-client RPCs of PlayerInventory for trash marks, the trash batch outcome and world
 * crafting steps; Mirror delivers each call only to the connection passed as target.
 */
using Assets.SimpleLocalization;
using Mirror;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Data;
using UnityEngine.Events;

public partial class PlayerInventory : NetworkBehaviour
{
    /// <summary>
    /// Marks and locks travel as two separate int arrays, plus locksOn as a flag.
    /// </summary>
    [TargetRpc]
    public void TargetTrashMarks(NetworkConnection target, int[] uids, int[] locked, bool locksOn) {
    }

    /// <summary>Server returns the batch outcome.</summary>
    [TargetRpc]
    public void TargetTrashResult(NetworkConnection target, string requestId, int action, int done, int failed,
        int refused, string refusedKey, int gold, int[] materialIds, int[] materialAmounts) {
    }

    /// <summary>
    /// Mirror serializes the WorldCraftStep argument, so that type needs a form Mirror can write
    /// and read.
    /// </summary>
    [TargetRpc]
    public void TargetWorldCraftStep(NetworkConnection target, WorldCraftStep step) {
    }
}
