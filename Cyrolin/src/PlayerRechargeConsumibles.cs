/*
 * Networked player component that caches its sibling PlayerGeneral in Awake and declares a
 * client-to-server Command plus a TargetRpc sent to one client connection.
 */
using UnityEngine;
using Mirror;

public class PlayerRechargeConsumibles : NetworkBehaviour
{
    #region private variables

    private PlayerGeneral PlayerGeneral;

    #endregion
    private void Awake()
    {
        // Looked up once; stays null if this GameObject has no PlayerGeneral.
        PlayerGeneral = GetComponent<PlayerGeneral>();
    }

    [Command]
    private void CmdrechargeItemDurability(int itemUID, int itemID, int itemDurability, bool isEquipped)
    {
    }


    [TargetRpc]
    public void TargetRechargeConfimation(NetworkConnection target, int receipt)
    {
    }




}
