using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Drives a character skeleton from tracked 2D face contours projected onto a plane in front of the
/// camera. Face 0 also owns the background plane and, with AutoClone, spawns the other faces.
/// </summary>
public class FaceMask : MonoBehaviour
{
    // You may need to increase the capacity if you add more bones
    const int DefaultBoneCapacity = 256;
    /// <summary>
    /// m_frames is a ring of NumFrames slots. Each LateUpdate writes the newest slot and shows the
    /// oldest, so the shown pose trails the tracker by LagFrames frames.
    /// </summary>
    const int LagFrames = 2;    // how many frames from the tracker data is available
    const int NumFrames = LagFrames + 1; // +1 for the current frame
    /// <summary>
    /// Hue distance wraps around, so it lies in 0..0.5. A pick this close to another compared face
    /// is rejected and retried.
    /// </summary>
    const float MinHueThresh = 0.1f; // if reching this threshold, pick another color

    public bool AutoClone = true;

    [Range(0, 90)] public float MaxYaw = 90;
    
    [Range(0, 90)] public float MaxPitch = 90;

    [Range(0, 1)] public float MinimumLuminance = .75f;

    [Range(0f, 0.5f)] public float ScaleFilter = 0.0625f;

    public bool CorrectedPlane = true;

    [Header("Debugging options")]
    public bool DebugPlane = false;
    public Color DebugPlaneColor = new Color(1, 1, 1, 0.25f);
    public bool DebugBones = false;
    [Range(0, 0.1f)] public float DebugBoneScale = 0.01f;
    public Color DebugBoneColor = Color.white;

    public enum ContourType
    {
        Cheeks,
        NoseRidge,
        NoseBase,
        InnerLips,
        OuterLips,
        LeftEye,
        RightEye,
        LeftPupil,
        RightPupil,
        LeftEyebrow,
        RightEyebrow,

        Count,
    }

    /// <summary>
    /// Tests membership in a bit mask of closed contours, which works only while ContourType has
    /// fewer than 32 values.
    /// </summary>
    public static bool IsWrapped(ContourType contour)
    {
        return 0 != ((1 << (int)contour) & ((1 << (int)ContourType.InnerLips) | 
            (1 << (int)ContourType.OuterLips) | (1 << (int)ContourType.LeftEye) | (1 << (int)ContourType.RightEye)));
    }

    // bone name lists
    static readonly string[] s_arrContourBones =
    {
        // vertical 21 points (the jaw), mouth not included
        "BipRContour_1", "BipRContour_2", "BipRContour_3", "BipRContour_4", "BipRContour_5",
        "BipRContour_6", "BipRContour_7", "BipRContour_8", "BipRContour_9", "BipRContour_10",
        "BipFaceDown",
        "BipLContour_10", "BipLContour_9", "BipLContour_8", "BipLContour_7",
        "BipLContour_6", "BipLContour_5", "BipLContour_4", "BipLContour_3",
        "BipLContour_2", "BipLContour_1",
    };
    static readonly string[] s_arrREyebrowBones =
    {
        "BipLEyebrow_4", "BipLEyebrow_3", "BipLEyebrow_2", "BipLEyebrow_1", "BipLEyebrow_0",
    };
    static readonly string[] s_arrLEyebrowBones =
    {
        "BipREyebrow_4", "BipREyebrow_3", "BipREyebrow_2", "BipREyebrow_1", "BipREyebrow_0",
    };
    static readonly string[] s_arrREyeBones =
    {
        "BipLEyeCornerOut", "BipLEyelid_up1", "BipLEyeCornerIn", "BipLEyelid_down1"
    };
    static readonly string[] s_arrLEyeBones =
    {
        "BipREyeCornerOut", "BipREyelid_up1", "BipREyeCornerIn", "BipREyelid_down1"
    };
    static readonly string[] s_arrRPupilBones = { "BipLEye" };
    static readonly string[] s_arrLPupilBones = { "BipREye" };
    static readonly string[] s_arrInnerMouthBones =
    {
        "BipRLipUpperInner_1", "Bip_LipUpperInner", "BipLLipUpperInner_1",
        "BipLLipDownInner_1", "Bip_LipDownInner", "BipRLipDownInner_1",
    };
    static readonly string[] s_arrOuterMouthBones =
    {
        "BipRLipCorner",
        "BipRLipUpper_2", "BipRLipUpper_1", "Bip_LipUpper", "BipLLipUpper_1", "BipLLipUpper_2",
        "BipLLipCorner",
        "BipLLipDown_2", "BipLLipDown_1", "Bip_LipDown", "BipRLipDown_1", "BipRLipDown_2",
    };
    static readonly string[] s_arrNoseBaseBones =
    {
        "BipRNose", "BipNoseBase", "BipLNose",
    };
    static readonly string[] s_arrNoseRidgeBones =
    {
        "BipNoseRidge", "BipNoseMid_2", "BipNoseMid_1", "BipNoseTip",
    };

