// Stand-in for UnityEngine.StackTraceLogType: how much stack trace a log message carries.
namespace UnityEngine
{
    public enum StackTraceLogType
    {
        None,
        ScriptOnly,
        Full
    }
}
