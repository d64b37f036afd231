/*
 * Rebuilds a UI Toolkit grid of skin cards from the player's skin data. RefreshGrid unbinds and
 * clears the grid and stops there for the featured or wardrobe views. Otherwise it filters the
 * visible skin definitions by the tab and filter manager criteria and lets the filter manager sort
 * the matches. Each match then goes to the card builder with owned, equipped and class-match
 * flags. Equipped skin ids from the preview controller reach the card builder before any card is
 * built, and a localized empty-state label is added when no card was added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Responsible for orchestrating the skin collection grid. Handles filtering, sorting and delegates card rendering.
/// </summary>
public class SkinBookGridController
{
    private readonly VisualElement _skinbookGrid;
    private readonly SkinBookTabManager _tabManager;
    private readonly SkinBookFilterManager _filterManager;
    private readonly SkinBookCardBuilder _cardBuilder;
    private readonly SkinBookPreviewController _previewController;
    private readonly Func<PlayerGeneral> _findLocalPlayer;
    private readonly Func<PlayerSkinBookData> _getPlayerSkinData;

    public SkinBookGridController(SkinBookGridDependencies dependencies)
    {
        _skinbookGrid = dependencies.SkinbookGrid;
        _tabManager = dependencies.TabManager;
        _filterManager = dependencies.FilterManager;
        _cardBuilder = dependencies.CardBuilder;
        _previewController = dependencies.PreviewController;
        _findLocalPlayer = dependencies.FindLocalPlayer;
        _getPlayerSkinData = dependencies.GetPlayerSkinData;
    }

    public void RefreshGrid()
    {
        // Only these four are required; the preview controller and both delegates may be null.
        if (_skinbookGrid == null || _tabManager == null || _filterManager == null || _cardBuilder == null)
        {
            return;
        }

        // Unbinding runs before Clear, while the old cards are still children of the grid.
        CollectionText.Unbind(_skinbookGrid);
        _skinbookGrid.Clear();

        // These views leave the grid empty and get no empty-state label either.
        if (_tabManager.IsFeaturedView || _tabManager.IsWardrobeView)
        {
            return;
        }

        // A missing delegate or a null result falls back to a fresh PlayerSkinBookData, so later
        // steps need no null checks on it.
        PlayerSkinBookData playerSkinData = _getPlayerSkinData?.Invoke() ?? new PlayerSkinBookData();
        SkinBookDefinitions.EnsureInitialized();

        // One time sample serves the whole pass, so every skin's for-sale check uses the same
        // instant.
        DateTime utcNow = SkinSaleClock.UtcNow;
        List<SkinLimitedTimeEntry> entries = playerSkinData.activeLimitedTimeEntries;

        List<SkinBookData> filteredSkins = GetFilteredSkins(SkinBookDefinitions.GetVisibleSkins(), utcNow, entries, playerSkinData);
        // The count is of cards actually added, so the empty state also appears when the builder
        // returns null for every skin.
        if (RenderSkinCards(filteredSkins, playerSkinData) == 0)
        {
            _skinbookGrid.Add(BuildEmptyState());
        }
    }

    private List<SkinBookData> GetFilteredSkins(
        List<SkinBookData> skins,
        DateTime utcNow,
        List<SkinLimitedTimeEntry> entries,
        PlayerSkinBookData playerSkinData)
    {
        var filtered = skins
            .Where(s => IsSkinMatchingFilters(s, utcNow, entries, playerSkinData))
            .ToList();
        // Sorting runs after filtering, so ApplySort only ever sees matching skins.
        return _filterManager.ApplySort(filtered);
    }

    private int RenderSkinCards(
        List<SkinBookData> skins,
        PlayerSkinBookData playerSkinData)
    {
        // When this yields no class, matchesClass is false for every card.
        SkinBookClass? localPlayerClass = SkinBookPlayerHelper.GetLocalPlayerClass(_findLocalPlayer?.Invoke());

        if (_previewController != null)
        {
            _previewController.GetEquippedSkinIds(out int bodySkinId, out int weaponSkinId);
            _cardBuilder.UpdatePlayerContext(bodySkinId, weaponSkinId);
        }

        int count = 0;
        foreach (SkinBookData skin in skins)
        {
            bool owned = playerSkinData.HasSkin(skin.itemId);
            bool equipped = IsSkinEquipped(skin, playerSkinData);
            bool matchesClass = localPlayerClass.HasValue && skin.playerClass == localPlayerClass.Value;

            VisualElement card = _cardBuilder.CreateSkinCard(skin, owned, equipped, matchesClass);
            if (card != null)
            {
                _skinbookGrid.Add(card);
                count++;
            }
        }

        return count;
    }

    private bool IsSkinMatchingFilters(
        SkinBookData skin,
        DateTime utcNow,
        List<SkinLimitedTimeEntry> entries,
        PlayerSkinBookData playerSkinData)
    {
        // Each filter without a value lets every skin through; the first failing check rejects the
        // skin, and the search match is applied last.
        if (_tabManager.CurrentClassFilter.HasValue && skin.playerClass != _tabManager.CurrentClassFilter.Value)
        {
            return false;
        }

        if (_tabManager.CurrentTypeFilter.HasValue && skin.skinType != _tabManager.CurrentTypeFilter.Value)
        {
            return false;
        }

        if (_filterManager.OwnershipFilter.HasValue)
        {
            bool owned = playerSkinData.HasSkin(skin.itemId);
            // An ownership filter of true keeps only owned skins, and false keeps only unowned
            // ones.
            if (owned != _filterManager.OwnershipFilter.Value)
            {
                return false;
            }
        }

        if (_filterManager.ShowOnlyForSale && !skin.IsCurrentlyPurchasable(utcNow, entries))
        {
            return false;
        }

        if (_filterManager.CurrentRarityFilter.HasValue && skin.rarity != _filterManager.CurrentRarityFilter.Value)
        {
            return false;
        }

        return _filterManager.MatchesSearch(skin);
    }

    private bool IsSkinEquipped(SkinBookData skin, PlayerSkinBookData playerSkinData)
    {
        if (playerSkinData == null)
        {
            return false;
        }

        // Body skins compare against the body slot; every other skin type compares against the
        // weapon slot.
        return skin.skinType == SkinType.Body
            ? playerSkinData.equippedBodySkinId == skin.itemId
            : playerSkinData.equippedWeaponSkinId == skin.itemId;
    }

    private Label BuildEmptyState()
    {
        Label emptyLabel = CollectionText.Label(() => CollectionText.Localize("ui.collections.no.skins.found", "No skins found"));
        emptyLabel.AddToClassList("skinbook-empty-state");
        emptyLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
        return emptyLabel;
    }
}
