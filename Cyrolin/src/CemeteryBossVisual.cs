using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// The cemetery boss fight's events: warnings at the points of each event for its seconds, and
/// the boss's red tint while it is enraged.
/// </summary>
public static class CemeteryBossVisual
{
    private const float POINT_RADIUS = 1f;
    private static readonly Color Warning = new Color(0.6f, 0.2f, 0.9f, 0.5f);
    private static readonly Color Enraged = new Color(1f, 0.55f, 0.55f, 1f);
    private static readonly Dictionary<SpriteRenderer, Color> tinted = new Dictionary<SpriteRenderer, Color>();

    public static void RegisterHandler()
    {
        NetworkClient.ReplaceHandler<CemeteryBossMessage>(Show, true);
    }

    private static void Show(CemeteryBossMessage message)
    {
        if (message.points == null) return;
        foreach (Vector2 point in message.points)
            NpcSquadVisual.ShowDisc(point, POINT_RADIUS, message.seconds, Warning);
    }

    /// <summary>Behaviour tag handler: tints the boss while the tag is on.</summary>
    public static void Enrage(GameObject enemy, bool on)
    {
        if (enemy == null) return;
        foreach (SpriteRenderer renderer in enemy.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (on)
            {
                if (!tinted.ContainsKey(renderer)) tinted[renderer] = renderer.color;
                renderer.color = Enraged;
            }
            else if (tinted.TryGetValue(renderer, out Color own))
            {
                renderer.color = own;
                tinted.Remove(renderer);
            }
        }
    }
}
