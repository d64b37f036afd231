// Part of the UI Toolkit stand-in (UnityEngine.UIElements): sends an event along the element path,
// root to target (trickle-down), at the target, and target to root (bubble-up), then runs default actions.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Sends an event down a parent path fixed before any callback runs, then to the target, then
    /// back up; default actions still run after propagation stops, unless the default is prevented.
    /// </summary>
    internal static class EventDispatch
    {
        public static void Send(EventBase evt, CallbackEventHandler target)
        {
            if (evt == null || target == null) return;
            evt.target = target;
            var path = new List<VisualElement>();
            if (target is VisualElement element)
                for (var p = element.hierarchy.parent; p != null; p = p.hierarchy.parent)
                    path.Add(p);
            if (evt.tricklesDown)
                for (int i = path.Count - 1; i >= 0 && !evt.isPropagationStopped; i--)
                    path[i].Invoke(evt, PropagationPhase.TrickleDown);
            if (!evt.isPropagationStopped)
                target.Invoke(evt, PropagationPhase.AtTarget);
            if (evt.bubbles)
                for (int i = 0; i < path.Count && !evt.isPropagationStopped; i++)
                    path[i].Invoke(evt, PropagationPhase.BubbleUp);
            if (!evt.isDefaultPrevented)
            {
                evt.currentTarget = target;
                evt.propagationPhase = PropagationPhase.DefaultActionAtTarget;
                target.RunDefaultActions(evt, true);
                evt.propagationPhase = PropagationPhase.DefaultAction;
                target.RunDefaultActions(evt, false);
            }
            evt.currentTarget = null;
            evt.propagationPhase = PropagationPhase.None;
        }
    }
}
