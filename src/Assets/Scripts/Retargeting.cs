/*
 * Drives an avatar's lip, eyebrow and jaw bones from per-frame face tracker output. Start flattens
 * the skeleton under the "Character" node into index-addressed lists, resolves the head, jaw and
 * lower-lip bones, bakes the support mesh into head space with remapped UVs, normals and per-face
 * UV centers, and records rest data for each contour. Each LateUpdate moves the lip contour in the
 * mesh's UV space and projects it back onto the mesh surface, shifts the eyebrows along head axes,
 * turns the jaw to follow the lower lip, and only then writes the results into the bones. Nothing
 * runs per frame unless every Start step succeeded.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public class Retargeting : MonoBehaviour {
    /// <summary>
    /// Holds one frame of tracker output as read in LateUpdate. Confidence multiplies every
    /// movement scale, and each array is a list of 2D offsets resampled along the matching contour,
    /// so its length need not equal the bone count. Clear zeroes the three offset arrays but leaves
    /// valid, confidence and chin as they are.
    /// </summary>
    public class TrackerData {
        public bool valid = false;
        public float confidence = 0f;
        public Vector2[] outer_lips = null;
        public Vector2[] eyebrow_left = null;
        public Vector2[] eyebrow_right = null;
        public Vector2 chin = default(Vector2);

        public void Clear() {
            VPUtils.Fill(outer_lips, Vector2.zero);
            VPUtils.Fill(eyebrow_left, Vector2.zero);
            VPUtils.Fill(eyebrow_right, Vector2.zero);
        }
    }

    [Header("Debugging options")]
    private const bool DebugApplyRotations = true;
    private const int DefaultBoneCapacity = 256;
    /// <summary>
    /// Parent -1 at level 0 packs to 0xFFFF0000, and because DecodeParent shifts a signed int it
    /// decodes back to -1.
    /// </summary>
    private static readonly uint RootEncoding = EncodeParentAndLevel(-1, 0);

    /// <summary>
    /// The order forms one closed loop of 36 names: left corner across the upper lip to the right
    /// corner, then back along the lower lip from right to left. Neighbours in this list define
    /// each bone's tangent frame and SampleWrap maps tracker offsets around it, so order matters;
    /// names missing on the skeleton are dropped, which shifts later entries.
    /// </summary>
    private static readonly string[] OuterBoneNames = new string[] {
		"BipLLipCorner", "BipLLipUpper_8", "BipLLipUpper_7", "BipLLipUpper_6", "BipLLipUpper_5",
		"BipLLipUpper_4", "BipLLipUpper_3", "BipLLipUpper_2", "BipLLipUpper_1", "Bip_LipUpper",
		"BipRLipUpper_1", "BipRLipUpper_2", "BipRLipUpper_3", "BipRLipUpper_4", "BipRLipUpper_5",
		"BipRLipUpper_6", "BipRLipUpper_7", "BipRLipUpper_8", "BipRLipCorner",

		"BipRLipDown_8", "BipRLipDown_7", "BipRLipDown_6", "BipRLipDown_5", "BipRLipDown_4",
        "BipRLipDown_3", "BipRLipDown_2", "BipRLipDown_1", "Bip_LipDown", "BipLLipDown_1",
        "BipLLipDown_2", "BipLLipDown_3", "BipLLipDown_4", "BipLLipDown_5", "BipLLipDown_6",
        "BipLLipDown_7", "BipLLipDown_8"
    };

    /// <summary>
    /// Open contour ordered from 0 to 4; tracker offsets are spread over it end to end with
    /// SampleClamp.
    /// </summary>
    private static readonly string[] LeftEyebrowBoneNames = new string[] {
        "BipLEyebrow_0", "BipLEyebrow_1", "BipLEyebrow_2", "BipLEyebrow_3", "BipLEyebrow_4"
    };

    private static readonly string[] RightEyebrowBoneNames = new string[] {
        "BipREyebrow_0", "BipREyebrow_1", "BipREyebrow_2", "BipREyebrow_3", "BipREyebrow_4"
    };

    private bool m_initialized = false; // this will happen at Start()
    /// <summary>
    /// Every bone below the skeleton root in depth-first preorder; a bone's position in this list
    /// is its index everywhere else, including contour bone lists and m_initialPoses.
    /// </summary>
    private List<Transform> m_bones = new List<Transform>(DefaultBoneCapacity);
    /// <summary>
    /// Parallel to m_bones: packed parent index and depth, see EncodeParentAndLevel.
    /// </summary>
    private List<uint> m_parentAndLevel = new List<uint>(DefaultBoneCapacity);
    /// <summary>
    /// Name to index in m_bones; if names repeat, the last bone in preorder wins.
    /// </summary>
    private Dictionary<string, int> m_boneByName = new Dictionary<string, int>(DefaultBoneCapacity);
    /// <summary>
    /// Triangle list of the support mesh, three vertex indices per face.
    /// </summary>
    private int[] m_supportIndices = null;
    /// <summary>
    /// Support mesh vertices in head-local space as posed at Start; they are brought to world
    /// through the head's current transform whenever they are used.
    /// </summary>
    private Vector3[] m_supportVertices = null;
    /// <summary>
    /// Per-vertex UVs remapped by GetPostProcessedUVs, so the mesh spans roughly 0..1 with V
    /// flipped.
    /// </summary>
    private Vector2[] m_supportMapping = null;
    private Vector3[] m_supportNormals = null;
    /// <summary>
    /// UV centroid of each face, indexed by face number rather than by offset into the index array.
    /// </summary>
    private Vector2[] m_supportMappingCenters = null;
    /// <summary>
    /// Local pose of every bone captured before the idle clip is sampled; ApplyContour blends
    /// descendants of lip bones back toward these.
    /// </summary>
    private Pose[] m_initialPoses = null;
    /// <summary>
    /// Head-local unit axes picked by InitAxis; each is one of plus or minus X, Y or Z.
    /// </summary>
    private Vector3 m_headUp;
    private Vector3 m_headForward;
    private Vector3 m_headRight;
    private UVContour m_outerLips = null;
    /// <summary>
    /// Position of Bip_LipDown inside the lip contour, -1 if it is not there; UpdateJawAngles
    /// indexes the contour with it.
    /// </summary>
    private int m_lowerLipIndex = -1;
    private Contour m_leftEyebrow = null;
    private Contour m_rightEyebrow = null;
    private int m_bipHead = -1;
    private int m_bipJaw = -1;
    private int m_bipLowerLip = -1;
    /// <summary>
    /// Rest position of the lower lip in head space, compared each frame with where the lip contour
    /// puts it.
    /// </summary>
    private Vector3 m_lowerLipHead = default(Vector3);
    /// <summary>
    /// Jaw transform relative to the head at rest; its translation is the jaw pivot and its
    /// rotation is the base for each new jaw rotation.
    /// </summary>
    private Matrix4x4 m_jawInHead = Matrix4x4.identity;
    private Quaternion m_jawInHeadRot = Quaternion.identity;
    private Bounds m_initialBounds = new Bounds();
    private ULSeeTrackerInterface m_trackerInterface = null;
    /// <summary>
    /// Blend toward leaving the lips alone while speech visemes are strong; ApplyContour uses one
    /// minus its value as the tracker weight.
    /// </summary>
    private SlowValue m_fadeVisemeOverride = new SlowValue(0f, 2f);

    /// <summary>
    /// Multiply the tracker's lip offsets per axis, before confidence and the lip contour's rest
    /// length scale them further.
    /// </summary>
    [Range(0f, 10f)]
    [Header("Movement scaling factors")]
    public float MouthScaleX = 1f;
    [Range(0f, 10f)]
    public float MouthScaleY = 1f;

    /// <summary>
    /// Same for eyebrow offsets, which move bones along the head's right and up axes.
    /// </summary>
    [Range(0f, 2f)]
    public float EyebrowScaleX = 0.875f;
    [Range(0f, 2f)]
    public float EyebrowScaleY = 0.875f;

    /// <summary>
    /// Its triangles, UVs and vertices are baked into head-space caches once, during Start.
    /// </summary>
    [Tooltip("Support mesh for mouth bones (required)")]
    public Mesh SupportMesh = null;
    /// <summary>
    /// Must contain a Character node for the skeleton; the idle clip is also sampled on it.
    /// </summary>
    public GameObject AvatarRoot = null;
    [Space(10f)]
    public bool DebugMesh = false;
    public Color DebugMeshColor = Color.white;
    [Space(10f)]
    public bool DebugBones = false;
    [Range(0f, 0.2f)]
    public float DebugBoneScale = 0.05f;
    public Color DebugBoneColor = Color.white;
    public Color DebugBoneColorClamped = Color.blue;

    /// <summary>
    /// Level sits in the low 16 bits.
    /// </summary>
    private static int DecodeLevel(uint parent_and_level) {
        return (int)parent_and_level & 0x0000ffff;
    }

    /// <summary>
    /// The arithmetic right shift of the signed value keeps the sign, so a parent of -1 survives;
    /// parent indices must stay below 32768 to decode as themselves.
    /// </summary>
    private static int DecodeParent(uint parent_and_level) {
        return (int)parent_and_level >> 16;
    }

    /// <summary>
    /// Example: parent 5 and level 3 pack to 0x00050003. Levels above 65535 keep only their low 16
    /// bits.
    /// </summary>
    private static uint EncodeParentAndLevel(int parent, int level) {
        return (uint)((parent << 16) | (level & 0x0000ffff));
    }

    private int GetParent(int index) {
        return DecodeParent(m_parentAndLevel[index]);
    }

    private int GetLevel(int index) {
        return DecodeLevel(m_parentAndLevel[index]);
    }

    /// <summary>
    /// Appends the node and then all its children recursively, so m_bones is in preorder: each
    /// bone's whole subtree follows it contiguously and every bone in that run has a parent index
    /// at or above it. IsDescendantOf depends on that layout.
    /// </summary>
    private void InitHierarchy(Transform node, int parent_index, int level) {
        m_bones.Add(node);
        m_parentAndLevel.Add(EncodeParentAndLevel(parent_index, level));
        // The node just added becomes the parent for its children.
        parent_index = m_bones.Count - 1;
        ++level;

        foreach (Transform child in node) {
            InitHierarchy(child, parent_index, level);
        }
    }

    /// <summary>
    /// Logs one line per bone, indented by depth, with its depth and parent index.
    /// </summary>
    private void PrintHierarchy() {
        for (int i = 0; i < m_bones.Count; ++i) {
            int level = GetLevel(i);
            int parent = GetParent(i);
            string indent = new string(' ', level);
            VPUtils.Log(indent + " " + m_bones[i].name + "(" + level + ") / " + parent + "\n", VPUtils.LogType.INFO);
        }
    }

    // returns false for progagating to calling scope
    private bool InitRequiredBone(string name, out int index) {
        // On failure the out index is set to -1 and an error is logged; callers stop setup when
        // this returns false.
        if (m_boneByName.TryGetValue(name, out index)) {
            return true;
        } else {
            index = -1;
            VPUtils.Log("ERROR! " + name + " not found, retargeting disabled.", VPUtils.LogType.ERROR);
            return false;
        }
    }

    /// <summary>
    /// Finds the triangle whose centroid is nearest a world point, using the head's current
    /// transform to bring the point into the mesh's head-local space. Returns the offset of the
    /// triangle's first entry in m_supportIndices, or -1 when there are no triangles; ties keep the
    /// earlier triangle.
    /// </summary>
    private int GetClosestFaceIndex(Vector3 point) {
        Transform head = m_bones[m_bipHead];
        Matrix4x4 world_to_local = head.worldToLocalMatrix;

        // Scaling by 3 compares the point with a+b+c, three times the centroid; every squared
        // distance grows by the same factor 9, so the nearest triangle is unchanged.
        point = world_to_local.MultiplyPoint3x4(point) * 3.0f; // matches the undivided triangle centers below

        int best_index = -1;
        float best_dist = float.MaxValue;

        for (int i = 0; i < m_supportIndices.Length; i += 3) {
            int a_index = m_supportIndices[i];
            int b_index = m_supportIndices[i + 1];
            int c_index = m_supportIndices[i + 2];

            Vector3 a = m_supportVertices[a_index];
            Vector3 b = m_supportVertices[b_index];
            Vector3 c = m_supportVertices[c_index];

            Vector3 center = a + b + c; // no need to divide by 3

            Vector3 vec = center - point; // optimized
            float mag = vec.sqrMagnitude;

            if (mag >= best_dist) {
                continue;
            }

            best_dist = mag;
            best_index = i;
        }

        return best_index;
    }

    // closest triangle by uv distance
    private int GetClosestFaceIndex(Vector2 uv) {
        // Linear scan of m_supportMappingCenters. The winning face number is multiplied by 3 at
        // the end so both overloads return an offset into m_supportIndices, e.g. face 4 becomes
        // 12; -1 means no faces.
        int best_index = -1;
        float best_dist = float.MaxValue;

        for (int face_index = 0; face_index < m_supportMappingCenters.Length; face_index++) {
            Vector2 ct = m_supportMappingCenters[face_index];
            Vector2 vec = ct - uv; // optimized
            float mag = vec.sqrMagnitude;

            if (mag >= best_dist) {
                continue;
            }

            best_dist = mag;
            best_index = face_index;
        }

        if (best_index != -1) {
            best_index *= 3;
        }

        return best_index;
    }

    /// <summary>
    /// Maps a remapped UV to a world point on the support mesh: pick the triangle with the nearest
    /// UV centroid, take barycentric weights of uv in that triangle's UVs, and blend its head-local
    /// vertices and normals with them before transforming through the head's current transform. The
    /// chosen triangle need not contain uv. With no faces it returns the zero vector and a forward
    /// normal.
    /// </summary>
    private Vector3 UVToWorld(Vector2 uv, out Vector3 normal) {
        int face_index = GetClosestFaceIndex(uv);

        if (face_index == -1) {
            normal = Vector3.forward;
            return Vector2.zero;
        }

        int index0 = m_supportIndices[face_index + 0];
        int index1 = m_supportIndices[face_index + 1];
        int index2 = m_supportIndices[face_index + 2];

        Vector2 t0 = m_supportMapping[index0];
        Vector2 t1 = m_supportMapping[index1];
        Vector2 t2 = m_supportMapping[index2];

        Vector3 wt = VPUtils.GetBarycentricCoords(t0, t1, t2, uv);

        Vector3 p0 = m_supportVertices[index0];
        Vector3 p1 = m_supportVertices[index1];
        Vector3 p2 = m_supportVertices[index2];

        Vector3 n0 = m_supportNormals[index0];
        Vector3 n1 = m_supportNormals[index1];
        Vector3 n2 = m_supportNormals[index2];

        Transform head = m_bones[m_bipHead];
        Matrix4x4 local_to_world = head.localToWorldMatrix;

        // The blended normal is not renormalized here, and TransformDirection keeps its length.
        normal = head.TransformDirection(n0 * wt.x + n1 * wt.y + n2 * wt.z);

        return head.TransformPoint(p0 * wt.x + p1 * wt.y + p2 * wt.z);
    }

    /// <summary>
    /// Inverse of UVToWorld for a world point: nearest triangle by 3D centroid, barycentric weights
    /// of the point within that triangle in world space, then the same weights applied to the
    /// vertex UVs and normals. Used at setup to find each lip bone's rest UV.
    /// </summary>
    private Vector2 GetUV(Vector3 point, out Vector3 normal) {
        int face_index = GetClosestFaceIndex(point);

        if (face_index == -1) {
            normal = Vector3.forward;
            return Vector2.zero;
        }

        Transform head = m_bones[m_bipHead];
        Matrix4x4 local_to_world = head.localToWorldMatrix;

        int index0 = m_supportIndices[face_index + 0];
        int index1 = m_supportIndices[face_index + 1];
        int index2 = m_supportIndices[face_index + 2];

        Vector3 p0 = local_to_world.MultiplyPoint3x4(m_supportVertices[index0]);
        Vector3 p1 = local_to_world.MultiplyPoint3x4(m_supportVertices[index1]);
        Vector3 p2 = local_to_world.MultiplyPoint3x4(m_supportVertices[index2]);

        Vector3 bc = VPUtils.GetBarycentricCoords(p0, p1, p2, point);

        Vector2 t0 = m_supportMapping[index0];
        Vector2 t1 = m_supportMapping[index1];
        Vector2 t2 = m_supportMapping[index2];

        Vector3 n0 = m_supportNormals[index0];
        Vector3 n1 = m_supportNormals[index1];
        Vector3 n2 = m_supportNormals[index2];

        normal = head.TransformDirection(n0 * bc.x + n1 * bc.y + n2 * bc.z);

        return t0 * bc.x + t1 * bc.y + t2 * bc.z;
    }

    /// <summary>
    /// Rest UV and world normal for each bone, in list order; both arrays have one entry per bone.
    /// </summary>
    private Vector2[] GetUVs(List<int> bone_indices, out Vector3[] normals) {
        Vector2[] offsets = new Vector2[bone_indices.Count];
        normals = new Vector3[bone_indices.Count];
        for (int i = 0; i < bone_indices.Count; ++i) {
            Transform bone = m_bones[bone_indices[i]];
            offsets[i] = GetUV(bone.position, out normals[i]);
        }
        return offsets;
    }

    /// <summary>
    /// Builds a frame at contour point i from its neighbours, wrapping at both ends: with 36 bones,
    /// i = 0 uses 35 and 1. Column 0 is the normal, column 1 points from the point toward its
    /// neighbours' midpoint, column 2 runs along the contour, and column 3 is the point. The list
    /// must be non-empty, since its count is the modulus.
    /// </summary>
    private Matrix4x4 GetTangentSpace(List<int> bone_indices, Vector3[] positions, Vector3[] normals, int i) {
        int i0 = (i + bone_indices.Count - 1) % bone_indices.Count;
        int i2 = (i + 1) % bone_indices.Count;

        Vector3 prev = positions[i0];
        Vector3 curr = positions[i];
        Vector3 next = positions[i2];

        Vector3 tangent = (next - prev) * 0.5f;
        Vector3 middle = (prev + next) * 0.5f;
        Vector3 normal = normals[i];

        Vector3 tangent_y = middle - curr;
        Vector3 tangent_z = tangent;

        // Both candidates are flattened onto the plane perpendicular to the normal before one is
        // chosen.
        tangent_z -= normal * Vector3.Dot(normal, tangent_z);
        tangent_y -= normal * Vector3.Dot(normal, tangent_y);

        // The longer flattened vector is normalized and the other rebuilt by a cross product, so a
        // near-zero vector is never normalized; where curr lies midway between its neighbours
        // tangent_y vanishes and the along-contour direction is used.
        if (tangent_z.sqrMagnitude > tangent_y.sqrMagnitude) {
            tangent_z.Normalize();
            tangent_y = Vector3.Cross(tangent_z, normal);
        } else {
            tangent_y.Normalize();
            tangent_z = Vector3.Cross(normal, tangent_y);
        }

        // NOTE developed with Blender, in which space Y and Z axes are swapped
        Matrix4x4 result = Matrix4x4.identity;
        result.m00 = normal.x;
        result.m10 = normal.y;
        result.m20 = normal.z;
        result.m01 = tangent_y.x;
        result.m11 = tangent_y.y;
        result.m21 = tangent_y.z;
        result.m02 = tangent_z.x;
        result.m12 = tangent_z.y;
        result.m22 = tangent_z.z;
        result.m03 = curr.x;
        result.m13 = curr.y;
        result.m23 = curr.z;

        return result;
    }

    /// <summary>
    /// For each bone, its world matrix expressed in its rest contour frame (inverse frame times
    /// bone matrix). ApplyContour multiplies the current frame by this, so a bone keeps its rest
    /// placement relative to the frame as the frame moves.
    /// </summary>
    private Matrix4x4[] GetTangentSpaceOffsets(List<int> bone_indices, Vector3[] positions, Vector3[] normals) {
        Matrix4x4[] offsets = new Matrix4x4[bone_indices.Count];

        for (int i = 0; i < bone_indices.Count; ++i) {
            Matrix4x4 local_to_world = m_bones[bone_indices[i]].localToWorldMatrix;
            Matrix4x4 tm = GetTangentSpace(bone_indices, positions, normals, i);
            offsets[i] = tm.inverse * local_to_world;
        }

        return offsets;
    }

    /// <summary>
    /// Sums segment lengths of the polyline; full also adds the closing segment back to the first
    /// point. Points (0,0,0), (1,0,0), (1,1,0) measure 2 open and about 3.414 closed. Fewer than
    /// two points give 0.
    /// </summary>
    private float Measure(Vector3[] points, bool full) {
        if (points.Length < 2) {
            return 0f;
        }

        float length = 0f;
        Vector3 p0 = points[0];

        for (int i = 1; i < points.Length; ++i) {
            Vector3 p1 = points[i];
            length += (p1 - p0).magnitude;
            p0 = p1;
        }

        if (full) {
            length += (p0 - points[0]).magnitude;
        }

        return length;
    }

    /// <summary>
    /// Remaps the mesh UVs linearly so their bounding box spans -0.01..1.01 in U and 1.01..-0.01 in
    /// V, flipping V. With U bounds 0.2..0.7 the scale is 2.04 and the offset -0.418, so 0.2 maps
    /// to -0.01 and 0.7 to 1.01.
    /// </summary>
    private Vector2[] GetPostProcessedUVs() {
        Vector2[] original_uvs = SupportMesh.uv;
        Bounds bounds = GetBound(original_uvs);

        // we need to map bounds to [1.01,-0.01]
        Vector3 initial_size = bounds.size;
        Vector2 scale;
        scale.x = 1.02f / initial_size.x;
        scale.y = -1.02f / initial_size.y;

        Vector2 offset;
        offset.x = -0.01f - bounds.min.x * scale.x;
        offset.y = +1.01f - bounds.min.y * scale.y;

        Vector2[] result = new Vector2[original_uvs.Length];
        for (int i = 0; i < result.Length; ++i) {
            Vector2 uv = original_uvs[i];
            uv.x = uv.x * scale.x + offset.x;
            uv.y = uv.y * scale.y + offset.y;
            result[i] = uv;
        }

        return result;
    }

    /// <summary>
    /// One UV centroid per triangle from the remapped UVs, so m_supportIndices and m_supportMapping
    /// must be set first.
    /// </summary>
    private Vector2[] ComputeFaceUVCenters() {
        Vector2[] result = new Vector2[m_supportIndices.Length / 3];

        for (int i = 0; i < result.Length; ++i) {
            int index = i * 3;
            int ia = m_supportIndices[index];
            int ib = m_supportIndices[index + 1];
            int ic = m_supportIndices[index + 2];
            result[i] = (m_supportMapping[ia] + m_supportMapping[ib] + m_supportMapping[ic]) * 0.333333333f;
        }

        return result;
    }

    /// <summary>
    /// Each vertex is mirrored in Z, shifted by the skeleton root's world position, then brought
    /// into the head's local space as posed at Start, so afterwards the result moves with the head.
    /// </summary>
    private Vector3[] GetHeadSpaceMeshVertices() {
        Transform skeleton_root = m_bones[0];
        Transform head = m_bones[m_bipHead];

        // put mesh back into object space (for shared mesh it does not matter)
        Matrix4x4 world_to_local = head.worldToLocalMatrix * VPUtils.TranslationMatrix(skeleton_root.position);

        Vector3[] vertices = SupportMesh.vertices;
        Vector3[] result = new Vector3[vertices.Length];

        //   * the vertices we got are in fact in head space, which is a Z mirror of model root space
        for (int i = 0; i < vertices.Length; ++i) {
            Vector3 vertex = vertices[i];
            vertex.z = -vertex.z;
            result[i] = world_to_local.MultiplyPoint3x4(vertex);
        }

        return result;
    }

    /// <summary>
    /// At each corner of every triangle, adds the same cross product of two of its edges, whose
    /// length is twice the triangle's area, so larger faces weigh more; each sum is then
    /// normalized, and a vertex in no triangle stays zero.
    /// </summary>
    private Vector3[] ComputeMeshNormals() {
        Vector3[] normals = new Vector3[m_supportVertices.Length];
        VPUtils.Fill(normals, Vector3.zero); // Needed to compute normals

        for (int i = 0; i < m_supportIndices.Length; i += 3) {
            int index0 = m_supportIndices[i];
            int index1 = m_supportIndices[i + 1];
            int index2 = m_supportIndices[i + 2];

            Vector3 p0 = m_supportVertices[index0];
            Vector3 p1 = m_supportVertices[index1];
            Vector3 p2 = m_supportVertices[index2];

            Vector3 e0 = p1 - p0;
            Vector3 e1 = p2 - p1;
            Vector3 e2 = p0 - p2;

            normals[index0] = normals[index0] + Vector3.Cross(e0, e2);
            normals[index1] = normals[index1] + Vector3.Cross(e1, e0);
            normals[index2] = normals[index2] + Vector3.Cross(e2, e1);
        }

        for (int i = 0; i < normals.Length; ++i) {
            normals[i].Normalize();
        }

        return normals;
    }

    /// <summary>
    /// Fills the support-mesh caches in dependency order: triangles and remapped UVs before face UV
    /// centers, head-space vertices before normals. It reads m_bones[0] and the head bone, so it
    /// must run after the skeleton is gathered and BipHead is resolved.
    /// </summary>
    private bool InitMesh() {
        if (!SupportMesh) {
            VPUtils.Log("No support mesh, retargeting disabled", VPUtils.LogType.ERROR);
            return false;
        }

        m_supportIndices = SupportMesh.triangles;
        m_supportMapping = GetPostProcessedUVs();
        m_supportVertices = GetHeadSpaceMeshVertices();
        m_supportNormals = ComputeMeshNormals();
        m_supportMappingCenters = ComputeFaceUVCenters();

        return true;
    }

    /// <summary>
    /// Draws every support triangle's edges in world space through the head's current transform.
    /// </summary>
    private void DebugDrawMesh() {
        if (!DebugMesh) {
            return;
        }

        Vector3[] original_vertices = SupportMesh.vertices;
        int[] indices = m_supportIndices;
        Transform head = m_bones[m_bipHead];
        Matrix4x4 local_to_world = head.localToWorldMatrix;

        for (int i = 0; i < indices.Length; i += 3) {
            int index0 = indices[i];
            int index1 = indices[i + 1];
            int index2 = indices[i + 2];

            Vector3 a = local_to_world.MultiplyPoint3x4(m_supportVertices[index0]);
            Vector3 b = local_to_world.MultiplyPoint3x4(m_supportVertices[index1]);
            Vector3 c = local_to_world.MultiplyPoint3x4(m_supportVertices[index2]);

            Debug.DrawLine(a, b, DebugMeshColor);
            Debug.DrawLine(b, c, DebugMeshColor);
            Debug.DrawLine(c, a, DebugMeshColor);
        }
    }

    /// <summary>
    /// Draws a box at each lip bone, in DebugBoneColorClamped when its UV was flagged near the
    /// edge, sized by DebugBoneScale times the diagonal of the support mesh's rest bounds, plus the
    /// bone's current contour frame pushed half a box along its normal.
    /// </summary>
    private void DebugDrawBones() {
        if (!DebugBones) {
            return;
        }

        Transform head = m_bones[m_bipHead];
        int[] indices = m_supportIndices;

        float size = DebugBoneScale * m_initialBounds.size.magnitude;
        Vector3 arrow = Vector3.one * size;

        for (int i = 0; i < m_outerLips.bones.Count; i++) {
            Transform bone = m_bones[m_outerLips.bones[i]];
            Vector2 uv = m_outerLips.current_uv[i];
            bool clamped = m_outerLips.is_uv_clamped.Get(i);

            Color color = clamped ? DebugBoneColorClamped : DebugBoneColor;
            VPUtils.DrawBox(new Bounds(bone.position, arrow), color);

            Matrix4x4 tm = GetTangentSpace(m_outerLips.bones, m_outerLips.current_position, m_outerLips.current_normal, i);

            tm.SetColumn(3, tm.GetColumn(3) + tm.GetColumn(0) * (size * 0.5f));
            VPUtils.DrawMatrix(tm, size);
        }
    }

    /// <summary>
    /// For world axis number axis, picks the head-local axis feeding it most: that row of the
    /// local-to-world matrix holds how local X, Y and Z feed the world component, and the largest
    /// absolute entry wins, ties going to the lower index. The result is that unit local axis times
    /// plus or minus multiplier, the sign taken from the diagonal entry src[axis, axis]. A row of
    /// (0.1, 0, -0.99) picks local Z.
    /// </summary>
    private Vector3 InitAxis(ref Matrix4x4 src, int axis, float multiplier) {
        Vector4 row = src.GetRow(axis);
        float[] abs = {
            Mathf.Abs(row.x),
            Mathf.Abs(row.y),
            Mathf.Abs(row.z)
        };

        int index = abs[1] > abs[0] ? 1 : 0;
        if (abs[2] > abs[index]) {
            index = 2;
        }

        float[] values = new float[3];
        values[index] = src[axis, axis] > 0f ? multiplier : -multiplier;
        Vector3 result = new Vector3(values[0], values[1], values[2]);

        VPUtils.Log("Head " + axis + " axis: " + index + "(" + values[index] + ")" + (src * result), VPUtils.LogType.INFO);
        return result;
    }

    /// <summary>
    /// Uses the head pose at Start; m_headRight and m_headForward get multiplier -1 and m_headUp
    /// gets +1.
    /// </summary>
    private void InitHeadAxes() {
        Transform head = m_bones[m_bipHead];
        Matrix4x4 local_to_world = head.localToWorldMatrix;

        VPUtils.Log("Head matrix:\n" + local_to_world, VPUtils.LogType.INFO);

        m_headRight = InitAxis(ref local_to_world, 0, -1f);
        m_headUp = InitAxis(ref local_to_world, 1, 1f);
        m_headForward = InitAxis(ref local_to_world, 2, -1f);
    }

    /// <summary>
    /// Setup chain after the skeleton is gathered; any failure returns false and leaves
    /// m_initialized unset. Order matters: name map before required bones, head before mesh and
    /// axes, jaw and lip rest data and m_initialPoses before the idle clip is sampled, and contours
    /// after it, so contours start from the idle pose while the other rest data keep the earlier
    /// pose.
    /// </summary>
    private bool LinkBones() {
        for (int i = 0; i < m_bones.Count; ++i) {
            // Later duplicates overwrite earlier ones.
            m_boneByName[m_bones[i].name] = i;
        }

        if (!InitRequiredBone("BipHead", out m_bipHead)) {
            return false;
        }

        if (!InitRequiredBone("BipJaw", out m_bipJaw)) {
            return false;
        }

        if (!InitRequiredBone("Bip_LipDown", out m_bipLowerLip)) {
            return false;
        }

        if (!InitMesh()) {
            return false;
        }

        InitHeadAxes();

        m_lowerLipHead = m_bones[m_bipHead].InverseTransformPoint(m_bones[m_bipLowerLip].position);
        m_jawInHead = m_bones[m_bipHead].worldToLocalMatrix * m_bones[m_bipJaw].localToWorldMatrix;
        m_jawInHeadRot = VPUtils.ExtractRotationFromMatrix(ref m_jawInHead);

        m_initialPoses = new Pose[m_bones.Count];
        for (int i = 0; i < m_initialPoses.Length; ++i) {
            m_initialPoses[i] = new Pose(m_bones[i]);
        }

        if (!InitAnimations()) {
            return false;
        }

        m_outerLips = InitUVContour(OuterBoneNames, true);
        // IndexOf gives -1 if Bip_LipDown is not in the contour.
        m_lowerLipIndex = m_outerLips.bones.IndexOf(m_bipLowerLip);
        m_leftEyebrow = InitContour(LeftEyebrowBoneNames);
        m_rightEyebrow = InitContour(RightEyebrowBoneNames);

        return true;
    }

    /// <summary>
    /// Samples the controller's idle1 clip at time 0 on AvatarRoot when one exists. A missing
    /// animator, controller or clip only skips the sample, so this always returns true; AvatarRoot
    /// itself must be set.
    /// </summary>
    private bool InitAnimations() {
        Animator animator = AvatarRoot.GetComponent<Animator>();

        if (!animator) {
            VPUtils.Log("Animator component missing, continuing anyway...", VPUtils.LogType.WARNING);
            return true;
        }

        if (animator.runtimeAnimatorController == null || animator.runtimeAnimatorController.animationClips == null) {
            return true; // ok
        }

        AnimationClip[] clips = animator.runtimeAnimatorController.animationClips;
        AnimationClip clip = null;

        for (int i = 0; i < clips.Length; ++i) {
            AnimationClip c = clips[i];
            if (c.name == "idle1") {
                clip = c;
                break;
            }
        }

        if (clip) {
            clip.SampleAnimation(AvatarRoot, 0f);
        }

        return true;
    }

    /// <summary>
    /// Starts disabled and enables only after the tracker component, support mesh, Character node
    /// and all of LinkBones succeed; any early return leaves LateUpdate doing nothing.
    /// </summary>
    private void Start() {
        m_initialized = false;

        if (MainScript.THIS == null) {
            return;
        }

        // retrieve avatar tracker manually for now
        m_trackerInterface = MainScript.THIS.gameObject.GetComponent<ULSeeTrackerInterface>();

        if (!m_trackerInterface) {
            VPUtils.Log("Tracker interface component missing, retargeting disabled", VPUtils.LogType.ERROR);
            return;
        }

        if (!SupportMesh) {
            return;
        }

        // Used only to size debug boxes.
        m_initialBounds = SupportMesh.bounds;

        // we presume that skeleton names are known
        Transform skeleton_root = VPUtils.FindInChildren(AvatarRoot.transform, "Character");

        if (!skeleton_root) {
            VPUtils.Log("Character not found, retargeting disabled", VPUtils.LogType.ERROR);
            return;
        }

        // The skeleton root gets parent -1 and level 0 and becomes m_bones[0].
        InitHierarchy(skeleton_root, -1, 0);

        if (!LinkBones()) {
            return;
        }

        m_initialized = true;
        VPUtils.Log("Retargeting initialised", VPUtils.LogType.INFO);
    }

    /// <summary>
    /// Samples a closed loop of offsets: u is wrapped into 0..1, scaled by the count, and the two
    /// surrounding samples are blended, wrapping from last to first. With 4 samples, u = 0.6 gives
    /// 2.4, blending samples 2 and 3 by 0.4; u = 0.9 gives 3.6, blending 3 and 0. The array must be
    /// non-empty, as its length is the modulus.
    /// </summary>
    private static Vector2 SampleWrap(Vector2[] offsets, float u) {
        int count = offsets.Length;
        u -= Mathf.Floor(u);
        u *= count;
        float i0f = Mathf.Floor(u);
        int i0 = ((int)i0f) % count;
        u -= i0f;
        int i1 = (i0 + 1) % count;
        return Vector2.Lerp(offsets[i0], offsets[i1], u);
    }

    /// <summary>
    /// Samples an open run with u clamped to 0..1 and spread over count - 1 gaps, so u = 1 lands
    /// exactly on the last sample. With 5 samples, u = 0.3 gives 1.2, blending samples 1 and 2 by
    /// 0.2; u = 1 gives 4 with weight 0, returning sample 4. One sample always returns itself; none
    /// returns zero.
    /// </summary>
    private static Vector2 SampleClamp(Vector2[] offsets, float u) {
        int count = offsets.Length;

        if (count <= 0) {
            return Vector2.zero;
        }

        u = Mathf.Clamp01(u);
        u *= count - 1;
        float i0f = Mathf.Floor(u);
        u -= i0f;
        int i0 = ((int)i0f) % count;
        int i1 = (i0 + 1) % count;
        return Vector2.Lerp(offsets[i0], offsets[i1], u);
    }

    /// <summary>
    /// Keeps the name order and skips names not on the skeleton, so a contour can hold fewer bones
    /// than names.
    /// </summary>
    private void AddBones(Contour contour, string[] bone_names) {
        int index;
        foreach (string bone_name in bone_names) {
            if (!m_boneByName.TryGetValue(bone_name, out index)) {
                continue;
            }
            contour.bones.Add(index);
        }
    }

    /// <summary>
    /// Eyebrow rest data: base_tm is each bone's matrix in head space, and current_position briefly
    /// holds head-space positions just to measure the open length; UpdateEyebrow later overwrites
    /// it with world positions.
    /// </summary>
    private Contour InitContour(string[] bone_names) {
        Contour result = new Contour();
        AddBones(result, bone_names);
        Transform head = m_bones[m_bipHead];

        result.current_position = new Vector3[result.bones.Count];
        result.base_tm = new Matrix4x4[result.bones.Count];

        for (int i = 0; i < result.bones.Count; ++i) {
            Transform bone = m_bones[result.bones[i]];
            result.base_tm[i] = head.worldToLocalMatrix * bone.localToWorldMatrix;
            result.current_position[i] = head.InverseTransformPoint(bone.position);
        }

        result.initial_length = Measure(result.current_position, false); // length

        return result;
    }

    /// <summary>
    /// Lip rest data: each bone's rest UV comes from its world position via GetUV, then rest
    /// positions and normals are rebuilt from those UVs with UVToWorld, so rest frames come from
    /// the same mapping that runs every frame.
    /// </summary>
    private UVContour InitUVContour(string[] bone_names, bool circular) {
        UVContour result = new UVContour();
        AddBones(result, bone_names);

        // determine initial offsets in UV space
        result.base_uv = GetUVs(result.bones, out result.current_normal);
        result.current_uv = new Vector2[result.base_uv.Length];
        result.current_position = new Vector3[result.bones.Count];
        result.is_uv_clamped = new BitArray(result.bones.Count);
        result.base_uv.CopyTo(result.current_uv, 0);

        // compute contour positions
        for (int i = 0; i < result.bones.Count; ++i) {
            result.current_position[i] = UVToWorld(result.current_uv[i], out result.current_normal[i]);
        }

        // local transformation offsets
        result.base_tm = GetTangentSpaceOffsets(result.bones, result.current_position, result.current_normal);
        // Measured in world units at Start; it scales every later UV offset.
        result.initial_length = Measure(result.current_position, circular); // length (circular for lips)

        return result;
    }

    /// <summary>
    /// Axis-aligned box around the UVs with z at 0; it starts from inverted extremes so the first
    /// point sets both corners.
    /// </summary>
    private static Bounds GetBound(Vector2[] uvs) {
        Bounds result = new Bounds();
        result.SetMinMax(new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), new Vector3(float.MinValue, float.MinValue, float.MinValue));

        Vector3 vec;
        vec.z = 0f;

        for (int i = 0; i < uvs.Length; ++i) {
            Vector2 uv = uvs[i];
            vec.x = uv.x;
            vec.y = uv.y;
            result.Encapsulate(vec);
        }

        return result;
    }

    /// <summary>
    /// Moves each eyebrow bone from its rest head-space position, carried by the current head
    /// transform, by the sampled offset along the head's right and up axes. Offsets are scaled by
    /// the contour's rest length, and samples are spread from t = 0 to 1 over the bones, so 5 bones
    /// step by 0.25. Only positions are set.
    /// </summary>
    private void UpdateEyebrow(Contour contour, Vector2[] offsets, float scale_x, float scale_y) {
        Transform head = m_bones[m_bipHead];

        scale_x *= contour.initial_length;
        scale_y *= contour.initial_length;

        // The head axes become Vector4 with w 0 here, so the matrix applies rotation and scale but
        // no translation.
        Vector3 scaled_up = head.localToWorldMatrix * m_headUp * scale_y;
        Vector3 scaled_right = head.localToWorldMatrix * m_headRight * scale_x;
        float t = 0f;
        float step = 1f / (contour.bones.Count - 1);

        for (int i = 0; i < contour.bones.Count; ++i) {
            Vector2 offset = SampleClamp(offsets, t);
            Vector3 pos = VPUtils.ExtractTranslationFromMatrix(ref contour.base_tm[i]);
            contour.current_position[i] = head.TransformPoint(pos) + scaled_right * offset.x + scaled_up * offset.y;

            t += step;
        }
    }

    /// <summary>
    /// Shifts each lip bone's rest UV by a wrapped offset sample times the axis scale and the
    /// contour's rest length, flags bones whose UV is within 0.01 of the unit square's edge or
    /// beyond, then fits the whole contour linearly inside 0..1 before projecting it onto the mesh.
    /// The step is 1/count, so t never reaches 1 and the last bone does not repeat the first.
    /// </summary>
    private void UpdateUVContour(UVContour contour, Vector2[] offsets, float scale_x, float scale_y) {
        float t = 0f;
        float step = 1f / contour.bones.Count;

        for (int i = 0; i < contour.bones.Count; ++i) {
            Vector2 offset = SampleWrap(offsets, t);
            offset.x *= scale_x;
            offset.y *= scale_y;
            Vector2 new_uv = contour.base_uv[i] + offset * contour.initial_length;

            // Some bones may go out of bound, a visual check will be performed
            float max_offset = Mathf.Max(Mathf.Abs(new_uv.x - 0.5f), Mathf.Abs(new_uv.y - 0.5f));
            // current_uv and the flag keep the values from before the fit below; only positions
            // and normals use the fitted UVs.
            contour.current_uv[i] = new_uv;
            contour.is_uv_clamped.Set(i, max_offset >= 0.49f);

            t += step;
        }

        /**
         * Resize UV to only contain original contour UV
         * No additional auto resizing nesessary later (used to be in LateUpdate)
         */

        // Crop any part of UV contour that is out of bounds by all measurements
        Bounds bounds_uv = GetBound(contour.current_uv);
        Bounds bounds_cropped_uv = new Bounds();
        bounds_cropped_uv.min = new Vector3(Mathf.Clamp01(bounds_uv.min.x), Mathf.Clamp01(bounds_uv.min.y));
        bounds_cropped_uv.max = new Vector3(Mathf.Clamp01(bounds_uv.max.x), Mathf.Clamp01(bounds_uv.max.y));
        // Translate the UV contour in the recognized bounds
        Vector2 scaleUV = new Vector2(bounds_cropped_uv.size.x / bounds_uv.size.x, bounds_cropped_uv.size.y / bounds_uv.size.y);
        // Maps the contour's bounds onto their part inside 0..1. U bounds -0.2..0.8 crop to
        // 0..0.8, giving scale 0.8 and offset 0.16, so -0.2 maps to 0 and 0.8 stays 0.8; a contour
        // already inside gets scale 1 and offset 0.
        Vector2 offsetUV = new Vector2(bounds_cropped_uv.min.x - (bounds_uv.min.x * scaleUV.x), bounds_cropped_uv.min.y - (bounds_uv.min.y * scaleUV.y));

        // Scale contour UVs relative to measured bounds and update contour analytics
        for (int i = 0; i < contour.bones.Count; ++i) {
            Vector2 new_uv = contour.current_uv[i];
            new_uv.x = new_uv.x * scaleUV.x + offsetUV.x;
            new_uv.y = new_uv.y * scaleUV.y + offsetUV.y;
            contour.current_position[i] = UVToWorld(new_uv, out contour.current_normal[i]);
        }

        /* END - auto resizing */
    }

    /// <summary>
    /// True while child is inside the preorder run after parent: every bone in that run has a
    /// parent index at or above parent, and the first bone after it has a smaller one. Callers scan
    /// forward from parent + 1 and stop at the first false.
    /// </summary>
    private bool IsDescendantOf(int parent, int child) {
        return child < m_bones.Count && GetParent(child) >= parent;
    }

    /// <summary>
    /// Eyebrow bones get their world positions set outright, with no blend and no rotation.
    /// </summary>
    private void ApplyContour(Contour contour) {
        for (int i = 0; i < contour.bones.Count; ++i) {
            int index = contour.bones[i];
            Transform bone = m_bones[index];
            bone.position = contour.current_position[i];
        }
    }

    /// <summary>
    /// Each lip bone's target is its current contour frame times its rest offset; position and
    /// rotation blend toward it by one minus the viseme fade, so strong speech keeps the existing
    /// pose. Every bone in its subtree is then blended toward its recorded local pose by the same
    /// weight.
    /// </summary>
    private void ApplyContour(UVContour contour) {
        float weight = 1f - m_fadeVisemeOverride.Value;

        for (int i = 0; i < contour.bones.Count; ++i) {
            int index = contour.bones[i];
            Transform bone = m_bones[index];
            Matrix4x4 tm = GetTangentSpace(contour.bones, contour.current_position, contour.current_normal, i) * contour.base_tm[i];
            bone.position = Vector3.Lerp(bone.position, VPUtils.ExtractTranslationFromMatrix(ref tm), weight);
            bone.rotation = Quaternion.Slerp(bone.rotation, VPUtils.ExtractRotationFromMatrix(ref tm), weight);

            // Apply the same pose to all bones below
            for (int j = index + 1; IsDescendantOf(index, j); j++) {
                m_initialPoses[j].ApplyTo(m_bones[j], weight);
            }
        }
    }

    /// <summary>
    /// Turns the jaw so its pivot-to-lower-lip direction follows the lower lip's current contour
    /// position, all in head space. It reads lip positions computed earlier in the same frame and
    /// needs m_lowerLipIndex to be valid.
    /// </summary>
    private void UpdateJawAngles() {
        Transform head = m_bones[m_bipHead];
        Transform jaw = m_bones[m_bipJaw];

        // move lower jaw
        Vector3 actual_lower_lip_pos = head.InverseTransformPoint(m_outerLips.current_position[m_lowerLipIndex]);
        // The pivot is the jaw's rest translation in head space.
        Vector3 jaw_pos = VPUtils.ExtractTranslationFromMatrix(ref m_jawInHead);
        Vector3 initial_lip_from_jaw = m_lowerLipHead - jaw_pos;
        Vector3 lip_from_jaw = actual_lower_lip_pos - jaw_pos;

        // remove horizontal offsets
        lip_from_jaw -= m_headRight * Vector3.Dot(lip_from_jaw - initial_lip_from_jaw, m_headRight);

        // normalize
        initial_lip_from_jaw.Normalize();
        // The subtraction above drops only the change along the right axis, keeping the rest
        // sideways component.
        lip_from_jaw.Normalize();

        // prevent shear
        lip_from_jaw = lip_from_jaw + Vector3.Scale(Vector3.Max(lip_from_jaw, initial_lip_from_jaw) - lip_from_jaw, VPUtils.Abs(m_headUp));
        // On the local axis m_headUp lies on, the component is raised to at least its rest value;
        // other components stay as they are.
        lip_from_jaw.Normalize();

        // final rotation
        float angle_radians = Mathf.Acos(Mathf.Clamp01(Vector3.Dot(initial_lip_from_jaw, lip_from_jaw)));
        // Clamp01 keeps rounding above 1 out of Acos and treats opposing directions as 0, so the
        // angle is at most 90 degrees.
        float angle_degrees = angle_radians * Mathf.Rad2Deg;

        Quaternion delta_rotation = Quaternion.AngleAxis(angle_degrees, Vector3.Cross(initial_lip_from_jaw, lip_from_jaw));
        // The delta is applied after the rest jaw-in-head rotation, then placed under the head's
        // current rotation.
        jaw.rotation = head.rotation * (m_jawInHeadRot * delta_rotation);

        if (DebugBones) {
            float length = (actual_lower_lip_pos - jaw_pos).magnitude;
            Debug.DrawLine(head.TransformPoint(jaw_pos), head.TransformPoint(jaw_pos + initial_lip_from_jaw * length));
            Debug.DrawLine(head.TransformPoint(jaw_pos), head.TransformPoint(jaw_pos + lip_from_jaw * length), Color.yellow);
        }
    }

    // returns max weight value among current bones sent: 0 - 1
    private float GetCurrentVisemeWeight() {
        // Returns 0 when the tracker reports no talking; otherwise the largest weight among real
        // visemes, skipping NONE and COUNT, or 0 if none remain.
        tTrackerInfo lTrackerInfo = m_trackerInterface.GetTrackerInfo();

        if (!lTrackerInfo.bIsTalking) {
            return 0.0f;
        }

        // Walk through visemes to determine weight to apply per model
        float lWeight = 0.0f;
        foreach (tVisemeConstituent vc in lTrackerInfo.arrVisemeConstituents) {
            if (vc.nViseme == eVisemeTypes.eViseme_NONE || vc.nViseme == eVisemeTypes.eViseme_COUNT) {
                continue;
            }

            if (vc.fWeight > lWeight) {
                lWeight = vc.fWeight;
            }
        }

        return lWeight;
    }

    /// <summary>
    /// Hysteresis on the viseme weight: 0.5 or more targets 1, 0.25 or less targets 0, values
    /// between keep the previous target. Weights 0.6, 0.4, 0.2 in turn target 1, 1, then 0.
    /// </summary>
    private void UpdateTransitions() {
        float visemeWeight = GetCurrentVisemeWeight();

        if (visemeWeight >= 0.5f) {
            m_fadeVisemeOverride.Target = 1f;
        } else if (visemeWeight <= 0.25f) {
            m_fadeVisemeOverride.Target = 0f;
        }

        m_fadeVisemeOverride.Update();
    }

    /// <summary>
    /// Runs after animation each frame once set up. The fade updates first, contours move from
    /// tracker offsets, the jaw reads the new lower-lip position, and only then are bones written.
    /// Confidence multiplies every scale, so confidence 0 adds no tracker offset.
    /// </summary>
    private void LateUpdate() {
        if (!m_initialized) {
            return; // do not animate without data
        }

        if (MainScript.RunWithoutCpp) {
            return;
        }

        TrackerData data = m_trackerInterface.GetRetargetingInfo();

        UpdateTransitions();

        UpdateUVContour(m_outerLips, data.outer_lips, MouthScaleX * data.confidence, MouthScaleY * data.confidence);
        UpdateEyebrow(m_leftEyebrow, data.eyebrow_left, EyebrowScaleX * data.confidence, EyebrowScaleY * data.confidence);
        UpdateEyebrow(m_rightEyebrow, data.eyebrow_right, EyebrowScaleX * data.confidence, EyebrowScaleY * data.confidence);
        UpdateJawAngles();
        ApplyContour(m_outerLips);
        ApplyContour(m_leftEyebrow);
        ApplyContour(m_rightEyebrow);
        DebugDrawMesh();
        DebugDrawBones();
    }

    /// <summary>
    /// Snapshot of a transform's local position, rotation and scale. The weighted ApplyTo blends
    /// from the current values toward the snapshot: weight 1 restores it fully, 0 leaves the
    /// transform unchanged.
    /// </summary>
    private class Pose {
        public Pose(Transform transform) {
            pos = transform.localPosition;
            rot = transform.localRotation;
            scale = transform.localScale;
        }
        public void ApplyTo(Transform transform) {
            transform.localPosition = pos;
            transform.localRotation = rot;
            transform.localScale = scale;
        }
        public void ApplyTo(Transform transform, float fWeight) {
            transform.localPosition = Vector3.Lerp(transform.localPosition, pos, fWeight);
            transform.localRotation = Quaternion.Slerp(transform.localRotation, rot, fWeight);
            transform.localScale = Vector3.Lerp(transform.localScale, scale, fWeight);
        }
        public Vector3 pos;
        public Quaternion rot;
        public Vector3 scale;
    }

    /// <summary>
    /// Ordered bones driven together: bones holds indices into m_bones, initial_length is the rest
    /// polyline length used to scale offsets, and base_tm is the rest head-space matrix for
    /// eyebrows but the bone-in-frame offset for lip contours.
    /// </summary>
    private class Contour {
        public List<int> bones = new List<int>(DefaultBoneCapacity);
        public Vector3[] current_position = null;
        public float initial_length = 0f;
        public Matrix4x4[] base_tm = null;
    }

    /// <summary>
    /// base_uv is each bone's rest UV, current_uv the shifted UV before the fit into 0..1,
    /// current_normal the mesh normal at each current position, and is_uv_clamped the near-edge
    /// flag.
    /// </summary>
    private class UVContour : Contour {
        public Vector2[] base_uv = null;
        public Vector2[] current_uv = null;
        public Vector3[] current_normal = null;
        public BitArray is_uv_clamped = null;
    }
}
