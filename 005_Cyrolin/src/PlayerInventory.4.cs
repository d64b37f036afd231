using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using System;
using System.IO;
using System.Linq;
using UnityEngine.SceneManagement;
using System.Runtime.Serialization.Formatters.Binary;


public partial class PlayerInventory : NetworkBehaviour
{

    [Command]
    public void CmdSendTradeRequest_name(string PlayerB)
    {
        connectionToClient.identity.GetComponent<General>().SendTradeRequest_name(PlayerB);
    }

    [Command]
    public void CmdDeclineTradeRequest(string fromPlayer)
    {
        connectionToClient.identity.GetComponent<General>().DeclineTradeRequest(fromPlayer);
    }

    [Command]
    public void CmdTradeAccepted(string PlayerA)
    {
        connectionToClient.identity.GetComponent<General>().TradeAccepted(PlayerA);
    }

    [Command]
    public void CmdLockTrade(string RemotePlayer)
    {
        connectionToClient.identity.GetComponent<General>().LockTrade(RemotePlayer);
    }

    [Command]
    public void CmdLockTradeShown(string RemotePlayer, int revision, int ownGold, int partnerGold, int[] ownUids, int[] ownCounts, int[] partnerUids, int[] partnerCounts)
    {
        connectionToClient.identity.GetComponent<General>().LockTradeShown(RemotePlayer, revision, ownGold, partnerGold, ownUids, ownCounts, partnerUids, partnerCounts);
    }

    [Command]
    public void CmdCancelTrade(string RemotePlayer)
    {
        connectionToClient.identity.GetComponent<General>().CancelTrade(RemotePlayer);
    }

    [Command]
    public void CmdOfferItem(string RemotePlayer, int ItemUID)
    {
        connectionToClient.identity.GetComponent<General>().OfferItem(RemotePlayer, ItemUID);
    }

    [Command]
    public void CmdOfferGold(string RemotePlayer, int amount)
    {
        connectionToClient.identity.GetComponent<General>().OfferGold(RemotePlayer, amount);
    }

    [Command]
    public void CmdOpenBank()
    {
        connectionToClient.identity.GetComponent<General>().OpenBank();
    }

    [Command]
    public void CmdGetBankList()
    {
        connectionToClient.identity.GetComponent<General>().GetBankList();
    }

    [Command]
    public void CmdOperBank(int oper, int itemUID)
    {
        connectionToClient.identity.GetComponent<General>().OperBank(oper, itemUID);
    }

    [Command]
    public void CmdModReRoll(int itemUID, int itemID)
    {
        connectionToClient.identity.GetComponent<General>().ModReRoll(itemUID, itemID);
    }

    [Command]
    public void CmdRequestItemBoards(int minLvl, int maxLvl, int Class, int Part, int augNumber, int augID, int upgrade, int price, int vendor, int vendor_online, int enchant, int premium, int itemQuality)

    {
        connectionToClient.identity.GetComponent<General>().RequestItemBoards(minLvl, maxLvl, Class, Part, augNumber, augID, upgrade, price, vendor, vendor_online, enchant, premium, itemQuality);
    }

    [Command]
    public void CmdAddItemToBoards(int itemUID, int price, string message, bool premium)
    {
        connectionToClient.identity.GetComponent<General>().AddItemToBoards(itemUID, price, message, premium);
    }

    [Command]
    public void CmdRemoveMyItem(int itemUID)
    {
        connectionToClient.identity.GetComponent<General>().RemoveMyItem(itemUID);
    }

    [Command]
    public void CmdRequestTotalListingNum()
    {
        connectionToClient.identity.GetComponent<General>().RequestTotalListingNum();
    }

    [Command]
    public void CmdBuyBoardItem(int itemUID)
    {
        connectionToClient.identity.GetComponent<General>().BuyBoardItem(itemUID);
    }


    [Command]
    public void CmdExpand_gold(bool isInv)
    { //CMD to expand gold slots in bank/inv

        connectionToClient.identity.GetComponent<General>().Expand_gold(isInv);

    }



    [Command]
    public void CmdEnchant_transfer(int from_uid, int to_uid)
    { //CMD to enchant_transfer

          connectionToClient.identity.GetComponent<General>().DoEnchantTransfer(from_uid, to_uid);
    }


    [Command]
    public void CmdItemUpgrade(int mat_used_uid, int to_uid)
    { //CMD to item upgrade

        connectionToClient.identity.GetComponent<General>().DoItemUpgrade(mat_used_uid, to_uid);
    }

