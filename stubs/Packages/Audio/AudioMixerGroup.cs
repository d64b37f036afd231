// Stand-in for the audio module's UnityEngine.Audio.AudioMixerGroup: a bus of an audio mixer that sources can play into.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
