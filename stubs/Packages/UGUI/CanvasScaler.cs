// Stand-in for UGUI's UnityEngine.UI.CanvasScaler: sets how a canvas scales with the screen.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class CanvasScaler : UIBehaviour
    {
    }
}
