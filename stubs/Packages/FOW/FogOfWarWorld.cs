// Stand-in for the fog-of-war asset's FOW.FogOfWarWorld: the fog layer over the map (no fog is drawn here, so there is
// no cached shape of the static world to refresh).
using UnityEngine;

namespace FOW
{
    public class FogOfWarWorld : MonoBehaviour
    {
        public static void InvalidateStaticCache() { }
    }
}
