/// <summary>
/// Keeps one looping heartbeat alive while health is under a quarter of maximum. Update starts the
/// loop with a short fade when none is playing. Otherwise it fades the loop out and stores 0, which
/// means no loop is playing.
/// </summary>
public static class LowHealthAudio
{
    public const string HeartbeatSoundId = "action_low_health_heartbeat";
    public const float ThresholdRatio = 0.25f;
    public const float FadeSeconds = 0.3f;

    private static int activeHandle;

    public static int ActiveHandle => activeHandle;
    public static bool IsPlaying => activeHandle != 0 && GameAudio.IsLoopPlaying(activeHandle);

    public static bool ShouldPlay(float currentHp, float maxHp, bool isDead)
    {
        // Zero or negative health, or a zero or negative maximum, never plays, which also keeps
        // zero out of the divisor; 20 of 100 gives 0.2 and plays.
        return !isDead
            && currentHp > 0f
            && maxHp > 0f
            && currentHp / maxHp < ThresholdRatio;
    }

    public static void Update(float currentHp, float maxHp, bool isDead)
    {
        if (ShouldPlay(currentHp, maxHp, isDead))
        {
            if (activeHandle == 0 || !GameAudio.IsLoopPlaying(activeHandle))
                activeHandle = GameAudio.PlayLoop(HeartbeatSoundId, null, FadeSeconds);
            return;
        }

        Stop();
    }

    public static void Stop(float fadeSeconds = FadeSeconds)
    {
        if (activeHandle == 0)
            return;
        GameAudio.StopLoop(activeHandle, fadeSeconds);
        activeHandle = 0;
    }

    internal static void ResetState()
    {
        activeHandle = 0;
    }
}
