// Stand-in for UGUI's UnityEngine.UI.Image: a graphic that shows a sprite, possibly partly filled.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        Sprite m_Sprite;
        float m_FillAmount = 1f;

        public Sprite sprite
        {
            get => m_Sprite;
            set
            {
                if (m_Sprite == value) return;
                m_Sprite = value;
                SetVerticesDirty();
            }
        }

        public float fillAmount
        {
            get => m_FillAmount;
            set
            {
                value = Mathf.Clamp01(value);
                if (m_FillAmount == value) return;
                m_FillAmount = value;
                SetVerticesDirty();
            }
        }

        /// <summary>
        /// Setting this marks nothing dirty here, unlike Unity, which rebuilds the vertices.
        /// </summary>
        public bool preserveAspect { get; set; }
    }
}
