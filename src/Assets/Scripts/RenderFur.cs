/*
 * Builds shell-style fur on the object's renderer and exposes live tuning of length, direction and
 * layer count. InitializeFur first builds a shared static noise texture through CreateFurTextures,
 * then replaces the renderer's materials with a base material plus one fur-shader material per
 * layer, copying textures from the renderer's existing material. The noise buffer, its size, layer
 * count and textures are static, so every instance shares the first set built. Update pushes
 * FurLength and FurDirection to the shell materials each frame and rebuilds the materials when
 * FurLayers changes.
 */
using UnityEngine;

public class RenderFur : MonoBehaviour
{
    [Range(0.0f, 0.4f)]
    public float FurLength = 0.1f;
    [Range(0.0f, 2.0f)]
    public float FurDirection = 0.02f;
    [Range(1, 32)]
    public int FurLayers = 7;

    /// <summary>
    /// Layer count the current materials were built for; -1 makes it differ from any valid
    /// FurLayers until InitializeFur runs.
    /// </summary>
    private int PreviousFurLayers = -1;

    public Material OriginalMaterial;

    public Texture2D FurMask;

    static uint GlobalFurTexSize = 256;
    static uint g_Density = 2000;
    /// <summary>
    /// Flat noise buffer shared by all instances; a non-empty buffer makes CreateFurTextures return
    /// at once.
    /// </summary>
    static Color[] data = null;

    static uint m_Size;
    static uint m_NumLayers;

    static int RAND_MAX = 65535;
    static float INV_RAND_MAX = 1.0f / (RAND_MAX + 1);

    /// <summary>
    /// Random.Range with int arguments excludes its maximum, so the draw is 0..65534 and the result
    /// lies in [0, max * 65534/65536).
    /// </summary>
    static float rnd(float max)
    {
        return max * INV_RAND_MAX * Random.Range(0, RAND_MAX);
    }

    /// <summary>
    /// Same draw mapped into [min, max); rnd(0, 1000) gives at most about 999.98.
    /// </summary>
    static float rnd(float min, float max)
    {
        return min + (max - min) * INV_RAND_MAX * Random.Range(0, RAND_MAX);
    }

    void Start()
    {
        // Runs before InitializeFur so the shell materials receive the scaled length, e.g. 0.1
        // becomes 0.06.
        FurLength *= 0.6f; //Match new shader fur length
        InitializeFur();
    }

