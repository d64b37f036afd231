// Stand-in for UGUI's UnityEngine.EventSystems.PointerEventData: a pointer's screen position and the camera of its press.
namespace UnityEngine.EventSystems
{
    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }

        public Camera pressEventCamera { get; set; }
    }
}