    /// <summary>
    /// Order here does not matter because LinkBones stores each entry by its type. Every
    /// ContourType below Count still needs an entry, since the update loops read every m_contours
    /// slot.
    /// </summary>
    static readonly ContourDescriptor[] s_arrContourDescriptors =
    {
        new ContourDescriptor(ContourType.Cheeks, s_arrContourBones),
        new ContourDescriptor(ContourType.LeftEye, s_arrLEyeBones),
        new ContourDescriptor(ContourType.LeftEyebrow, s_arrLEyebrowBones),
        new ContourDescriptor(ContourType.LeftPupil, s_arrLPupilBones),
        new ContourDescriptor(ContourType.RightEye, s_arrREyeBones), 
        new ContourDescriptor(ContourType.RightEyebrow, s_arrREyebrowBones),
        new ContourDescriptor(ContourType.RightPupil, s_arrRPupilBones),
        new ContourDescriptor(ContourType.InnerLips, s_arrInnerMouthBones),
        new ContourDescriptor(ContourType.OuterLips, s_arrOuterMouthBones),
        new ContourDescriptor(ContourType.NoseBase, s_arrNoseBaseBones),
        new ContourDescriptor(ContourType.NoseRidge, s_arrNoseRidgeBones),
    };

    /// <summary>
    /// Their summed rest lengths are the denominator in ComputeScaleFactor, set against the same
    /// contours in the tracker data.
    /// </summary>
    static readonly ContourType[] ReferenceContours =
    {
        ContourType.LeftEyebrow, ContourType.RightEyebrow, ContourType.NoseRidge
    };

    /// <summary>
    /// Per-face tracker output: data holds all contour points, and contours gives each
    /// ContourType's begin and end into it.
    /// </summary>
    public class TrackerData
    {
        public struct Range
        {
            public int begin;
            public int end;
        }

        public bool valid;
        public Vector2[] data;
        public Vector2 center;
        public Vector3 angles;
        public float mouth_open;

        public Range[] contours = new Range[(int)ContourType.Count];

        // This property only provides READ access
        public ArrayView<Vector2> this[ContourType c]
        {
            get
            {
                return new ArrayView<Vector2>(data, contours[(int)c].begin, contours[(int)c].end);
            }
        }
    }

    /// <summary>
    /// World-space position and rotation of one bone. The conversion to a matrix always uses unit
    /// scale.
    /// </summary>
    struct BonePose
    {
        public BonePose(Transform transform)
        {
            pos = transform.position;
            rot = transform.rotation;
        }

        public Vector3 pos;
        public Quaternion rot;

        public static implicit operator Matrix4x4(BonePose pose)
        {
            return Matrix4x4.TRS(pose.pos, pose.rot, Vector3.one);
        }
    }

    struct ContourDescriptor
    {
        public ContourDescriptor(ContourType type, string[] names)
        {
            this.type = type;
            this.names = names;
        }

        public ContourType type;
        public string[] names;
    }

    /// <summary>
    /// poses is sized to m_bones and indexed the same way.
    /// </summary>
    class Frame
    {
        public BonePose[] poses;
        public float mouth_open;
        public bool valid;
    }

    /// <summary>
    /// bones holds indices into m_bones. base_tm holds, in the same order, each bone's world matrix
    /// at startup, and length is the rest length of the polyline through those bones.
    /// </summary>
    class Contour
    {
        public float length;
        public List<int> bones = new List<int>(DefaultBoneCapacity);

        public Matrix4x4[] base_tm;
    }

    public int FaceIndex = 0;   // this face's index inside the mask array
    int m_previewWidth = 0;     // tracker render target (not the projected size onto the screen!)
    int m_previewHeight = 0;

    // private vars and functions
    bool m_initialized = false; // whether initialization is completed or not
    float m_previousScale;      // the scale factor of the previous frame, for INTERPOLATION
    ULSeeTrackerInterface m_trackerInterface = null;    // corresponds to MainScript.THIS
    GameObject m_backgroundPlane = null;                // Plane for background texture
    MeshRenderer m_backgroundPlaneRenderer = null;      // another alternative is to use sprite
    GameObject m_cameraBone = null;
    GameObject m_cameraFeedPanel = null;
    Animator m_animator = null;

    int m_paramMouthOpen = Animator.StringToHash("mouth_open");
    int m_paramSpeed = Animator.StringToHash("speed");

    SlowValue m_speed = new SlowValue(1, LagFrames);
    Frame[] m_frames = new Frame[NumFrames];
    Contour[] m_contours = new Contour[(int)ContourType.Count];
    int m_currentFrameIndex = 0;

    Matrix4x4 m_baseOffset = Matrix4x4.identity;
    int m_baseBone = -1;

    List<Transform> m_bones = new List<Transform>(DefaultBoneCapacity);
    Dictionary<string, int> m_boneByName = new Dictionary<string, int>(DefaultBoneCapacity);

    FaceMask[] m_faces = null;
    FaceMask m_master = null; // For auto-cloned faces
    List<SkinnedMeshRenderer> m_skinnedRenderers;
    List<MeshRenderer> m_meshRenderers;

    float m_hueShift = 0f;
    float m_luminance = 1f;

    bool m_lastFrameOk = true;

