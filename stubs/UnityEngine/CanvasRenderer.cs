// Stand-in for UnityEngine.CanvasRenderer: draws a UGUI element (nothing is drawn); a data holder.
namespace UnityEngine
{
    public sealed class CanvasRenderer : Component
    {
        Color m_Color = Color.white;

        public bool cull { get; set; }

        public int materialCount { get; set; }

        public void SetColor(Color color) => m_Color = color;

        public Color GetColor() => m_Color;

        public void SetAlpha(float alpha) => m_Color.a = alpha;

        public void Clear()
        {
        }
    }
}
