// Stand-in for A* Pathfinding's AstarPath: the scene's pathfinder. No graph is built here (AIPath walks straight), so
// scanning has nothing to do.
using Pathfinding;
using UnityEngine;

public class AstarPath : MonoBehaviour
{
    public static AstarPath active { get; private set; }

    public AstarData data { get; } = new AstarData();

    public void Scan(GridGraph graph) { }

    void Awake() => active = this;

    void OnDestroy()
    {
        if (active == this) active = null;
    }
}