    /// <summary>
    /// Collects renderers on this node and all its descendants, so SetFrameStatus can toggle the
    /// whole model.
    /// </summary>
    void InitRenderers(Transform node)
    {
        var mr = node.gameObject.GetComponent<MeshRenderer>();
        if (mr != null)
        {
            m_meshRenderers.Add(mr);
        }

        var smr = node.gameObject.GetComponent<SkinnedMeshRenderer>();
        if (smr != null)
        {
            m_skinnedRenderers.Add(smr);
        }

        foreach (Transform child in node)
        {
            InitRenderers(child);
        }
    }

    // This function tests whether a given Animator component of this GameObject has correct controller
    // If so, we can change the value of the parameter, hence animation clip
    void InitAnimator()
    {
        // m_animator stays null unless the controller has both parameters. UpdateAnimator and
        // HasParameter then act as if there were no animator.
        Animator anim = gameObject.GetComponent<Animator>();
        if (null == anim || !anim.enabled || !anim.runtimeAnimatorController)
        {
            return;
        }

        bool hasMouthParam = false;
        bool hasSpeedParam = false;
        foreach (var p in anim.parameters)
        {
            if (p.nameHash == m_paramMouthOpen)
            {
                hasMouthParam = true;
            }
            else if (p.nameHash == m_paramSpeed)
            {
                hasSpeedParam = true;
            }
        }

        // Both parameters have to exist
        if (!hasMouthParam || !hasSpeedParam)
        {
            return;
        }

        // all validation tests have passed
        m_animator = anim;
    }

    // Traverse the skeleton tree to get one-to-one correspondence between bones and tracking data
    void InitHierarchy(Transform node)
    {
        // Every child GameObject must be included, or the 1-1 correspondence won't hold
        m_bones.Add(node);

        // Preorder: a node is added before its children, so the root passed from Start is index 0,
        // which poses[0] and m_bones[0] rely on.
        foreach (Transform child in node)
        {
            InitHierarchy(child);
        }
    }

    // Measure the length of some points
    float Measure(ArrayView<Vector2> points, bool full = false)
    {
        // Polyline length; with full set, the closing segment back to the first point is added.
        // The four corners of a unit square give 3 open and 4 closed. Fewer than two points give
        // 0.
        if (points.Length < 2)
        {
            return 0;
        }
        float length = 0;
        Vector2 prev = points[0];
        for (int i = 1; i < points.Length; i++)
        {
            Vector2 curr = points[i];
            length += (curr - prev).magnitude;
            prev = curr;
        }
        if (full)
        {
            length += (prev - points[0]).magnitude;
        }
        return length;
    }

    float Measure(ArrayView<Vector3> points, bool full = false)
    {
        if (points.Length < 2)
        {
            return 0;
        }
        float length = 0;
        Vector3 prev = points[0];
        for (int i = 1; i < points.Length; i++)
        {
            Vector3 curr = points[i];
            length += (curr - prev).magnitude;
            prev = curr;
        }
        if (full)
        {
            length += (prev - points[0]).magnitude;
        }
        return length;
    }

    // Build the bone-name-index table and bone lists per contour
    bool LinkBones()
    {
        // If two bones share a name, the later index in m_bones wins.
        for (int i = 0; i < m_bones.Count; i++)
        {
            m_boneByName[m_bones[i].name] = i;
        }

        // see: ContourDescriptor
        foreach (var desc in s_arrContourDescriptors)
        {
            m_contours[(int)desc.type] = InitContour(desc.names, IsWrapped(desc.type));
        }

        // the nose ridge provides the base bone
        Contour c = m_contours[(int)ContourType.NoseRidge];
        // m_baseOffset maps the root into the base bone's local space at rest. The root can later
        // be rebuilt from the base bone's pose while keeping that relation.
        if (c.bones.Count > 0)
        {
            m_baseBone = c.bones[0];
            m_baseOffset = m_bones[m_baseBone].transform.worldToLocalMatrix *
                m_bones[0].transform.localToWorldMatrix;
        }
        return true;
    }

