// Stand-in for Unity's coroutine and yield types and the RuntimeInitializeOnLoadMethod attribute:
// the scheduler that runs them is PlayerHost.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { None, NextFrame, Seconds, EndOfFrame, Custom, Operation, Coroutine }

        internal readonly MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal readonly List<Coroutine> m_Waiters = new List<Coroutine>();
        internal bool m_Done;
        internal Wait m_Wait;
        internal int m_WaitFrame;
        internal float m_ResumeTime;
        internal object m_WaitOn;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Stack.Push(routine);
        }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float m_Time;
        float m_WaitUntil = -1f;

        public WaitForSecondsRealtime(float time) { m_Time = time; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f) m_WaitUntil = Time.realtimeSinceStartup + m_Time;
                bool wait = Time.realtimeSinceStartup < m_WaitUntil;
                if (!wait) m_WaitUntil = -1f;
                return wait;
            }
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    // Base of the operations a coroutine can wait on (UnityWebRequestAsyncOperation): the scheduler
    // resumes the coroutine once isDone is true.
    public abstract class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone => false;
        public virtual float progress => 0f;
    }

    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { }
    }
}
