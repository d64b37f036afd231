// Stand-in for the audio module's UnityEngine.Audio.AudioMixer: buses (groups) by path and exposed float parameters.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly List<(string path, AudioMixerGroup group)> m_Groups = new List<(string, AudioMixerGroup)>();
        readonly Dictionary<string, float> m_Parameters = new Dictionary<string, float>();

        public AudioMixer() { }

        // The mixer is made with its bus paths ("Master", "Master/Music"; a group is named by the last part) and its
        // exposed parameters.
        public AudioMixer(IEnumerable<string> groupPaths, IEnumerable<string> exposedParameters)
        {
            foreach (string path in groupPaths)
                m_Groups.Add((path, new AudioMixerGroup { name = path.Substring(path.LastIndexOf('/') + 1) }));
            foreach (string parameter in exposedParameters) m_Parameters[parameter] = 0f;
        }

        // The groups whose path contains the sub-path.
        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            m_Groups.FindAll(g => g.path.Contains(subPath)).ConvertAll(g => g.group).ToArray();

        // False when the mixer exposes no parameter of that name.
        public bool SetFloat(string name, float value)
        {
            if (!m_Parameters.ContainsKey(name)) return false;
            m_Parameters[name] = value;
            return true;
        }
    }
}
