// Stand-in for UGUI's UnityEngine.UI.Selectable: a UI control that can be interactable and selected;
// the enabled ones are listed.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        static readonly List<Selectable> s_Selectables = new List<Selectable>();
        Image m_Image;

        public static int allSelectableCount => s_Selectables.Count;

        // Copies the enabled selectables into the array as far as it holds them and returns how many were copied.
        public static int AllSelectablesNoAlloc(Selectable[] selectables)
        {
            int count = Mathf.Min(selectables.Length, s_Selectables.Count);
            s_Selectables.CopyTo(0, selectables, 0, count);
            return count;
        }

        public bool interactable { get; set; } = true;

        // The graphic the control tints; the Image on the same object unless one is assigned.
        public Image image
        {
            get => m_Image != null ? m_Image : GetComponent<Image>();
            set => m_Image = value;
        }

        public virtual bool IsInteractable() => interactable && isActiveAndEnabled;

        protected override void OnEnable()
        {
            base.OnEnable();
            s_Selectables.Add(this);
        }

        protected override void OnDisable()
        {
            s_Selectables.Remove(this);
            base.OnDisable();
        }
    }
}
