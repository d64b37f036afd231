// Stand-in for UnityEngine.ScreenCapture: a picture of the screen, which shows nothing here (black).
namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            var black = new Color32(0, 0, 0, 255);
            Color32[] pixels = tex.GetPixels32();
            for (int i = 0; i < pixels.Length; i++) pixels[i] = black;
            tex.SetPixels32(pixels);
            return tex;
        }
    }
}
