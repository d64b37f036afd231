// Stand-in for UnityEngine.AudioClip: a sound, known by its length and format (nothing is played).
namespace UnityEngine
{
    /// <summary>
    /// Keeps only a clip's name, sample count, channel count and rate, with no audio data. FromFile
    /// reads these figures from WAV or Ogg headers, whereas Unity's AudioClip holds decoded
    /// samples.
    /// </summary>
    public sealed class AudioClip : Object
    {
        AudioClip() { }

        /// <summary>
        /// The stream argument is ignored here. In Unity it decides whether the clip's data is
        /// streamed.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };

        public int samples { get; private set; }

        public int channels { get; private set; } = 1;

        public int frequency { get; private set; } = 44100;

        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        // Sample count and rate read from a WAV or Ogg file's headers; other kinds stay empty.
        internal static AudioClip FromFile(string name, byte[] data)
        {
            var clip = new AudioClip { name = name };
            if (data == null || data.Length < 44) return clip;
            if (data[0] == 'R' && data[1] == 'I' && data[2] == 'F' && data[3] == 'F')
            {
                int pos = 12;
                int rate = 0, channels = 1, bits = 16;
                while (pos + 8 <= data.Length)
                {
                    int size = System.BitConverter.ToInt32(data, pos + 4);
                    string id = System.Text.Encoding.ASCII.GetString(data, pos, 4);
                    if (id == "fmt ")
                    {
                        channels = System.BitConverter.ToInt16(data, pos + 10);
                        rate = System.BitConverter.ToInt32(data, pos + 12);
                        bits = System.BitConverter.ToInt16(data, pos + 22);
                    }
                    else if (id == "data" && rate > 0 && channels > 0 && bits > 0)
                    {
                        clip.frequency = rate;
                        clip.channels = channels;
                        clip.samples = size / (channels * bits / 8);
                        break;
                    }
                    pos += 8 + size + (size & 1);
                }
            }
            else if (data[0] == 'O' && data[1] == 'g' && data[2] == 'g' && data[3] == 'S')
            {
                // Identification header: channels at 39, rate at 40; length from the last page's granule position.
                clip.channels = data[39];
                clip.frequency = System.BitConverter.ToInt32(data, 40);
                for (int i = data.Length - 14; i >= 0; i--)
                {
                    if (data[i] != 'O' || data[i + 1] != 'g' || data[i + 2] != 'g' || data[i + 3] != 'S') continue;
                    clip.samples = (int)System.BitConverter.ToInt64(data, i + 6);
                    break;
                }
            }
            return clip;
        }
    }
}
