// Stand-in for UnityEngine.MonoBehaviour: a script component; the engine sends it its lifecycle messages.
using System;
using System.Collections;
using System.Threading;
using StandIn;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Started, m_EnabledState;
        internal long m_Seq;
        CancellationTokenSource m_DestroyCancellation;

        public CancellationToken destroyCancellationToken
        {
            get
            {
                m_DestroyCancellation ??= new CancellationTokenSource();
                if (m_Destroyed) m_DestroyCancellation.Cancel();
                return m_DestroyCancellation.Token;
            }
        }

        internal override void OnDestroyedByEngine()
        {
            base.OnDestroyedByEngine();
            m_DestroyCancellation?.Cancel();
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Scheduler.StartCoroutine(this, routine);
        }

        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);

        public Coroutine StartCoroutine(string methodName, object value)
        {
            var method = Messages.FindMethod(GetType(), methodName, value);
            if (method == null)
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            var routine = (IEnumerator)method.Invoke(this, method.GetParameters().Length == 0 ? null : new[] { value });
            var co = StartCoroutine(routine);
            if (co != null) co.m_MethodName = methodName;
            return co;
        }

        public void StopCoroutine(IEnumerator routine) => Scheduler.StopCoroutines(this, c => c.m_Routine == routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) Scheduler.StopCoroutines(this, c => c == routine);
        }

        public void StopCoroutine(string methodName) => Scheduler.StopCoroutines(this, c => c.m_MethodName == methodName);

        public void StopAllCoroutines() => Scheduler.StopCoroutines(this, c => true);

        public void Invoke(string methodName, float time) => Scheduler.AddInvoke(this, methodName, time, -1f);

        public void InvokeRepeating(string methodName, float time, float repeatRate) => Scheduler.AddInvoke(this, methodName, time, repeatRate);

        public void CancelInvoke() => Scheduler.CancelInvoke(this, null);

        public void CancelInvoke(string methodName) => Scheduler.CancelInvoke(this, methodName);

        public bool IsInvoking() => Scheduler.IsInvoking(this, null);

        public bool IsInvoking(string methodName) => Scheduler.IsInvoking(this, methodName);

        public static void print(object message) => Debug.Log(message);
    }
}
