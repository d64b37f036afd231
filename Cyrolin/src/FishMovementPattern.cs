/// <summary>
/// How a hooked fish moves; the server sends it as an int. The minigame folds these into its own FishBehaviorType.
/// </summary>
public enum FishMovementPattern
{
    Smooth,
    Sinker,
    Floater,
    Dart,
    Mixed,
    Dash,
    Jitter,
    SlowSine,
}
