/*
 * Keeps a process-wide claim-mode flag and keeps the skin book UI in step with it. Open sets the
 * flag and makes the panel visible. If the panel's GameObject was inactive, Open only activates it
 * and returns; otherwise it shows the panel if needed and asks it to refresh claim mode. Exit
 * clears the flag and refreshes the current panel instance, if there is one. Refresh updates the
 * banner first, then, while claim mode is active, tries to switch to the local player's class tab.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

public static class SkinBookClaimMode
{
    private const string BANNER_ELEMENT_NAME = "claim-banner";
    private const string BANNER_KEY = "ui.skinbook.claim.banner";
    private const string BANNER_FALLBACK = "Choose one skin to claim with your milestone token";

    /// <summary>
    /// This static flag is shared by every caller and changes only through Enter and Exit.
    /// </summary>
    public static bool IsActive { get; private set; }

    public static void Enter()
    {
        IsActive = true;
    }

    public static void Open(SkinBookPanelController panel)
    {
        Enter();
        if (panel == null)
        {
            return;
        }

        if (!panel.gameObject.activeSelf)
        {
            panel.gameObject.SetActive(true);
            // After activating the GameObject, Open returns without calling Show or
            // RefreshClaimMode.
            return;
        }

        if (!panel.IsShown)
        {
            panel.Show();
        }

        panel.RefreshClaimMode();
    }

    public static void Exit()
    {
        IsActive = false;
        SkinBookPanelController.Instance?.RefreshClaimMode();
    }

    public static void Refresh(
        VisualElement root,
        SkinBookTabManager tabManager,
        PlayerGeneral localPlayer,
        Action refreshUi)
    {
        UpdateBanner(root);

        // When a tab switch happened, the supplied refreshUi callback is skipped.
        if (IsActive && TrySelectPlayerClass(tabManager, localPlayer))
        {
            return;
        }

        refreshUi?.Invoke();
    }

    public static void UpdateBanner(VisualElement root)
    {
        if (root == null)
        {
            return;
        }

        // The banner is found by name and reused, so repeated refreshes create at most one banner.
        Label banner = root.Q<Label>(BANNER_ELEMENT_NAME) ?? CreateBanner(root);
        if (banner == null)
        {
            return;
        }

        banner.style.display = IsActive ? DisplayStyle.Flex : DisplayStyle.None;
        if (!IsActive)
        {
            return;
        }

        CollectionText.Set(banner, () => ArmoryLocalizationHelper.LocalizeWithFallback(BANNER_KEY, BANNER_FALLBACK));
    }

    public static bool TrySelectPlayerClass(SkinBookTabManager tabManager, PlayerGeneral localPlayer)
    {
        SkinBookClass? playerClass = SkinBookPlayerHelper.GetLocalPlayerClass(localPlayer);
        if (tabManager == null || !playerClass.HasValue)
        {
            return false;
        }

        // Returns false when the view is already on the player's class tab and not the featured
        // view. From the featured view, or from any other tab, the player's class tab is selected.
        if (!tabManager.IsFeaturedView &&
            tabManager.CurrentClassFilter.HasValue &&
            tabManager.CurrentClassFilter.Value == playerClass.Value)
        {
            return false;
        }

        tabManager.SelectClassTab(playerClass.Value);
        return true;
    }

    private static Label CreateBanner(VisualElement root)
    {
        Label banner = new Label { name = BANNER_ELEMENT_NAME };
        banner.AddToClassList("skinbook-claim-banner");

        VisualElement tabs = root.Q<VisualElement>("navigation-tabs");
        if (tabs == null)
        {
            root.Add(banner);
        }
        else
        {
            // The banner is placed directly before the navigation tabs when they are found;
            // otherwise it is appended to the root.
            root.Insert(root.IndexOf(tabs), banner);
        }

        return banner;
    }
}
