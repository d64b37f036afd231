// Stand-in for the video module's UnityEngine.Video.VideoSource: where a video player reads its video from.
namespace UnityEngine.Video
{
    public enum VideoSource
    {
        VideoClip,
        Url,
    }
}
