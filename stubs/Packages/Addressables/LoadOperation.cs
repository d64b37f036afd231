// Part of the Addressables stand-in (not an outside API): a load that runs at the start of the next frame, as the
// real loads finish later than the call; then its handle's Completed callbacks run.
using System;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    internal sealed class LoadOperation<T>
    {
        readonly Func<T> m_Load;
        readonly string m_Failure;
        internal AsyncOperationStatus Status;
        internal T Result;
        internal Exception Exception;
        internal bool Released;
        internal Action<AsyncOperationHandle<T>> Completed;

        // A null result of the load fails the operation with the given message.
        internal LoadOperation(Func<T> load, string failure)
        {
            m_Load = load;
            m_Failure = failure;
            StandIn.Later.Run(Run);
        }

        void Run()
        {
            if (Released) return;
            Result = m_Load();
            Status = Result != null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
            if (Result == null) Exception = new Exception(m_Failure);
            Completed?.Invoke(new AsyncOperationHandle<T>(this));
        }
    }
}
