// Part of the stand-ins (not an outside API): the hooks by which the stand-in packages join the
// engine stand-in's frame loop. The engine stand-in raises them each frame, in this order:
// EarlyUpdate, then the scripts' FixedUpdate/Update/coroutines/LateUpdate, then PostLateUpdate.
using System;

namespace StandIn
{
    public static class Loop
    {
        /// <summary>Start of a frame, before any script runs (network receive).</summary>
        public static event Action EarlyUpdate;

        /// <summary>End of a frame, after LateUpdate (UI scheduler, network send).</summary>
        public static event Action PostLateUpdate;

        public static void RaiseEarlyUpdate() => Raise(EarlyUpdate);

        public static void RaisePostLateUpdate() => Raise(PostLateUpdate);

        // One failing handler is logged and does not stop the others.
        static void Raise(Action hooks)
        {
            if (hooks == null) return;
            foreach (Action a in hooks.GetInvocationList())
            {
                try
                {
                    a();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }
        }
    }
}
