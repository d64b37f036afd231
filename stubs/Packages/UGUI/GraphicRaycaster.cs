// Stand-in for UGUI's UnityEngine.UI.GraphicRaycaster: lets a canvas's graphics be hit by pointer rays.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class GraphicRaycaster : UIBehaviour
    {
    }
}
