using Mirror;

/// <summary>
/// Whether a server feature switch is on for the local hero (its enabledFeatures). Off while no
/// hero is in the game.
/// </summary>
public static class OrbRewardFeatureState
{
    public static bool IsEnabled(string flag)
    {
        PlayerGeneral local = NetworkClient.localPlayer != null ? NetworkClient.localPlayer.GetComponent<PlayerGeneral>() : null;
        return local != null && local.FeatureOn(flag);
    }
}
