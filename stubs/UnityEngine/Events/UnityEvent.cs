// Stand-in for UnityEngine.Events.UnityEvent: a list of listeners called by Invoke.
namespace UnityEngine.Events
{
    public class UnityEvent
    {
        UnityAction m_Calls;

        public void AddListener(UnityAction call) => m_Calls += call;

        public void RemoveListener(UnityAction call) => m_Calls -= call;

        public void Invoke() => m_Calls?.Invoke();
    }
}
