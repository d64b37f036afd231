// Stand-in for UGUI's UnityEngine.EventSystems.EventSystem: the scene's UGUI input owner and its selected object.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();

        // The first enabled event system.
        public static EventSystem current => s_Systems.Count > 0 ? s_Systems[0] : null;

        public GameObject currentSelectedGameObject { get; private set; }

        // Selecting sends no callbacks here, so no selection is ever under way.
        public bool alreadySelecting => false;

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        // UGUI graphics are never drawn here, so a pointer ray hits none of them.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            s_Systems.Add(this);
        }

        protected override void OnDisable()
        {
            s_Systems.Remove(this);
            base.OnDisable();
        }
    }
}
