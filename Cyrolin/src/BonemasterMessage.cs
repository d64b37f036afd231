using UnityEngine;

/// <summary>
/// One message shape for every encounter event. Which fields carry meaning depends on kind.
/// </summary>
public struct BonemasterMessage : Mirror.NetworkMessage
{
    // Message kinds.
    public const byte WAVE           = 1;
    public const byte SHACKLE_ON     = 2;
    public const byte SHACKLE_OFF    = 3;
    public const byte LIGHT_START    = 4;
    public const byte LIGHT_STATE    = 5;
    public const byte LIGHT_END      = 6;
    public const byte SHIELD_ON      = 7;
    public const byte SHIELD_OFF     = 8;
    public const byte COMET_ON       = 9;
    public const byte COMET_LAND     = 10;
    public const byte COMET_OFF      = 11;
    public const byte BLESS          = 12;
    public const byte BLESS_BLOCK    = 13;

    // Plate flags.
    public const byte PLATE_TRUE     = 1 << 0;
    public const byte PLATE_HELD     = 1 << 1;
    public const byte PLATE_COMPLETE = 1 << 2;
    public const byte PLATE_REVEALED = 1 << 3;

    // Option state flags.
    public const byte OPTION_LATE    = 1 << 1;
    public const byte OPTION_SUCCESS = 1 << 2;
    public const byte OPTION_BROKEN  = 1 << 3;
    public const byte OPTION_ENRAGED = 1 << 4;

    public const float COMET_FLIGHT_SECONDS = 1.2f;
    public const float COMET_ARC_HEIGHT = 1.6f;
    public const int FILL_STEPS = 10;

    public uint caster;           // monster netId
    public byte kind;
    public Vector2 origin;        // comet muzzle
    public Vector2[] points;
    public byte[] flags;
    public byte[] fill;
    public uint a;
    public uint b;
    public float startIn;
    public float landIn;          // comet: seconds until the damage pulse is due
    public float endIn;
    public float radius;          // comet warning/damage radius
    public float growth;          // comet growth rate; capped at the maximum radius
    public float cap;             // comet maximum radius
    public byte step;
    public byte options;

    // Common expanding-ring geometry for the live warning and its damage repetition.
    public static float CometRadius(float start, float growth, float cap, float elapsed)
    {
        // Elapsed time below zero counts as zero, so the ring holds its start radius until the
        // event begins. Example: start 1.5, growth 0.5, cap 3 gives 2.5 at two seconds and 3 from
        // three seconds on. A start above cap still returns cap.
        return Mathf.Min(cap, start + growth * Mathf.Max(0f, elapsed));
    }
}
