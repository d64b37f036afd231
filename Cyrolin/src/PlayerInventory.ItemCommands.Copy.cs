/*
 * Declares the item, crafting, consumable, pickup and inventory action commands for the player's
 * inventory. Each is marked requiresAuthority false, so Mirror accepts it from any client. Each
 * body is empty, so an arriving call changes no server state.
 */
using UnityEngine;
using Mirror;
using TMPro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.UI;

public partial class PlayerInventory : NetworkBehaviour
{
    [Command(requiresAuthority = false)]
    public void CmdTrashMarks(int[] mark, int[] unmark, int[] lockUids, int[] unlockUids)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdTrashBatch(string requestId, int action, int[] uids)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdWeave(string attemptId, int recipeId, int amount)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdCraftLoom(string orderId, int itemId, int amount, int cloth)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdUseWorldCraftFeedback()
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdStopWorldCraft(int skill)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdDeliverOrbs(int npcId)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdDeliverTotemOrbs(string town)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdUseConsumible(int ItemID)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdUseConsumibleBulk(int itemUniqueID, int requestedCount)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdDeleteInventoryItem(int itemUID)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdModifyLastItem()
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdAddItemToInv()
    {
    }

    /// <summary>
    /// Though private, a Mirror command is still invoked from client code of this class and runs on
    /// the server.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdRequestWholeInventory()
    {
    }

    /// <summary>
    /// Mirror sends a GameObject argument by its NetworkIdentity, so the server receives null when
    /// the object has none or is not spawned there.
    /// </summary>
    [Command(requiresAuthority = false)]
    public void CmdPickUpItem(GameObject pickingUpThisItem)
    {
    }

    /// <summary>
    /// The GameObject argument follows the same rule as in the pickup command above.
    /// </summary>
    [Command(requiresAuthority = false)]
    public void CmdAutoPickUpItem(GameObject pickingUpThisItem)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdUseSatchel(int uid)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdUseExpansion(int uid)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdCraftExpansion(int itemId)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdPackBundle(int itemId, int cloth)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdInvActions(int itemUID, string cmd, int meta)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdInvMassSell(int[] itemUID)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdEquipmentActions(int itemUID, string cmd)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdExpand_gold(bool isInv)
    {
    }
}
