// Part of the stand-ins (not an outside API): the engine's synchronization context. Work posted to it
// (the rest of an async method after an await, main-thread log events) runs on the frame loop, after Update.
using System.Collections.Concurrent;
using System.Threading;

namespace StandIn
{
    internal sealed class MainThread : SynchronizationContext
    {
        internal static readonly MainThread Context = new MainThread();
        static int s_ThreadId = -1;

        readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> m_Queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

        internal static bool IsCurrent => s_ThreadId == -1 || Thread.CurrentThread.ManagedThreadId == s_ThreadId;

        // The thread that runs the frames becomes the main thread.
        internal static void Enter()
        {
            s_ThreadId = Thread.CurrentThread.ManagedThreadId;
            if (Current != Context) SetSynchronizationContext(Context);
        }

        public override void Post(SendOrPostCallback d, object state) => m_Queue.Enqueue((d, state));

        public override SynchronizationContext CreateCopy() => this;

        // Runs what was posted before this call; later posts wait for the next frame.
        internal void Run()
        {
            for (int n = m_Queue.Count; n > 0 && m_Queue.TryDequeue(out var item); n--)
            {
                try
                {
                    item.callback(item.state);
                }
                catch (System.Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }
        }
    }
}
