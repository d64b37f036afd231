/*
 * Shows the local player the outcome of a potion infusion attempt, and declares server commands
 * for extracts and a server-info receiver whose bodies do nothing.
 */
using System;
using System.Collections.Generic;
using Assets.SimpleLocalization;
using Cyrolin.UI.Hud;
using Mirror;
using UnityEngine;
using UnityEngine.UI;

public partial class PlayerGeneral : NetworkBehaviour
{
        [TargetRpc]
        public void TargetPotionInfusionAttemptResult(NetworkConnection target, bool success, int recipeId, string result)
        {
            ObjectHelper.trigger_SFX_UI(success ? "booth_buy" : "booth_fail");
            // With success, recipeId 7 and result "Elixir", the modal reads "Recipe 7 created
            // Elixir."; on failure it reads "Infusion failed: " plus the result and a period.
            BuildingResultModal.Show(ObjectHelper, success, "Alchemy", success
                ? "Recipe " + recipeId + " created " + result + "."
                : "Infusion failed: " + result + ".");
        }

        [TargetRpc]
        public void TargetServerInfo(NetworkConnection target, string info) {
        }

        [Command]
        public void CmdMakeExtracts(int tier)
        {
        }

        [Command]
        public void CmdMakeExtractsAmount(int tier, int amount)
        {
        }

        [Command]
        public void CmdStopExtracts()
        {
        }
}
