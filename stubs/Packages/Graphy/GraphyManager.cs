// Stand-in for the Graphy asset's Tayx.Graphy.GraphyManager: the on-screen performance monitor, whose module state and
// position types the game's module interfaces name (no value of them is used).
using UnityEngine;

namespace Tayx.Graphy
{
    public class GraphyManager : MonoBehaviour
    {
        public enum ModuleState
        {
        }

        public enum ModulePosition
        {
        }
    }
}
