// Stand-in for UI Toolkit's UnityEngine.UIElements.PanelEventHandler: the component that hands event-system
// input to a panel.
using UnityEngine.EventSystems;

namespace UnityEngine.UIElements
{
    public class PanelEventHandler : UIBehaviour
    {
        public IPanel panel { get; internal set; }
    }
}
