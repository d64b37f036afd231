// Stand-in for UGUI's UnityEngine.UI.Graphic: a UI component with a colour that builds its own mesh.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        readonly VertexHelper m_Vertices = new VertexHelper();
        Color m_Color = Color.white;

        public virtual Color color
        {
            get => m_Color;
            set
            {
                if (m_Color == value) return;
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;

        public Canvas canvas => GetComponentInParent<Canvas>();

        // Nothing is drawn here: the mesh is rebuilt at once into the graphic's own vertex list.
        public virtual void SetVerticesDirty()
        {
            if (isActiveAndEnabled) OnPopulateMesh(m_Vertices);
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
        }
    }
}
