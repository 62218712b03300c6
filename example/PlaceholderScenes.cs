/*
 * Builds the objects that the loading code expects for two 3D avatars, a face-mask avatar, a
 * Live2D avatar, a 2D and a 3D background and two props, with the names and nesting it looks for.
 * Register first refills the declared property lists of the app's shader names. It then hands
 * UnityHost one lambda per scene or prefab name, so nothing is built until a lambda runs. The
 * builders share the same helpers: Bone places bones in world space, Grid makes flat meshes, Mat
 * makes Custom/FR_Standard materials, ArtistCameras adds two disabled cameras and DefineAnimator
 * gives each Animator a controller with named layers and parameters.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Blank stand-ins for the avatar and background scenes and the prop prefabs, with the hierarchy the loading code looks for.
public static class PlaceholderScenes
{
    // The layers Avatar3D looks up by name (the 16 viseme layers last, in slot order), and the parameters it sets.
    static readonly string[] AvatarLayers =
    {
        "Base Layer", "Head_LR", "Head_UD", "Head_Twist", "idleNaturalPose_L", "idleNaturalPose_R", "idle",
        "MouthUnveilTeethUp", "MouthUnveilTeethDown", "Smile_L", "Smile_R", "Smile_L_Visemes", "Smile_R_Visemes",
        "Upset_L", "Upset_R", "OpenSmile_L", "OpenSmile_R", "OpenUpset_L", "OpenUpset_R", "Kiss", "MouthOpen",
        "LeftEyeClosed", "LeftEyeSquint", "LeftEyeWideOpen", "RightEyeClosed", "RightEyeSquint", "RightEyeWideOpen",
        "SpecialPose01", "SpecialPose02", "SpecialPose03", "SpecialPose04", "EyebrowsHide", "LeftEyebrow", "RightEyebrow",
        "LeftEyebrowExt", "RightEyebrowExt", "LeftEyebrowSecondary", "RightEyebrowSecondary",
        "Viseme_AA", "Viseme_AH", "Viseme_AO", "Viseme_AW", "Viseme_OY", "Viseme_EH", "Viseme_IH", "Viseme_EY",
        "Viseme_Y", "Viseme_R", "Viseme_L", "Viseme_W", "Viseme_M", "Viseme_N", "Viseme_CH", "Viseme_FV"
    };

    /// <summary>
    /// Float parameters for the root Animator's controller, listed there ahead of the single bool
    /// "special_action".
    /// </summary>
    static readonly string[] AvatarFloats =
    {
        "yaw", "roll", "pitch", "kiss", "kiss_LR", "mouth_open", "mouth_smile_unsure", "left_eyebrow_ud", "left_eyebrow_ext_ud",
        "right_eyebrow_ud", "right_eyebrow_ext_ud", "left_eye_lr", "left_eye_ud", "right_eye_lr", "right_eye_ud", "special_action_num"
    };

    // The app's shaders are not here: the property names the code asks them for (Material.HasProperty).
    static readonly string[][] ShaderProperties =
    {
        new[] { "Custom/FR_Standard", "_MainColor", "_MainTex", "_AmbientDiffuse", "_AmbientSpecular", "_BlurryCube", "_SharpCube" },
        new[] { "Custom/FR_Standard_Customization", "_MainColor", "_SecondaryColor", "_MainTex", "_ColorizationMask", "_CustomizationType" },
        new[] { "Custom/FRStandardTransparent", "_MainColor", "_Color", "_MainTex" },
        new[] { "Custom/FurShader", "_MainTex", "_FurMask", "_FurTex", "_FurLength", "_FurDirection", "_Layer", "_SecondaryColor", "_CustomizationType" },
        new[] { "Custom/FR_Simple_D+N+S+L", "_MainTex", "_BumpMap", "_SpecGlossMap", "_OcclusionMap", "_Metallic", "_Glossiness", "_FurLength", "_Layer" },
        new[] { "Custom/FR_Background2D", "_MainTex", "_Resolution", "_MainTexSize", "_Scale" },
        new[] { "Custom/FR_Skybox", "_MainTex" },
        new[] { "Unlit/Texture", "_MainTex", "_Color" },
    };

    /// <summary>
    /// Each shader's list is cleared before it is refilled, so calling Register again gives the
    /// same names rather than duplicates; shader[1..] copies every entry after the shader name.
    /// </summary>
    public static void Register()
    {
        foreach (string[] shader in ShaderProperties)
        {
            List<string> declared = Shader.Find(shader[0]).DeclaredProperties;
            declared.Clear();
            declared.AddRange(shader[1..]);
        }
        // Only a lambda is stored here, so the scene is built when it is invoked; avatar02 differs
        // from avatar01 only by the fur on its hair.
        UnityHost.RegisterScene("avatar01", () => Avatar3D("avatar01", false));
        UnityHost.RegisterScene("avatar02", () => Avatar3D("avatar02", true));
        UnityHost.RegisterScene("avatarmask01", () => FaceMaskAvatar("avatarmask01"));
        UnityHost.RegisterScene("Live2DScene", () => Live2DAvatar());
        UnityHost.RegisterScene("bg_2d_01", () => Background2D("bg_2d_01"));
        UnityHost.RegisterScene("bg_3d_01", () => Background3D("bg_3d_01"));
        // Prefab lambdas return the object that Prop makes, while the scene builders return
        // nothing.
        UnityHost.RegisterPrefab("Props/glasses", () => Prop("glasses"));
        UnityHost.RegisterPrefab("Props/top_hat", () => Prop("top_hat"));
    }

    static GameObject Make(string name, Transform parent, params Type[] components)
    {
        return MainScene.Make(name, parent, components);
    }

    /// <summary>
    /// The position is set in world space after parenting, so the local position comes from the
    /// parent's current place and turn; a parent moved or turned later carries its bones along.
    /// </summary>
    static GameObject Bone(string name, Transform parent, Vector3 worldPosition)
    {
        GameObject bone = Make(name, parent);
        bone.transform.position = worldPosition;
        return bone;
    }

    /// <summary>
    /// Every avatar, mask and prop material uses Custom/FR_Standard with a new 4x4 main texture,
    /// and the colour goes into _MainColor, which Register declares for that shader.
    /// </summary>
    static Material Mat(string name, Color color)
    {
        Material m = new Material(Shader.Find("Custom/FR_Standard"));
        m.name = name;
        m.SetColor("_MainColor", color);
        m.SetTexture("_MainTex", new Texture2D(4, 4));
        return m;
    }

    // A 3D avatar: AvatarRoot (Animator with the layers Avatar3D drives) > model root (Animator with the blended-normals clip,
    // Retargeting, Customization) > Character (bones; the head has a collider for the hat ray), meshes; ArtistCamera(Far).
    static void Avatar3D(string name, bool fur)
    {
        // There are two Animators: this root one carries every driving layer and parameter, while
        // the model's own Animator gets only "Base Layer" and the lip clip.
        GameObject root = Make("AvatarRoot", null, typeof(Animator));
        DefineAnimator(root.GetComponent<Animator>(), AvatarLayers, AvatarFloats, new[] { "special_action" }, null);

        GameObject model = Make(name, root.transform, typeof(Animator), typeof(Retargeting));
        GameObject character = Make("Character", model.transform);
        // the head looks along its -z (AvatarAnimCompBase): turned to face the artist camera; the bones below keep their world places
        GameObject head = Bone("BipHead", character.transform, new Vector3(0f, 1.6f, 0f));
        // The head is turned before its children exist, which keeps them where they are placed;
        // turned afterwards, it would swing them 180 degrees about its y axis, e.g. the left eye
        // from (-0.03, 1.65, 0.08) to (0.03, 1.65, -0.08).
        head.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        // A radius of 0.12 around (0, 1.6, 0) spans y 1.48 to 1.72.
        SphereCollider headCollider = head.AddComponent<SphereCollider>();
        headCollider.radius = 0.12f;
        Bone("BipLEye", head.transform, new Vector3(-0.03f, 1.65f, 0.08f));
        Bone("BipREye", head.transform, new Vector3(0.03f, 1.65f, 0.08f));
        GameObject jaw = Bone("BipJaw", head.transform, new Vector3(0f, 1.58f, 0.02f));
        GameObject leftCheek = Bone("BipLCheek", head.transform, new Vector3(-0.05f, 1.55f, 0.07f));
        GameObject rightCheek = Bone("BipRCheek", head.transform, new Vector3(0.05f, 1.55f, 0.07f));
        // There are five bones per brow, 0.0075 apart and starting 0.015 off centre: i = 4 gives x
        // -0.045 and 0.045, all at y 1.69.
        for (int i = 0; i < 5; i++)
        {
            Bone("BipLEyebrow_" + i, head.transform, new Vector3(-0.015f - 0.0075f * i, 1.69f, 0.085f));
            Bone("BipREyebrow_" + i, head.transform, new Vector3(0.015f + 0.0075f * i, 1.69f, 0.085f));
        }
        // outer lips: left corner, upper lip left to right, right corner, lower lip right to left (lower lip on the jaw)
        string[] lips = new string[36];
        // Four fixed slots split the 36-slot ring into quarters: 0 and 18 are the corners, 9 is
        // the upper centre and 27 is the lower centre.
        lips[0] = "BipLLipCorner"; lips[9] = "Bip_LipUpper"; lips[18] = "BipRLipCorner"; lips[27] = "Bip_LipDown";
        // Numbers grow away from each centre: i = 1 puts BipLLipUpper_1 in slot 8, BipRLipUpper_1
        // in 10, BipRLipDown_1 in 26 and BipLLipDown_1 in 28, while i = 8 reaches slots 1, 17, 19
        // and 35.
        for (int i = 1; i <= 8; i++)
        {
            lips[9 - i] = "BipLLipUpper_" + i; lips[9 + i] = "BipRLipUpper_" + i;
            lips[27 - i] = "BipRLipDown_" + i; lips[27 + i] = "BipLLipDown_" + i;
        }
        for (int i = 0; i < lips.Length; i++)
        {
            // The angle falls 10 degrees per slot from pi: slot 0 gives x -0.025, slot 9 at pi/2
            // gives y 1.53, slot 18 at 0 gives x 0.025, and slot 27 at -pi/2 gives y 1.51.
            float angle = Mathf.PI - i * 2f * Mathf.PI / lips.Length;
            // Slots 19 to 35 go on the jaw and the rest on the head, so the right corner at slot
            // 18 stays with the head.
            Bone(lips[i], i > 18 ? jaw.transform : head.transform, new Vector3(0.025f * Mathf.Cos(angle), 1.52f + 0.01f * Mathf.Sin(angle), 0.09f));
        }

        GameObject body = Make("Body", model.transform, typeof(SkinnedMeshRenderer));
        SkinnedMeshRenderer skin = body.GetComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = SkinMesh();
        // SkinMesh's bone indices 0 to 3 refer to this array in this order: head, jaw, left cheek,
        // right cheek.
        skin.bones = new[] { head.transform, jaw.transform, leftCheek.transform, rightCheek.transform };
        skin.material = Mat("Body", Color.white);
        GameObject hair = Make("Hair", model.transform, typeof(MeshFilter), typeof(MeshRenderer));
        hair.GetComponent<MeshFilter>().mesh = SkinMesh();
        hair.GetComponent<MeshRenderer>().material = Mat("Hair", new Color(0.4f, 0.25f, 0.1f, 1f));
        if (fur)
            hair.AddComponent<RenderFur>();
        GameObject eyes = Make("Eyes", model.transform, typeof(MeshFilter), typeof(MeshRenderer));
        eyes.GetComponent<MeshFilter>().mesh = SkinMesh();
        eyes.GetComponent<MeshRenderer>().material = Mat("Eyes", new Color(0.2f, 0.4f, 0.8f, 1f));

        Retargeting retargeting = model.GetComponent<Retargeting>();
        // AvatarRoot is set to the model object, not to the object named "AvatarRoot".
        retargeting.AvatarRoot = model;
        retargeting.SupportMesh = MouthMesh();
        // The hair default colour is read back from the hair material, (0.4, 0.25, 0.1, 1), while
        // the eye colour repeats the literal used for the eye material.
        AddCustomization(model, "Hair", Customization.CustomizationType.CT_HAIR, hair.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_MainColor"), hair);
        AddCustomization(model, "Eyes", Customization.CustomizationType.CT_EYES, new Color(0.2f, 0.4f, 0.8f, 1f), eyes);

        // the clip named by the blended-normals config (Resources/BlendedNormals/<name>): the lower lip drops 1 cm from its rest place
        AnimationClip clip = new AnimationClip();
        clip.name = "Clip";
        // The path is relative to the model, which holds this Animator. The lip's world y is 1.51
        // (slot 27) and the jaw's is 1.58, so its rest local y is -0.07; head and jaw are turned
        // only about y, which leaves y unchanged.
        clip.SetCurve("Character/BipHead/BipJaw/Bip_LipDown", typeof(Transform), "localPosition.y", AnimationCurve.Linear(0f, -0.07f, 1f, -0.08f));
        // The model's controller has no parameters, and this clip is its only animation clip.
        DefineAnimator(model.GetComponent<Animator>(), new[] { "Base Layer" }, new string[0], new string[0], new[] { clip });

        // The cameras sit at head height, 1.2 out along +z from the head.
        ArtistCameras(root.transform, new Vector3(0f, 1.6f, 1.2f));
    }

    /// <summary>
    /// Each call adds a separate Customization component, so the model ends up with one for the
    /// hair and one for the eyes, each aimed at a single object with new 4x4 diffuse and mask
    /// textures.
    /// </summary>
    static void AddCustomization(GameObject model, string displayName, Customization.CustomizationType type, Color color, GameObject target)
    {
        Customization c = model.AddComponent<Customization>();
        c.DisplayName = displayName;
        c.Type = type;
        c.DefaultColor = color;
        c.Customization_Diffuse = new Texture2D(4, 4);
        c.Customization_Mask = new Texture2D(4, 4);
        c.Targets = new List<GameObject> { target };
    }

    /// <summary>
    /// Both cameras start disabled and are turned 180 degrees about y, so they look along -z. Only
    /// the near one gets a 30 degree field of view, and the far one sits one unit further along +z.
    /// </summary>
    static void ArtistCameras(Transform root, Vector3 position)
    {
        GameObject cam = Make("ArtistCamera", root, typeof(Camera));
        cam.transform.position = position;
        cam.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        cam.GetComponent<Camera>().fieldOfView = 30f;
        cam.GetComponent<Camera>().enabled = false;
        GameObject far = Make("ArtistCameraFar", root, typeof(Camera));
        far.transform.position = position + new Vector3(0f, 0f, 1f);
        far.transform.rotation = cam.transform.rotation;
        far.GetComponent<Camera>().enabled = false;
    }

    // A 5x5 grid in front of the mouth (model space, z mirrored as Retargeting reads it), uv over the grid.
    static Mesh MouthMesh()
    {
        // This gives five by five vertices: x runs from -0.05 to 0.05 in 0.025 steps and y from
        // 1.48 to 1.56 in 0.02 steps.
        return Grid(new Vector3(-0.05f, 1.48f, -0.09f), new Vector3(0.1f, 0.08f, 0f), 5);
    }

    /// <summary>
    /// A 3x3 grid of nine vertices, 0.2 wide and 0.3 high from y 1.45, with each vertex bound fully
    /// to one bone.
    /// </summary>
    static Mesh SkinMesh()
    {
        Mesh mesh = Grid(new Vector3(-0.1f, 1.45f, 0.1f), new Vector3(0.2f, 0.3f, 0f), 3);
        BoneWeight[] weights = new BoneWeight[mesh.vertexCount];
        for (int i = 0; i < weights.Length; i++)
        {
            // The vertex index is row * 3 + column. The bottom row (0 to 2) goes to the jaw (bone
            // 1), vertex 3 at the left of the middle row to the left cheek (2), vertex 5 at its
            // right to the right cheek (3), and all others to the head (0).
            weights[i].boneIndex0 = i < 3 ? 1 : i == 3 ? 2 : i == 5 ? 3 : 0;
            weights[i].weight0 = 1f;
        }
        mesh.boneWeights = weights;
        // uv4 holds nine zero vectors, whose x values App.DescribeMaterials prints for skinned
        // meshes.
        mesh.uv4 = new Vector2[mesh.vertexCount];
        return mesh;
    }

    /// <summary>
    /// Lays n by n vertices row by row in the xy plane from origin across size, ignoring size.z,
    /// with uv from 0 to 1 and two triangles per cell; n = 3 gives 9 vertices, 4 cells and 24
    /// indices. n = 1 would make u and v 0/0.
    /// </summary>
    static Mesh Grid(Vector3 origin, Vector3 size, int n)
    {
        Vector3[] vertices = new Vector3[n * n];
        Vector2[] uv = new Vector2[n * n];
        List<int> triangles = new List<int>();
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                float u = x / (n - 1f), v = y / (n - 1f);
                vertices[y * n + x] = origin + new Vector3(size.x * u, size.y * v, 0f);
                uv[y * n + x] = new Vector2(u, v);
                // A cell is added once its top-right vertex is reached, using the row below and
                // the column to the left.
                if (x > 0 && y > 0)
                    triangles.AddRange(new[] { (y - 1) * n + x - 1, y * n + x - 1, y * n + x, (y - 1) * n + x - 1, y * n + x, (y - 1) * n + x });
            }
        }
        Mesh mesh = new Mesh();
        mesh.vertices = vertices;
        mesh.uv = uv;
        mesh.triangles = triangles.ToArray();
        return mesh;
    }

    // The face-mask bones (FaceMask's contour lists) on a flat face one unit high.
    static readonly string[][] MaskBones =
    {
        new[] { "BipRContour_1", "BipRContour_2", "BipRContour_3", "BipRContour_4", "BipRContour_5", "BipRContour_6", "BipRContour_7",
            "BipRContour_8", "BipRContour_9", "BipRContour_10", "BipFaceDown", "BipLContour_10", "BipLContour_9", "BipLContour_8",
            "BipLContour_7", "BipLContour_6", "BipLContour_5", "BipLContour_4", "BipLContour_3", "BipLContour_2", "BipLContour_1" },
        new[] { "BipLEyebrow_4", "BipLEyebrow_3", "BipLEyebrow_2", "BipLEyebrow_1", "BipLEyebrow_0" },
        new[] { "BipREyebrow_0", "BipREyebrow_1", "BipREyebrow_2", "BipREyebrow_3", "BipREyebrow_4" },
        new[] { "BipLEyeCornerOut", "BipLEyelid_up1", "BipLEyeCornerIn", "BipLEyelid_down1" },
        new[] { "BipREyeCornerIn", "BipREyelid_up1", "BipREyeCornerOut", "BipREyelid_down1" },
        new[] { "BipLEye" }, new[] { "BipREye" },
        new[] { "BipRLipUpperInner_1", "Bip_LipUpperInner", "BipLLipUpperInner_1", "BipLLipDownInner_1", "Bip_LipDownInner", "BipRLipDownInner_1" },
        new[] { "BipRLipCorner", "BipRLipUpper_2", "BipRLipUpper_1", "Bip_LipUpper", "BipLLipUpper_1", "BipLLipUpper_2",
            "BipLLipCorner", "BipLLipDown_2", "BipLLipDown_1", "Bip_LipDown", "BipRLipDown_1", "BipRLipDown_2" },
        new[] { "BipRNose", "BipNoseBase", "BipLNose" },
        new[] { "BipNoseRidge", "BipNoseMid_2", "BipNoseMid_1", "BipNoseTip" },
    };

    // centre (x, y) and radius (x, y) of each group, bones spread over an arc (a full ring for the closed contours)
    static readonly float[,] MaskLayout =
    {
        { 0f, 0.1f, 0.45f, 0.55f }, { -0.2f, 0.3f, 0.1f, 0.03f }, { 0.2f, 0.3f, 0.1f, 0.03f }, { -0.2f, 0.2f, 0.07f, 0.03f },
        { 0.2f, 0.2f, 0.07f, 0.03f }, { -0.2f, 0.2f, 0f, 0f }, { 0.2f, 0.2f, 0f, 0f }, { 0f, -0.25f, 0.06f, 0.015f },
        { 0f, -0.25f, 0.12f, 0.05f }, { 0f, -0.05f, 0.06f, 0.02f }, { 0f, 0.1f, 0f, 0.12f },
    };

    /// <summary>
    /// Unlike Avatar3D, the Animator here sits on the model, with a "speed" float and a
    /// "mouth_open" bool, and every bone hangs directly under Character with no head or jaw.
    /// </summary>
    static void FaceMaskAvatar(string name)
    {
        GameObject root = Make("AvatarRoot", null);
        GameObject model = Make(name, root.transform, typeof(Animator), typeof(FaceMask));
        DefineAnimator(model.GetComponent<Animator>(), new[] { "Base Layer" }, new[] { "speed" }, new[] { "mouth_open" }, null);
        GameObject character = Make("Character", model.transform);
        for (int g = 0; g < MaskBones.Length; g++)
        {
            string[] names = MaskBones[g];
            // Groups 3, 4, 7 and 8, the eye outlines and both lip outlines, close into rings.
            bool ring = g == 3 || g == 4 || g == 7 || g == 8;
            for (int i = 0; i < names.Length; i++)
            {
                // A ring divides by the bone count so that its last bone stops short of the first,
                // and an open arc divides by count - 1 to reach both ends. A lone bone takes t =
                // 0.5 and, with radius 0, lands on its centre. Eye group 3 gets t = 0, 0.25, 0.5,
                // 0.75.
                float t = names.Length == 1 ? 0.5f : (ring ? i / (float)names.Length : i / (names.Length - 1f));
                // Rings start at pi and fall, group 0 runs from pi to 2pi along the lower half,
                // and the other arcs run from pi down to 0 along the upper half. Eye group 3 lands
                // at (-0.27, 0.2), (-0.2, 0.23), (-0.13, 0.2), (-0.2, 0.17), and BipFaceDown (i =
                // 10 of 21, t = 0.5) at (0, -0.45).
                float angle = ring ? Mathf.PI - t * 2f * Mathf.PI : (g == 0 ? Mathf.PI * (1f + t) : (g == 10 ? -Mathf.PI / 2f : Mathf.PI * (1f - t)));
                // Group 10 is a vertical line at z 0.05 rather than an arc: its four bones fall
                // from y 0.1 to -0.02 in 0.04 steps.
                if (g == 10)
                    Bone(names[i], character.transform, new Vector3(0f, MaskLayout[g, 1] - MaskLayout[g, 3] * t, 0.05f));
                else
                    Bone(names[i], character.transform, new Vector3(MaskLayout[g, 0] + MaskLayout[g, 2] * Mathf.Cos(angle), MaskLayout[g, 1] + MaskLayout[g, 3] * Mathf.Sin(angle), 0f));
            }
        }
        GameObject mask = Make("Mask", model.transform, typeof(MeshFilter), typeof(MeshRenderer));
        // A one-unit square centred on the origin covers the bone layout.
        mask.GetComponent<MeshFilter>().mesh = Grid(new Vector3(-0.5f, -0.5f, 0f), new Vector3(1f, 1f, 0f), 3);
        mask.GetComponent<MeshRenderer>().material = Mat("Mask", Color.white);
        ArtistCameras(root.transform, new Vector3(0f, 0f, 3f));
    }

    static void Live2DAvatar()
    {
        GameObject root = Make("AvatarRoot", null);
        GameObject live2D = Make("Live2DAvatar", root.transform, typeof(LAppModelProxy));
        // The proxy is added but left disabled; besides it, the root holds only the two cameras, 5
        // units out along z.
        live2D.GetComponent<LAppModelProxy>().enabled = false;
        ArtistCameras(root.transform, new Vector3(0f, 0f, 5f));
    }

    static void Background2D(string name)
    {
        GameObject root = Make("BackgroundRoot", null);
        GameObject plane = Make(name, root.transform, typeof(MeshFilter), typeof(MeshRenderer));
        // A 2x2 quad centred on its own origin and then moved to (0, 1.6, -3). Its material skips
        // Mat: it uses FR_Background2D with a 64x32 main texture and a zero _Resolution.
        plane.GetComponent<MeshFilter>().mesh = Grid(new Vector3(-1f, -1f, 0f), new Vector3(2f, 2f, 0f), 2);
        Material m = new Material(Shader.Find("Custom/FR_Background2D"));
        m.SetTexture("_MainTex", new Texture2D(64, 32));
        m.SetVector("_Resolution", Vector4.zero);
        plane.GetComponent<MeshRenderer>().material = m;
        plane.transform.position = new Vector3(0f, 1.6f, -3f);
    }

    static void Background3D(string name)
    {
        GameObject root = Make("BackgroundRoot", null);
        GameObject sky = Make(name, root.transform, typeof(MeshFilter), typeof(MeshRenderer));
        // A single 20x20 quad at z -10, spanning -10 to 10 in x and y, carries the skybox cubemap,
        // while the ambient light gets two cubemaps of its own and two colours.
        sky.GetComponent<MeshFilter>().mesh = Grid(new Vector3(-10f, -10f, -10f), new Vector3(20f, 20f, 0f), 2);
        Material m = new Material(Shader.Find("Custom/FR_Skybox"));
        m.mainTexture = new Cubemap(8, TextureFormat.RGBA32, false);
        sky.GetComponent<MeshRenderer>().material = m;
        GameObject light = Make("AmbientLight", root.transform, typeof(AmbientLight));
        AmbientLight ambient = light.GetComponent<AmbientLight>();
        ambient.BlurryCube = new Cubemap(8, TextureFormat.RGBA32, false);
        ambient.SharpCube = new Cubemap(8, TextureFormat.RGBA32, false);
        ambient.Diffuse = new Color(0.5f, 0.45f, 0.4f, 1f);
        ambient.Specular = new Color(0.3f, 0.3f, 0.3f, 1f);
    }

    static GameObject Prop(string name)
    {
        // A 0.1-unit black square with no parent, centred on its own origin.
        GameObject prop = Make(name, null, typeof(MeshFilter), typeof(MeshRenderer));
        prop.GetComponent<MeshFilter>().mesh = Grid(new Vector3(-0.05f, -0.05f, 0f), new Vector3(0.1f, 0.1f, 0f), 2);
        prop.GetComponent<MeshRenderer>().material = Mat(name, Color.black);
        return prop;
    }

    /// <summary>
    /// Parameters list the floats before the bools, each in the given order, and layers keep the
    /// given order. Every caller puts "Base Layer" first, at index 0, which App.DescribeAnimator
    /// skips. A null clip array becomes an empty one.
    /// </summary>
    static void DefineAnimator(Animator animator, string[] layers, string[] floats, string[] bools, AnimationClip[] clips)
    {
        List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
        foreach (string name in floats)
            parameters.Add(new AnimatorControllerParameter { name = name, type = AnimatorControllerParameterType.Float });
        foreach (string name in bools)
            parameters.Add(new AnimatorControllerParameter { name = name, type = AnimatorControllerParameterType.Bool });
        animator.runtimeAnimatorController = new RuntimeAnimatorController
        {
            layers = layers,
            parameters = parameters.ToArray(),
            animationClips = clips ?? new AnimationClip[0]
        };
    }
}
