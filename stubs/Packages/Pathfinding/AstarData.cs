// Stand-in for A* Pathfinding's Pathfinding.AstarData: the graphs of the scene's pathfinder.
namespace Pathfinding
{
    public class AstarData
    {
        public GridGraph gridGraph { get; set; }
    }
}