    // Create the background for the image
    void CreateBackgroundPlane()
    {
        // Only the first face is responsible for the camera stream as background
        if (0 != FaceIndex)
        {
            return;
        }

        // Prepare the camera bone
        m_cameraBone = new GameObject("Camera");
        // Same parent as the background plane, so SetupBackground places both in one space.
        m_cameraBone.transform.parent = transform.parent;

        // We need to disable this UICameraFeed object to make camera feed invisible
        // For details, please refer to MainScript.UpdateMirroringTextureForCamera()
        m_cameraFeedPanel = GameObject.Find("UI/UICameraFeed");
        if (m_cameraFeedPanel)
        {
            m_cameraFeedPanel.SetActive(false);
        }

        // Create the plane
        m_backgroundPlane = new GameObject("FaceMaskBackground");

        // Add a mesh filter component
        MeshFilter mf = m_backgroundPlane.AddComponent<MeshFilter>();
        mf.mesh = new Mesh();
        mf.mesh.name = "FaceMaskBackgroundMesh";
        mf.mesh.vertices = new Vector3[]
        {
            new Vector3(-1, -1),
            new Vector3( 1, -1),
            new Vector3( 1,  1),
            new Vector3(-1,  1),
        };

        // UV of camera feed texture may take place partially
        Rect feedUV = MainScript.CameraFeedUV;
        // Vertex x = -1 gets xMax, so the feed is mirrored left to right on the plane.
        mf.mesh.uv = new Vector2[]
        {
            new Vector2(feedUV.xMax, feedUV.yMin),
            new Vector2(feedUV.xMin, feedUV.yMin),
            new Vector2(feedUV.xMin, feedUV.yMax),
            new Vector2(feedUV.xMax, feedUV.yMax),
        };

        mf.mesh.normals = null;
        mf.mesh.triangles = new int[] { 0, 1, 2, 0, 2, 3 };

        // Add a MeshRenderer
        m_backgroundPlaneRenderer = m_backgroundPlane.AddComponent<MeshRenderer>();
        m_backgroundPlaneRenderer.material.mainTexture = MainScript.THIS.getNextLoadToFeedTexture();
        m_backgroundPlaneRenderer.material.shader = Shader.Find("Unlit/Texture");
        m_backgroundPlaneRenderer.material.color = Color.white;

        // This makes sure that the face metal will be rendered later than the background plane
        m_backgroundPlaneRenderer.material.renderQueue = 1000;

        // Move it farther from the camera and place it as a child of the scene root
        m_backgroundPlane.transform.parent = transform.parent;

        // Rotate it to meet with the current texture rotation
        m_backgroundPlane.transform.Rotate(0, 0, MainScript.THIS.CameraRotation);
    }

    void Awake()
    {
        int isBGRA = 0;
        // The 480x640 fallback is repeated in OnCameraFacingChanged; keep the two in step.
        if (!MainScript.RunWithoutCpp)
        {
            MainScript.GetPreviewTextureSize(ref m_previewWidth, ref m_previewHeight, ref isBGRA);
        }
        else
        {
            m_previewWidth = 480;
            m_previewHeight = 640;
        }

        m_skinnedRenderers = new List<SkinnedMeshRenderer>(16);
        m_meshRenderers = new List<MeshRenderer>(16);
        InitRenderers(transform);
    }

    // Use this for initialization
    void Start()
    {
        m_initialized = false;
        // Overrides any inspector value, so bone boxes stay off unless enabled at runtime.
        DebugBones = false;

        // Validate the ULSee interface
        m_trackerInterface = MainScript.THIS.gameObject.GetComponent<ULSeeTrackerInterface>();
        if (!m_trackerInterface)
        {
            VPUtils.Log("Tracker interface component missing, face mask disabled", VPUtils.LogType.ERROR);
            return;
        }

        // Find the first game object named "Character"
        Transform root = VPUtils.FindInChildren(transform, "Character");
        if (!root)
        {
            VPUtils.Log("Character not found, face mask disabled", VPUtils.LogType.ERROR);
            return;
        }
        // The root is reset before InitHierarchy and LinkBones, so every base_tm and rest length
        // is captured in this reset pose.
        root.position = Vector3.zero;
        root.localRotation = Quaternion.identity;
        root.localScale = Vector3.one;

        // Controller the default face animator
        InitAnimator();

        // Initialize skeleton hierarchy
        InitHierarchy(root);

        // Find all skeletons, as looking up twice is slow
        if (!LinkBones())
        {
            return;
        }

        // Initialize frames
        for (int i = 0; i < m_frames.Length; i++)
        {
            // Must follow InitHierarchy, since each frame holds one pose per bone.
            m_frames[i] = new Frame();
            m_frames[i].poses = new BonePose[m_bones.Count];
        }

        // Background texture
        CreateBackgroundPlane();

        // Tell others that I'm ready
        m_initialized = true;

        // Clones get a nonzero FaceIndex before their own Start runs, so they neither clone again
        // nor build a background.
        if (0 == FaceIndex && AutoClone)
        {
            // Create a masterpiece!
            FaceMask[] faces = new FaceMask[5]; // Starts from 0 (this)

            m_master = this; // Itself is the master
            // Clones are placed right after this object among its siblings, in face order.
            int mainIndex = transform.GetSiblingIndex();
            for (int i = 1; i < 5; i++)
            {
                GameObject go = Instantiate(gameObject);
                go.name = GetCloneName(gameObject.name, i);
                go.transform.parent = transform.parent;
                go.transform.SetSiblingIndex(mainIndex + i);

                FaceMask newFace = go.GetComponent<FaceMask>();
                newFace.FaceIndex = i;
                newFace.m_master = this;

                faces[i] = newFace;
            }
            faces[0] = this;
            // Only the master holds m_faces; clones reach it through m_master. It is set before
            // the message below so receivers can read Clones.
            m_faces = faces;

            // So that all the effects can be properly set up
            SendMessage("OnCreateClones", SendMessageOptions.DontRequireReceiver);
        }
    }

