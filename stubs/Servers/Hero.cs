// Part of the server stand-ins (not an outside API): a hero the account server keeps, as its login reply lists
// it (id:name:class:level:body:weapon:gems:league:dead); the game server stand-in reads the chosen one.
namespace StandIn.Servers
{
    public sealed class Hero
    {
        public long Id { get; set; }
        public string Name { get; set; }
        // The class's wire name: Warrior, Mage, Archer or Support.
        public string Class { get; set; }
        public int Level { get; set; } = 1;
        public int Body { get; set; }
        public int Weapon { get; set; }
        public int Gems { get; set; }
        // Bit set: 1 self-found, 2 hardcore.
        public int League { get; set; }
        public bool Dead { get; set; }
        public int Rebirths { get; set; }
    }
}
