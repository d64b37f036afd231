// Stand-in for A* Pathfinding's Pathfinding.ProceduralGridMover: keeps the grid graph centred on a target (no graph here).
using UnityEngine;

namespace Pathfinding
{
    public class ProceduralGridMover : MonoBehaviour
    {
        public Transform target;
    }
}
