// Stand-in for A* Pathfinding's Pathfinding.Path: a path computed through a graph (none is computed here).
namespace Pathfinding
{
    public class Path
    {
    }
}
