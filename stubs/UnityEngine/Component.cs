// Stand-in for Unity's UnityEngine.Component, Behaviour and MonoBehaviour (engine API, no rendering).
using System;
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Component hands lookups and messages on to its GameObject. DestroyNow silently skips a
    /// Transform, where Unity logs an error when asked to destroy one.
    /// </summary>
    public class Component : Object
    {
        internal GameObject m_GameObject;
        internal bool m_AwakeDone;
        internal bool m_OnEnableDone;
        internal bool m_StartDone;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject.transform;

        public override string name
        {
            get => m_GameObject.name;
            set => m_GameObject.name = value;
        }

        internal virtual bool IsEnabled => true;

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();

        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);

        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();

        public void SendMessage(string methodName, SendMessageOptions options) => m_GameObject.SendMessage(methodName, null, options);

        public void SendMessage(string methodName, object value, SendMessageOptions options) => m_GameObject.SendMessage(methodName, value, options);

        internal void DestroyNow()
        {
            if (!IsAlive || this is Transform) return;
            UnityHost.Deactivate(this, true);
            if (m_AwakeDone) UnityHost.CallMessage(this, "OnDestroy");
            m_GameObject.m_Components.Remove(this);
            m_Destroyed = true;
            UnityHost.StopCoroutines(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                UnityHost.UpdateActivation(m_GameObject, this);
            }
        }

        internal override bool IsEnabled => m_Enabled;
    }

    public class MonoBehaviour : Behaviour
    {
        // Runs the routine up to its first yield at once, then once per frame as its yields ask (see Coroutine).
        public Coroutine StartCoroutine(IEnumerator routine) => Coroutine.Start(this, routine, null);

        public Coroutine StartCoroutine(string methodName) => StartNamed(methodName, null, false);

        public Coroutine StartCoroutine(string methodName, object value) => StartNamed(methodName, value, true);

        // Stops the coroutines of this behaviour started by that method name.
        public void StopCoroutine(string methodName) => Coroutine.Stop(this, methodName);

        Coroutine StartNamed(string methodName, object value, bool hasValue)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(flags))
                {
                    ParameterInfo[] ps = m.GetParameters();
                    if (m.Name != methodName || ps.Length > 1 || !typeof(IEnumerator).IsAssignableFrom(m.ReturnType)) continue;
                    object[] args = null;
                    if (ps.Length == 1)
                        args = new[] { hasValue || !ps[0].HasDefaultValue ? value : ps[0].DefaultValue };
                    IEnumerator routine;
                    try
                    {
                        routine = (IEnumerator)m.Invoke(this, args);
                    }
                    catch (TargetInvocationException e)
                    {
                        UnityHost.LogException(e.InnerException, this, methodName);
                        return null;
                    }
                    return Coroutine.Start(this, routine, methodName);
                }
            }
            // This message goes straight to standard error, so Debug and Application.RaiseLog
            // never see it; Unity reports this failure as an error through its log.
            Console.Error.WriteLine("Coroutine '" + methodName + "' couldn't be started!");
            return null;
        }
    }
}
