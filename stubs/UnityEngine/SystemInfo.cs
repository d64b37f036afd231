// Stand-in for UnityEngine.SystemInfo: facts about this machine. There is no graphics device.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        static string s_Id;

        public static string deviceModel => RuntimeInformation.OSArchitecture + " " + RuntimeInformation.OSDescription;

        public static string operatingSystem => RuntimeInformation.OSDescription;

        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));

        // Stable for this machine: the system's machine id when there is one, else its name.
        public static string deviceUniqueIdentifier
        {
            get
            {
                if (s_Id != null) return s_Id;
                string seed = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
                byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(seed));
                return s_Id = Convert.ToHexString(hash).ToLowerInvariant();
            }
        }

        /// <summary>
        /// No graphics device is ever reported, which Unity does only when run without graphics,
        /// and the battery readings below are likewise fixed.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;

        public static string graphicsDeviceName => "Null Device";

        public static CopyTextureSupport copyTextureSupport => CopyTextureSupport.RTToTexture;

        public static float batteryLevel => -1f;

        public static BatteryStatus batteryStatus => BatteryStatus.Unknown;
    }
}
