using System.Collections.Generic;

namespace VfxCore
{
    /// <summary>
    /// What the world-ready boundary loads: core, common, enemy and moments
    /// always, the selected class's archives, and hazard on tiered servers.
    /// </summary>
    public static class VfxPreloadPlan
    {
        /// <summary>
        /// Core, common, enemy and moments always; effect archives for the
        /// selected class. Wizard adds wizard_meteor and wizard_blizzard
        /// alongside the wizard archive itself.
        ///
        /// Hazard joins on any server type other than Normal and Market.
        /// Anything the lists do not name stays unloaded here.
        /// </summary>
        public static List<string> AtWorldReady(string className, string serverType)
        {
            var all = new List<string> { "core", "common", "enemy", "moments" };
            all.AddRange(ClassFamilies(className));
            // Hazard comes last, after the class families.
            if (IsTieredServer(serverType)) all.Add("hazard");
            return all;
        }

        public static string[] ClassFamilies(string className)
        {
            // Names match exactly and with case. A null or unknown class gets no families.
            switch (className)
            {
                case "Warrior":  return Warrior;
                case "Hunter":   return Hunter;
                case "Wizard":   return Wizard;
                case "Paladin":  return Paladin;
                default:         return NoFamilies;
            }
        }

        public static bool IsTieredServer(string serverType)
        {
            // A null or empty server type is not tiered. Comparisons are case-sensitive.
            return !string.IsNullOrEmpty(serverType)
                && serverType != "Normal"
                && serverType != "Market";
        }

        /// <summary>
        /// ClassFamilies returns these arrays themselves, not copies, while AtWorldReady copies
        /// them into its own list.
        /// </summary>
        static readonly string[] NoFamilies = new string[0];
        static readonly string[] Warrior    = new[] { "warrior" };
        static readonly string[] Hunter     = new[] { "hunter" };
        static readonly string[] Wizard     = new[] { "wizard", "wizard_meteor", "wizard_blizzard" };
        static readonly string[] Paladin    = new[] { "paladin" };
    }
}
