// Stand-in for Unity's Mesh, MeshFilter and BoneWeight (vertex data kept in memory, no GPU upload).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MeshTopology { Triangles }

    public struct BoneWeight
    {
        public int boneIndex0;
        public int boneIndex1;
        public int boneIndex2;
        public int boneIndex3;
        public float weight0;
    }

    public class Mesh : Object
    {
        Vector3[] m_Vertices;
        Vector3[] m_Normals;
        Vector4[] m_Tangents;
        Vector2[] m_UV;
        Vector2[] m_UV4;
        Color[] m_Colors;
        BoneWeight[] m_BoneWeights;
        List<int[]> m_Indices = new List<int[]>();
        List<MeshTopology> m_Topologies = new List<MeshTopology>();
        Bounds m_Bounds;
        // The MeshFilter whose instance this is (see MeshFilter.mesh).
        internal Object m_Owner;

        public Mesh()
        {
            name = "";
        }

        static T[] Copy<T>(T[] a)
        {
            return a == null ? new T[0] : (T[])a.Clone();
        }

        static T[] Keep<T>(T[] a)
        {
            return a == null || a.Length == 0 ? null : (T[])a.Clone();
        }

        public Vector3[] vertices
        {
            get { return Copy(m_Vertices); }
            set
            {
                m_Vertices = Keep(value);
                RecalculateBounds();
            }
        }

        /// <summary>
        /// Lengths are not checked against vertexCount here, while Unity refuses arrays whose size
        /// differs from the vertices array.
        /// </summary>
        public Vector3[] normals { get { return Copy(m_Normals); } set { m_Normals = Keep(value); } }
        public Vector4[] tangents { get { return Copy(m_Tangents); } set { m_Tangents = Keep(value); } }
        public Vector2[] uv { get { return Copy(m_UV); } set { m_UV = Keep(value); } }
        public Vector2[] uv4 { get { return Copy(m_UV4); } set { m_UV4 = Keep(value); } }
        public Color[] colors { get { return Copy(m_Colors); } set { m_Colors = Keep(value); } }
        public BoneWeight[] boneWeights { get { return Copy(m_BoneWeights); } set { m_BoneWeights = Keep(value); } }

        public int vertexCount { get { return m_Vertices == null ? 0 : m_Vertices.Length; } }

        public Bounds bounds { get { return m_Bounds; } }

        // All triangle indices of every triangle sub-mesh.
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                for (int i = 0; i < m_Indices.Count; i++)
                    if (m_Topologies[i] == MeshTopology.Triangles) all.AddRange(m_Indices[i]);
                return all.ToArray();
            }
            // No range check here: Unity rejects, with an error, triangles whose indices reach
            // past the vertex count or whose length is not a multiple of three; this stub keeps
            // any array.
            set
            {
                m_Indices = new List<int[]> { Copy(value) };
                m_Topologies = new List<MeshTopology> { MeshTopology.Triangles };
            }
        }

        public int[] GetIndices(int submesh)
        {
            if (submesh < 0 || submesh >= m_Indices.Count)
                throw new IndexOutOfRangeException("Failed getting indices. Submesh index is out of bounds.");
            return Copy(m_Indices[submesh]);
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            if (submesh < 0) throw new IndexOutOfRangeException("Submesh index is out of bounds.");
            List<int[]> idx = new List<int[]>(m_Indices);
            List<MeshTopology> top = new List<MeshTopology>(m_Topologies);
            // Unlike Unity, which requires submesh to be below the current sub-mesh count, a
            // higher index here grows the list with empty triangle sub-meshes.
            while (idx.Count <= submesh)
            {
                idx.Add(new int[0]);
                top.Add(MeshTopology.Triangles);
            }
            idx[submesh] = Copy(indices);
            top[submesh] = topology;
            m_Indices = idx;
            m_Topologies = top;
        }

        void RecalculateBounds()
        {
            if (m_Vertices == null)
            {
                m_Bounds = new Bounds(new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f));
                return;
            }
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            foreach (Vector3 v in m_Vertices)
            {
                minX = Math.Min(minX, v.x); minY = Math.Min(minY, v.y); minZ = Math.Min(minZ, v.z);
                maxX = Math.Max(maxX, v.x); maxY = Math.Max(maxY, v.y); maxZ = Math.Max(maxZ, v.z);
            }
            m_Bounds = new Bounds(new Vector3((minX + maxX) * 0.5f, (minY + maxY) * 0.5f, (minZ + maxZ) * 0.5f),
                                  new Vector3(maxX - minX, maxY - minY, maxZ - minZ));
        }

        internal override Object CloneForInstantiate()
        {
            Mesh copy = (Mesh)base.CloneForInstantiate();
            copy.m_Owner = null;
            return copy;
        }

        internal static Mesh Instance(Mesh source)
        {
            Mesh m = new Mesh();
            m.m_Vertices = source.m_Vertices;
            m.m_Normals = source.m_Normals;
            m.m_Tangents = source.m_Tangents;
            m.m_UV = source.m_UV;
            m.m_UV4 = source.m_UV4;
            m.m_Colors = source.m_Colors;
            m.m_BoneWeights = source.m_BoneWeights;
            m.m_Indices = new List<int[]>(source.m_Indices);
            m.m_Topologies = new List<MeshTopology>(source.m_Topologies);
            m.m_Bounds = source.m_Bounds;
            m.name = source.name + " Instance";
            return m;
        }

        // Nothing to upload without a GPU; the data stays readable.
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public class MeshFilter : Component
    {
        Mesh m_Mesh;

        // As Unity: the first read makes this filter its own copy of a shared mesh.
        public Mesh mesh
        {
            get
            {
                if (m_Mesh == null)
                {
                    m_Mesh = new Mesh();
                    m_Mesh.m_Owner = this;
                }
                else if (!ReferenceEquals(m_Mesh.m_Owner, this))
                {
                    Mesh copy = Mesh.Instance(m_Mesh);
                    copy.m_Owner = this;
                    m_Mesh = copy;
                }
                return m_Mesh;
            }
            set
            {
                m_Mesh = value;
                if (value != null) value.m_Owner = this;
            }
        }
    }
}
