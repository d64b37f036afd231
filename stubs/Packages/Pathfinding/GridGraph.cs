// Stand-in for A* Pathfinding's Pathfinding.GridGraph: a grid of walkable nodes.
namespace Pathfinding
{
    public class GridGraph
    {
    }
}
