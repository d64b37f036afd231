/*
 * Finds the local player and maps its class to the Skin Book class enum and to localized class
 * names. The lookup tries the given ObjectHelper first, then any ObjectHelper in the scene, then
 * scans every PlayerGeneral for isLocalPlayer. It returns null when all three fail.
 */
using UnityEngine;

/// <summary>
/// Internal player lookup and class mapping helpers.
/// </summary>
public static class SkinBookPlayerHelper
{
    public static PlayerGeneral FindLocalPlayer(ObjectHelper objectHelper)
    {
        if (objectHelper != null && objectHelper.LocalPlayerObject != null)
        {
            PlayerGeneral byObjectHelper = objectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>();
            if (byObjectHelper != null)
                return byObjectHelper;
        }

        // This scene search runs when the passed helper is null, has no local player object, or
        // that object has no PlayerGeneral.
        ObjectHelper foundObjectHelper = Object.FindObjectOfType<ObjectHelper>();
        if (foundObjectHelper != null && foundObjectHelper.LocalPlayerObject != null)
        {
            PlayerGeneral byFoundObjectHelper = foundObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>();
            if (byFoundObjectHelper != null)
                return byFoundObjectHelper;
        }

        // As a last resort, the first PlayerGeneral flagged isLocalPlayer is returned.
        PlayerGeneral[] players = Object.FindObjectsOfType<PlayerGeneral>();
        for (int i = 0; i < players.Length; i++)
        {
            if (players[i].isLocalPlayer)
                return players[i];
        }

        return null;
    }

    public static SkinBookClass? GetLocalPlayerClass(PlayerGeneral localPlayer)
    {
        if (localPlayer == null || localPlayer.PlayerStats == null)
            return null;

        switch (localPlayer.PlayerStats.PlayerSelectedClass_now)
        {
            case PlayerStats.PlayerClass.Warrior:
                return SkinBookClass.Warrior;
            case PlayerStats.PlayerClass.Hunter:
                return SkinBookClass.Hunter;
            case PlayerStats.PlayerClass.Wizard:
                return SkinBookClass.Wizard;
            case PlayerStats.PlayerClass.Paladin:
                return SkinBookClass.Paladin;
            // Any class outside the four mapped ones yields null, which callers such as
            // ValidateTryNow treat as having no class.
            default:
                return null;
        }
    }

    public static string GetClassName(SkinBookClass classId)
    {
        switch (classId)
        {
            case SkinBookClass.Warrior:
                return CollectionText.Localize("ui.collections.warrior", "Warrior");
            case SkinBookClass.Hunter:
                return CollectionText.Localize("ui.collections.hunter", "Hunter");
            case SkinBookClass.Wizard:
                return CollectionText.Localize("ui.collections.wizard", "Wizard");
            case SkinBookClass.Paladin:
                return CollectionText.Localize("ui.collections.paladin", "Paladin");
            // Unmapped enum values still return a localized label rather than an empty string.
            default:
                return CollectionText.Localize("ui.collections.unknown", "Unknown");
        }
    }
}
