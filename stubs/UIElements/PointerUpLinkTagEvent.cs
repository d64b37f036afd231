// Stand-in for UI Toolkit's UnityEngine.UIElements.Experimental.PointerUpLinkTagEvent: a pointer release over a <link> tag in a text element.
namespace UnityEngine.UIElements.Experimental
{
    public sealed class PointerUpLinkTagEvent : PointerEventBase<PointerUpLinkTagEvent>
    {
        public string linkID { get; private set; }
        public string linkText { get; private set; }

        public static PointerUpLinkTagEvent GetPooled(IPointerEvent pointerEvent, string linkID, string linkText)
        {
            var e = GetPooled(pointerEvent);
            e.linkID = linkID;
            e.linkText = linkText;
            return e;
        }
    }
}
