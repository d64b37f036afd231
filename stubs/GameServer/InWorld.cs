// Part of the game server stand-in (not an outside API): what the server keeps for a hero in the world: the
// account's hero, the bag, the gold and the materials.
using System.Collections.Generic;

namespace StandIn.Servers
{
    public sealed class InWorld
    {
        public Hero Hero;
        public readonly List<InventoryItem> Bag = new List<InventoryItem>();
        public long Gold;
        public readonly List<material> Materials = new List<material>();
    }
}