    // Sample a random point on the contour specified by the given points
    // The 'close' param indicates whether the points plus the last -> the first
    // is a CLOSED curve, (like a circle,) or not (like an open curve)
    // Here I use interpolation to get the blend position from the array
    static Vector2 SampleContour(ArrayView<Vector2> data, float fSamplePos)
    {
        // The integer part of fSamplePos picks a segment and the fraction blends along it. Indices
        // wrap, so with 4 points, position 3.5 lies halfway from the last point back to the first.
        // Needs a non-empty view and a non-negative position.
        int total = data.Length;

        // b <=> begin, e <=> end
        int b = Mathf.FloorToInt(fSamplePos);
        fSamplePos -= b;
        b %= total;

        int e = (b + 1) % total;
        return Vector2.Lerp(data[b], data[e], fSamplePos);
    }

    // For the given bone names list, pick all the indices inside m_boneByName
    void AddBones(string[] bone_names, Contour contour)
    {
        // Names missing from the skeleton are skipped. A contour may then have fewer bones than
        // names, and its samples are spread over the bones found.
        int boneRes = 0;
        foreach (string boneRef in bone_names)
        {
            // This tests if the name really exists in the skeleton
            if (!m_boneByName.TryGetValue(boneRef, out boneRes))
            {
                continue;
            }
            contour.bones.Add(boneRes);
        }
    }
    
    // Setup the bone index list for a specific contour
    Contour InitContour(string[] bone_names, bool wrapped)
    {
        Contour con = new Contour();

        AddBones(bone_names, con);
        
        Vector3[] spos = new Vector3[con.bones.Count];
        con.base_tm = new Matrix4x4[con.bones.Count];
        for (int i = 0; i < con.bones.Count; i++)
        {
            Transform bone = m_bones[con.bones[i]];
            con.base_tm[i] = bone.localToWorldMatrix;
            spos[i] = bone.position;
        }
        // Measured in world space, and closed for wrapped contours.
        con.length = Measure((ArrayView<Vector3>)spos, wrapped);
        
        return con;
    }

    // Draw a huge grid to visualize the projecting plane
    void DebugDrawPlane(Vector3 center, Vector3 normal)
    {
        if (!DebugPlane)
        {
            return;
        }
        // Grid size follows the rest cheek length, so it scales with the model.
        float width = 2f * m_contours[(int)ContourType.Cheeks].length;
        int halfGrid = 8;

        Vector3 unitX = Vector3.Cross(normal, Vector3.up).normalized;
        Vector3 unitY = Vector3.Cross(normal, unitX).normalized;
        unitY *= width / halfGrid;
        unitX *= width / halfGrid;
        for (int i = -halfGrid; i <= halfGrid; i++)
        {
            Debug.DrawLine(center + i * unitX + halfGrid * unitY,
                center + i * unitX - halfGrid * unitY, DebugPlaneColor);
            Debug.DrawLine(center + i * unitY + halfGrid * unitX,
                center + i * unitY - halfGrid * unitX, DebugPlaneColor);
        }
    }

    // Draw boxes at the position of each bone
    void DebugDrawBones()
    {
        if (!m_initialized || !DebugBones)
        {
            return;
        }
        float sideLen = DebugBoneScale * m_contours[(int)ContourType.Cheeks].length;
        Vector3 whl = Vector3.one * sideLen;
        
        foreach (Transform bone in m_bones)
        {
            VPUtils.DrawBox(new Bounds(bone.position, whl), DebugBoneColor);
        }
    }

    /// <summary>
    /// Plane is a struct copy, so the offset does not reach the caller. If the ray misses the
    /// shifted plane, the ray origin is returned.
    /// </summary>
    static Vector3 ProjectPoint(Ray ray, Plane plane, float depth_offset = 0)
    {
        // Raising distance moves the plane by depth_offset against its normal.
        plane.distance += depth_offset;
        Vector3 pos;
        float fRayDist;
        if (plane.Raycast(ray, out fRayDist))
        {
            pos = ray.GetPoint(fRayDist);
        }
        else
        {
            pos = ray.origin;
        }
        return pos;
    }

    float ComputeScaleFactor(TrackerData face)
    {
        float curLength = 0;
        float refLength = 0;
        for (int i = 0; i < ReferenceContours.Length; i++)
        {
            ContourType type = ReferenceContours[i];
            curLength += Measure(face[type]);
            refLength += m_contours[(int)type].length;
        }

        // Example: tracked lengths summing to 2 against a rest sum of 4 give 0.5.
        return curLength / refLength;
    }

    public List<SkinnedMeshRenderer> SkinnedMeshRenderers
    {
        get { return m_skinnedRenderers; }
    }

    public List<MeshRenderer> MeshRenderers
    {
        get { return m_meshRenderers; }
    }

    public FaceMask[] Clones
    {
        get { return m_faces; }
    }

    public FaceMask Master
    {
        get { return m_master; }
    }

    public bool IsPortraitCamera()
    {
        // True for rotations of 90 and 270 degrees, where the feed's width and height swap.
        return (1 == ((MainScript.THIS.CameraRotation / 90) & 1));
    }