    public string PendingShardUpgradeAttempt { get; private set; }
    public static bool ShardUpgradeReleaseEnabled
    {
        get { return true; }
    }
    public event Action<ShardUpgradeResult> ShardUpgradeCompleted;
    public ShardUpgradeResult LastShardUpgradeResult { get; private set; }
    private string ShardUpgradePendingKey
    {
        get { return "shard-upgrade.pending." + _shardUpgradeAccount; }
    }
    public bool RequestShardUpgrade(string attemptID, int targetUID, int materialID, int expectedLevel, int expectedBalance)
    {
        if (!ShardUpgradeReleaseEnabled || PendingShardUpgradeAttempt != null || LastShardUpgradeResult?.AttemptID == attemptID)
        {
            return false;
        }
        if (!HoldShardUpgradeAttempt(attemptID))
        {
            return false;
        }
        if (SmithUpgradeServerOn)
            CmdSmithShardItemUpgrade(attemptID, targetUID, materialID, expectedLevel, expectedBalance);
        else
            CmdShardItemUpgrade(attemptID, targetUID, materialID, expectedLevel, expectedBalance);
        return true;
    }
    [Command]
    public void CmdShardItemUpgrade(string attemptID, int targetUID, int materialID, int expectedLevel, int expectedBalance)
    {
        connectionToClient.identity.GetComponent<General>().DoShardItemUpgrade(
            attemptID, targetUID, materialID, expectedLevel, expectedBalance);
    }

    [Command]
    public void CmdSmithShardItemUpgrade(string attemptID, int targetUID, int materialID, int expectedLevel, int expectedBalance)
    {
        connectionToClient.identity
            .GetComponent<General>()
            .DoSmithShardItemUpgrade(attemptID, targetUID, materialID, expectedLevel, expectedBalance);
    }

    [Command]
    public void CmdRecoverShardUpgrade(string attemptID)
    {
        connectionToClient.identity.GetComponent<General>().RecoverShardUpgrade(attemptID);
    }

    [TargetRpc]
    public void TargetShardUpgradeSession(NetworkConnection target, string account)
    {
        _shardUpgradeAccount = account;
        string raw = PlayerPrefs.GetString(ShardUpgradePendingKey, "");
        Guid parsed;
        PendingShardUpgradeAttempt = Guid.TryParseExact(raw, "N", out parsed) &&
                                     parsed.ToString("N") == raw ? raw : null;
    }

    void LoadPendingShardUpgrade(string account)
    {
        _shardUpgradeAccount = account;
        string raw = PlayerPrefs.GetString(ShardUpgradePendingKey, "");
        Guid parsed;
        PendingShardUpgradeAttempt = Guid.TryParseExact(raw, "N", out parsed) &&
                                     parsed.ToString("N") == raw ? raw : null;
    }
    bool HoldShardUpgradeAttempt(string attempt)
    {
        Guid _;
        if (string.IsNullOrEmpty(_shardUpgradeAccount) || PendingShardUpgradeAttempt != null ||
            !Guid.TryParseExact(attempt, "N", out _) || _.ToString("N") != attempt)
        {
            return false;
        }
        PlayerPrefs.SetString(ShardUpgradePendingKey, attempt);
        PlayerPrefs.Save();
        PendingShardUpgradeAttempt = attempt;
        return true;
    }
    System.Collections.IEnumerator RecoverShardUpgradeRoutine()
    {
        _shardRecoveryActive = true;
        while (!PlayerGeneral.server_load_finish) yield return null;
        while (PendingShardUpgradeAttempt != null)
        {
            CmdRecoverShardUpgrade(PendingShardUpgradeAttempt);
            yield return new WaitForSecondsRealtime(5f);
        }
        _shardRecoveryActive = false;
    }

    [Command]
    public void CmdCraftRecipe(int recipeID, int total_craft_batches_required)
    {
        connectionToClient.identity.GetComponent<General>().OnCraftRecipe(recipeID, total_craft_batches_required);
    }

    [Command]
    public void CmdCraftRecipePriced(int recipeID, int total_craft_batches_required, bool barsShown)
    {
        connectionToClient.identity.GetComponent<General>().OnCraftRecipe(recipeID, total_craft_batches_required, barsShown);
    }

