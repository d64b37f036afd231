using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Gathers frame times over one-minute windows for the frame rate report the HUD sends to the
/// server, and keeps the last window for bug reports. Only frames at the playing pace count, and
/// none while the hero stands still; frames with the chat open count apart.
/// </summary>
public static class FrameRateReport
{
    private const float WINDOW_SECONDS = 60f;

    public struct Summary
    {
        public int AvgFps;
        public int LowFps;
        public int ChatFps;
        public int TargetFps;
    }

    /// <summary>Tells whether the hero has not moved since the last fixed step.</summary>
    public struct StillTracker
    {
        private Vector3 last;
        private float movedAt;

        public bool Step(Vector3 position, float fixedTime, float fixedDeltaTime)
        {
            if ((position - last).sqrMagnitude > 0.000001f)
            {
                last = position;
                movedAt = fixedTime;
            }
            return fixedTime - movedAt > fixedDeltaTime;
        }
    }

    private static readonly List<float> frames = new List<float>();
    private static float chatSeconds;
    private static int chatFrames;
    private static float windowSeconds;
    private static Summary recent;
    private static bool hasRecent;

    public static bool HasFrames => frames.Count > 0;

    /// <summary>Adds one frame. True when a window is full and its report is due.</summary>
    public static bool Sample(float frameSeconds, bool paced, bool chatOpen, bool heroStill)
    {
        windowSeconds += frameSeconds;
        if (paced && !heroStill && frameSeconds > 0f)
        {
            if (chatOpen)
            {
                chatSeconds += frameSeconds;
                chatFrames++;
            }
            else
            {
                frames.Add(frameSeconds);
            }
        }
        return windowSeconds >= WINDOW_SECONDS;
    }

    /// <summary>The finished window's summary; a new window starts.</summary>
    public static Summary Take()
    {
        recent = Measure();
        hasRecent = true;
        Skip();
        return recent;
    }

    /// <summary>Drops the window without reporting it.</summary>
    public static void Skip()
    {
        frames.Clear();
        chatSeconds = 0f;
        chatFrames = 0;
        windowSeconds = 0f;
    }

    public static void Reset()
    {
        Skip();
        recent = default;
        hasRecent = false;
    }

    /// <summary>The last reported window, or the window so far when none was reported yet.</summary>
    public static Summary Recent() => hasRecent ? recent : Measure();

    public static string Device() => SystemInfo.deviceModel + " / " + SystemInfo.operatingSystem;

    /// <summary>One line for a bug report; -1 latency means no samples.</summary>
    public static string Line(Summary frames, int rttAverage, int rttP95, string tier, string battery)
    {
        string rtt = rttAverage < 0 ? "rtt -" : "rtt " + rttAverage + "/" + rttP95 + " ms";
        return "fps " + frames.AvgFps + " low " + frames.LowFps + " chat " + frames.ChatFps
            + " cap " + frames.TargetFps + " · " + rtt + " · " + tier + " · " + battery;
    }

    /// <summary>Low is the rate of the slowest twentieth of the frames.</summary>
    private static Summary Measure()
    {
        Summary summary = new Summary { TargetFps = FramePacing.VSyncEnabled ? -1 : FramePacing.FpsLimit };
        if (chatFrames > 0) summary.ChatFps = Mathf.RoundToInt(chatFrames / chatSeconds);
        if (frames.Count == 0) return summary;
        float total = 0f;
        foreach (float seconds in frames) total += seconds;
        summary.AvgFps = Mathf.RoundToInt(frames.Count / total);
        List<float> sorted = new List<float>(frames);
        sorted.Sort();
        int slow = Mathf.Max(1, sorted.Count / 20);
        float slowTotal = 0f;
        for (int i = sorted.Count - slow; i < sorted.Count; i++) slowTotal += sorted[i];
        summary.LowFps = Mathf.RoundToInt(slow / slowTotal);
        return summary;
    }
}
