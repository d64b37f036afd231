/*
 * Before the first scene loads, stops physics from stepping automatically; scripts must simulate
 * it.
 */
using UnityEngine;

public class AndroidOptimizations : MonoBehaviour
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void OnBeforeSceneLoadRuntimeMethod()
    {
        Physics.simulationMode = SimulationMode.Script;
    }
}
