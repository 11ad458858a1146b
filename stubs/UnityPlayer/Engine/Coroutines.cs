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
        internal enum Wait { None, NextFrame, Seconds, EndOfFrame, Operation, Coroutine }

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

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSecondsRealtime(float time) { m_Seconds = time; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    // Base of the operations a coroutine can wait on (UnityWebRequestAsyncOperation): the scheduler
    // resumes the coroutine once isDone is true.
    public abstract class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone => false;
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
