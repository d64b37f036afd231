// Stand-in for UnityEngine.Physics (3D): only its settings; nothing is simulated in 3D.
namespace UnityEngine
{
    public static class Physics
    {
        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool autoSyncTransforms { get; set; }
    }
}