    [TargetRpc]
    void TargetSendInvSize(NetworkConnection target, int new_inv_Size, int s_bankSize, int new_goldInvSize, int new_goldBankSize)
    {//Update Client values

        PlayerGeneral.inv_lastIndex = new_inv_Size;
        PlayerGeneral.bankSize = s_bankSize;
        PlayerGeneral.goldInvLastIndex = new_goldInvSize;
        PlayerGeneral.goldBankSize = new_goldBankSize;
    }

    [TargetRpc]
    void TargetSendBankSize(NetworkConnection target, int s_bankSize, int new_goldBankSize)
    {//Update Client values


        PlayerGeneral.bankSize = s_bankSize;

        PlayerGeneral.goldBankSize = new_goldBankSize;
    }
    [TargetRpc]
    void TargetOperateInventory(NetworkConnection target, int itemUID, int operation, byte[] itemToModify)

    {
        MemoryStream mStream = new MemoryStream();
        BinaryFormatter binFormatter = new BinaryFormatter();

        mStream.Write(itemToModify, 0, itemToModify.Length);
        mStream.Position = 0; //Reset memory stream position
        InventoryItem from_invItem = binFormatter.Deserialize(mStream) as InventoryItem;


        int n_offertaTemp = from_invItem.InventorySlotNum;//Send where to put
        ;
        PlayerGeneral.offerta_inv_uid[n_offertaTemp] = true;
        PlayerGeneral.offerta_item_uid[n_offertaTemp] = from_invItem.UID;
        PlayerGeneral.offerta_quantity[n_offertaTemp] = from_invItem.quantity;


        // remove from trade
        if (operation == 3)
        {

            int n_found = -1;
            for (int j = 0; j < 28; j++)
            {
                if (PlayerGeneral.offerta_item_uid[28 + j] == itemUID)
                {
                    n_found = j;
                    break;
                }
            }

            if (n_found >= 0)
            {
                PlayerGeneral.offerta_inv_uid[28 + n_found] = false;
                PlayerGeneral.offerta_item_uid[28 + n_found] = 0;
                PlayerGeneral.offerta_quantity[28 + n_found] = 0;
            }
        }

    }
    [TargetRpc]
    public void TargetOpenMilestoneSkinClaim(NetworkConnection target)
    {
        // The UI script may be initialised after the server response on a
        // fresh login, so it consumes this after its own initialisation.
        PlayerGeneral.PendingMilestoneSkinClaim = true;
        GameObject.FindWithTag("BodyEquipUI").GetComponent<SkinUIEquip>().OpenMilestoneSkinClaim();
    }

    [TargetRpc]
    void TargetAddItemToInventory(NetworkConnection target, byte[] invReceived, int lastIndex)
    {

        MemoryStream mStream = new MemoryStream();
        BinaryFormatter binFormatter = new BinaryFormatter();
        mStream.Write(invReceived, 0, invReceived.Length);
        mStream.Position = 0; //Reset memory stream position
        InventoryItem itemBought = binFormatter.Deserialize(mStream) as InventoryItem;

        //NOTICE receiving subclass Item only, then add to inv
        if (lastIndex != -1)
        {//that means not gold

            PlayerGeneral.injectItemInInventory(itemBought, lastIndex);

        }
        else
        {

            int index = PlayerGeneral.injectItemInInventory(itemBought);

            if (index == -1)
            {//overflow

                  MailManager.SendServerMail("Item Lost", "here is your <color=#d02db9>" + itemBought.name+"</color>, please don't lose it.",0,
             "System", "<color=#d02db9>" + itemBought.name + " </color> overflowed! Please save inventory space before proceeding", new List<System.Tuple<int, int, int>>() { new System.Tuple<int, int,int>(1, (int)itemBought.UID,0) });

            }
        }
    }
    [TargetRpc]
    public void TargetPetBook(NetworkConnection target, byte[] items)
    { //Items here must be populated with only Template data!

        MemoryStream mStream = new MemoryStream();
        BinaryFormatter binFormatter = new BinaryFormatter();
        mStream.Write(items, 0, items.Length);
        mStream.Position = 0; //Reset memory stream position
        List<InventoryItem> petTemplates = binFormatter.Deserialize(mStream) as List<InventoryItem>;


        PlayerGeneral.PetBookItems = petTemplates;
        PlayerGeneral.receivedPetsFromGeneral = true;

    }

