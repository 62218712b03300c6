// Stand-in for Unity's UnityEngine.GameObject (engine API, no rendering): hierarchy node with components, activation, Find, messages, cloning.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every live GameObject in s_All, and its components in a list whose first entry is the
    /// Transform. Activation, Find, component lookups, messages, destruction and CloneHierarchy
    /// (used by Instantiate) all walk these lists and the Transform tree.
    /// </summary>
    public sealed class GameObject : Object
    {
        // Every live GameObject in creation order, prefab templates and inactive ones included.
        internal static readonly List<GameObject> s_All = new List<GameObject>();

        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool isPrefab;
        internal string sceneName;

        public int layer { get; set; }

        public string tag { get; set; } = "Untagged";

        public GameObject(string name) : this(name, false)
        {
        }

        internal GameObject(string name, bool rectTransform)
        {
            this.name = name;
            isPrefab = UnityHost.BuildingPrefab;
            sceneName = UnityHost.LoadingScene;
            Transform t = rectTransform ? new RectTransform() : new Transform();
            t.m_GameObject = this;
            m_Components.Add(t);
            s_All.Add(this);
        }

        public Transform transform => (Transform)m_Components[0];

        public GameObject gameObject => this;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.m_Parent)
                    if (!t.gameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        // In the running scene: not a prefab template, active in the hierarchy.
        internal bool IsLive => IsAlive && !isPrefab && activeInHierarchy;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            UnityHost.UpdateActivation(this);
        }

        public void SetActiveRecursively(bool state)
        {
            SetActiveTree(transform, state);
            UnityHost.UpdateActivation(this);
        }

        static void SetActiveTree(Transform t, bool state)
        {
            t.gameObject.m_ActiveSelf = state;
            foreach (Transform child in t.m_Children) SetActiveTree(child, state);
        }

        // Active objects only; "a/b" is a path of names, a leading "/" anchors it at a root object.
        public static GameObject Find(string name)
        {
            bool rooted = name.StartsWith("/");
            string[] parts = name.Trim('/').Split('/');
            foreach (GameObject go in s_All.ToArray())
            {
                if (!go.IsLive || go.name != parts[parts.Length - 1]) continue;
                Transform t = go.transform;
                bool ok = true;
                for (int i = parts.Length - 2; i >= 0 && ok; i--)
                {
                    t = t.m_Parent;
                    ok = t != null && t.gameObject.name == parts[i];
                }
                if (ok && (!rooted || t.m_Parent == null)) return go;
            }
            return null;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform)) transform.ReplaceWithRectTransform();
                return transform;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            UnityHost.UpdateActivation(this, c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
                if (c is T t) return t;
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_Components)
                if (c is T t) list.Add(t);
            return list.ToArray();
        }

        // Depth first over this object and its descendants, active objects only.
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default(T);
            T found = GetComponent<T>();
            if (found != null) return found;
            foreach (Transform child in transform.m_Children)
            {
                found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default(T);
        }

        // This object and its descendants, depth first, active objects only.
        public T[] GetComponentsInChildren<T>()
        {
            var list = new List<T>();
            CollectInChildren(transform, list);
            return list.ToArray();
        }

        static void CollectInChildren<T>(Transform t, List<T> list)
        {
            if (!t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.m_Components)
                if (c is T found) list.Add(found);
            foreach (Transform child in t.m_Children) CollectInChildren(child, list);
        }

        public void BroadcastMessage(string methodName, SendMessageOptions options)
        {
            bool received = Broadcast(transform, methodName, null);
            if (!received && options == SendMessageOptions.RequireReceiver) NoReceiver(methodName);
        }

        bool Broadcast(Transform t, string methodName, object value)
        {
            if (!t.gameObject.activeInHierarchy) return false;
            bool received = t.gameObject.SendMessageHere(methodName, value);
            foreach (Transform child in t.m_Children.ToArray()) received |= Broadcast(child, methodName, value);
            return received;
        }

        internal void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            if (!SendMessageHere(methodName, value) && options == SendMessageOptions.RequireReceiver) NoReceiver(methodName);
        }

        void NoReceiver(string methodName)
        {
            // Written straight to standard error, bypassing Debug and Application.RaiseLog; Unity
            // reports a missing receiver as an error through its log.
            Console.Error.WriteLine("SendMessage " + methodName + " has no receiver! (" + name + ")");
        }

        // Calls methodName (any visibility, base classes too, no parameter or one) on every MonoBehaviour of this object.
        bool SendMessageHere(string methodName, object value)
        {
            bool received = false;
            foreach (Component c in m_Components.ToArray())
            {
                if (!(c is MonoBehaviour) || !c.IsAlive) continue;
                MethodInfo m = FindMessageMethod(c.GetType(), methodName, value);
                if (m == null) continue;
                received = true;
                ParameterInfo[] ps = m.GetParameters();
                UnityHost.Invoke(c, m, ps.Length == 0 ? null : new[] { value });
            }
            return received;
        }

        static MethodInfo FindMessageMethod(Type type, string methodName, object value)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo noArg = null;
                foreach (MethodInfo m in t.GetMethods(flags))
                {
                    if (m.Name != methodName) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 1 && (value == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(value))) return m;
                    if (ps.Length == 0) noArg = m;
                }
                if (noArg != null) return noArg;
            }
            return null;
        }

        internal void DestroyNow()
        {
            if (!IsAlive) return;
            var all = new List<GameObject>();
            Collect(transform, all);
            foreach (GameObject go in all)
                foreach (Component c in go.m_Components.ToArray())
                    UnityHost.Deactivate(c, true);
            foreach (GameObject go in all)
                foreach (Component c in go.m_Components.ToArray())
                    if (c.m_AwakeDone) UnityHost.CallMessage(c, "OnDestroy");
            transform.SetParentRaw(null, -1);
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_Components)
                {
                    c.m_Destroyed = true;
                    UnityHost.StopCoroutines(c);
                }
                go.m_Destroyed = true;
                s_All.Remove(go);
            }
        }

        static void Collect(Transform t, List<GameObject> list)
        {
            list.Add(t.gameObject);
            foreach (Transform child in t.m_Children) Collect(child, list);
        }

        // Instantiate: copies the hierarchy and its components; references inside the copied hierarchy point to the copies.
        internal static GameObject CloneHierarchy(GameObject original, Dictionary<object, object> map)
        {
            map = map ?? new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CloneObject(original, null, map, pairs);
            root.name = original.name + "(Clone)";
            foreach (var p in pairs) CopyFields(p.Key, p.Value, map);
            UnityHost.UpdateActivation(root);
            return root;
        }

        static GameObject CloneObject(GameObject src, Transform parent, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(src.name, src.transform is RectTransform);
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.tag = src.tag;
            go.layer = src.layer;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.CopyFrom(src.transform);
            if (parent != null) go.transform.SetParentRaw(parent, -1);
            for (int i = 1; i < src.m_Components.Count; i++)
            {
                Component sc = src.m_Components[i];
                var c = (Component)Activator.CreateInstance(sc.GetType(), true);
                c.m_GameObject = go;
                go.m_Components.Add(c);
                map[sc] = c;
                pairs.Add(new KeyValuePair<Component, Component>(sc, c));
            }
            foreach (Transform child in src.transform.m_Children) CloneObject(child.gameObject, go.transform, map, pairs);
            return go;
        }

        static readonly object Skip = new object();
        static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        // Script components: their public fields (as Unity serialises them); engine components: all their fields.
        static void CopyFields(Component src, Component dst, Dictionary<object, object> map)
        {
            if (src is Behaviour sb) ((Behaviour)dst).m_Enabled = sb.m_Enabled;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = src.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                bool engine = IsEngineType(t);
                foreach (FieldInfo f in t.GetFields(flags))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    // Script fields that are private but marked SerializeField are skipped here,
                    // though Unity's Instantiate copies them along with the public ones.
                    if (!engine && (f.IsInitOnly || !f.IsPublic)) continue;
                    object v = CloneValue(f.GetValue(src), map, engine, 0);
                    if (v != Skip) f.SetValue(dst, v);
                }
            }
        }

        static bool IsEngineType(Type t) => t.Assembly == typeof(Object).Assembly;

        static bool IsSystemType(Type t)
        {
            string n = t.Assembly.GetName().Name;
            return n == "mscorlib" || n == "netstandard" || n.StartsWith("System");
        }

        static object CloneValue(object v, Dictionary<object, object> map, bool engine, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out object copied) ? copied : o;
            Type t = v.GetType();
            if (t.IsValueType || v is string || v is Delegate || v is Type) return v;
            if (map.TryGetValue(v, out object done)) return done;
            if (v is Array a && a.Rank == 1)
            {
                var arr = (Array)a.Clone();
                map[v] = arr;
                Type et = t.GetElementType();
                if (!et.IsValueType && et != typeof(string))
                    for (int i = 0; i < arr.Length; i++)
                    {
                        object e = CloneValue(a.GetValue(i), map, engine, depth + 1);
                        arr.SetValue(e == Skip ? a.GetValue(i) : e, i);
                    }
                return arr;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                map[v] = list;
                foreach (object item in (IList)v)
                {
                    object e = CloneValue(item, map, engine, depth + 1);
                    list.Add(e == Skip ? item : e);
                }
                return list;
            }
            if (engine && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var dict = (IDictionary)Activator.CreateInstance(t);
                map[v] = dict;
                foreach (DictionaryEntry entry in (IDictionary)v)
                {
                    object e = CloneValue(entry.Value, map, engine, depth + 1);
                    dict[entry.Key] = e == Skip ? entry.Value : e;
                }
                return dict;
            }
            if (depth < 8 && (IsEngineType(t) || (!IsSystemType(t) && t.IsDefined(typeof(SerializableAttribute), false))))
            {
                object copy = MemberwiseCloneMethod.Invoke(v, null);
                map[v] = copy;
                for (Type bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                    foreach (FieldInfo f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object e = CloneValue(f.GetValue(v), map, true, depth + 1);
                        if (e != Skip) f.SetValue(copy, e);
                    }
                return copy;
            }
            return engine ? v : Skip;
        }
    }
}
