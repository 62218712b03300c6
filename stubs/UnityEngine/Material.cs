// Stand-in for Unity's Material and Shader (named properties and keywords kept in memory, no shading).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();

        // Stand-in only: the property names the shader declares (the app's shaders don't exist here, so the start declares them).
        // Material.HasProperty answers true for these.
        public List<string> DeclaredProperties = new List<string>();

        Shader(string shaderName)
        {
            name = shaderName;
        }

        // The app's shaders are not available: a shader of the asked name is made on first request and kept.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (s_Shaders)
            {
                Shader s;
                if (!s_Shaders.TryGetValue(name, out s) || s == null)
                {
                    s = new Shader(name);
                    s_Shaders[name] = s;
                }
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                int id;
                if (!s_Ids.TryGetValue(name, out id))
                {
                    id = s_Ids.Count;
                    s_Ids[name] = id;
                }
                return id;
            }
        }

        /// <summary>
        /// Empty here, so no global keyword is recorded; Unity turns the keyword on for every
        /// shader.
        /// </summary>
        public static void EnableKeyword(string keyword)
        {
        }

        public static void DisableKeyword(string keyword)
        {
        }
    }

    public class Material : Object
    {
        Shader m_Shader;
        Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();
        Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        Dictionary<string, Vector2> m_TextureScales = new Dictionary<string, Vector2>();
        int m_RenderQueue = 2000;
        // The renderer whose instance this is (see Renderer.material).
        internal Object m_Owner;

        public Material(Shader shader)
        {
            m_Shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            m_Floats = new Dictionary<string, float>(source.m_Floats);
            m_Colors = new Dictionary<string, Color>(source.m_Colors);
            m_Vectors = new Dictionary<string, Vector4>(source.m_Vectors);
            m_Textures = new Dictionary<string, Texture>(source.m_Textures);
            m_TextureScales = new Dictionary<string, Vector2>(source.m_TextureScales);
            m_RenderQueue = source.m_RenderQueue;
            name = source.name;
        }

        internal override Object CloneForInstantiate()
        {
            Material copy = new Material(this);
            copy.name = name + "(Clone)";
            return copy;
        }

        public Shader shader
        {
            get { return m_Shader; }
            set { m_Shader = value; }
        }

        public int renderQueue
        {
            get { return m_RenderQueue; }
            set { m_RenderQueue = value; }
        }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        /// <summary>
        /// Unlike Unity, which asks only the shader, this also answers true for any name already
        /// given to this material through one of its setters, even if the shader does not declare
        /// it.
        /// </summary>
        public bool HasProperty(string name)
        {
            return m_Floats.ContainsKey(name) || m_Colors.ContainsKey(name) || m_Vectors.ContainsKey(name) ||
                   m_Textures.ContainsKey(name) || (m_Shader != null && m_Shader.DeclaredProperties.Contains(name));
        }

        public void SetFloat(string name, float value) { m_Floats[name] = value; }
        public float GetFloat(string name) { float v; return m_Floats.TryGetValue(name, out v) ? v : 0f; }

        public void SetInt(string name, int value) { SetFloat(name, value); }
        public int GetInt(string name) { return (int)GetFloat(name); }

        public void SetColor(string name, Color value) { m_Colors[name] = value; }
        public Color GetColor(string name) { Color v; return m_Colors.TryGetValue(name, out v) ? v : default(Color); }

        public void SetVector(string name, Vector4 value) { m_Vectors[name] = value; }
        public Vector4 GetVector(string name) { Vector4 v; return m_Vectors.TryGetValue(name, out v) ? v : default(Vector4); }

        public void SetTexture(string name, Texture value) { m_Textures[name] = value; }
        public Texture GetTexture(string name) { Texture v; return m_Textures.TryGetValue(name, out v) ? v : null; }

        public void SetTextureScale(string name, Vector2 value) { m_TextureScales[name] = value; }
        public Vector2 GetTextureScale(string name) { Vector2 v; return m_TextureScales.TryGetValue(name, out v) ? v : new Vector2(1f, 1f); }
    }
}
