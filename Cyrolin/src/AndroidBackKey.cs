using System;
using UnityEngine;

/// <summary>
/// On focus or resume, makes sure the Android back button does not leave the app.
/// </summary>
public static class AndroidBackKey
{
    public static void OnFocusOrResume(bool active)
    {
        if (active)
            Applier();
    }

    static void ApplyNative()
    {
        // Writing true then false forces the setting to be written again, even when it already
        // reads false.
        Input.backButtonLeavesApp = true;
        Input.backButtonLeavesApp = false;
    }

    public static Action Applier = ApplyNative;
}
