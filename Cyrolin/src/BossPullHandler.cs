/*
 * Routes BossFightMessage traffic from the Mirror client. Kind 7 with exactly one point teleports
 * the local player there through its NetworkTransformReliable and plays the grab effect; other
 * kinds go to OtherMessage subscribers. Reset clears subscribers at subsystem registration, and
 * ReplaceHandler keeps a single handler.
 */
using System;
using UnityEngine;
using Mirror;

public static class BossPullHandler
{
    const string GrabEffect = "bx_dalgak_chain_grab";

    public static event Action<BossFightMessage> OtherMessage;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Reset() => OtherMessage = null;

    internal static void RegisterHandler()
    {
        NetworkClient.ReplaceHandler<BossFightMessage>(Receive);
    }

    public static void Receive(BossFightMessage message)
    {
        if (message.kind != 7)
        {
            OtherMessage?.Invoke(message);
            return;
        }

        var local = NetworkClient.localPlayer;
        if (local == null || message.points == null || message.points.Length != 1 || !local.TryGetComponent(out NetworkTransformReliable mover)) return;
        mover.CmdTeleport(message.points[0]);
        VfxHits.Play(GrabEffect, local.transform, true);
    }
}
