using UnityEngine;

/// <summary>
/// Manages skin preview and "try now" functionality for the Skin Book modal.
/// Applies previews through PlayerAnimatorC and restores the player's equipped skin afterwards.
/// </summary>
public class SkinBookPreviewController : MonoBehaviour
{
    // Singleton instance
    public static SkinBookPreviewController Instance { get; private set; }

    // State
    private bool _isPreviewActive;
    public bool IsPreviewActive => _isPreviewActive;
    private int _previewedSkinId = -1;
    public int PreviewedSkinId => _previewedSkinId;
    private SkinType _previewedSkinType;

    // References
    private ObjectHelper _objectHelper;
    private SkinBookSpriteResolver _spriteResolver;
    private PlayerGeneral _localPlayer;
    private PlayerStats _playerStats;
    private PlayerAnimatorC _playerAnimator;

    /// <summary>
    /// A second instance destroys its whole GameObject, not just this component. Instance keeps
    /// pointing at the first one.
    /// </summary>
    private void Awake()
    {
        // Set singleton
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;

        // Get static references once
        _objectHelper = ObjectHelper.Current;
        _spriteResolver = new SkinBookSpriteResolver(_objectHelper);
    }

    /// <summary>
    /// Disabling the controller restores the equipped look so the character is not left wearing a
    /// tried skin.
    /// </summary>
    private void OnDisable()
    {
        // Revert preview state when controller is disabled
        if (_isPreviewActive)
        {
            RevertPreview();
        }
    }

    /// <summary>
    /// Returns a preview sprite for a skin without changing the player's equipped skin.
    /// For body: uses the first body sprite (index 0) from the resources catalogue.
    /// For weapon: uses the first right weapon sprite (index 0) from the resources catalogue.
    /// </summary>
    public Sprite GetPreviewSprite(int skinId, SkinType skinType, SkinBookClass playerClass)
    {
        // Default ids are negative, so any id of 0 or below is replaced by the class default. A
        // result of 0 means the class is unknown.
        int resolvedSkinId = skinId > 0 ? skinId : GetDefaultSkinId(playerClass, skinType);
        if (resolvedSkinId == 0)
            return null;

        return ResolveSpriteResolver().GetPreviewSprite(resolvedSkinId, skinType);
    }

    /// <summary>
    /// Returns the body preview sprite (catalogue index 1) for overlay layers.
    /// </summary>
    public Sprite GetBodyPreviewSprite(int skinId, SkinBookClass playerClass)
    {
        int resolvedSkinId = skinId > 0 ? skinId : GetDefaultSkinId(playerClass, SkinType.Body);
        if (resolvedSkinId == 0)
            return null;

        return ResolveSpriteResolver().GetBodyPreviewSprite(resolvedSkinId);
    }

    /// <summary>
    /// Returns the right-hand weapon preview sprite.
    /// Hunter weapons use the extra catalogue entry at index 10 when available.
    /// </summary>
    public Sprite GetWeaponRightSprite(int skinId, SkinBookClass playerClass)
    {
        int resolvedSkinId = skinId > 0 ? skinId : GetDefaultSkinId(playerClass, SkinType.Weapon);
        if (resolvedSkinId == 0)
            return null;

        return ResolveSpriteResolver().GetWeaponRightSprite(resolvedSkinId, playerClass);
    }

    /// <summary>
    /// Returns the left-hand weapon preview sprite.
    /// Wizards do not use a dedicated left weapon layer, so null is expected there.
    /// </summary>
    public Sprite GetWeaponLeftSprite(int skinId, SkinBookClass playerClass)
    {
        int resolvedSkinId = skinId > 0 ? skinId : GetDefaultSkinId(playerClass, SkinType.Weapon);
        if (resolvedSkinId == 0)
            return null;

        return ResolveSpriteResolver().GetWeaponLeftSprite(resolvedSkinId, playerClass);
    }

    /// <summary>
    /// Returns the player's currently equipped skin ids if the local player references are available.
    /// </summary>
    public bool GetEquippedSkinIds(out int bodyId, out int weaponId)
    {
        bodyId = 0;
        weaponId = 0;

        if (!TryGetLocalPlayerReferences())
            return false;

        bodyId = _playerAnimator != null ? _playerAnimator.PlayerArmorSkin : 0;
        weaponId = _playerAnimator != null ? _playerAnimator.PlayerWeaponSkin : 0;
        return true;
    }

    /// <summary>
    /// Returns the default skin id for a class and skin type.
    /// </summary>
    public int GetDefaultSkinId(SkinBookClass playerClass, SkinType skinType)
    {
        if (skinType == SkinType.Body)
        {
            switch (playerClass)
            {
                case SkinBookClass.Warrior: return -101;
                case SkinBookClass.Hunter: return -201;
                case SkinBookClass.Wizard: return -301;
                case SkinBookClass.Paladin: return -401;
                default: return 0;
            }
        }

        switch (playerClass)
        {
            case SkinBookClass.Warrior: return -102;
            case SkinBookClass.Hunter: return -202;
            case SkinBookClass.Wizard: return -302;
            case SkinBookClass.Paladin: return -402;
            default: return 0;
        }
    }

