// Part of the stand-ins (not an outside API): runs an action once, at the start of the next frame, for answers that
// come later than the call that asked for them.
using System;

namespace StandIn
{
    internal static class Later
    {
        internal static void Run(Action action)
        {
            Action run = null;
            run = () =>
            {
                Loop.EarlyUpdate -= run;
                action();
            };
            Loop.EarlyUpdate += run;
        }
    }
}
