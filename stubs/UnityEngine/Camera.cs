// Stand-in for UnityEngine.Camera: a view into the world with the maths between world, viewport and
// screen points; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Draws nothing. Conversions between world, viewport and screen points are computed from the
    /// transform, fieldOfView or orthographicSize, aspect and pixelRect. Unlike Unity, a matrix
    /// assigned to projectionMatrix is ignored, and the getter keeps deriving it from these fields.
    /// </summary>
    public class Camera : Behaviour
    {
        float m_Aspect = -1f;

        public static Camera main
        {
            get
            {
                foreach (Camera c in allCameras)
                    if (c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        /// <summary>
        /// This is always null here, since nothing renders. In Unity it is the camera being
        /// rendered while render callbacks run, and null otherwise.
        /// </summary>
        public static Camera current => null;

        public static Camera[] allCameras
        {
            get
            {
                List<Camera> list = Object.Find(typeof(Camera), false).ConvertAll(o => (Camera)o);
                list.RemoveAll(cam => !cam.enabled);
                list.Sort((a, b) => a.depth.CompareTo(b.depth));
                return list.ToArray();
            }
        }

        public static int allCamerasCount => allCameras.Length;

        public bool orthographic { get; set; }

        public float orthographicSize { get; set; } = 5f;

        public float fieldOfView { get; set; } = 60f;

        public float nearClipPlane { get; set; } = 0.3f;

        public float farClipPlane { get; set; } = 1000f;

        public float depth { get; set; }

        public int cullingMask { get; set; } = -1;

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);

        public RenderTexture targetTexture { get; set; }

        public int targetDisplay { get; set; }

        public bool allowHDR { get; set; } = true;

        public bool allowMSAA { get; set; } = true;

        public bool useOcclusionCulling { get; set; } = true;

        // Viewport rectangle in 0..1 of the target.
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        Vector2 TargetSize => targetTexture != null ? new Vector2(targetTexture.width, targetTexture.height) : new Vector2(Screen.width, Screen.height);

        public Rect pixelRect
        {
            get
            {
                Vector2 s = TargetSize;
                return new Rect(rect.x * s.x, rect.y * s.y, rect.width * s.x, rect.height * s.y);
            }
            set
            {
                Vector2 s = TargetSize;
                rect = new Rect(value.x / s.x, value.y / s.y, value.width / s.x, value.height / s.y);
            }
        }

        public int pixelWidth => (int)pixelRect.width;

        public int pixelHeight => (int)pixelRect.height;

        public float aspect
        {
            get => m_Aspect > 0f ? m_Aspect : pixelRect.height > 0f ? pixelRect.width / pixelRect.height : 1f;
            set => m_Aspect = value;
        }

        /// <summary>
        /// This is empty here, which fits only because the projectionMatrix setter below stores
        /// nothing.
        /// </summary>
        public void ResetProjectionMatrix()
        {
        }

        // Nothing is drawn.
        public void Render()
        {
        }

        // Half the view's size at a distance in front of the camera.
        Vector2 HalfExtent(float distance)
        {
            float h = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * distance;
            return new Vector2(h * aspect, h);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            Vector2 half = HalfExtent(local.z);
            float x = half.x == 0f ? 0.5f : (local.x / half.x + 1f) * 0.5f;
            float y = half.y == 0f ? 0.5f : (local.y / half.y + 1f) * 0.5f;
            return new Vector3(x, y, local.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Vector2 half = HalfExtent(position.z);
            var local = new Vector3((position.x * 2f - 1f) * half.x, (position.y * 2f - 1f) * half.y, position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect p = pixelRect;
            return new Vector3(p.x + position.x * p.width, p.y + position.y * p.height, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect p = pixelRect;
            return new Vector3(p.width == 0f ? 0f : (position.x - p.x) / p.width, p.height == 0f ? 0f : (position.y - p.y) / p.height, position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));

        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

        public Matrix4x4 projectionMatrix
        {
            get
            {
                Vector2 half = HalfExtent(nearClipPlane);
                if (orthographic) return Matrix4x4.Ortho(-half.x, half.x, -half.y, half.y, nearClipPlane, farClipPlane);
                Matrix4x4 m = Matrix4x4.zero;
                m.m00 = nearClipPlane / half.x;
                m.m11 = nearClipPlane / half.y;
                m.m22 = -(farClipPlane + nearClipPlane) / (farClipPlane - nearClipPlane);
                m.m23 = -2f * farClipPlane * nearClipPlane / (farClipPlane - nearClipPlane);
                m.m32 = -1f;
                return m;
            }
            set
            {
            }
        }
    }
}
