// Stand-in for Unity's Renderer, MeshRenderer, SkinnedMeshRenderer and SpriteRenderer (material slots and settings, no drawing).
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        // Material slots; the array is replaced, never changed in place, so copies made by Instantiate don't share edits.
        Material[] m_Materials = new Material[0];

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set
            {
                Material[] m = m_Materials.Length > 0 ? (Material[])m_Materials.Clone() : new Material[1];
                m[0] = value;
                m_Materials = m;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        // As Unity: the first read replaces the shared material with this renderer's own copy.
        public Material material
        {
            get
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                Material m = OwnInstance(m_Materials[0]);
                if (!ReferenceEquals(m, m_Materials[0]))
                {
                    Material[] a = (Material[])m_Materials.Clone();
                    a[0] = m;
                    m_Materials = a;
                }
                return m;
            }
            set
            {
                sharedMaterial = value;
                if (value != null) value.m_Owner = this;
            }
        }

        // One instance per slot; an empty (null) slot gets a new default material.
        public Material[] materials
        {
            get
            {
                Material[] a = (Material[])m_Materials.Clone();
                bool changed = false;
                for (int i = 0; i < a.Length; i++)
                {
                    Material m = OwnInstance(a[i]);
                    if (!ReferenceEquals(m, a[i]))
                    {
                        a[i] = m;
                        changed = true;
                    }
                }
                if (changed) m_Materials = a;
                return (Material[])a.Clone();
            }
            set
            {
                Material[] a = value == null ? new Material[0] : (Material[])value.Clone();
                foreach (Material m in a)
                    if (m != null) m.m_Owner = this;
                m_Materials = a;
            }
        }

        Material OwnInstance(Material shared)
        {
            if (shared == null)
            {
                Material d = new Material(Shader.Find("Standard"));
                d.name = "Default-Material (Instance)";
                d.m_Owner = this;
                return d;
            }
            if (ReferenceEquals(shared.m_Owner, this)) return shared;
            Material copy = new Material(shared);
            copy.name = shared.name + " (Instance)";
            copy.m_Owner = this;
            return copy;
        }
    }

    /// <summary>
    /// Adds nothing to Renderer here, while Unity's MeshRenderer also has members such as
    /// additionalVertexStreams.
    /// </summary>
    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] m_Bones = new Transform[0];
        Mesh m_SharedMesh;

        public Transform[] bones
        {
            get { return (Transform[])m_Bones.Clone(); }
            set { m_Bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        }

        public Mesh sharedMesh
        {
            get { return m_SharedMesh; }
            set { m_SharedMesh = value; }
        }
    }

    /// <summary>
    /// Adds nothing to Renderer here, while Unity's SpriteRenderer also has members such as sprite,
    /// color, flipX and flipY.
    /// </summary>
    public class SpriteRenderer : Renderer
    {
    }
}
