// Stand-in for Unity's animation API (Animator, RuntimeAnimatorController, AnimationClip, Animation): records values, no posing.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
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

    public class AnimationClip : Object
    {
        // Set by whoever builds the clip (the avatar scene), in seconds.
        public float length;

        // No pose is applied; the last sample is recorded.
        public GameObject lastSampledObject { get; private set; }
        public float lastSampledTime { get; private set; }

        public void SampleAnimation(GameObject go, float time)
        {
            lastSampledObject = go;
            lastSampledTime = time;
        }
    }

    public struct AnimatorStateInfo
    {
        internal string m_Name;
        internal string m_LayerName;
        internal float m_NormalizedTime;
        internal float m_Length;

        public float normalizedTime => m_NormalizedTime;
        public float length => m_Length;

        // The state's name, alone or prefixed by its layer's name ("Layer.State").
        public bool IsName(string name) =>
            m_Name != null && (name == m_Name || (m_LayerName != null && name == m_LayerName + "." + m_Name));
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
                m_Name = name,
                m_LayerName = GetLayerName(layerIndex),
                m_Length = length,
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
        public bool isPlaying { get; private set; }

        public bool Play()
        {
            isPlaying = true;
            return true;
        }
    }
}