    public Vector2 GetCropFactors()
    {
        // The actual pixel size of the render target where the scene is rendered
        // may be different from the texture size, especially when ULSee is turned on
        Camera theCamera = MainScript.THIS.GetMainCamera();

        Vector2 cameraSize = theCamera.pixelRect.size;
        Vector2 textureSize = new Vector2(m_previewWidth, m_previewHeight);

        if (IsPortraitCamera())
        {
            VPUtils.Swap(ref textureSize.x, ref textureSize.y);
        }

        Vector2 scale = new Vector2(cameraSize.x / textureSize.x, cameraSize.y / textureSize.y);
        // Normalized so the larger factor is 1. A 1000x1000 camera over a 500x1000 texture gives
        // (2, 1), then (1, 0.5).
        scale /= Mathf.Max(scale.x, scale.y);

        return scale;
    }

    /// <summary>
    /// The clone at index 1 is named "Name (#2)", so numbers count faces from 1, with this object
    /// as the first.
    /// </summary>
    static string GetCloneName(string root, int index)
    {
        return root + " (#" + (index + 1) + ")";
    }

    // Compute the distance after which the face plane can just cover the whole screen
    float GetCameraOffset(Camera camera)
    {
        Vector2 cropFactors = GetCropFactors();

        float vertFov = camera.fieldOfView;
        float horzFov = VPUtils.ScaleFov(vertFov, camera.aspect);
        float distX = cropFactors.x / Mathf.Tan(horzFov * .5f * Mathf.Deg2Rad);
        float distY = cropFactors.y / Mathf.Tan(vertFov * .5f * Mathf.Deg2Rad);

        // Distance at which the crop extent fills half the field of view on each axis; the smaller
        // one is used. With a 60 degree vertical FOV and crop 1, distY is 1 / tan 30, about 1.73.
        return Mathf.Min(distX, distY);
    }

    // Read the tracking data, and calculate bone poses
    void UpdateCurrentFrame()
    {
        Frame curFrame = m_frames[m_currentFrameIndex];
        int prevFrameIndex = (m_currentFrameIndex + NumFrames - 1) % NumFrames;
        Frame prevFrame = m_frames[prevFrameIndex];

        // The index advances and the slot is marked invalid before any early return. A failed read
        // still takes a ring slot and later shows as an invalid frame.
        m_currentFrameIndex = (m_currentFrameIndex + 1) % NumFrames;
        curFrame.valid = false;

        // Setup the background plane so that it can cover the whole screen
        Camera cam = Camera.main;
        if (!cam)
        {
            return;
        }

        float cameraOffset = GetCameraOffset(cam);
        Vector3 camPos = new Vector3(0, 0, cameraOffset); // camera looks towards z+
        SetupBackground(cameraOffset, cam.farClipPlane * 0.95f);

        // Fetch the tracking data
        var info = m_trackerInterface.GetTrackerInfo();
        if (null == info)
        {
            return;
        }
        
        // Get the info of this face
        var faces = info.FaceMasks;
        if (FaceIndex >= faces.Length)
        {
            return;
        }
        var face = faces[FaceIndex];
        if (!face.valid)
        {
            return;
        }

        if (Mathf.Abs(face.angles.y) >= MaxYaw)
        {
            return;
        }

        if (Mathf.Abs(face.angles.x) >= MaxPitch)
        {
            return;
        }

        Matrix4x4 rot = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(face.angles),
            Vector3.one);

        // Scale the model so that it can better match with the physical image
        float newScale = ComputeScaleFactor(face);
        // Filtering applies only after a valid frame; otherwise the scale jumps straight to the
        // new value.
        if (prevFrame.valid)
        {
            newScale = LogFilter(m_previousScale, newScale, ScaleFilter);
        }
        m_previousScale = newScale;

        Vector3 headCenter = face.center;

        // Moves the head along the view ray by 1/scale; a scale of 0.5 puts it twice as far from
        // camPos.
        headCenter = Vector3.LerpUnclamped(camPos, headCenter, 1 / newScale);
        Vector3 headDir = (headCenter - camPos).normalized;
        Plane plane;
        if (CorrectedPlane)
        {
            plane = new Plane(rot.MultiplyVector(headDir).normalized, headCenter);
        }
        else
        {
            plane = new Plane(-VPUtils.AXEZ(ref rot).normalized, headCenter);
        }
        DebugDrawPlane(headCenter, plane.normal);

        // update the root bone
        curFrame.poses[0].rot = Quaternion.Euler(face.angles);
        // Overwritten below from the base bone's pose when m_baseBone is set.
        curFrame.poses[0].pos = headCenter;
        curFrame.mouth_open = face.mouth_open;

