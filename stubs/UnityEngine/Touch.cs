// Stand-in for UnityEngine.Touch: one finger on a touch screen (there is none here).
namespace UnityEngine
{
    public struct Touch
    {
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }
}
