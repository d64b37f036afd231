/*
 * Declares client-to-server commands for skins, potion and alchemy infusion, tempering, loadout
 * slots, build sharing, item links, player inspection and professions. Each is a Mirror Command,
 * so a call on the client sends its arguments to the server's copy of this object. Every body here
 * is empty, so the server takes no action on any of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Mirror;
using Newtonsoft.Json;
using TMPro;
using Unity.Mathematics;
using Unity.Services.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class PlayerGeneral : NetworkBehaviour
{
    [Command]
    void CmdExchangeSkin(int skinId)
    {
    }

    /// <summary>
    /// materialTypes and materialAmounts arrive as two separate arrays, so nothing in this
    /// signature ties their lengths together.
    /// </summary>
    [Command]
    void CmdPotionInfusionAttempt(int potionUid, int[] materialTypes, int[] materialAmounts, int catalystItemUid)
    {
    }

    /// <summary>
    /// attemptId, confirmedGold and seenVersion travel with the attempt, but the empty body reads
    /// none of them.
    /// </summary>
    [Command]
    void CmdAlchemyInfusionAttempt(int potionUid, int[] materialTypes, int[] materialAmounts, string attemptId,
        int confirmedGold, int seenVersion)
    {
    }

    [Command]
    void CmdTemperItem(int itemUid)
    {
    }

    [Command]
    void CmdSaveLoadout(int slotIndex)
    {
    }

    [Command]
    void CmdEquipLoadout(int slotIndex)
    {
    }

    [Command]
    void CmdClearLoadout(int slotIndex)
    {
    }

    [Command]
    void CmdRenameLoadout(int slotIndex, string name)
    {
    }

    [Command]
    void CmdPurchaseSlot(int slotIndex)
    {
    }

    [Command]
    void CmdShareBuild()
    {
    }

    [Command]
    void CmdRequestSnapshot(string hash)
    {
    }

    [Command]
    void CmdRequestItemLink(int itemUniqueID)
    {
    }

    [Command]
    void CmdRequestItemLinkLoad(string code)
    {
    }

    /// <summary>
    /// The vendor nickname is a plain string, so the target player is named by text and not by a
    /// network reference.
    /// </summary>
    [Command]
    void CmdRequestItemLinkForWhisper(int itemUniqueID, string vendorNickname)
    {
    }

    [Command]
    void CmdRequestItemLinkForPartyAnnounce(int itemUniqueID)
    {
    }

    [Command]
    void CmdRequestItemLinkName(string code)
    {
    }

    [Command]
    void CmdRequestItemLinkMarks(string code)
    {
    }

    [Command]
    void CmdInspectPlayer(string targetNickname)
    {
    }

    [Command]
    void CmdRequestProfessions()
    {
    }
}
