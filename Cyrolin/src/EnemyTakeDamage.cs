/*
 * Has each client destroy this networked object after a delay, on a server-invoked Mirror call.
 */
using System;
using UnityEngine;
using Mirror;
using Assets.SimpleLocalization;

public class EnemyTakeDamage : NetworkBehaviour
{
    [ClientRpc]
    void RpcDestroyIt(float time)
    {
        try
        {
            // Unity waits time seconds before destroying the object; zero destroys it at the end
            // of the current frame.
            Destroy(this.gameObject, time);
        }
        catch (Exception)
        {
        }
    }
}
