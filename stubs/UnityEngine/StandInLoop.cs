// Stand-in for the Unity engine: StandInLoop is the stand-in's frame driver for the host. Each Frame advances
// Time, calls Start once, FixedUpdate at each fixed step the frame passes, then Update, LateUpdate and OnGUI on
// every active, enabled MonoBehaviour (GUI records what OnGUI shows), and steps the coroutines (after Update), as
// the engine does.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class StandInLoop
    {
        // One frame at a time, even when tests run frames on several threads.
        internal static readonly object s_gate = new object();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static double s_fixedTime;
        static readonly List<KeyValuePair<double, Object>> s_destroyLater = new List<KeyValuePair<double, Object>>();

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void Frame(float deltaTime)
        {
            lock (s_gate) RunFrame(deltaTime);
        }

        static void RunFrame(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.unscaledTimeAsDouble += deltaTime;
            Time.realtimeSinceStartupAsDouble += deltaTime;
            Time.timeAsDouble += Time.deltaTime;

            List<MonoBehaviour> live = Running();
            foreach (MonoBehaviour b in live)
            {
                if (b.m_started || !b.isActiveAndEnabled) continue;
                b.m_started = true;
                if (b.Call("Start") is System.Collections.IEnumerator routine) b.StartCoroutine(routine);
            }
            // The fixed clock catches up in steps of fixedDeltaTime (deltaTime is the step meanwhile).
            while (s_fixedTime + Time.fixedDeltaTime <= Time.timeAsDouble + 1e-6)
            {
                Time.fixedTime = (float)(s_fixedTime += Time.fixedDeltaTime);
                Time.deltaTime = Time.fixedDeltaTime;
                Send(live, "FixedUpdate");
            }
            Time.deltaTime = deltaTime * Time.timeScale;
            Send(live, "Update");
            StepCoroutines();
            Send(live, "LateUpdate");
            GUI.BeginFrame();
            Send(live, "OnGUI");
            GUI.EndFrame();

            for (int i = s_destroyLater.Count - 1; i >= 0; i--)
            {
                if (s_destroyLater[i].Key > Time.timeAsDouble) continue;
                Object o = s_destroyLater[i].Value;
                s_destroyLater.RemoveAt(i);
                Object.DestroyImmediate(o);
            }
            Input.EndFrame();
        }

        static List<MonoBehaviour> Running()
        {
            var live = new List<MonoBehaviour>();
            foreach (Object o in Object.Snapshot())
                if (o is MonoBehaviour b && b.isActiveAndEnabled) live.Add(b);
            return live;
        }

        static void Send(List<MonoBehaviour> live, string message)
        {
            foreach (MonoBehaviour b in live)
                if (b.m_started && b.isActiveAndEnabled) b.Call(message);
        }

        static void StepCoroutines()
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_done) continue;
                if (co.m_owner == null || !co.m_owner.gameObject.activeInHierarchy)
                {
                    co.m_done = true;
                    continue;
                }
                if (co.Ready()) co.Step();
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }

        internal static void DestroyLater(Object obj, float seconds)
        {
            lock (s_gate) s_destroyLater.Add(new KeyValuePair<double, Object>(Time.timeAsDouble + seconds, obj));
        }
    }
}
