// Stand-in only: plays Unity's player (frame loop, scenes, prefabs, input), driven by the start and the tests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class UnityHost
    {
        static string s_LoadingScene;
        static bool s_Live;
        static int s_RenderObjectCalls;
        static readonly Dictionary<(Type, string, int), MethodInfo> s_Messages = new Dictionary<(Type, string, int), MethodInfo>();

        // Scene whose builder is running (objects created meanwhile belong to it); their Awake/OnEnable run when it is set back to null.
        internal static string LoadingScene
        {
            get => s_LoadingScene;
            set
            {
                s_LoadingScene = value;
                if (value == null) FlushPending();
            }
        }

        // While true, new objects are prefab templates: not in the scene, no messages, until Instantiate copies them.
        internal static bool BuildingPrefab;

        internal static bool InFrame { get; private set; }
        internal static bool InEndOfFrame { get; private set; }

        // Objects given to Object.Destroy, removed at the end of the frame.
        internal static readonly List<Object> PendingDestroy = new List<Object>();

        // Exceptions thrown by Awake/Start/Update/... , coroutines and messages since Reset (Unity logs them and goes on).
        public static List<Exception> Exceptions { get; } = new List<Exception>();

        static partial void ResetServices(string persistentDataPath, string resourcesRoot);

        // Destroys every object; clears coroutines, input, Time. Objects made before the first Frame (or scene load)
        // get their Awake/OnEnable at its start, as the objects of a loaded scene.
        public static void Reset(string persistentDataPath, string resourcesRoot)
        {
            foreach (GameObject go in GameObject.s_All)
            {
                foreach (Component c in go.m_Components) c.m_Destroyed = true;
                go.m_Destroyed = true;
            }
            GameObject.s_All.Clear();
            Coroutine.s_Running.Clear();
            PendingDestroy.Clear();
            Exceptions.Clear();
            Input.Reset();
            Time.Reset();
            s_Live = false;
            s_LoadingScene = null;
            BuildingPrefab = false;
            InFrame = false;
            InEndOfFrame = false;
            ResetServices(persistentDataPath, resourcesRoot);
        }

        // One frame in Unity's order: input; Start of new components; Update; coroutines; LateUpdate; canvas layout; rendering of the cameras;
        // OnRenderObject; WaitForEndOfFrame coroutines; pending Destroy; input cleared.
        public static void Frame(float deltaTime = 1f / 30f)
        {
            InFrame = true;
            try
            {
                Time.Advance(deltaTime);
                Input.BeginFrame();
                if (!s_Live && s_LoadingScene == null) FlushPending();
                foreach (Component c in LiveComponents())
                {
                    if (c.m_StartDone || !c.m_OnEnableDone || !c.IsAlive) continue;
                    c.m_StartDone = true;
                    CallMessage(c, "Start");
                }
                SendToEnabled("Update", true);
                Coroutine.RunPhase(false);
                SendToEnabled("LateUpdate", true);
                Canvas.ForceUpdateCanvases();
                s_RenderObjectCalls = 0;
                Camera.RenderCameras();
                if (s_RenderObjectCalls == 0) RenderObjectPerCamera();
                InEndOfFrame = true;
                Coroutine.RunPhase(true);
                while (PendingDestroy.Count > 0)
                {
                    Object[] list = PendingDestroy.ToArray();
                    PendingDestroy.Clear();
                    foreach (Object o in list) Object.DestroyImmediate(o);
                }
                Input.EndFrame();
            }
            finally
            {
                InFrame = false;
                InEndOfFrame = false;
            }
        }

        public static void PressKey(KeyCode key) => Input.PressKey(key);

        public static void Tap(Vector2 screenPos) => Input.Tap(screenPos);

        // OnApplicationQuit on every component of the running scene, then PlayerPrefs.Save.
        public static void Quit()
        {
            foreach (Component c in LiveComponents())
                if (c.m_AwakeDone && c.IsAlive) CallMessage(c, "OnApplicationQuit");
            PlayerPrefs.Save();
        }

        // Every live GameObject of the running scenes (inactive ones included, prefab templates not).
        public static List<GameObject> AllObjects()
        {
            var list = new List<GameObject>();
            foreach (GameObject go in GameObject.s_All)
                if (!go.isPrefab && go.IsAlive) list.Add(go);
            return list;
        }

        // OnRenderObject on the enabled components, after a camera has rendered (Camera.current set to it).
        // Camera.RenderCameras may call it per camera; if it doesn't, Frame does so after the cameras, by depth.
        internal static void SendOnRenderObject()
        {
            s_RenderObjectCalls++;
            SendToEnabled("OnRenderObject", false);
        }

        static void RenderObjectPerCamera()
        {
            var cameras = new List<Camera>();
            foreach (Component c in LiveComponents())
                if (c is Camera cam && cam.m_OnEnableDone) cameras.Add(cam);
            foreach (Camera cam in cameras.OrderBy(cam => cam.depth).ToArray())
            {
                if (!cam.IsAlive || !cam.m_OnEnableDone) continue;
                Camera.current = cam;
                try
                {
                    SendOnRenderObject();
                }
                finally
                {
                    Camera.current = null;
                }
            }
        }

        static void SendToEnabled(string message, bool started)
        {
            foreach (Component c in LiveComponents())
                if (c.IsAlive && c.m_OnEnableDone && (!started || c.m_StartDone)) CallMessage(c, message);
        }

        static List<Component> LiveComponents()
        {
            var list = new List<Component>();
            foreach (GameObject go in GameObject.s_All.ToArray())
                if (go.IsLive) list.AddRange(go.m_Components);
            return list;
        }

        static bool Deferred => s_LoadingScene != null || !s_Live;

        // Awake/OnEnable of the objects made while messages were held back (before the first frame, during a scene build).
        static void FlushPending()
        {
            if (s_LoadingScene != null) return;
            s_Live = true;
            foreach (GameObject go in GameObject.s_All.ToArray())
            {
                if (!go.IsAlive || go.isPrefab) continue;
                foreach (Component c in go.m_Components.ToArray()) Apply(c, go.IsLive);
            }
        }

        // Brings the messages of go's hierarchy (or of one of its components) in line with its active/enabled state:
        // Awake once when first active, OnEnable/OnDisable on changes; coroutines stop when the object goes inactive.
        internal static void UpdateActivation(GameObject go, Component only = null)
        {
            if (go == null || go.isPrefab || Deferred) return;
            if (only != null) Apply(only, go.activeInHierarchy);
            else Walk(go.transform, go.activeInHierarchy);
        }

        static void Walk(Transform t, bool active)
        {
            foreach (Component c in t.gameObject.m_Components.ToArray()) Apply(c, active && t.gameObject.activeInHierarchy);
            foreach (Transform child in t.m_Children.ToArray()) Walk(child, active && child.gameObject.m_ActiveSelf);
        }

        static void Apply(Component c, bool active)
        {
            if (!c.IsAlive) return;
            if (!active)
            {
                Deactivate(c, true);
                return;
            }
            if (!c.m_AwakeDone)
            {
                c.m_AwakeDone = true;
                CallMessage(c, "Awake");
                if (!c.IsAlive || !c.m_GameObject.activeInHierarchy) return;
            }
            if (c.IsEnabled && !c.m_OnEnableDone)
            {
                c.m_OnEnableDone = true;
                CallMessage(c, "OnEnable");
            }
            else if (!c.IsEnabled) Deactivate(c, false);
        }

        internal static void Deactivate(Component c, bool objectInactive)
        {
            if (c.m_OnEnableDone)
            {
                c.m_OnEnableDone = false;
                CallMessage(c, "OnDisable");
            }
            if (objectInactive) StopCoroutines(c);
        }

        internal static void StopCoroutines(Component c)
        {
            if (c is MonoBehaviour) Coroutine.StopAll(c);
        }

        // Calls the message method (any visibility, base classes too) with these arguments if the component's class has it.
        internal static bool CallMessage(Component c, string message, params object[] args)
        {
            args = args ?? new object[0];
            Type type = c.GetType();
            var key = (type, message, args.Length);
            if (!s_Messages.TryGetValue(key, out MethodInfo m))
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = type; m == null && t != typeof(Object); t = t.BaseType)
                    foreach (MethodInfo mi in t.GetMethods(flags))
                        if (mi.Name == message && mi.GetParameters().Length == args.Length)
                        {
                            m = mi;
                            break;
                        }
                s_Messages[key] = m;
            }
            if (m == null) return false;
            Invoke(c, m, args.Length == 0 ? null : args);
            return true;
        }

        internal static void Invoke(object target, MethodInfo m, object[] args)
        {
            try
            {
                m.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                LogException(e.InnerException, target, m.Name);
            }
        }

        internal static void LogException(Exception e, object context, string where)
        {
            Exceptions.Add(e);
            Console.Error.WriteLine(e.GetType().Name + " in " + context?.GetType().Name + "." + where + ": " + e.Message + Environment.NewLine + e.StackTrace);
        }
    }
}
