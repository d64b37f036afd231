// Stand-in for UnityEngine.RectTransformUtility: where a world point lands on the screen.
namespace UnityEngine
{
    public static class RectTransformUtility
    {
        // With no camera the world is the screen (overlay canvas).
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }
}
