/*
 * Byte-sized codes for effect moments and hit outcomes, plus a Mirror message saying whether the
 * volcano gate is open.
 */
using Mirror;
using UnityEngine;

public enum VfxMoment : byte
{
    TeleportArrival = 0,
    MapWarp = 1,
    Respawn = 2,
    Revive = 3,
    PvpKill = 4,
    PetSummon = 5,
    HealthPotion = 6,
    ManaPotion = 7,
}

public enum VfxHitOutcome : byte
{
    Hit = 0,
    Crit = 1,
    Block = 2,
    Miss = 3,
}

public struct VolcanoGateMessage : NetworkMessage
{
    public bool open;
}
