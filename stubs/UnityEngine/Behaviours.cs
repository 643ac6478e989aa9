// Stand-in for the Unity engine: MonoBehaviour and coroutines (yield null = next frame, yield a WWW = until it is done).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        readonly IEnumerator m_Routine;
        internal bool m_Done;
        internal int m_LastFrame;

        internal Coroutine(IEnumerator routine) { m_Routine = routine; }

        // Runs the routine up to its next yield unless what it waits for is not ready; false once it has finished.
        internal bool Step()
        {
            if (m_Done) return false;
            object wait = m_Routine.Current;
            if (m_LastFrame == Engine.FrameCount || (wait is WWW w && !w.isDone) || (wait is Coroutine c && !c.m_Done)) return true;
            m_LastFrame = Engine.FrameCount;
            try { m_Done = !m_Routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); m_Done = true; }
            return !m_Done;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal List<Coroutine> m_Coroutines = new List<Coroutine>();
        [NonSerialized] internal bool m_Awoken, m_Started;

        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(routine) { m_LastFrame = -1 };
            if (c.Step()) m_Coroutines.Add(c);
            return c;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in m_Coroutines) c.m_Done = true;
            m_Coroutines.Clear();
        }
    }
}
