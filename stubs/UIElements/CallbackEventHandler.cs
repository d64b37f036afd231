// Stand-in for UI Toolkit's UnityEngine.UIElements.CallbackEventHandler: keeps the registered event callbacks
// and runs them when an event goes through (trickle-down, at target, bubble-up).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public abstract class CallbackEventHandler : IEventHandler
    {
        sealed class Registration
        {
            public Type type;
            public Delegate callback;
            public TrickleDown phase;
            public Action<EventBase> invoke;
        }

        List<Registration> registrations;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            Add(typeof(TEventType), callback, useTrickleDown, e => callback((TEventType)e));
        }

        public void RegisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TUserArgsType userArgs,
            TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            Add(typeof(TEventType), callback, useTrickleDown, e => callback((TEventType)e, userArgs));
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            Unregister(typeof(TEventType), callback, useTrickleDown);
        }

        public void UnregisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback,
            TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            Unregister(typeof(TEventType), callback, useTrickleDown);
        }

        static bool Same(Registration r, Type type, Delegate callback, TrickleDown phase) =>
            r.type == type && Equals(r.callback, callback) && r.phase == phase;

        void Unregister(Type type, Delegate callback, TrickleDown phase) => registrations?.RemoveAll(r => Same(r, type, callback, phase));

        void Add(Type type, Delegate callback, TrickleDown phase, Action<EventBase> invoke)
        {
            registrations ??= new List<Registration>();
            // A second registration with the same type, callback and phase is dropped, so with the
            // userArgs overload the first userArgs stay; Unity's registry instead replaces the
            // stored userArgs.
            if (registrations.Exists(r => Same(r, type, callback, phase)))
                return;
            registrations.Add(new Registration { type = type, callback = callback, phase = phase, invoke = invoke });
        }

        // Runs the callbacks of one phase for this handler.
        internal void Invoke(EventBase evt, PropagationPhase phase)
        {
            if (registrations == null) return;
            evt.currentTarget = this;
            evt.propagationPhase = phase;
            foreach (var r in registrations.ToArray())
            {
                if (r.type != evt.GetType()) continue;
                if (phase == PropagationPhase.TrickleDown && r.phase != TrickleDown.TrickleDown) continue;
                if (phase == PropagationPhase.BubbleUp && r.phase != TrickleDown.NoTrickleDown) continue;
                if (!registrations.Contains(r)) continue;
                try { r.invoke(evt); }
                catch (Exception ex) { Debug.LogException(ex); }
                if (evt.isImmediatePropagationStopped) return;
            }
        }

        public virtual void SendEvent(EventBase e) => EventDispatch.Send(e, this);

        protected virtual void ExecuteDefaultActionAtTarget(EventBase evt) { }
        protected virtual void ExecuteDefaultAction(EventBase evt) { }

        internal void RunDefaultActions(EventBase evt, bool atTarget)
        {
            if (atTarget) ExecuteDefaultActionAtTarget(evt);
            else ExecuteDefaultAction(evt);
        }
    }
}
