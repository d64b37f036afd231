// Stand-in for UnityEngine.AudioSettings: the audio system's clock and rate.
namespace UnityEngine
{
    public static class AudioSettings
    {
        public static double dspTime => Time.realtimeSinceStartupAsDouble;
    }
}
