/*
 * Holds the first menu entry on the news. Pass succeeds once Ready sees the gate already passed,
 * no menu background in use, or CanReadNews returning true. Reset clears the gate at startup and
 * whenever FrontDoorNews accepts new text.
 */
using System;
using UnityEngine;

/// Holds the initial menu entry until the news can be read.
public static class FrontDoorStartGate
{
    public static bool Passed { get; private set; }
    public static Func<bool> CanReadNews;
    public static bool HoldsEntry() { return !Passed && FrontDoorController.UsesMenuBackground; }

    public static bool Ready()
    {
        return Passed || !FrontDoorController.UsesMenuBackground || (CanReadNews != null && CanReadNews());
    }

    public static bool Pass()
    {
        if (!Ready()) return false;
        Passed = true;
        return true;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    public static void Reset()
    {
        Passed = false;
    }
}
