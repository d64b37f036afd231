/*
 * Turns a modal manager and a context object into the callback and dependency bundles the Skin
 * Book panel needs, copying each member across one-to-one. Neither method keeps any state of its
 * own. The card callbacks bind directly to the manager's handler methods, so the manager has to
 * exist before cards are built for their buttons to do anything.
 */
using System;
using UnityEngine;

/// <summary>
/// Assembles SkinBookModalManager dependencies from SkinBookPanelController context data.
/// </summary>
public static class SkinBookPanelFactory
{
    public static SkinCardCallbacks CreateCardCallbacks(SkinBookModalManager modalManager)
    {
        // When modalManager is null, every callback is left null rather than throwing, so code
        // that receives these callbacks must cope with null actions.
        return new SkinCardCallbacks
        {
            OnBuyClicked = modalManager != null ? new Action<int>(modalManager.OnBuyClicked) : null,
            OnClaimClicked = modalManager != null ? new Action<int>(modalManager.OnClaimClicked) : null,
            OnEquipClicked = modalManager != null ? new Action<int, SkinType>(modalManager.OnEquipClicked) : null,
            OnUnequipClicked = modalManager != null ? new Action<SkinType>(modalManager.OnUnequipClicked) : null,
            OnExchangeClicked = modalManager != null ? new Action<int>(modalManager.OnExchangeClicked) : null,
            OnTryNowClicked = modalManager != null ? new Action<int, SkinType>(modalManager.OnTryNowClicked) : null
        };
    }

    public static SkinBookModalDependencies BuildModalDependencies(SkinBookPanelFactoryContext context)
    {
        // Each delegate is copied as it is at call time, so a later change to a context member
        // does not reach the returned dependencies.
        return new SkinBookModalDependencies
        {
            FindLocalPlayer = context.FindLocalPlayer,
            RefreshUI = context.RefreshUI,
            SetEquippedSkin = context.SetEquippedSkin,
            ClearEquippedSkin = context.ClearEquippedSkin,
            GetPreviewController = context.GetPreviewController,
            OnTryNowPreviewStarted = context.OnTryNowPreviewStarted,
            GetPlayerSkinData = context.GetPlayerSkinData,
            StartCoroutine = context.StartCoroutine,
            StopCoroutine = context.StopCoroutine
        };
    }
}