    [TargetRpc]
    public void TargetPetOwnedPickupRefused(NetworkConnection target,
                                            uint dropNetId, bool showNotice)
    {
        if (PlayerGeneral != null)
            PlayerGeneral.RefusePetOwnedPickup(dropNetId, showNotice);
    }

    [TargetRpc]
    void TargetSendWholeInventory(NetworkConnection target, byte[] invReceived)
    {
        MemoryStream mStream = new MemoryStream();
        BinaryFormatter binFormatter = new BinaryFormatter();
        mStream.Write(invReceived, 0, invReceived.Length);
        mStream.Position = 0; //Reset memory stream position
        List<InventoryItem> invItems = binFormatter.Deserialize(mStream) as List<InventoryItem>;


        // A server-rebuilt snapshot supersedes every local optimistic
        // change, including one whose echo had already been consumed.
        PlayerGeneral.ObservedInventoryVersion = 0;
        PlayerGeneral.inventoryItems = new List<InventoryItem>(invItems);

        GameObject.FindWithTag("GUIManager").GetComponent<GUIManager>().UpdateInventoryUI();
        PlayerGeneral.Trade_open = false;

    }
    [TargetRpc]
    void TargetSendWholeEquipment(NetworkConnection target, byte[] equipReceived)
    {
        MemoryStream mStream = new MemoryStream();
        BinaryFormatter binFormatter = new BinaryFormatter();
        mStream.Write(equipReceived, 0, equipReceived.Length);
        mStream.Position = 0; //Reset memory stream position
        List<InventoryItem> equipItems = binFormatter.Deserialize(mStream) as List<InventoryItem>;

        foreach(Item myitem in equipItems)
        {
            PlayerGeneral.ApplyLegacyToSkin(myitem);
        }
        
        PlayerGeneral.invInventoryItems = new List<InventoryItem>(equipItems);

        GameObject.FindWithTag("GUIManager").GetComponent<GUIManager>().UpdateInventoryUI();
    }

    MemoryStream SerializeItem(InventoryItem InventoryItem)
    {
        BinaryFormatter bFormatter = new BinaryFormatter();
        MemoryStream mStream = new MemoryStream();

        bFormatter.Serialize(mStream, InventoryItem);
        return mStream;
    }

    static void RearmReceivedItem(byte[] item, out MemoryStream mStream, out BinaryFormatter binFormatter)
    {
        mStream = new MemoryStream();
        binFormatter = new BinaryFormatter();
        mStream.Write(item, 0, item.Length);
        mStream.Position = 0;
    }

    [TargetRpc]
    public void TargetSetRecoveringGold(NetworkConnection target, long amount)
    {
        PlayerGeneral.recovering_gold = amount;
    }

    [TargetRpc]
    public void TargetSetGoldInPlayer(NetworkConnection target, long gold, bool isGain)
    {
         bool showedProceeds = ApplyGoldBalance(gold, isGain);
        if (showedProceeds)
        {
            StartCoroutine(Misc.AlertRoutine("Proceeds from Sold Items Recovered: " + PlayerGeneral.recovering_gold + " gold"));
            PlayerGeneral.recovering_gold = 0;
        }
        
    }

    private bool ApplyGoldBalance(long gold, bool isGain)
    {
        bool showedProceeds = isGain && gold > Gold;
        Gold = gold;
        return showedProceeds;
    }

    [TargetRpc]
    public void TargetOpenTradeRequest(NetworkConnection target, string PlayerA, int PlayerA_guild)
    {


        SoundManager.PlayDealSound();

        PlayerGeneral.trading_with_name = PlayerA;
        PlayerGeneral.trading_with_guild = PlayerA_guild;

        GameObject.FindWithTag("RightUI").transform.Find("TradeOpen").gameObject.SetActive(true);
        GUIManager.Instance.playerInventoryItems = PlayerGeneral.inventoryItems;
    }

    [TargetRpc]
    public void TargetTradeRequest_Accepted(NetworkConnection target, string PlayerB)
    {



        PlayerGeneral.trading_with_name = PlayerB;

        GameObject.FindWithTag("RightUI").transform.Find("TradeOpen").gameObject.SetActive(true);
        GUIManager.Instance.playerInventoryItems = PlayerGeneral.inventoryItems;
    }
    [TargetRpc]
    public void TargetTradeRemotePlayerLocked(NetworkConnection target, string Player)
    {
        SoundManager.PlayDealSound();
        PlayerGeneral.TradeRemotePlayerLocked(Player);
    }
}
