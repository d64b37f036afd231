using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Assets.SimpleLocalization
{
    /// <summary>
    /// Downloads the translation sheet, checks it and keeps it in the persistent Localization
    /// folder, where LocalizationManager.Read(false) finds it. download_status is 0 while it runs,
    /// 100 once the sheet is in use and -1 after a failure.
    /// </summary>
    public class LocalizationSync : MonoBehaviour
    {
        private const string DEFAULT_FILE = "locals.csv";

        public static int download_status;

        /// <summary>The version stamp of the last sheet taken into use.</summary>
        public static float DownloadedVersion;

        /// <summary>
        /// reset drops the sheets kept before. An empty file name keeps the sheet as locals.csv.
        /// With requireStamp the sheet must carry its row and byte stamps.
        /// </summary>
        public static IEnumerator download_locals(bool reset, string fileName, string url, bool requireStamp = true)
        {
            download_status = 0;
            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("[WARNING][LocalizationSync][download_locals] " + request.error);
                    download_status = -1;
                    yield break;
                }
                string text = request.downloadHandler.text;
                if (!LocalizationManager.TryPrepareDownload(text, requireStamp,
                        out Dictionary<string, Dictionary<string, string>> _, out float version, out int _, out long _))
                {
                    Debug.LogWarning("[WARNING][LocalizationSync][download_locals] the sheet failed its checks");
                    download_status = -1;
                    yield break;
                }
                try
                {
                    string folder = Path.Combine(Application.persistentDataPath, "Localization");
                    if (reset && Directory.Exists(folder)) Directory.Delete(folder, true);
                    Directory.CreateDirectory(folder);
                    File.WriteAllText(Path.Combine(folder, string.IsNullOrEmpty(fileName) ? DEFAULT_FILE : fileName), text, Encoding.UTF8);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[WARNING][LocalizationSync][download_locals] " + e.Message);
                    download_status = -1;
                    yield break;
                }
                LocalizationManager.Read(false);
                DownloadedVersion = version;
                download_status = 100;
            }
        }
    }
}
