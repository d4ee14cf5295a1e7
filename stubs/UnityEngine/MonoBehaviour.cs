// Stand-in for the Unity engine: MonoBehaviour, a script component; StandInLoop calls its Start, Update,
// LateUpdate and OnGUI each frame and steps its coroutines.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Not in Unity: StandInLoop sets this once it has called Start, so Start runs only once.
        /// </summary>
        [NonSerialized] internal bool m_started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            lock (StandInLoop.s_gate)
            {
                StandInLoop.s_coroutines.Add(co);
                co.Step();
            }
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.m_done = true;
        }

        public void StopCoroutine(IEnumerator routine)
        {
            lock (StandInLoop.s_gate)
                foreach (Coroutine co in StandInLoop.s_coroutines)
                    if (co.m_owner == this && co.m_routine == routine) co.m_done = true;
        }

        public void StopAllCoroutines()
        {
            lock (StandInLoop.s_gate)
                foreach (Coroutine co in StandInLoop.s_coroutines)
                    if (co.m_owner == this) co.m_done = true;
        }
    }
}
