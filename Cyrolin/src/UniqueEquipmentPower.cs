/*
 * Lists unique equipment powers by fixed number; None, value 0, means no power.
 */
using Mirror;
using UnityEngine;

public enum UniqueEquipmentPower
{
    None = 0,
    WatchersGloves = 1,
    ShelterBoots = 2,
    ClearMindHelmet = 3,
    PursuersGloves = 4,
    DefendersBoots = 5,
    SteadfastHelmet = 6,
}