        // Project points from the image onto the plane
        for (int index = 0; index < m_contours.Length; index++)
        {
            // Contour data
            Contour con = m_contours[index];
            if (0 == con.bones.Count)
            {
                continue;
            }
            ContourType type = (ContourType)index;
            ArrayView<Vector2> data2d = face[type];
            if (0 == data2d.Length)
            {
                continue;
            }
            // Get a distance on the contour (continues)
            float fSamplePos = 0;
            float fSampleStep;
            if (IsWrapped(type))
            {
                // Closed contours spread bones over all points and wrap. With 12 points over 12
                // bones the step is 1, and the last bone samples point 11.
                fSampleStep = (float)data2d.Length / (float)con.bones.Count;
            }
            else
            {
                // Open contours span the first to the last point. With a single bone this divides
                // by zero, but the step is never used, since only position 0 is sampled.
                fSampleStep = (float)(data2d.Length - 1) / (float)(con.bones.Count - 1);
            }

            for (int i = 0; i < con.bones.Count; i++)
            {
                // world matrix of the current bone
                Matrix4x4 wm_new = rot * con.base_tm[i];
                Vector3 spos, scale;
                Quaternion srot;
                VPUtils.DecomposeMatrix(ref wm_new, out spos, out srot, out scale);

                // dir = sample - eye
                Vector3 v2d = SampleContour(data2d, fSamplePos);

                // Record new data per frame
                int boneIndex = con.bones[i];
                Vector3 boneVec = VPUtils.POS(ref con.base_tm[i]);
                // The 2D point is taken at z = 0. The bone's rest z offsets the plane, so its
                // depth relative to the face is kept.
                curFrame.poses[boneIndex].pos = ProjectPoint(new Ray(camPos, v2d - camPos),
                    plane, boneVec.z);
                curFrame.poses[boneIndex].rot = srot;

                fSamplePos += fSampleStep; // advance a small distance on the contour
            }
        }

        // Also keep the base-bone moderately updated
        if (-1 != m_baseBone)
        {
            // Rebuilds the root from the base bone so the whole head follows the nose ridge.
            BonePose baseMatrix = curFrame.poses[m_baseBone];
            Matrix4x4 remap = (Matrix4x4)baseMatrix * m_baseOffset;
            Vector3 scale;
            VPUtils.DecomposeMatrix(ref remap, out curFrame.poses[0].pos, out curFrame.poses[0].rot, out scale);
        }

