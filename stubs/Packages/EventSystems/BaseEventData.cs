// Stand-in for UGUI's UnityEngine.EventSystems.BaseEventData: a UI event of an event system.
namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }
}
