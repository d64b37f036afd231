// Stand-in for UnityEngine.Application: facts about the running program, its folders, and its quit/focus/log events.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using StandIn;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public delegate void LowMemoryCallback();

        static readonly StackTraceLogType[] s_StackTraceTypes = { StackTraceLogType.ScriptOnly, StackTraceLogType.ScriptOnly,
            StackTraceLogType.ScriptOnly, StackTraceLogType.ScriptOnly, StackTraceLogType.ScriptOnly };

        static string s_MadeDataFolder;

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event LowMemoryCallback lowMemory;
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;
        public static event Action<bool> focusChanged;

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => false;
        public static bool isMobilePlatform => false;
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>The build's version; the start may set it.</summary>
        public static string version { get; internal set; } = "1.0";
        public static string productName => Assembly.GetEntryAssembly()?.GetName().Name ?? "Game";
        /// <summary>
        /// This name is fixed here, while Unity takes the company name from the player settings.
        /// </summary>
        public static string companyName => "DefaultCompany";
        public static string identifier => "com." + companyName + "." + productName;

        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.LinuxPlayer;

        public static NetworkReachability internetReachability =>
            System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()
                ? NetworkReachability.ReachableViaLocalAreaNetwork
                : NetworkReachability.NotReachable;

        public static SystemLanguage systemLanguage
        {
            get
            {
                CultureInfo c = CultureInfo.CurrentUICulture;
                while (c.Parent != c && !string.IsNullOrEmpty(c.Parent.Name)) c = c.Parent;
                string english = c.EnglishName.Split(' ')[0];
                return Enum.TryParse(english, out SystemLanguage l) ? l : c.Name.Length == 0 ? SystemLanguage.English : SystemLanguage.Unknown;
            }
        }

        public static string persistentDataPath
        {
            get
            {
                // On Windows Unity uses the LocalLow folder, while this stub uses
                // LocalApplicationData unless Engine.DataFolder is set.
                string dir = Engine.DataFolder ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), companyName, productName);
                if (dir != s_MadeDataFolder)
                {
                    Directory.CreateDirectory(dir);
                    s_MadeDataFolder = dir;
                }
                return dir;
            }
        }

        public static string temporaryCachePath
        {
            get
            {
                string dir = Path.Combine(Path.GetTempPath(), companyName, productName);
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// This is the program's own base folder, not Unity's product data folder.
        /// </summary>
        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');

        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        public static bool CanStreamedLevelBeLoaded(string levelName) => Engine.SceneNames.Contains(levelName);

        public static bool CanStreamedLevelBeLoaded(int levelIndex) => levelIndex >= 0 && levelIndex < Engine.SceneNames.Count;

        // Nothing here can open a page: the address is printed.
        public static void OpenURL(string url) => Console.Out.WriteLine("OpenURL: " + url);

        public static void Quit() => Engine.Quit();

        /// <summary>
        /// exitCode is ignored here, while Unity uses it as the process exit code.
        /// </summary>
        public static void Quit(int exitCode) => Engine.Quit();

        public static StackTraceLogType GetStackTraceLogType(LogType logType) => s_StackTraceTypes[(int)logType];

        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) => s_StackTraceTypes[(int)logType] = stackTraceType;

        // logMessageReceived is raised on the main thread (later, for messages from other threads).
        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
            if (MainThread.IsCurrent) logMessageReceived?.Invoke(condition, stackTrace, type);
            else MainThread.Context.Post(_ => logMessageReceived?.Invoke(condition, stackTrace, type), null);
        }

        internal static bool AskWantsToQuit()
        {
            if (wantsToQuit == null) return true;
            foreach (Func<bool> ask in wantsToQuit.GetInvocationList())
                if (!ask()) return false;
            return true;
        }

        internal static void RaiseQuitting() => quitting?.Invoke();
    }
}
