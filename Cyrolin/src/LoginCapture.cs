/*
 * Gives login code a fixed set of capture hooks that do nothing here: Enabled is false and each
 * recording method has an empty body. The request helpers just forward to UnityWebRequest.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

public static class LoginCapture
{
    public static bool Enabled => false;

    /// <summary>
    /// Calls to this method are compiled out unless AGENT_BOT or UNITY_INCLUDE_TESTS is defined,
    /// and the same holds for the next three methods.
    /// </summary>
    [Conditional("AGENT_BOT")]
    [Conditional("UNITY_INCLUDE_TESTS")]
    public static void ConfigureDev(bool dev) { }

    [Conditional("AGENT_BOT")]
    [Conditional("UNITY_INCLUDE_TESTS")]
    public static void Created(UnityWebRequest request) { }

    [Conditional("AGENT_BOT")]
    [Conditional("UNITY_INCLUDE_TESTS")]
    public static void Event(string name, string result, string player = "", double waitMs = 0) { }

    [Conditional("AGENT_BOT")]
    [Conditional("UNITY_INCLUDE_TESTS")]
    public static void DownloadedFile(string url, string path) { }

    /// <summary>
    /// Only sends the request. The awaited argument and the caller-info arguments are ignored, and
    /// the operation is returned typed as object.
    /// </summary>
    public static object SendCapturedWebRequest(this UnityWebRequest request, string awaited = "unknown",
        [CallerMemberName] string member = "", [CallerFilePath] string file = "") => request.SendWebRequest();

    /// <summary>
    /// The argument must be the object SendCapturedWebRequest returned, or the cast throws.
    /// </summary>
    public static bool IsDone(object operation) => ((UnityWebRequestAsyncOperation)operation).isDone;

    public static bool IsDone(UnityWebRequest request) => request.isDone;
}
