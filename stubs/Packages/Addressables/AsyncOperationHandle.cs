// Stand-in for Addressables' UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<T>: the handle of a
// load, valid until it is released.
using System;
using UnityEngine.AddressableAssets;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        readonly LoadOperation<TObject> m_Operation;

        internal AsyncOperationHandle(LoadOperation<TObject> operation) => m_Operation = operation;

        internal LoadOperation<TObject> Operation => m_Operation;

        public AsyncOperationStatus Status => m_Operation.Status;

        public TObject Result => m_Operation.Result;

        public Exception OperationException => m_Operation.Exception;

        public bool IsValid() => m_Operation != null && !m_Operation.Released;

        // A callback added after the load finished runs at once.
        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add
            {
                if (m_Operation.Status != AsyncOperationStatus.None) value(this);
                else m_Operation.Completed += value;
            }
            remove => m_Operation.Completed -= value;
        }
    }
}
