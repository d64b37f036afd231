/*
 * Looks up a fixed background sprite by name in the cached UI atlas, returning null while the
 * resource database has no instance.
 */
using UnityEngine;

public static class ArmorySpriteHelper
{
    private const string BROWN_ICON_BG_SPRITE_NAME = "chrome_tile_empty";

    public static Sprite ResolveBrownBackgroundSprite()
    {
        if (list_of_resourcesDB.instance == null)
        {
            return null;
        }

        return list_of_resourcesDB.instance.getCachedSpriteFromUi2Atlas(BROWN_ICON_BG_SPRITE_NAME);
    }
}
