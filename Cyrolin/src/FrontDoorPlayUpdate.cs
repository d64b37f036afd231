/*
 * Shared in-app update state. ReadyToInstall raises ReadinessChanged only when its value changes,
 * and FrontDoorVersion.Update uses Busy to run one flow at a time. Supported is false and Run ends
 * immediately.
 */
using System;
using System.Collections;

public static class FrontDoorPlayUpdate
{
    public static event Action ReadinessChanged;
    static bool readyToInstall;
    public static bool ReadyToInstall
    {
        get { return readyToInstall; }
        private set { if (readyToInstall != value) { readyToInstall = value; ReadinessChanged?.Invoke(); } }
    }
    public static bool Busy { get; internal set; }
    public const float StallSeconds = 60f;
    public static bool Supported { get { return false; } }
    public static IEnumerator Run(bool must, Action<bool> result) { yield break; }
}
