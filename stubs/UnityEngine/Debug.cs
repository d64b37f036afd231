// Stand-in for UnityEngine.Debug: log messages go to the console and to Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>
        /// Fixed at false here; Unity gives true in the Editor and in development builds.
        /// </summary>
        public static bool isDebugBuild => false;

        public static void Log(object message) => Write(LogType.Log, message, null);

        /// <summary>
        /// The context is ignored here; Unity links the message to that object in the Editor
        /// console.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message, null);

        public static void LogWarning(object message) => Write(LogType.Warning, message, null);

        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, null);

        public static void LogError(object message) => Write(LogType.Error, message, null);

        public static void LogError(object message, Object context) => Write(LogType.Error, message, null);

        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
            => Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");

        public static void Assert(bool condition)
        {
            if (!condition) Write(LogType.Assert, "Assertion failed", null);
        }

        public static void Assert(bool condition, object message)
        {
            if (!condition) Write(LogType.Assert, message, null);
        }

        public static void Assert(bool condition, object message, Object context) => Assert(condition, message);

        /// <summary>
        /// Does nothing here; Unity pauses the Editor.
        /// </summary>
        public static void Break()
        {
        }

        static void Write(LogType type, object message, string stackTrace)
        {
            string text = message?.ToString() ?? "Null";
            if (type == LogType.Log) Console.Out.WriteLine(text);
            else
            {
                Console.Error.WriteLine(type + ": " + text);
                if (type == LogType.Exception && !string.IsNullOrEmpty(stackTrace)) Console.Error.WriteLine(stackTrace);
            }
            Application.RaiseLog(text, stackTrace ?? "", type);
        }
    }
}
