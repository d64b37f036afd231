// Stand-in for the Perfect Pixel Camera asset's GGEZ.PerfectPixelCamera: snaps an orthographic camera so that texture
// pixels cover whole screen pixels (nothing is drawn here, so its projection is never applied).
using UnityEngine;

namespace GGEZ
{
    [RequireComponent(typeof(Camera))]
    public class PerfectPixelCamera : MonoBehaviour
    {
        public int TexturePixelsPerWorldUnit = 16;

        // While set, another script drives the camera's projection.
        public bool ExternalProjection;

        // World units per screen pixel once each texture pixel covers a whole number (at least one) of screen pixels.
        public static float SnapSize(float pixelHeight, float orthographicSize, float texturePixelsPerWorldUnit)
        {
            if (pixelHeight <= 0f || orthographicSize <= 0f || texturePixelsPerWorldUnit <= 0f) return 0f;
            float screenPixelsPerTexturePixel = Mathf.Max(1f, Mathf.Round(pixelHeight / (2f * orthographicSize * texturePixelsPerWorldUnit)));
            return 1f / (texturePixelsPerWorldUnit * screenPixelsPerTexturePixel);
        }

        public void UpdateProjection() { }
    }
}
