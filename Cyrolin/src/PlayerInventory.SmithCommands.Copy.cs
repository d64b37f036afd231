/*
 * Declares the Mirror server commands for smith kit actions, kit crafting, smith actions, smelting
 * and stopping station work. requiresAuthority = false lets Mirror accept each call from any
 * client, not only the one that owns this player object.
 */
using System;
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;

public partial class PlayerInventory : NetworkBehaviour
{
    [Command(requiresAuthority = false)]
    protected void CmdSmithKitAction(string attemptID, int action, int targetUID, int donorUID, int slot, int kitUID)
    {}

    [Command(requiresAuthority = false)]
    protected void CmdSmithKitCraft(string attemptID, int action, int grade)
    {}

    [Command(requiresAuthority = false)]
    protected void CmdSmithAction(string attemptID, int action, int targetUID, int donorUID, int slot)
    {}

    [Command(requiresAuthority = false)]
    void CmdSmelt(string attemptId, int recipeId, int amount)
    {
    }

    [Command(requiresAuthority = false)]
    protected void CmdStopStationWork()
    {
    }
}
