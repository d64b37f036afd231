/*
 * Looks up sprite arrays for a skin id in the resources database, keyed by the id as a string, and
 * picks one frame from them for previews. Each sprite getter first locates the database through
 * TryGetResourcesDB and returns null if none is found. When the preferred frame index is out of
 * range, the choice falls back to index 0. Hunter weapons prefer index 10.
 */
using UnityEngine;

/// <summary>
/// Resolves Skin Book preview sprites from the shared resources catalogue.
/// </summary>
public class SkinBookSpriteResolver
{
    private ObjectHelper _objectHelper;

    public SkinBookSpriteResolver(ObjectHelper objectHelper)
    {
        _objectHelper = objectHelper;
    }

    /// <summary>
    /// Replaces the helper used by the second lookup step in TryGetResourcesDB.
    /// </summary>
    public void SetObjectHelper(ObjectHelper objectHelper)
    {
        _objectHelper = objectHelper;
    }

    public Sprite GetPreviewSprite(int skinId, SkinType skinType)
    {
        if (!TryGetResourcesDB(out list_of_resourcesDB resourcesDB))
            return null;

        Sprite[] sprites = skinType == SkinType.Body
            ? resourcesDB.get_player_skins_v2_body(skinId.ToString())
            : resourcesDB.get_player_skins_v2_weapon_r(skinId.ToString());

        // The general preview uses frame 0, unlike the overlay getters below, which prefer frame
        // 1.
        return GetSpriteAtIndex(sprites, 0);
    }

    public Sprite[] GetMainSheet(int skinId, PlayerSkinFrames.Layer layer)
    {
        if (!TryGetResourcesDB(out list_of_resourcesDB resourcesDB))
            return null;

        string idAsString = skinId.ToString();
        switch (layer)
        {
            case PlayerSkinFrames.Layer.Body:
                return resourcesDB.get_player_skins_v2_body(idAsString);
            case PlayerSkinFrames.Layer.WeaponR:
                return resourcesDB.get_player_skins_v2_weapon_r(idAsString);
            // Any layer other than Body or WeaponR reads the left weapon sheet. The whole array is
            // returned, not a single frame.
            default:
                return resourcesDB.get_player_skins_v2_weapon_l(idAsString);
        }
    }

    public Sprite GetBodyPreviewSprite(int skinId)
    {
        if (!TryGetResourcesDB(out list_of_resourcesDB resourcesDB))
            return null;

        Sprite[] sprites = resourcesDB.get_player_skins_v2_body(skinId.ToString());
        return GetSpriteAtIndex(sprites, 1);
    }

    public Sprite GetWeaponRightSprite(int skinId, SkinBookClass playerClass)
    {
        if (!TryGetResourcesDB(out list_of_resourcesDB resourcesDB))
            return null;

        Sprite[] sprites = resourcesDB.get_player_skins_v2_weapon_r(skinId.ToString());
        if (playerClass == SkinBookClass.Hunter)
            return GetHunterWeaponSprite(sprites);

        return GetSpriteAtIndex(sprites, 1);
    }

    public Sprite GetWeaponLeftSprite(int skinId, SkinBookClass playerClass)
    {
        // The Wizard check comes before the database lookup, so a Wizard always gets null.
        if (playerClass == SkinBookClass.Wizard)
            return null;

        if (!TryGetResourcesDB(out list_of_resourcesDB resourcesDB))
            return null;

        Sprite[] sprites = resourcesDB.get_player_skins_v2_weapon_l(skinId.ToString());
        if (playerClass == SkinBookClass.Hunter)
            return GetHunterWeaponSprite(sprites);

        return GetSpriteAtIndex(sprites, 1);
    }

    /// <summary>
    /// Lookup order is the static ObjectHelper on list_of_resourcesDB, then the cached or current
    /// helper, and finally a scene search, which runs only when neither helper has a database.
    /// </summary>
    private bool TryGetResourcesDB(out list_of_resourcesDB resourcesDB)
    {
        resourcesDB = null;

        if (list_of_resourcesDB.ObjectHelper?.list_of_resourcesDB != null)
        {
            resourcesDB = list_of_resourcesDB.ObjectHelper.list_of_resourcesDB;
            return true;
        }

        if (_objectHelper == null)
            _objectHelper = ObjectHelper.Current;

        if (_objectHelper != null && _objectHelper.list_of_resourcesDB != null)
        {
            resourcesDB = _objectHelper.list_of_resourcesDB;
            return true;
        }

        resourcesDB = Object.FindObjectOfType<list_of_resourcesDB>();
        return resourcesDB != null;
    }

    /// <summary>
    /// For example, 12 frames return frame 10, 5 frames return frame 1, and a single frame returns
    /// frame 0 through GetSpriteAtIndex.
    /// </summary>
    private Sprite GetHunterWeaponSprite(Sprite[] sprites)
    {
        if (sprites == null || sprites.Length == 0)
            return null;

        if (sprites.Length > 10)
            return sprites[10];

        return GetSpriteAtIndex(sprites, 1);
    }

    /// <summary>
    /// For example, preferred index 1 on a one-sprite array returns sprites[0]. A null or empty
    /// array returns null.
    /// </summary>
    private Sprite GetSpriteAtIndex(Sprite[] sprites, int preferredIndex)
    {
        if (sprites == null || sprites.Length == 0)
            return null;

        if (preferredIndex >= 0 && preferredIndex < sprites.Length)
            return sprites[preferredIndex];

        return sprites[0];
    }
}
