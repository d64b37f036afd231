using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>One world resource (ore, tree or herb) that players gather from. The server syncs
/// its kind and remaining yields. Each client paints the node and registers it for taps, then
/// plays its strikes until it is used up.</summary>
public class GatheringNode : NetworkBehaviour
{
    [SyncVar] public int kindId;
    [SyncVar] public int yieldsLeft;

    [SerializeField] GatheringNodeVisual visual;
    /// <summary>The node's base box. AtTap measures taps from its bottom edge.</summary>
    [SerializeField] BoxCollider2D footprint;

    const float TapSize = 0.62f;

    static readonly HashSet<GatheringNode> Tappable = new HashSet<GatheringNode>();

    MinimapMarker minimapMarker;

    public GatheringNodeKind Kind => GatheringNodeKinds.Get(kindId);
    public GatheringFeel Feel { get; private set; }

    public override void OnStartClient()
    {
        base.OnStartClient();

        // Unknown kinds and spent nodes are never painted or made tappable. Feel stays null here,
        // and RpcGatherAction then always lets the strike play.
        if (Kind == null || yieldsLeft <= 0) return;

        visual.Show(Kind, yieldsLeft);
        Feel = GatheringFeel.Create(this, visual);
        Tappable.Add(this);
        minimapMarker = MinimapMarker.Add(gameObject, MinimapMarker.NodeColour);
    }

    public override void OnStopClient()
    {
        // This also covers nodes that despawn before they run out.
        Tappable.Remove(this);
        base.OnStopClient();
    }

    /// <summary>The node whose tap area holds the point, if any. The tap area is TapSize wide,
    /// centred on the node, and rises TapSize from the bottom of its footprint.</summary>
    public static GatheringNode AtTap(Vector2 point)
    {
        foreach (var node in Tappable)
        {
            var box = point - (Vector2)node.transform.position;
            var bottom = node.footprint.offset.y - node.footprint.size.y * 0.5f;
            // The box is ±TapSize/2 (0.31) around the node's x and rises 0.62 from the footprint's
            // bottom. With offset.y 0.1 and size.y 0.4, bottom is -0.1, so y runs from -0.1 to
            // 0.52.
            if (Mathf.Abs(box.x) <= TapSize * 0.5f && box.y >= bottom && box.y <= bottom + TapSize)
                return node;
        }

        return null;
    }

    [ClientRpc]
    void RpcGatherAction(int remaining)
    {
        // Feel can veto the strike animation, but not the takedown.
        var feel = Feel == null || Feel.OnAction(remaining);

        if (remaining > 0)
        {
            if (feel) visual.ShowAction(remaining);
            return;
        }

        // At zero the node stops taking taps and colliding. The visual then plays out and destroys
        // itself.
        Tappable.Remove(this);
        if (minimapMarker != null) minimapMarker.enabled = false;
        footprint.enabled = false;
        visual.Vanish();
    }
}
