// Stand-in for UnityEngine.Networking.UnityWebRequestMultimedia: GET requests that give an AudioClip.
namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);

        public static UnityWebRequest GetAudioClip(System.Uri uri, AudioType audioType) => GetAudioClip(uri.ToString(), audioType);
    }
}
