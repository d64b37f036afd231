using Mirror;
using UnityEngine;

/// <summary>
/// A void rift opening on the ground, shown where the server says for its seconds.
/// </summary>
public static class VoidRiftVisual
{
    private const float RADIUS = 1.2f;
    private static readonly Color Rift = new Color(0.35f, 0.1f, 0.55f, 0.6f);

    public static void RegisterHandler()
    {
        NetworkClient.ReplaceHandler<VoidRiftMessage>(Show, true);
    }

    private static void Show(VoidRiftMessage message)
    {
        NpcSquadVisual.ShowDisc(message.position, RADIUS, message.seconds, Rift);
    }
}
