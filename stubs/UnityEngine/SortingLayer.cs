// Stand-in for UnityEngine.SortingLayer: named draw layers; each name gets an id when first used.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unknown names are added on lookup; ids are list positions, Default 0.
    /// </summary>
    public struct SortingLayer
    {
        static readonly List<string> s_Names = new List<string> { "Default" };

        public static int NameToID(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            int i = s_Names.IndexOf(name);
            if (i < 0)
            {
                s_Names.Add(name);
                i = s_Names.Count - 1;
            }
            return i;
        }

        public static string IDToName(int id) => id >= 0 && id < s_Names.Count ? s_Names[id] : "<unknown layer>";

        public static bool IsValid(int id) => id >= 0 && id < s_Names.Count;
    }
}