    /// <summary>
    /// Applies a skin visually without persisting it.
    /// </summary>
    public void TryNow(int skinId, SkinType skinType)
    {
        SkinBookData skin;
        if (!ValidateTryNow(skinId, skinType, out skin))
            return;

        // ValidateTryNow succeeded, so TryGetLocalPlayerReferences has already set a non-null
        // animator.
        PlayerAnimatorC animator = _playerAnimator;

        // Apply preview visual - only update the specific skin type
        if (skinType == SkinType.Body)
        {
            // Load body sprites (armor + arm)
            animator.load_body_sprites(skinId);
        }
        else // Weapon
        {
            // Load weapon sprites (weapon_r + weapon_l)
            animator.load_weapon_sprites(skinId);
        }

        // State is recorded after loading so that RevertPreview, and OnDisable through it, know
        // there is something to undo.
        _isPreviewActive = true;
        _previewedSkinId = skinId;
        _previewedSkinType = skinType;
    }

    /// <summary>
    /// Reverts the visual preview by reapplying the player's currently equipped skins.
    /// </summary>
    public void RevertPreview()
    {
        if (!_isPreviewActive)
            return;

        // Without player references nothing can be redrawn, so only the flags are cleared.
        if (!TryGetLocalPlayerReferences())
        {
            ResetPreviewState();
            return;
        }

        PlayerAnimatorC animator = _playerAnimator;

        // Reapply the player's current equipped skin.
        int originalArmorId = animator.PlayerArmorSkin;
        int originalWeaponId = animator.PlayerWeaponSkin;

        animator.load_body_sprites(originalArmorId);
        animator.load_weapon_sprites(originalWeaponId);

        ResetPreviewState();
    }

    private void ResetPreviewState()
    {
        _isPreviewActive = false;
        _previewedSkinId = -1;
        _previewedSkinType = SkinType.Body;
    }

    /// <summary>
    /// Checks are ordered so each one can rely on the earlier ones. The id is checked before the
    /// catalogue lookup, and the references before the class comparison, which needs _localPlayer.
    /// Only a class mismatch shows feedback to the player; the other failures are only logged.
    /// </summary>
    private bool ValidateTryNow(int skinId, SkinType skinType, out SkinBookData skin)
    {
        skin = null;

        // Default ids are 0 or below, so class defaults cannot be tried on.
        if (skinId <= 0)
        {
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][SkinBookPreviewController][TryNow] Invalid skin id.");
            return false;
        }

        if (!TryGetLocalPlayerReferences())
        {
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][SkinBookPreviewController][TryNow] Local player not found.");
            return false;
        }

        skin = SkinBookDefinitions.GetSkin(skinId);
        if (skin == null)
        {
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][SkinBookPreviewController][TryNow] Skin not found: {skinId}.");
            return false;
        }

        if (skin.skinType != skinType)
        {
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][SkinBookPreviewController][TryNow] Skin type mismatch for {skinId}.");
            return false;
        }

        SkinBookClass? localClass = SkinBookPlayerHelper.GetLocalPlayerClass(_localPlayer);
        if (!localClass.HasValue || skin.playerClass != localClass.Value)
        {
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][SkinBookPreviewController][TryNow] Skin class does not match local class.");

            // Show feedback to user
            ShowTryNowClassMismatchFeedback(skin.playerClass);
            return false;
        }

        return true;
    }

    /// <summary>
    /// The cache is reused only while all three references are alive. If any one is missing, the
    /// whole lookup runs again.
    /// </summary>
    private bool TryGetLocalPlayerReferences()
    {
        if (_localPlayer != null && _playerStats != null && _playerAnimator != null)
            return true;

        if (_objectHelper == null)
            _objectHelper = ObjectHelper.Current;

        _localPlayer = SkinBookPlayerHelper.FindLocalPlayer(_objectHelper);
        if (_localPlayer == null)
            return false;

        // The player's own fields are preferred, with GetComponent as a fallback when they are
        // null.
        _playerStats = _localPlayer.PlayerStats ?? _localPlayer.GetComponent<PlayerStats>();
        _playerAnimator = _localPlayer.PlayerAnimatorC ?? _localPlayer.GetComponent<PlayerAnimatorC>();
        return _playerStats != null && _playerAnimator != null;
    }

    /// <summary>
    /// Points the resolver at the current helper on every call, so it follows a replaced
    /// ObjectHelper.
    /// </summary>
    private SkinBookSpriteResolver ResolveSpriteResolver()
    {
        if (_objectHelper == null)
            _objectHelper = ObjectHelper.Current;

        if (_spriteResolver == null)
        {
            _spriteResolver = new SkinBookSpriteResolver(_objectHelper);
            return _spriteResolver;
        }

        _spriteResolver.SetObjectHelper(_objectHelper);
        return _spriteResolver;
    }

    private void ShowTryNowClassMismatchFeedback(SkinBookClass skinClass)
    {
        // The message is built as a Func. The chat gets a single evaluated string, while the timed
        // warning receives the Func itself.
        var message = BuildTryNowWarning(skinClass);

        if (_objectHelper == null)
            _objectHelper = ObjectHelper.Current;

        // Show chat message if IRC is available
        if (_objectHelper?.IRC_engine != null)
        {
            _objectHelper.IRC_engine.injectChat_text(
                message.Invoke(),
                "System",
                "system"
            );
        }

        // Also show as warning notification for better visibility
        if (_objectHelper?.NotificationHandler != null)
        {
            _objectHelper.NotificationHandler.UpdateLocalizedWarningsTimed(message, 3.0f);
        }
    }

    private System.Func<string> BuildTryNowWarning(SkinBookClass skinClass)
    {
        // The colour tags wrap the whole localized sentence as rich text.
        return () => "<color=yellow>" + CollectionText.Format(
            "ui.skinbook.requires.class",
            "Requires {0} class",
            SkinBookPlayerHelper.GetClassName(skinClass)) + "</color>";
    }
}
