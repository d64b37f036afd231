/*
 * Sends server replies to a single client connection for trading, bank listing, modifier rolls,
 * boards, market listings, enchant and upgrade results, materials and crate contents. Every method
 * takes a writer from Mirror's pool and writes the arguments in parameter order. It then passes
 * the buffer to SendTargetRPCInternal with the method's signature string and hash on channel 0,
 * the reliable ordered channel, and gives the writer back. The NetworkWriterExtensions calls are
 * the same extension methods in static form, so writer.WriteInt(x) and
 * NetworkWriterExtensions.WriteInt(writer, x) write identical bytes. Field order and types here
 * must match what the client reads.
 */
using Assets.SimpleLocalization;
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using UnityEngine.UI;
using UnityEngine;
using TMPro;

// Содержимое Инвентаря игрока

public partial class PlayerInventory : NetworkBehaviour
{
    ///////////////////////////////////////////////////////////// COMPLETE INVENTORY MANAGMENT [start] /////////////////////////////////////////////////////////
    ///////// KEEP TRADING WINDOWS SYNCED [start]
    [TargetRpc]
    public void TargetCancelTrade(NetworkConnection target, GameObject Player, string reason)
    {
        // The writer comes from a shared pool, so it has to be returned at the end of the method
        // and never kept in a field.
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // The player object is sent as its network id, so the client receives null if the object
        // has no NetworkIdentity or is not spawned on that client.
        NetworkWriterExtensions.WriteGameObject(writer, Player);
        // The reason string follows the player reference; reading them in the other order would
        // misinterpret the bytes.
        NetworkWriterExtensions.WriteString(writer, reason);
        // The signature string and hash together name this RPC on the receiving side. Channel 0 is
        // reliable, so a cancel is not dropped or reordered against earlier messages on the same
        // channel.
        SendTargetRPCInternal(target, "System.Void PlayerInventory::TargetCancelTrade(Mirror.NetworkConnection,UnityEngine.GameObject,System.String)", 1564005284, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    public void TargetTradeOfferFull(NetworkConnection target)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // Nothing is written: the payload is empty, and the arrival of the call is itself the
        // notice that the offer is full.
        SendTargetRPCInternal(target, "System.Void PlayerInventory::TargetTradeOfferFull(Mirror.NetworkConnection)", -359197299, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    public void TargetTradeOfferRefused(NetworkConnection target, int itemUID)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // Only the refused item's uid is sent, letting the client pick out that one item.
        NetworkWriterExtensions.WriteInt(writer, itemUID);
        SendTargetRPCInternal(target, "System.Void PlayerInventory::TargetTradeOfferRefused(Mirror.NetworkConnection,System.Int32)", 2110626147, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    public void TargetTradeGoldOfferRefused(NetworkConnection target, int recordedGold)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // The recorded gold amount travels as a 32-bit int, the same width as the gold values in
        // TargetTradeOffer.
        NetworkWriterExtensions.WriteInt(writer, recordedGold);
        SendTargetRPCInternal(target, "System.Void PlayerInventory::TargetTradeGoldOfferRefused(Mirror.NetworkConnection,System.Int32)", -476653963, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    private void TargetItemsOfferedByRemotePlayer(NetworkConnection target, byte[] invReceived)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // WriteBytesAndSize puts the blob's length before it, so the client gets back exactly
        // these bytes. A null array stays distinguishable from an empty one.
        NetworkWriterExtensions.WriteBytesAndSize(writer, invReceived);
        SendTargetRPCInternal(target, "System.Void PlayerInventory::TargetItemsOfferedByRemotePlayer(Mirror.NetworkConnection,System.Byte[])", 2029337800, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    public void TargetGoldOfferedByRemotePlayer(NetworkConnection target, int amount)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        NetworkWriterExtensions.WriteInt(writer, amount);
        SendTargetRPCInternal(target, "System.Void PlayerInventory::TargetGoldOfferedByRemotePlayer(Mirror.NetworkConnection,System.Int32)", 1561583194, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    public void TargetTradeSuccessful(NetworkConnection target)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // Like the full-offer notice, this carries no data; its arrival alone reports a completed
        // trade.
        SendTargetRPCInternal(target, "System.Void PlayerInventory::TargetTradeSuccessful(Mirror.NetworkConnection)", 990235996, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    private void TargetBankList(NetworkConnection target, byte[] bankList, bool openUI)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // The bank list bytes come first and the openUI flag second; the client must read them in
        // that order.
        NetworkWriterExtensions.WriteBytesAndSize(writer, bankList);
        NetworkWriterExtensions.WriteBool(writer, openUI);
        SendTargetRPCInternal(target, "System.Void PlayerInventory::TargetBankList(Mirror.NetworkConnection,System.Byte[],System.Boolean)", 13664382, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    public void TargetModRollAnswer(NetworkConnection target, string mods_mash, int item_lvl, int corruption)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // mods_mash is written as one string, then item level and corruption as two ints. A null
        // string is encoded differently from an empty one.
        NetworkWriterExtensions.WriteString(writer, mods_mash);
        NetworkWriterExtensions.WriteInt(writer, item_lvl);
        NetworkWriterExtensions.WriteInt(writer, corruption);
        SendTargetRPCInternal(target, "System.Void PlayerInventory::TargetModRollAnswer(Mirror.NetworkConnection,System.String,System.Int32,System.Int32)", 1007283535, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    public void TargetLatestBoards(NetworkConnection target, byte[] latest)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        NetworkWriterExtensions.WriteBytesAndSize(writer, latest);
        SendTargetRPCInternal(target, "System.Void PlayerInventory::TargetLatestBoards(Mirror.NetworkConnection,System.Byte[])", -1083104197, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    public void TargetItemBoughtConfirmation(NetworkConnection target, int itemUID)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        NetworkWriterExtensions.WriteInt(writer, itemUID);
        SendTargetRPCInternal(target, "System.Void PlayerInventory::TargetItemBoughtConfirmation(Mirror.NetworkConnection,System.Int32)", -429626848, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    public void TargetListingReply(NetworkConnection target, bool isOk)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        NetworkWriterExtensions.WriteBool(writer, isOk);
        SendTargetRPCInternal(target, "System.Void PlayerInventory::TargetListingReply(Mirror.NetworkConnection,System.Boolean)", -879321893, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    public void TargetTotalListings(NetworkConnection target, int totalListings)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        NetworkWriterExtensions.WriteInt(writer, totalListings);
        SendTargetRPCInternal(target, "System.Void PlayerInventory::TargetTotalListings(Mirror.NetworkConnection,System.Int32)", -1562793390, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    public void TargetEnchantTransferResult(NetworkConnection target, bool success, int item_uid)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // This is the same field layout as TargetItemUpgradeResult, a bool then an int. Only the
        // signature string and hash tell the two replies apart.
        NetworkWriterExtensions.WriteBool(writer, success);
        NetworkWriterExtensions.WriteInt(writer, item_uid);
        SendTargetRPCInternal(target, "System.Void PlayerInventory::TargetEnchantTransferResult(Mirror.NetworkConnection,System.Boolean,System.Int32)", 737230505, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    public void TargetItemUpgradeResult(NetworkConnection target, bool success, int item_uid)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        NetworkWriterExtensions.WriteBool(writer, success);
        NetworkWriterExtensions.WriteInt(writer, item_uid);
        SendTargetRPCInternal(target, "System.Void PlayerInventory::TargetItemUpgradeResult(Mirror.NetworkConnection,System.Boolean,System.Int32)", -2113740878, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    public void TargetShardItemUpgradeResult(NetworkConnection target, string attemptID, int targetUID, int materialID, int beforeLevel, int afterLevel, string outcome, int safeguardUID, int remainingBalance, string reason, bool recovered)
    {
        // Ten fields are written in declaration order. Several neighbours share a type, so a
        // reader that took afterLevel before beforeLevel would not fail. It would simply show an
        // upgrade from 2 to 3 as 3 to 2.
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        NetworkWriterExtensions.WriteString(writer, attemptID);
        NetworkWriterExtensions.WriteInt(writer, targetUID);
        NetworkWriterExtensions.WriteInt(writer, materialID);
        NetworkWriterExtensions.WriteInt(writer, beforeLevel);
        NetworkWriterExtensions.WriteInt(writer, afterLevel);
        // outcome and reason are strings placed between int fields. Each carries its own length
        // prefix, so the ints after it are found only if the string is read in full.
        NetworkWriterExtensions.WriteString(writer, outcome);
        NetworkWriterExtensions.WriteInt(writer, safeguardUID);
        NetworkWriterExtensions.WriteInt(writer, remainingBalance);
        NetworkWriterExtensions.WriteString(writer, reason);
        // recovered is the last field. Any added field must be placed at the same position on both
        // the writing and the reading side.
        NetworkWriterExtensions.WriteBool(writer, recovered);
        SendTargetRPCInternal(target, "System.Void PlayerInventory::TargetShardItemUpgradeResult(Mirror.NetworkConnection,System.String,System.Int32,System.Int32,System.Int32,System.Int32,System.String,System.Int32,System.Int32,System.String,System.Boolean)", 1868899149, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    public void TargetGetMaterials(NetworkConnection target, byte[] full_list)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        NetworkWriterExtensions.WriteBytesAndSize(writer, full_list);
        SendTargetRPCInternal(target, "System.Void PlayerInventory::TargetGetMaterials(Mirror.NetworkConnection,System.Byte[])", 540076999, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    public void TargetOperateMaterial(NetworkConnection target, int materialID, int amount, bool capped)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        NetworkWriterExtensions.WriteInt(writer, materialID);
        NetworkWriterExtensions.WriteInt(writer, amount);
        NetworkWriterExtensions.WriteBool(writer, capped);
        SendTargetRPCInternal(target, "System.Void PlayerInventory::TargetOperateMaterial(Mirror.NetworkConnection,System.Int32,System.Int32,System.Boolean)", 618303718, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    public void TargetInsideCrate(NetworkConnection target, int[] mat_ID, int[] mat_amounts, int[] items_id, int[] items_amount, int IAP_amount, string title)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // Each array is written independently with its own length. Any pairing by index, such as
        // mat_ID with mat_amounts or items_id with items_amount, must already hold in what the
        // caller passes.
        NetworkWriterExtensions.WriteArray(writer, mat_ID);
        NetworkWriterExtensions.WriteArray(writer, mat_amounts);
        NetworkWriterExtensions.WriteArray(writer, items_id);
        NetworkWriterExtensions.WriteArray(writer, items_amount);
        // IAP_amount is a single int between the four arrays and the title, so it can only be read
        // after all four arrays.
        NetworkWriterExtensions.WriteInt(writer, IAP_amount);
        NetworkWriterExtensions.WriteString(writer, title);
        SendTargetRPCInternal(target, "System.Void PlayerInventory::TargetInsideCrate(Mirror.NetworkConnection,System.Int32[],System.Int32[],System.Int32[],System.Int32[],System.Int32,System.String)", -1792883654, writer, 0);
        // Returning the writer after sending lets the pool hand it out again; it must not be
        // touched afterwards.
        NetworkWriterPool.Return(writer);
    }
}
