// Stand-in for UnityEngine.Coroutine: a running coroutine, stepped once a frame by the engine.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { NextFrame, Time, EndOfFrame, Object }

        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Routine;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal string m_MethodName;
        internal bool m_Done;
        internal int m_Frame;
        internal Wait m_Wait;
        internal double m_ResumeAt;
        internal object m_WaitObject;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routine = routine;
            m_Stack.Push(routine);
        }

        internal void Finish()
        {
            m_Done = true;
            m_Stack.Clear();
        }
    }
}
