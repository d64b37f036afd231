// Stand-in for UnityEngine.Awaitable: something an async method awaits; it completes on a later frame.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Completion is polled once per frame through Scheduler, from the frame after creation. Unlike
    /// Unity's pooled Awaitable, each instance stays as it is after completion, so awaiting it
    /// again just returns at once or rethrows its error.
    /// </summary>
    public class Awaitable
    {
        Action m_Continuation;
        bool m_Done;
        Exception m_Error;

        Awaitable() { }

        // Completes on the frame loop once ready() says so (checked from the next frame on).
        static Awaitable When(Func<bool> ready, CancellationToken cancellationToken)
        {
            var a = new Awaitable();
            int frame = Time.frameCount;
            Scheduler.AddPoll(() =>
            {
                if (cancellationToken.IsCancellationRequested) a.Complete(new OperationCanceledException(cancellationToken));
                else if (Time.frameCount > frame && ready()) a.Complete(null);
                else return false;
                return true;
            });
            return a;
        }

        public static Awaitable NextFrameAsync(CancellationToken cancellationToken = default) => When(() => true, cancellationToken);

        public static Awaitable WaitForSecondsAsync(float seconds, CancellationToken cancellationToken = default)
        {
            double until = Time.timeAsDouble + seconds;
            return When(() => Time.timeAsDouble >= until, cancellationToken);
        }

        void Complete(Exception error)
        {
            m_Error = error;
            m_Done = true;
            Action c = m_Continuation;
            m_Continuation = null;
            c?.Invoke();
        }

        public bool IsCompleted => m_Done;

        public void Cancel() => Complete(new OperationCanceledException());

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : INotifyCompletion
        {
            readonly Awaitable m_Awaitable;

            internal Awaiter(Awaitable awaitable) => m_Awaitable = awaitable;

            public bool IsCompleted => m_Awaitable.m_Done;

            public void OnCompleted(Action continuation)
            {
                if (m_Awaitable.m_Done) continuation();
                else m_Awaitable.m_Continuation += continuation;
            }

            public void GetResult()
            {
                if (m_Awaitable.m_Error != null) throw m_Awaitable.m_Error;
            }
        }
    }
}
