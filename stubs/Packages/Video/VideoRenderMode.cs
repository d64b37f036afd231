// Stand-in for the video module's UnityEngine.Video.VideoRenderMode: where a video player puts its frames.
namespace UnityEngine.Video
{
    public enum VideoRenderMode
    {
        CameraFarPlane,
        RenderTexture,
    }
}