        curFrame.valid = true;
    }
    
    // For interpolation between two frames, to make the images look more lively
    static float LogFilter(float oldValue, float newValue, float threshold)
    {
        // Thresholds near zero turn filtering off.
        if (threshold <= 0.0001f)
        {
            return newValue;
        }
        // Works in log space, so both values must be positive.
        float ol = Mathf.Log(oldValue);
        float nl = Mathf.Log(newValue);

        // The blend weight is the squared log change over threshold squared, clamped to 0.05..1.
        // Changes at or beyond the threshold pass through whole, and smaller ones still move at
        // least 5%. With threshold 0.0625, going from 1 to 1.03 is a log change near 0.0296 and
        // gives a weight near 0.22.
        float factor = ol - nl;
        return Mathf.Exp(Mathf.LerpUnclamped(ol, nl,
            Mathf.Clamp(factor * factor / (threshold * threshold), 0.05f, 1)));
    }

    /// <summary>
    /// Acts only on a change. m_lastFrameOk starts true, so no new color is picked until a face
    /// returns after being hidden.
    /// </summary>
    void SetFrameStatus(bool status)
    {
        // this frame's validity hasn't changed
        if (m_lastFrameOk == status)
        {
            return;
        }

        // totally valid, otherwise messages like "head not visible" will show up
        SendMessage("OnToggleFace", status, SendMessageOptions.DontRequireReceiver);

        // Set before ChooseNewColor, which reads other faces' m_lastFrameOk.
        m_lastFrameOk = status;

        for (int i = 0; i < m_skinnedRenderers.Count; i++)
        {
            m_skinnedRenderers[i].enabled = status;
        }

        for (int i = 0; i < m_meshRenderers.Count; i++)
        {
            m_meshRenderers[i].enabled = status;
        }

        if (status)
        {
            ChooseNewColor();
        }
    }

    void SetupBackground(float cam_offset, float distance = 100)
    {
        // Only the face[0] manages the background (others just do nothing)
        if (0 != FaceIndex)
        {
            return;
        }

        // Scale the background plane to ensure complete coverage over the screen
        int width = m_previewWidth;
        int height = m_previewHeight;
        // The larger side's scale equals distance / cam_offset. With distance 95, cam_offset 1.73
        // and 480x640, factor is about 0.0858 and the plane about 41 by 55 units.
        int greaterSide = Mathf.Max(width, height);
        float toWorld = distance / cam_offset;
        float factor = toWorld / greaterSide;

        // Plane's Z scale just won't have effect
        m_backgroundPlane.transform.localScale = new Vector3(width * factor, height * factor, 1);

        // Move the plane along its normal far away from the camera, until the plane
        // just completely covers the screen.
        m_backgroundPlane.transform.localPosition = new Vector3(0, 0, cam_offset - distance);
        // The camera bone sits at cam_offset, so the plane lies exactly distance beyond it.
        m_cameraBone.transform.localPosition = new Vector3(0, 0, cam_offset);
    }

    void SetBackgroundTexture(Texture2D texture)
    {
        m_backgroundPlaneRenderer.material.mainTexture = texture;
    }

    void ChooseNewColor()
    {
        // Face 0 never picks a hue; it keeps 0 and only reapplies it below.
        if (0 != FaceIndex)
        {
            float huePick = 0;
            var faces = m_master.m_faces;
            // Try 50 times to find acceptable color, only a dozen of tries will be needed
            for (int i = 0; i < 50; i++)
            {
                // Find distance from other faces
                huePick = Random.value;
                bool flagAccept = true;
                // Hidden faces other than face 0 are ignored; face 0 is always compared.
                for (int j = 0; j < faces.Length; j++)
                {
                    if (j == FaceIndex)
                    {
                        continue;
                    }
                    
                    // z-order is important
                    if (j != 0 && !faces[j].m_lastFrameOk)
                    {
                        continue;
                    }
                    
                    // Hues wrap, so 0.95 and 0.05 are 0.1 apart.
                    float distance = Mathf.Abs(huePick - faces[j].m_hueShift);
                    distance = Mathf.Min(distance, 1 - distance);
                    
                    if (distance > MinHueThresh)
                    {
                        continue;
                    }

                    flagAccept = false;
                    break;
                }

                if (flagAccept)
                {
                    break;
                }
            }

            // If all 50 tries fail, the last pick is kept.
            m_hueShift = huePick;
            m_luminance = Random.Range(MinimumLuminance, 1f);
        }

        // Renderer.material gives each renderer its own material instance, so faces do not share
        // hue settings.
        foreach (var smr in m_skinnedRenderers)
        {
            smr.material.SetFloat("_HueShift", m_hueShift);
            smr.material.SetFloat("_LuminanceScale", m_luminance);
        }
    }

    void Update()
    {
        if (!m_initialized)
        {
            return;
        }

        // update background, we don't want to send millions of frames to the GPU
        if (0 == FaceIndex)
        {
            SetBackgroundTexture(MainScript.THIS.getNextLoadToFeedTexture());
        }
    }

    public void OnCameraFacingChanged()
    {
        // Get the latest info
        int isBGRA = 0;
        if (!MainScript.RunWithoutCpp)
        {
            MainScript.GetPreviewTextureSize(ref m_previewWidth, ref m_previewHeight, ref isBGRA);
        }
        else
        {
            m_previewWidth = 480;
            m_previewHeight = 640;
        }

        // If the camera feed plane isn't rotated, rotating the normal 
        // is like rotating the plane
        if (0 == FaceIndex)
        {
            // Rotate is relative, so the rotation is reset first.
            m_backgroundPlane.transform.localRotation = Quaternion.identity;
            m_backgroundPlane.transform.Rotate(0, 0, MainScript.THIS.CameraRotation);

            // Change the background texture
            m_backgroundPlaneRenderer.material.mainTexture = MainScript.THIS.getNextLoadToFeedTexture();
        }
    }

    void UpdateAnimator(Frame frame)
    {
        if (null == m_animator)
        {
            return;
        }
        // An invalid frame counts as mouth closed.
        bool opened = (frame.mouth_open >= 0.5f) && frame.valid;
        // We need to remove lagging effect while mouth is open
        if (opened)
        {
            m_speed.Target = m_speed.Value = 1;
        }
        else
        {
            m_speed.Target = 2;
            m_speed.Update();
        }
        m_animator.SetBool(m_paramMouthOpen, opened);
        // The animation is still slowing down, will freeze after a while
        m_animator.SetFloat(m_paramSpeed, m_speed.Value);
    }

    // Decides whether this face has a specific parameter in its animator controller.
    public bool HasParameter(int paramHash)
    {
        // Non-existing animator controller doesn't work.
        if (null == m_animator)
        {
            return false;
        }
        var parameters = m_animator.parameters;
        foreach (var p in parameters)
        {
            if (p.nameHash == paramHash)
            {
                return true;
            }
        }
        return false;
    }

    // Decides whether the animator controller of this face has the mouth special action
    // specified by animator.
    public bool HasMouthSpecialAction()
    {
        return HasParameter(m_paramMouthOpen);
    }

    // This event is fired once per frame (synchronized over all components)
    // right before rendering.
    void LateUpdate()
    {
        if (!m_initialized)
        {
            return;
        }

        // Read in tracking data for this frame
        UpdateCurrentFrame();

        // Buffered a lagged frame
        Frame displayingFrame = m_frames[m_currentFrameIndex];
        // displayingFrame is the oldest slot, LagFrames behind the data just read. The animator is
        // fed even when that frame is invalid.
        UpdateAnimator(displayingFrame);

        // If it's not valid, hide it, especially when people "disappear"
        if (!displayingFrame.valid)
        {
            SetFrameStatus(false);
            return;
        }
            
        // The root pose is applied only when a base bone exists; otherwise this code leaves the
        // root where it is.
        if (-1 != m_baseBone)
        {
            Transform rootBone = m_bones[0];
            rootBone.position = displayingFrame.poses[0].pos;
            rootBone.rotation = displayingFrame.poses[0].rot;
        }

        // Set after the root, since moving the root afterwards would carry these bones away from
        // their tracked world poses.
        for (int index = 0; index < m_contours.Length; index++)
        {
            Contour con = m_contours[index];

            for (int i = 0; i < con.bones.Count; i++)
            {
                int boneIndex = con.bones[i];
                Transform bone = m_bones[boneIndex];
                bone.position = displayingFrame.poses[boneIndex].pos;
                bone.rotation = displayingFrame.poses[boneIndex].rot;
            }
        }

        // Renderers are shown only after all poses of this frame are applied.
        SetFrameStatus(true);
        DebugDrawBones();
    }
}
