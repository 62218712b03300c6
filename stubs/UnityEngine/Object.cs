// Stand-in for Unity's UnityEngine.Object (engine API, no rendering): identity, destroyed-equals-null, Destroy, Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_Destroyed;

        public virtual string name { get; set; }

        public HideFlags hideFlags { get; set; }

        internal bool IsAlive => !m_Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null, bNull = (object)b == null;
            if (aNull && bNull) return true;
            if (bNull) return !a.IsAlive;
            if (aNull) return !b.IsAlive;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object exists) => exists != null;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        // Removed at the end of the current frame (UnityHost.Frame).
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (!UnityHost.PendingDestroy.Contains(obj)) UnityHost.PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored here; Unity refuses to destroy an asset unless it is
        /// true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj == null) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.DestroyNow();
            else obj.m_Destroyed = true;
        }

        // Components of that type on the active objects of the running scene.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Only components are gathered, so asking for GameObject or a non-component type such
            // as Material gives an empty array, unlike Unity.
            var list = new List<T>();
            foreach (GameObject go in GameObject.s_All.ToArray())
                if (go.IsLive)
                    foreach (Component c in go.m_Components)
                        if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return (T)(Object)GameObject.CloneHierarchy(go, null);
            if (original is Component c)
            {
                var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                GameObject.CloneHierarchy(c.gameObject, map);
                return (T)map[c];
            }
            return (T)original.CloneForInstantiate();
        }

        // Copy made by Instantiate for objects that are not GameObjects/Components (Material, Texture...); override if needed.
        internal virtual Object CloneForInstantiate()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_Destroyed = false;
            copy.name = name + "(Clone)";
            return copy;
        }
    }
}
