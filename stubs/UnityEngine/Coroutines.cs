// Stand-in for Unity's coroutines and yield instructions (Coroutine, YieldInstruction, CustomYieldInstruction, WaitForSeconds, WaitForEndOfFrame, WaitUntil).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    // A yield that keeps the coroutine waiting while keepWaiting is true (checked once per frame).
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;

        public WaitUntil(Func<bool> predicate)
        {
            m_Predicate = predicate;
        }

        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        enum Wait { None, NextFrame, Seconds, EndOfFrame, Custom, Routine }

        // Running coroutines in start order.
        internal static readonly List<Coroutine> s_Running = new List<Coroutine>();

        readonly MonoBehaviour m_Owner;
        readonly IEnumerator m_Routine;
        readonly string m_MethodName;
        internal bool m_Done;
        Wait m_Wait;
        int m_YieldFrame;
        float m_Until;
        CustomYieldInstruction m_Custom;
        Coroutine m_WaitingOn;

        Coroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            m_Owner = owner;
            m_Routine = routine;
            m_MethodName = methodName;
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy)
            {
                // This message goes straight to standard error. Unity logs it as an error through
                // its own logger, so it also reaches whatever receives Unity's log messages. Both
                // return null in this case.
                Console.Error.WriteLine("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(owner, routine, methodName);
            s_Running.Add(co);
            co.Step();
            return co;
        }

        internal static void Stop(MonoBehaviour owner, string methodName)
        {
            foreach (Coroutine co in s_Running.ToArray())
                if (co.m_Owner == (object)owner && co.m_MethodName == methodName) co.Finish(false);
        }

        internal static void StopAll(Component owner)
        {
            foreach (Coroutine co in s_Running.ToArray())
                if (co.m_Owner == (object)owner) co.Finish(false);
        }

        // Resumes the coroutines whose wait is over: endOfFrame false = after Update, true = after rendering.
        internal static void RunPhase(bool endOfFrame)
        {
            foreach (Coroutine co in s_Running.ToArray())
            {
                if (co.m_Done) continue;
                if (!co.m_Owner.IsAlive)
                {
                    co.Finish(false);
                    continue;
                }
                if (co.Ready(endOfFrame)) co.Step();
            }
        }

        bool Ready(bool endOfFrame)
        {
            int frame = Time.frameCount;
            if (endOfFrame) return m_Wait == Wait.EndOfFrame && frame >= m_YieldFrame;
            switch (m_Wait)
            {
                case Wait.NextFrame: return frame > m_YieldFrame;
                case Wait.Seconds: return frame > m_YieldFrame && Time.time >= m_Until;
                case Wait.Custom:
                    if (frame <= m_YieldFrame) return false;
                    try
                    {
                        return !m_Custom.keepWaiting;
                    }
                    catch (Exception e)
                    {
                        UnityHost.LogException(e, m_Owner, m_MethodName);
                        Finish(false);
                        return false;
                    }
                default: return false;
            }
        }

        void Step()
        {
            while (!m_Done)
            {
                m_Wait = Wait.None;
                bool more;
                try
                {
                    more = m_Routine.MoveNext();
                }
                catch (Exception e)
                {
                    UnityHost.LogException(e, m_Owner, m_MethodName);
                    more = false;
                }
                if (m_Done) return;
                if (!more)
                {
                    Finish(true);
                    return;
                }
                object y = m_Routine.Current;
                m_YieldFrame = Time.frameCount;
                if (y is WaitForSeconds ws)
                {
                    m_Wait = Wait.Seconds;
                    m_Until = Time.time + ws.m_Seconds;
                    return;
                }
                if (y is WaitForEndOfFrame)
                {
                    m_Wait = Wait.EndOfFrame;
                    if (!UnityHost.InFrame || UnityHost.InEndOfFrame) m_YieldFrame++;
                    return;
                }
                if (y is CustomYieldInstruction cy)
                {
                    if (!cy.keepWaiting) continue;
                    m_Wait = Wait.Custom;
                    m_Custom = cy;
                    return;
                }
                if (y is Coroutine other)
                {
                    if (other.m_Done) continue;
                    m_Wait = Wait.Routine;
                    m_WaitingOn = other;
                    return;
                }
                if (y is IEnumerator nested)
                {
                    Coroutine child = Start(m_Owner, nested, null);
                    if (child == null || child.m_Done) continue;
                    m_Wait = Wait.Routine;
                    m_WaitingOn = child;
                    return;
                }
                m_Wait = Wait.NextFrame;
                return;
            }
        }

        void Finish(bool resumeWaiters)
        {
            m_Done = true;
            s_Running.Remove(this);
            foreach (Coroutine co in s_Running.ToArray())
            {
                if (co.m_Wait != Wait.Routine || co.m_WaitingOn != this) continue;
                co.m_WaitingOn = null;
                if (resumeWaiters) co.Step();
                else co.m_Wait = Wait.None;
            }
        }
    }
}
