// Stand-in for Unity's animation API (Animator, RuntimeAnimatorController, AnimationClip, AnimationCurve, Animation): clips pose Transform.localPosition curves, Animator records values.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Bool = 4
    }

    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type = AnimatorControllerParameterType.Float;

        public int nameHash => Animator.StringToHash(name);
    }

    // The controller asset. Unity builds it from the avatar's scene/bundle; here the start fills these
    // members as the avatar scene would: layer names (index = layer index), parameters and the clips.
    public class RuntimeAnimatorController : Object
    {
        public string[] layers = new string[0];
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public AnimationClip[] animationClips = new AnimationClip[0];
    }

    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        // Linear between keys (sorted by time), held before the first and after the last.
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                    return Mathf.LerpUnclamped(keys[i - 1].value, keys[i].value, (time - keys[i - 1].time) / (keys[i].time - keys[i - 1].time));
            return keys[keys.Length - 1].value;
        }
    }

    public class AnimationClip : Object
    {
        static readonly string[] PositionProperties = { "localPosition.x", "localPosition.y", "localPosition.z" };
        readonly List<(string path, int axis, AnimationCurve curve)> m_Curves = new List<(string, int, AnimationCurve)>();
        float m_Length;

        // In seconds: as set by whoever builds the clip, else the last key time of its curves.
        public float length
        {
            get => m_Length != 0f || m_Curves.Count == 0 ? m_Length : m_Curves.Max(c => c.curve.keys.Length > 0 ? c.curve.keys[^1].time : 0f);
            set => m_Length = value;
        }

        // Only Transform "localPosition.x/.y/.z" curves; relativePath "" is the sampled object itself, "a/b" a descendant.
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            int axis = Array.IndexOf(PositionProperties, propertyName);
            if (type == typeof(Transform) && axis >= 0 && curve != null)
                m_Curves.Add((relativePath, axis, curve));
        }

        public void SampleAnimation(GameObject go, float time)
        {
            foreach (var c in m_Curves)
            {
                Transform t = c.path == "" ? go.transform : go.transform.Find(c.path);
                if (t == null) continue;
                Vector3 p = t.localPosition;
                float v = c.curve.Evaluate(time);
                t.localPosition = new Vector3(c.axis == 0 ? v : p.x, c.axis == 1 ? v : p.y, c.axis == 2 ? v : p.z);
            }
        }
    }

    public struct AnimatorStateInfo
    {
        internal float m_NormalizedTime;

        public float normalizedTime => m_NormalizedTime;
    }

    public class Animator : Behaviour
    {
        class LayerState
        {
            public string name;
            public float startNormalizedTime;
            public float startTime;
        }

        RuntimeAnimatorController m_Controller;
        // Parameter values of every type (bools as 0/1), keyed by name hash.
        readonly Dictionary<int, float> m_Values = new Dictionary<int, float>();
        readonly Dictionary<int, float> m_LayerWeights = new Dictionary<int, float>();
        readonly Dictionary<int, LayerState> m_States = new Dictionary<int, LayerState>();
        readonly float m_CreatedTime = Time.time;

        // Deterministic 32-bit FNV-1a hash of the UTF-8 name.
        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                h ^= b;
                h *= 16777619;
            }
            return unchecked((int)h);
        }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_Controller;
            set
            {
                m_Controller = value;
                m_LayerWeights.Clear();
                m_States.Clear();
            }
        }

        public AnimatorControllerParameter[] parameters =>
            m_Controller != null && m_Controller.parameters != null ? (AnimatorControllerParameter[])m_Controller.parameters.Clone() : new AnimatorControllerParameter[0];

        public int layerCount => m_Controller != null && m_Controller.layers != null ? m_Controller.layers.Length : 0;

        public string GetLayerName(int layerIndex) =>
            layerIndex >= 0 && layerIndex < layerCount ? m_Controller.layers[layerIndex] : null;

        public int GetLayerIndex(string layerName)
        {
            for (int i = 0; i < layerCount; i++)
                if (m_Controller.layers[i] == layerName) return i;
            return -1;
        }

        // The base layer weighs 1, other layers 0 until set.
        public float GetLayerWeight(int layerIndex)
        {
            if (m_LayerWeights.TryGetValue(layerIndex, out float w)) return w;
            return layerIndex == 0 ? 1f : 0f;
        }

        // An index outside the controller's layers is ignored.
        public void SetLayerWeight(int layerIndex, float weight)
        {
            if (layerIndex >= 0 && layerIndex < layerCount)
                m_LayerWeights[layerIndex] = weight;
        }

        public void SetFloat(string name, float value) => m_Values[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => m_Values[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => m_Values.TryGetValue(id, out float v) ? v : 0f;

        public void SetBool(string name, bool value) => m_Values[StringToHash(name)] = value ? 1f : 0f;
        public void SetBool(int id, bool value) => m_Values[id] = value ? 1f : 0f;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => (m_Values.TryGetValue(id, out float v) ? v : 0f) != 0f;

        // layer -1 means the base layer here; normalizedTime -Infinity starts the state at 0.
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            if (layer < 0) layer = 0;
            m_States[layer] = new LayerState
            {
                name = stateName,
                startNormalizedTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime,
                startTime = Time.time
            };
        }

        // The last played state of the layer, its time advancing with Time.time; a layer never played is
        // in an empty default state of 1 second that started when the Animator was created.
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            m_States.TryGetValue(layerIndex, out LayerState s);
            string name = s?.name;
            float length = ClipLength(name);
            float startTime = s != null ? s.startTime : m_CreatedTime;
            float start = s != null ? s.startNormalizedTime : 0f;
            return new AnimatorStateInfo
            {
                m_NormalizedTime = start + (Time.time - startTime) / length
            };
        }

        float ClipLength(string clipName)
        {
            if (clipName != null && m_Controller?.animationClips != null)
                foreach (AnimationClip c in m_Controller.animationClips)
                    if (c != null && c.name == clipName && c.length > 0f) return c.length;
            return 1f;
        }

        public bool IsInTransition(int layerIndex) => false;
    }

    public class Animation : Behaviour
    {
        public bool Play()
        {
            return true;
        }
    }
}
