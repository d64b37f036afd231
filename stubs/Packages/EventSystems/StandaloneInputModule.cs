// Stand-in for UGUI's UnityEngine.EventSystems.StandaloneInputModule: the event system's mouse and keyboard input, which can be switched off.
namespace UnityEngine.EventSystems
{
    public class StandaloneInputModule : UIBehaviour
    {
    }
}
