// Stand-in for Firebase's Firebase.Extensions.TaskExtension: runs a task's continuation on the main thread, at the
// start of the frame after the task ends.
using System;
using System.Threading.Tasks;

namespace Firebase.Extensions
{
    public static class TaskExtension
    {
        public static Task ContinueWithOnMainThread<T>(this Task<T> task, Action<Task<T>> continuation)
        {
            var done = new TaskCompletionSource<bool>();
            task.ContinueWith(t => StandIn.Later.Run(() =>
            {
                try
                {
                    continuation(t);
                    done.SetResult(true);
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            }), TaskContinuationOptions.ExecuteSynchronously);
            return done.Task;
        }
    }
}
