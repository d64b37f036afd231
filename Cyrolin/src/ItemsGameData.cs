using UnityEngine;
using Mirror;

/// <summary>
/// Read-only access to the game's live item/inventory/player data. The local player's helper wins,
/// then the game references, then any helper in the scene; the result is cached.
/// </summary>
public static class ItemsGameData
{
    private static ObjectHelper cached;

    public static ObjectHelper Helper
    {
        get
        {
            // Unity's object test treats a destroyed helper as false, so a stale cache is looked
            // up again.
            if (cached)
                return cached;

            var player = NetworkClient.localPlayer ? NetworkClient.localPlayer.GetComponent<PlayerGeneral>() : null;
            ObjectHelper helper = player ? player.ObjectHelper : null;
            if (!helper)
                helper = GameReferences.Instance?.ObjectHelper;
            if (!helper)
                helper = Object.FindObjectOfType<ObjectHelper>();
            // A null result is cached too, but the check above fails on it, so the next call
            // searches again.
            cached = helper;
            return helper;
        }
    }

    public static Inventory Inventory => Helper?.Inventory;
    public static PlayerStats Stats => Helper ? Helper.PlayerStats : null;

    public static string Nickname
    {
        get
        {
            var helper = Helper;
            var info = helper && helper.LocalPlayerObject ? helper.LocalPlayerObject.GetComponent<PlayerAccountInfo>() : null;
            // Returns null rather than an empty string when no nickname is available.
            return info && !string.IsNullOrEmpty(info.PlayerNickname) ? info.PlayerNickname : null;
        }
    }
}
