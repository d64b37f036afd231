// Stand-in for the video module's UnityEngine.Video.VideoAudioOutputMode: where a video player sends its sound.
namespace UnityEngine.Video
{
    public enum VideoAudioOutputMode
    {
        None,
        Direct,
    }
}
