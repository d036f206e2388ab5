// Stand-in for Unity's MonoBehaviour, coroutines and the yield instructions the scripts use.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started, m_onEnableCalled;
        internal List<Coroutine> m_coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_go == null || !m_go.activeInHierarchy || m_destroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            Host.StartCoroutine(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Stop();
            m_coroutines.Remove(routine);
        }
        public void StopAllCoroutines()
        {
            foreach (var c in m_coroutines.ToArray()) c.Stop();
            m_coroutines.Clear();
        }

        internal override void ResetLifecycle()
        {
            m_awoken = m_started = m_onEnableCalled = false;
            m_coroutines = new List<Coroutine>();
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float m_until;
        /// <summary>
        /// The deadline is counted on the frame clock, because realtimeSinceStartup here is
        /// unscaledTime, while Unity measures wall-clock time since startup.
        /// </summary>
        public WaitForSecondsRealtime(float time) { m_until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < m_until;
    }

    /// <summary>An operation that completes later; web requests and asynchronous loads derive from it.</summary>
    public class AsyncOperation : YieldInstruction
    {
        internal volatile bool m_done;
        public bool isDone => m_done;
        /// <summary>Marks the operation done, on the main thread.</summary>
        internal void Finish()
        {
            if (m_done) return;
            Host.Post(() => m_done = true);
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal float m_until;
        internal int m_lastFrame = -1;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner; m_stack.Push(routine);
        }

        internal void Stop() { m_done = true; m_stack.Clear(); }

        /// <summary>True when what the coroutine yielded is over and it may run on.</summary>
        internal bool Ready()
        {
            switch (m_wait)
            {
                case null: return m_lastFrame < Time.frameCount;
                case WaitForSeconds _: return Time.time >= m_until;
                case CustomYieldInstruction c: return !c.keepWaiting;
                case AsyncOperation op: return op.isDone;
                case Coroutine co: return co.m_done;
                case WaitForEndOfFrame _: return false;
                default: return m_lastFrame < Time.frameCount;
            }
        }

        /// <summary>Runs the coroutine to its next yield.</summary>
        internal void Step()
        {
            m_lastFrame = Time.frameCount;
            while (!m_done && m_stack.Count > 0)
            {
                var top = m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    break;
                }
                if (!moved) { if (!m_done) m_stack.Pop(); continue; }   // done: it stopped itself on the way
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { m_stack.Push(nested); continue; }
                m_wait = y;
                if (y is WaitForSeconds ws) m_until = Time.time + ws.m_Seconds;
                if (y is CustomYieldInstruction c && !c.keepWaiting) continue;
                if (y is AsyncOperation op && op.isDone) continue;
                if (y is Coroutine co && co.m_done) continue;
                return;
            }
            m_done = true;
            m_owner.m_coroutines.Remove(this);
        }
    }
}