    void InitializeFur()
    {
        // Recorded first so Update's layer-count check sees no change while these materials are
        // current.
        PreviousFurLayers = FurLayers;
        GameObject go = gameObject;
        if (go)
        {
            // Create fur shell layers
            Renderer rend = (Renderer)go.GetComponent(typeof(Renderer));
            bool isUsingCustomSSSShadersForRWROX = true;
            if (rend)
            {
                // Shadows are off for the whole renderer, base pass included.
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
                VPUtils.Log("Before CreateFurTextures", VPUtils.LogType.INFO);
                // Builds one 256x256 layer only on the first call across all instances; later
                // calls return early.
                CreateFurTextures(0x5DB58, GlobalFurTexSize, 1, g_Density);
                VPUtils.Log("Enabling Fur on " + go.name, VPUtils.LogType.INFO);
                
                Material m = rend.material;

                // Keeps the renderer's material from before the swap as the source of every
                // texture and value copied below.
                OriginalMaterial = m;

                int materialCount = FurLayers;
                if (isUsingCustomSSSShadersForRWROX)
                {
                    // Slot 0 holds the base material, so shells take the remaining FurLayers
                    // slots.
                    materialCount = FurLayers + 1;
                }
                rend.materials = new Material[materialCount];

                if (isUsingCustomSSSShadersForRWROX)
                {
                    var simpleLitShader = Shader.Find("Custom/FR_Simple_D+N+S+L");
                    rend.material = new Material(simpleLitShader);
                    rend.materials[0].name = "BaseMaterial";
                    rend.materials[0].shader = simpleLitShader;
                    rend.materials[0].SetTexture("_MainTex", m.GetTexture("_MainTex"));
                    rend.materials[0].SetTextureScale("_MainTex", m.GetTextureScale("_MainTex"));
                    rend.materials[0].SetTexture("_BumpMap", m.GetTexture("_BumpMap"));
                    rend.materials[0].SetTextureScale("_BumpMap", m.GetTextureScale("_BumpMap"));

                    Texture specGlossMap = m.GetTexture("_SpecGlossMap");
                    if (rend.materials[0].HasProperty("_SpecGlossMap"))
                    {
                        rend.materials[0].SetTexture("_SpecGlossMap", specGlossMap);
                        rend.materials[0].SetTextureScale("_SpecGlossMap", m.GetTextureScale("_SpecGlossMap"));
                    }
                    if (rend.materials[0].HasProperty("_OcclusionMap"))
                    {
                        rend.materials[0].SetTexture("_OcclusionMap", m.GetTexture("_OcclusionMap"));
                        rend.materials[0].SetTextureScale("_OcclusionMap", m.GetTextureScale("_OcclusionMap"));
                    }
                    // The base pass uses layer 0 with a unit length, while shells get FurLength
                    // below.
                    rend.materials[0].SetFloat("_FurLength", 1.0f);
                    rend.materials[0].SetFloat("_Layer", 0.0f);

                    // Metallic and glossiness are copied only when both the source and the base
                    // shader declare them.
                    if (m.HasProperty("_Metallic") && rend.materials[0].HasProperty("_Metallic"))
                    {
                        rend.materials[0].SetFloat("_Metallic", m.GetFloat("_Metallic"));
                    }
                    if (m.HasProperty("_Glossiness") && rend.materials[0].HasProperty("_Glossiness"))
                    {
                        rend.materials[0].SetFloat("_Glossiness", m.GetFloat("_Glossiness"));
                    }
                }

                string furShaderName = "Custom/FurShader";
                if (Shader.Find(furShaderName) == null)
                {
                    VPUtils.Log("ERROR!! CANNOT FIND SHADER " + furShaderName + " !!!! Did you forget to include it in the <Always included> shaders ?", VPUtils.LogType.INFO);
                }

                for (int i = 0; i < FurLayers; i++)
                {
                    // Shells run from 1/FurLayers up to exactly 1, e.g. with 7 layers: 1/7, 2/7,
                    // ... 7/7; 0 is left to the base.
                    float layer = (float)(i + 1) / (float)FurLayers;
                    float actualLength = FurLength;

                    // Shifted by one past the base material in slot 0.
                    int arrayIndex = i + 1;
                    if (!isUsingCustomSSSShadersForRWROX)
                    {
                        arrayIndex = i;
                    }

                    rend.materials[arrayIndex].name = "Layer " + i;
                    rend.materials[arrayIndex].shader = Shader.Find(furShaderName);

                    // SrcAlpha with OneMinusSrcAlpha is standard alpha blending, so each shell
                    // blends over those drawn before it.
                    rend.materials[arrayIndex].SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    rend.materials[arrayIndex].SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);

                    rend.materials[arrayIndex].SetTexture("_MainTex", m.GetTexture("_MainTex"));
                    rend.materials[arrayIndex].SetTextureScale("_MainTex", m.GetTextureScale("_MainTex"));

                    // A mask on the source material is copied and kept in the FurMask field;
                    // otherwise a shell shader that has the property gets whatever FurMask already
                    // holds.
                    if (m.HasProperty("_FurMask"))
                    {
                        FurMask = (Texture2D)m.GetTexture("_FurMask");
                        rend.materials[arrayIndex].SetTexture("_FurMask", FurMask);
                        rend.materials[arrayIndex].SetTextureScale("_FurMask", m.GetTextureScale("_FurMask"));
                    }
                    else if (rend.materials[arrayIndex].HasProperty("_FurMask"))
                    {
                        rend.materials[arrayIndex].SetTexture("_FurMask", FurMask);
                    }

                    CopyMaterialTexture(m, rend.materials[arrayIndex], "_BumpMap");
                    CopyMaterialTexture(m, rend.materials[arrayIndex], "_SpecGlossMap");

                    // All shells sample the same texture; with one noise layer, GetFurTexture
                    // returns index 0 for any input.
                    rend.materials[arrayIndex].SetTexture("_FurTex", GetFurTexture(0.0f));
                    rend.materials[arrayIndex].SetFloat("_FurLength", actualLength);
                    rend.materials[arrayIndex].SetFloat("_Layer", layer);
                    rend.materials[arrayIndex].SetColor("_SecondaryColor", new Color(1, 1, 1, 1));
                    rend.materials[arrayIndex].SetInt("_CustomizationType", 2);
                }
            }
        }

