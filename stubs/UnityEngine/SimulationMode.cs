// Stand-in for UnityEngine.SimulationMode: when physics steps.
namespace UnityEngine
{
    public enum SimulationMode
    {
        FixedUpdate,
        Update,
        Script
    }
}
