// Stand-in for the audio module's UnityEngine.Audio.AudioMixer: buses (groups) by path and exposed float parameters.
// No mixer asset is loaded here, so a mixer has no buses and exposes no parameters.
namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        // The groups whose path contains the sub-path: none.
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => new AudioMixerGroup[0];

        // False when the mixer exposes no parameter of that name, as for every name here.
        public bool SetFloat(string name, float value) => false;
    }
}
