// Stand-in for Unity's UnityEngine.Events (UnityAction, UnityEvent; persistent calls are what the scene file wires, runtime listeners what code adds).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase
    {
        // Calls set up like the scene file's inspector wiring (Unity: UnityEventTools.AddPersistentListener, editor only).
        protected readonly List<UnityAction> m_PersistentCalls = new List<UnityAction>();
        // Calls added at run time with AddListener. Kept outside the event's fields: Instantiate copies the fields (the persistent calls),
        // and in Unity a copy does not get the runtime listeners.
        static readonly ConditionalWeakTable<UnityEventBase, List<UnityAction>> s_RuntimeCalls = new ConditionalWeakTable<UnityEventBase, List<UnityAction>>();

        protected List<UnityAction> m_RuntimeCalls
        {
            get { return s_RuntimeCalls.GetValue(this, e => new List<UnityAction>()); }
        }

        public int GetPersistentEventCount()
        {
            return m_PersistentCalls.Count;
        }

        public Object GetPersistentTarget(int index)
        {
            if (index < 0 || index >= m_PersistentCalls.Count)
                return null;
            return m_PersistentCalls[index].Target as Object;
        }

        // Removes the runtime listeners only; persistent calls stay, as in Unity.
        public void RemoveAllListeners()
        {
            m_RuntimeCalls.Clear();
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call)
        {
            m_RuntimeCalls.Add(call);
        }

        // Stand-in for the editor's UnityEventTools.AddPersistentListener: the start uses it to wire what the scene file wires.
        public void AddPersistentListener(UnityAction call)
        {
            m_PersistentCalls.Add(call);
        }

        // Persistent calls first, then runtime listeners; the list is taken before calling, so listeners added meanwhile wait for the next Invoke.
        public void Invoke()
        {
            List<UnityAction> calls = new List<UnityAction>(m_PersistentCalls);
            calls.AddRange(m_RuntimeCalls);
            foreach (UnityAction call in calls)
                call();
        }
    }

    // The argument is not handed on: the scene wires argument-less calls (the start: AddPersistentListener).
    public class UnityEvent<T0> : UnityEvent
    {
        public void Invoke(T0 arg0)
        {
            Invoke();
        }
    }
}
