// Stand-in for the video module's UnityEngine.Video.VideoPlayer. No video is decoded here: preparing checks that the
// file behind the url can be read, and playing counts one frame per engine frame, raising frameReady when asked.
using System;
using System.IO;

namespace UnityEngine.Video
{
    public class VideoPlayer : MonoBehaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        public event EventHandler prepareCompleted;
        public event ErrorEventHandler errorReceived;
        public event FrameReadyEventHandler frameReady;

        bool m_Preparing;

        /// <summary>
        /// Only stored here; Unity plays on awake when this is true.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        /// <summary>
        /// Ignored: playback here never ends, so it neither loops nor stops, unlike Unity.
        /// </summary>
        public bool isLooping { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public VideoRenderMode renderMode { get; set; }
        public bool waitForFirstFrame { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public VideoSource source { get; set; }
        public string url { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool sendFrameReadyEvents { get; set; }
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public long frame { get; private set; } = -1;

        // Preparing finishes on the next frame.
        public void Prepare()
        {
            if (isPrepared) return;
            m_Preparing = true;
        }

        public void Play()
        {
            if (!isPrepared) Prepare();
            isPlaying = true;
        }

        public void Pause() => isPlaying = false;

        public void Stop()
        {
            isPlaying = false;
            isPrepared = false;
            m_Preparing = false;
            frame = -1;
        }

        void Update()
        {
            if (m_Preparing)
            {
                m_Preparing = false;
                string path = FilePath(url);
                if (path == null || !File.Exists(path))
                {
                    isPlaying = false;
                    errorReceived?.Invoke(this, "Cannot read file " + url);
                    return;
                }
                isPrepared = true;
                prepareCompleted?.Invoke(this);
                return;
            }
            if (!isPlaying || !isPrepared) return;
            frame++;
            if (sendFrameReadyEvents) frameReady?.Invoke(this, frame);
        }

        static string FilePath(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            // An http or other non-file url fails preparing here, unlike Unity, which streams it.
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return uri.IsFile ? uri.LocalPath : null;
            return url;
        }
    }
}
