using UnityEngine;

// Local player footsteps by ground surface.
public static class FootstepAudio
{
    public const float PitchJitter = 0.06f;
    public const float UnderEffectsDb = -12f;
    public const int MaxVoices = 2;

    public static bool IsEnabled
    {
        get { return !GameAudio.IsBusMuted(AudioBus.SfxFootsteps) && GameAudio.GetBusVolume(AudioBus.SfxFootsteps) > 0f; }
    }

    // Feet touch the ground on walk frames 0 and 2.
    public static bool IsFootContactFrame(int walkFrame) { return walkFrame == 0 || walkFrame == 2; }

    // Footsteps sit 12 dB under the world effects volume.
    public static readonly float UnderEffectsGain = Mathf.Pow(10f, UnderEffectsDb / 20f);


    public static bool TryPlayLocalStep(
        Vector2 worldPosition,
        bool isLocalPlayer,
        bool isWalking,
        bool isDead,
        bool isMounted,
        bool isCasting)
    {
        // Only the local player steps, and only while walking, alive, unmounted and not casting.
        if (!isLocalPlayer || !isWalking || isDead || isMounted || isCasting) return false;
        if (!IsEnabled) return false;
        // Also silent when world effects are muted or at zero, since the step gain is derived from
        // that bus.
        if (GameAudio.IsBusMuted(AudioBus.SfxWorld) || GameAudio.GetBusVolume(AudioBus.SfxWorld) <= 0f) return false;

        // At most two footsteps sound at once.
        if (GameAudio.PlayingCountOnBus(AudioBus.SfxFootsteps) >= MaxVoices) return false;

        GroundSurfaceType surface = GroundSurface.At(worldPosition);
        // Surfaces that cannot be classified play nothing.
        if (surface == GroundSurfaceType.Unknown) return false;

        // Every surface shares the same gain; pitch varies slightly per step.
        string sound = GroundSurface.SoundId(surface);
        // For example, a world effects volume of 0.8 gives 0.8 × 0.251 ≈ 0.20.
        float gain = GameAudio.GetBusVolume(AudioBus.SfxWorld) * UnderEffectsGain;
        // Pitch falls between 0.94 and 1.06.
        float pitch = 1f + Random.Range(-PitchJitter, PitchJitter);
        return GameAudio.Play(sound, worldPosition, true, gain, pitch);
    }
}