        // Runs after the material swap, and also when no renderer was found.
        if (LightManager.THIS != null)
        {
            LightManager.THIS.Initialize(true);
        }
    }

    /// <summary>
    /// Copies only the texture, not its scale, and leaves the destination unchanged when the source
    /// lacks the property.
    /// </summary>
    void CopyMaterialTexture(Material Source, Material Destination, string Property)
    {
        if (Source.HasProperty(Property))
        {
            Destination.SetTexture(Property, Source.GetTexture(Property));
        }
    }

    /// <summary>
    /// The buffer is layer-major, then row y, then column x: with m_Size 256, layer 0, x 3, y 2
    /// maps to 2*256+3 = 515.
    /// </summary>
    static void DATA(uint layer, uint x, uint y, Color C)
    {
        data[(m_Size * m_Size) * layer + m_Size * y + x] = C;
    }

    static void SetData(uint layer, uint x, uint y, Color C)
    {
        data[(m_Size * m_Size) * layer + m_Size * y + x] = C;
    }

    static Color GetData(uint layer, uint x, uint y)
    {
        return data[(m_Size * m_Size) * layer + m_Size * y + x];
    }

    /// <summary>
    /// Writes only the green channel of the stored colour.
    /// </summary>
    static void SetAlpha(uint layer, uint x, uint y, float a)
    {
        data[(m_Size * m_Size) * layer + m_Size * y + x].g = a;
    }

    static void MultiplyData(uint layer, uint x, uint y, float Mul)
    {
        data[(m_Size * m_Size) * layer + m_Size * y + x].r *= Mul;        //red = height
    }

    /// <summary>
    /// Fills m_NumLayers layers of size x size with random heights, box-blurs layer 0, then uploads
    /// each layer as its own texture.
    /// </summary>
    static void CreateFurTextures(uint seed, uint size, uint num, uint idensity)
    {
        if ((data != null) && (data.Length != 0))
        {
            return;
        }

        m_Size = size;
        m_NumLayers = num;
        data = new Color[m_NumLayers * m_Size * m_Size];

        for (uint j = 0; j < m_NumLayers; j++)
        {
            float length = (float)j / (float)m_NumLayers;
            length = 1.0f - length;
            int density = (int)(idensity * length * 6);
            for (uint x = 0; x < m_Size; x++)
            {
                for (uint y = 0; y < m_Size; y++)
                {
                    // Height in [0, 1) scaled to [0, 1.5) in red; green and blue are 0 and alpha
                    // 0.5.
                    float height = (rnd(0.0f, 1000.0f) / 1000.0f);
                    SetData(j, x, y, new Color(height * 1.5f, 0.0f, 0.0f, 0.5f));
                }
            }
        }

        // A radius of 2 gives a 5x5 window of 25 samples; stepMax 1 runs the blur once and only on
        // layer 0.
        int erodeSize = 2;
        for (int step = 0, stepMax = 1; step < stepMax; step++)
        {
            uint layer = 0;
            for (uint x = 0; x < GlobalFurTexSize; x++)
            {
                for (uint y = 0; y < GlobalFurTexSize; y++)
                {
                    Color c = new Color(0, 0, 0);
                    for (int dx = -erodeSize; dx <= erodeSize; dx++)
                    {
                        for (int dy = -erodeSize; dy <= erodeSize; dy++)
                        {
                            // Neighbours beyond an edge are clamped to the border pixel, so edge
                            // pixels weight the border more.
                            int pixelColumn = (int)(x + dx);
                            int pixelRow = (int)(y + dy);

                            if (pixelColumn < 0) pixelColumn = 0;
                            if (pixelColumn >= GlobalFurTexSize) pixelColumn = (int)GlobalFurTexSize - 1;

                            if (pixelRow < 0) pixelRow = 0;
                            if (pixelRow >= GlobalFurTexSize) pixelRow = (int)GlobalFurTexSize - 1;

                            Color temp = GetData(layer, (uint)pixelColumn, (uint)pixelRow);

                            c += temp;
                        }
                    }
                    // Divides every channel by 25; alpha stays 0.5 because 25 samples of 0.5 sum
                    // to 12.5.
                    c /= ((erodeSize * 2 + 1) * (erodeSize * 2 + 1));
                    // Written in place, so later pixels average neighbours that were already
                    // blurred.
                    SetData(layer, x, y, c);
                }
            }
        }

        m_Textures = new Texture2D[m_NumLayers];

        for (uint j = 0; j < m_NumLayers; j++)
        {
            // RGBA32 without mipmaps; Apply uploads the pixels after SetPixels.
            m_Textures[j] = new Texture2D((int)m_Size, (int)m_Size, TextureFormat.RGBA32, false);
            Color[] c = new Color[m_Size * m_Size];
            for (uint x = 0; x < m_Size; x++)
            {
                for (uint y = 0; y < m_Size; y++)
                {
                    // Same row-major order SetPixels expects, index y * size + x.
                    c[y * m_Size + x] = GetData(j, x, y);
                }
            }
            m_Textures[j].SetPixels(c);
            m_Textures[j].Apply();
        }
    }

    static Texture2D[] m_Textures;

    //Returns a texture for the fractional layer in the range (0-1)
    static Texture GetFurTexture(float layer)
    {
        // Clamps to [0, 0.9999] so the index never reaches m_NumLayers: with 4 layers, 0.5 gives
        // floor(2.0) = 2 and 1.0 gives floor(3.9996) = 3.
        int index = (int)(Mathf.Floor(m_NumLayers * Mathf.Max(0, Mathf.Min(0.9999f, layer))));
        return m_Textures[index];
    }

    /// <summary>
    /// Replaces the mesh's submesh 0 with FurLayers copies of its geometry, each copy's indices
    /// shifted by one vertex block: with 100 vertices, copy 2 uses indices plus 200.
    /// </summary>
    void MakeFurMesh(Mesh OriginalMesh)
    {
        Vector3[] verts = OriginalMesh.vertices;
        Vector3[] normals = OriginalMesh.normals;
        Vector2[] uvs = OriginalMesh.uv;
        Vector4[] tan = OriginalMesh.tangents;
        Color[] colors = OriginalMesh.colors;
        int[] indices = OriginalMesh.GetIndices(0);

        Vector3[] newVertices = new Vector3[verts.Length * FurLayers];
        Vector3[] newNormals = new Vector3[normals.Length * FurLayers];
        Vector2[] newUVs = new Vector2[uvs.Length * FurLayers];
        Vector4[] newTangents = new Vector4[tan.Length * FurLayers];
        // Sized by the tangent count; the loop reads colors[vert] for every vertex.
        Color[] newColors = new Color[tan.Length * FurLayers];
        int[] newIndices = new int[indices.Length * FurLayers];

        for (int fl=0;fl< FurLayers; fl++)
        {
            for (int vert=0;vert< verts.Length;vert++)
            {
                int idx = vert + fl * verts.Length;
                newVertices[idx] = verts[vert];
                newNormals[idx] = normals[vert];
                newUVs[idx] = uvs[vert];
                newTangents[idx] = tan[vert];
                newColors[idx] = colors[vert];
            }
            for (int idx=0;idx< indices.Length;idx++)
            {
                newIndices[idx + fl * indices.Length] = indices[idx] + fl * verts.Length;
            }
        }
        OriginalMesh.vertices = newVertices;
        OriginalMesh.normals = newNormals;
        OriginalMesh.uv = newUVs;
        OriginalMesh.tangents = newTangents;
        OriginalMesh.colors = newColors;
        OriginalMesh.SetIndices(newIndices, MeshTopology.Triangles, 0);
    }

    void Update()
    {
        bool DebugMode = true;

        if (!DebugMode)
            return;

        Renderer rend = (Renderer)GetComponent(typeof(Renderer));
        if (rend != null)
        {
            // Slot 0 is the base material, so only shells from index 1 take the live length and
            // direction.
            if (rend.materials.Length > 1)
            {
                for (int i = 1; i < rend.materials.Length; i++)
                {
                    rend.materials[i].SetFloat("_FurLength", FurLength);
                    rend.materials[i].SetFloat("_FurDirection", FurDirection);
                }
            }
        }

        //Check if layers has changed
        if (PreviousFurLayers != FurLayers)
        {
            // Rebuilds the materials for the new count; the noise textures are kept because
            // CreateFurTextures returns early.
            InitializeFur();
        }
    }
}
