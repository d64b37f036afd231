// Stand-in for TextMeshPro's TMPro.FastAction: a list of callbacks, each added at most once.
using System;
using System.Collections.Generic;

namespace TMPro
{
    public class FastAction<A>
    {
        readonly List<Action<A>> m_Delegates = new List<Action<A>>();

        public void Add(Action<A> rhs)
        {
            if (!m_Delegates.Contains(rhs)) m_Delegates.Add(rhs);
        }

        public void Remove(Action<A> rhs) => m_Delegates.Remove(rhs);

        public void Call(A a)
        {
            foreach (var action in m_Delegates.ToArray()) action(a);
        }
    }
}
