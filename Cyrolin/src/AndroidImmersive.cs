/*
 * Whenever the app gains focus or resumes, runs the replaceable Applier action.
 */
using System;
using UnityEngine;

public static class AndroidImmersive
{
    public static void OnFocusOrResume(bool active)
    {
        if (active)
            Applier();
    }

    static void ApplyNative()
    {
    }

    public static Action Applier = ApplyNative;
}
