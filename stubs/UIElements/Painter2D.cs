// Stand-in for UI Toolkit's UnityEngine.UIElements.Painter2D: vector drawing (paths, arcs, fill, stroke).
// Nothing is drawn; the settings are kept.
namespace UnityEngine.UIElements
{
    public class Painter2D
    {
        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.white;
        public LineCap lineCap { get; set; }

        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
        public void Stroke() { }
    }
}
