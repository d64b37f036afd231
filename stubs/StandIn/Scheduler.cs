// Part of the stand-ins (not an outside API): coroutines, Invoke timers, delayed Destroy and waiting
// operations, stepped by the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    internal static class Scheduler
    {
        sealed class Timer
        {
            public MonoBehaviour owner;
            public string method;
            public MethodInfo found;
            public double at;
            public float repeat;
        }

        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<Timer> s_Timers = new List<Timer>();
        static readonly List<(Object obj, double at)> s_Destroys = new List<(Object, double)>();
        static readonly List<Func<bool>> s_Polls = new List<Func<bool>>();

        /// <summary>
        /// This stub starts and steps the coroutine even when the owner's GameObject is inactive.
        /// Unity refuses to start a coroutine on an inactive object and logs an error instead.
        /// </summary>
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            s_Coroutines.Add(co);
            Step(co);
            return co;
        }

        // Runs the coroutine up to its next yield and records what it waits for. One started between frames (by
        // input) belongs to the next frame, so a yielded null waits for the frame after it.
        static void Step(Coroutine co)
        {
            co.m_Frame = Engine.InFrame ? Time.frameCount : Time.frameCount + 1;
            co.m_Wait = Coroutine.Wait.NextFrame;
            co.m_WaitObject = null;
            while (!co.m_Done)
            {
                IEnumerator top = co.m_Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, co.m_Owner);
                    co.Finish();
                    return;
                }
                if (co.m_Done) return;
                if (!more)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) co.Finish();
                    continue;
                }
                switch (top.Current)
                {
                    case null:
                        return;
                    case WaitForSeconds w:
                        co.m_Wait = Coroutine.Wait.Time;
                        co.m_ResumeAt = Time.timeAsDouble + w.m_Seconds;
                        return;
                    case WaitForEndOfFrame _:
                        co.m_Wait = Coroutine.Wait.EndOfFrame;
                        return;
                    case Coroutine other:
                        if (other.m_Done) continue;
                        co.m_Wait = Coroutine.Wait.Object;
                        co.m_WaitObject = other;
                        return;
                    case AsyncOperation op:
                        if (op.isDone) continue;
                        co.m_Wait = Coroutine.Wait.Object;
                        co.m_WaitObject = op;
                        return;
                    case IEnumerator nested:
                        co.m_Stack.Push(nested);
                        continue;
                    // Any other yield value, WaitForFixedUpdate among them, only waits for the
                    // next frame here. Unity resumes a WaitForFixedUpdate after the fixed-update
                    // step.
                    default:
                        return;
                }
            }
        }

        static bool Ready(Coroutine co)
        {
            switch (co.m_Wait)
            {
                case Coroutine.Wait.Time:
                    return Time.timeAsDouble >= co.m_ResumeAt;
                case Coroutine.Wait.Object:
                    return co.m_WaitObject is Coroutine c ? c.m_Done : ((AsyncOperation)co.m_WaitObject).isDone;
                default:
                    return true;
            }
        }

        // The coroutines of the frame (after Update), or those waiting for the end of the frame.
        internal static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                if (co.m_Done || (co.m_Wait == Coroutine.Wait.EndOfFrame) != endOfFrame) continue;
                if (!endOfFrame && co.m_Frame == Time.frameCount) continue;
                if (co.m_Owner.m_Destroyed)
                {
                    co.Finish();
                    continue;
                }
                if (Ready(co)) Step(co);
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        internal static void StopCoroutines(MonoBehaviour owner, Predicate<Coroutine> which)
        {
            foreach (Coroutine co in s_Coroutines)
                if (co.m_Owner == (object)owner && !co.m_Done && which(co)) co.Finish();
        }

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat)
        {
            MethodInfo found = Messages.FindMethod(owner.GetType(), method, null);
            if (found == null)
            {
                Debug.LogError("Trying to Invoke method: " + owner.GetType().Name + "." + method + " couldn't be called.");
                return;
            }
            s_Timers.Add(new Timer { owner = owner, method = method, found = found, at = Time.timeAsDouble + time, repeat = repeat });
        }

        internal static void CancelInvoke(MonoBehaviour owner, string method) =>
            s_Timers.RemoveAll(t => t.owner == (object)owner && (method == null || t.method == method));

        internal static bool IsInvoking(MonoBehaviour owner, string method) =>
            s_Timers.Exists(t => t.owner == (object)owner && (method == null || t.method == method));

        internal static void RunInvokes()
        {
            foreach (Timer t in s_Timers.ToArray())
            {
                if (t.owner.m_Destroyed)
                {
                    s_Timers.Remove(t);
                    continue;
                }
                if (Time.timeAsDouble < t.at || !t.owner.m_GameObject.activeInHierarchy) continue;
                if (t.repeat < 0f) s_Timers.Remove(t);
                else t.at += Math.Max(t.repeat, 0.0001f);
                Messages.Invoke(t.owner, t.found, t.found.GetParameters().Length == 0 ? null : new object[] { null });
            }
        }

        internal static void QueueDestroy(Object obj, float delay) =>
            s_Destroys.Add((obj, delay > 0f ? Time.timeAsDouble + delay : double.MinValue));

        internal static void RunDestroys()
        {
            foreach (var d in s_Destroys.ToArray())
            {
                if (d.at > Time.timeAsDouble) continue;
                s_Destroys.Remove(d);
                Scripts.DestroyNow(d.obj);
            }
        }

        // Work that finishes elsewhere (web requests, scene loads): polled at the start of each frame
        // until it returns true, so completion is seen on the frame loop.
        internal static void AddPoll(Func<bool> poll) => s_Polls.Add(poll);

        internal static void RunPolls()
        {
            foreach (Func<bool> poll in s_Polls.ToArray())
            {
                bool done;
                try
                {
                    done = poll();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    done = true;
                }
                if (done) s_Polls.Remove(poll);
            }
        }
    }
}
