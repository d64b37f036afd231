// Stand-in for UGUI's UnityEngine.EventSystems.IPointerClickHandler: a component told when it is clicked.
namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}
