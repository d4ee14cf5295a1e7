// Stand-in for the Unity engine: coroutines and what they wait on (null = the next frame, WaitForSeconds,
// another Coroutine, or a nested IEnumerator run to its end first).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_routine;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        object m_waiting;
        int m_sinceFrame;
        double m_until;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_routine = routine;
            m_stack.Push(routine);
        }

        // Whether what it waits on has come: never within the frame it yielded in.
        internal bool Ready()
        {
            if (m_done || Time.frameCount <= m_sinceFrame) return false;
            switch (m_waiting)
            {
                case WaitForSeconds _: return Time.timeAsDouble >= m_until;
                case Coroutine c: return c.m_done;
                default: return true;
            }
        }

        // Runs the routine up to its next yield.
        internal void Step()
        {
            while (m_stack.Count > 0)
            {
                IEnumerator top = m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    m_done = true;
                    return;
                }
                if (!more)
                {
                    m_stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    m_stack.Push(nested);
                    continue;
                }
                m_waiting = y;
                m_sinceFrame = Time.frameCount;
                if (y is WaitForSeconds s) m_until = Time.timeAsDouble + s.m_seconds;
                return;
            }
            m_done = true;
        }
    }
}
