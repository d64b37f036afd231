/*
 * Builds a layered preview element for a skin card from sprites supplied by
 * SkinBookPreviewController: an optional left weapon at the back, the body in the middle and the
 * right weapon in front. The shown skin fills its own slot. The other slot uses the local player's
 * equipped skin when the card belongs to the player's class, and otherwise the class default id.
 * Layers whose sprite cannot be found are left out.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// UI Toolkit preview element builder for SkinBookPanelController. Always non-static.
/// </summary>
public class SkinBookPreviewBuilder
{
    private readonly SkinBookPreviewController _previewController;

    public SkinBookPreviewBuilder(SkinBookPreviewController previewController)
    {
        _previewController = previewController;
    }

    public VisualElement BuildPreviewElement(
        SkinBookData skin,
        bool isPlayerClass,
        int equippedBodySkinId,
        int equippedWeaponSkinId)
    {
        var container = new VisualElement();
        container.AddToClassList("skinbook-preview-container");

        // A missing controller or skin still yields an empty, styled container, so callers always
        // get an element to insert.
        if (_previewController == null || skin == null)
            return container;

        bool isWeapon = skin.skinType == SkinType.Weapon;
        if (isWeapon)
        {
            BuildWeaponPreview(container, skin, isPlayerClass, equippedBodySkinId);
            return container;
        }

        BuildBodyPreview(container, skin, isPlayerClass, equippedWeaponSkinId);
        return container;
    }

    private void BuildWeaponPreview(
        VisualElement container,
        SkinBookData skin,
        bool isPlayerClass,
        int equippedBodySkinId)
    {
        int weaponId = skin.itemId;
        SkinBookClass playerClass = skin.playerClass;

        // Wizards get no back layer, only the middle and front ones.
        if (playerClass != SkinBookClass.Wizard)
        {
            AddPreviewLayer(
                container,
                _previewController.GetWeaponLeftSprite(weaponId, playerClass),
                "skinbook-preview-layer-back");
        }

        // An id of 0 or less means nothing is equipped. For example, a Hunter weapon card seen by
        // a Warrior, or with no equipped body, uses the Hunter default body id returned by
        // GetDefaultSkinId.
        int bodyId = isPlayerClass && equippedBodySkinId > 0
            ? equippedBodySkinId
            : _previewController.GetDefaultSkinId(playerClass, SkinType.Body);

        AddPreviewLayer(
            container,
            _previewController.GetBodyPreviewSprite(bodyId, playerClass),
            "skinbook-preview-layer-middle");

        AddPreviewLayer(
            container,
            _previewController.GetWeaponRightSprite(weaponId, playerClass),
            "skinbook-preview-layer-front");
    }

    private void BuildBodyPreview(
        VisualElement container,
        SkinBookData skin,
        bool isPlayerClass,
        int equippedWeaponSkinId)
    {
        int bodyId = skin.itemId;
        SkinBookClass playerClass = skin.playerClass;

        // Mirrors the weapon case: the equipped weapon is used only for the player's own class and
        // only when its id is positive.
        int weaponId = isPlayerClass && equippedWeaponSkinId > 0
            ? equippedWeaponSkinId
            : _previewController.GetDefaultSkinId(playerClass, SkinType.Weapon);

        if (playerClass != SkinBookClass.Wizard)
        {
            AddPreviewLayer(
                container,
                _previewController.GetWeaponLeftSprite(weaponId, playerClass),
                "skinbook-preview-layer-back");
        }

        AddPreviewLayer(
            container,
            _previewController.GetBodyPreviewSprite(bodyId, playerClass),
            "skinbook-preview-layer-middle");

        AddPreviewLayer(
            container,
            _previewController.GetWeaponRightSprite(weaponId, playerClass),
            "skinbook-preview-layer-front");
    }

    /// <summary>
    /// Children are added in back, middle, front order, and UI Toolkit draws later children on top,
    /// so the call order sets the stacking. A null sprite adds nothing.
    /// </summary>
    private void AddPreviewLayer(VisualElement container, Sprite sprite, string layerClass)
    {
        if (container == null || sprite == null)
            return;

        var layer = new VisualElement();
        layer.AddToClassList("skinbook-preview-layer");
        layer.AddToClassList(layerClass);
        layer.style.backgroundImage = new StyleBackground(sprite);
        container.Add(layer);
    }
}
