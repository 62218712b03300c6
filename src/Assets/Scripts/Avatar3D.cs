/*
 * Drives a face-tracked avatar through a Unity Animator. Each frame, tracker action-unit values in
 * trackerOutputInfo are written into Animator float parameters, layer weights and the normalized
 * time of pose clips, so each clip is scrubbed to a pose rather than played. Start clears the bone
 * and camera references, finds the head, eye and camera transforms by name, and then calls
 * InitAvatarComponent. That method resolves every layer index by name once and records the
 * midpoint between the eyes. Update runs UpdateTreeInputs only after an Animator was found, and
 * every layer write goes through SetLayerWeight and Play, which skip layers the controller lacks.
 */
using UnityEngine;

public class Avatar3D : AvatarAnimCompBase 
{
    /// <summary>
    /// When true, most facial layer weights are scaled by the retargeting confidence from
    /// ULSeeTrackerInterface. When false the scale is 1.
    /// </summary>
    public bool m_bRetargetingEnabled;
    public GameObject AvatarRoot;
	public Transform bipHead;
	public Transform bipLEye;
	public Transform bipREye;
    public Transform bipCamera;
    public string strAvatarname;
    /// <summary>
    /// Set to the most recently started instance in Start.
    /// </summary>
    public static Avatar3D THIS;
    /// <summary>
    /// Looked up on AvatarRoot in InitAvatarComponent. Update does nothing while it is null.
    /// </summary>
    Animator AnimatorComponent = null;

    /// <summary>
    /// Animator layer indices resolved by name in InitAvatarComponent. Unity returns -1 for a layer
    /// name the controller lacks, and the SetLayerWeight and Play wrappers skip -1.
    /// </summary>
    int m_nHeadLRLayerIdx;
    int m_nHeadUDLayerIdx;
    int m_nHeadTwistLayerIdx;
    int m_nIdleNaturalPose_L_LayerIdx;
    int m_nIdleNaturalPose_R_LayerIdx;
    int m_nIdleLayerIdx;
    int m_nUnveilTeethUpLayerIdx;
    int m_nUnveilTeethDownLayerIdx;
    int m_nMouthSmileLLayerIdx;
    int m_nMouthSmileRLayerIdx;
    int m_nMouthSmileVisimeLLayerIdx;
    int m_nMouthSmileVisimeRLayerIdx;
    int m_nMouthUpsetLLayerIdx;
    int m_nMouthUpsetRLayerIdx;
    int m_nOpenMouthSmileLLayerIdx;
    int m_nOpenMouthSmileRLayerIdx;
    int m_nOpenMouthUpsetLLayerIdx;
    int m_nOpenMouthUpsetRLayerIdx;
    int m_nKissLayerIdx;
    int m_nMouthOpenLayerIdx;
    int m_nLeftEyeClosedLayerIdx;
    int m_nLeftEyeSquintLayerIdx;
    int m_nLeftEyeWideOpenLayerIdx;
    int m_nRightEyeClosedLayerIdx;
    int m_nRightEyeSquintLayerIdx;
    int m_nRightEyeWideOpenLayerIdx;
    int m_nSpecialPose1LayerIdx;
    int m_nSpecialPose2LayerIdx;
    int m_nSpecialPose3LayerIdx;
    int m_nSpecialPose4LayerIdx;
    int m_nEyebrowsSecHideLayerIdx;
    int m_nEyebrowLeftLayerIdx;
    int m_nEyebrowRightLayerIdx;
    int m_nEyebrowLeftExtLayerIdx;
    int m_nEyebrowRightExtLayerIdx;
    int m_nEyebrowLeftSecLayerIdx;
    int m_nEyebrowRightSecLayerIdx;
    /// <summary>
    /// In UpdateTreeInputs the viseme indices are used only as the two ends of a range. The sixteen
    /// viseme layers must therefore be consecutive in the controller, with Viseme_AA first and
    /// Viseme_FV last, and visemeInputs must be ordered like those layers.
    /// </summary>
    int m_nViseme_AA_LayerIdx;
    int m_nViseme_AH_LayerIdx;
    int m_nViseme_AO_LayerIdx;
    int m_nViseme_AW_LayerIdx;
    int m_nViseme_OY_LayerIdx;
    int m_nViseme_EH_LayerIdx;
    int m_nViseme_IH_LayerIdx;
    int m_nViseme_EY_LayerIdx;
    int m_nViseme_Y_LayerIdx;
    int m_nViseme_R_LayerIdx;
    int m_nViseme_L_LayerIdx;
    int m_nViseme_W_LayerIdx;
    int m_nViseme_M_LayerIdx;
    int m_nViseme_N_LayerIdx;
    int m_nViseme_CH_LayerIdx;
    int m_nViseme_FV_LayerIdx;

    /// <summary>
    /// World-space midpoint of the two eye bones, captured once when the Animator is initialised.
    /// OrientateHeadBodyAtMouse later projects it to screen space.
    /// </summary>
    Vector3 vInitialMidEyePos = new Vector3();
   
    public override void Start()
    {
        // Clearing these references means the transforms always come from the name lookups below,
        // never from values assigned before Start. The null checks that follow are therefore
        // always true on this path.
        strAvatarname = string.Empty;
	    bipHead = null;
	    bipLEye = null;
	    bipREye = null;
        bipCamera = null;
        THIS = this;
        AnimatorComponent = null;
		// The record is created before InitAvatarComponent, so UpdateTreeInputs has an object to
		// read as soon as an Animator is found.
		trackerOutputInfo = new tTrackerOutputInfo();
		// Without AvatarRoot the bone lookups are skipped and the bones stay null. ComputeEyeLRPos
		// and ComputeMatHeadRot then leave their outputs untouched.
		if(AvatarRoot != null)
		{
		    if(bipHead == null)
            {
                bipHead = VPUtils.FindInChildren(AvatarRoot.transform, "BipHead");
            }

            if (bipLEye == null)
            {
                bipLEye = VPUtils.FindInChildren(AvatarRoot.transform, "BipLEye");
            }

            if (bipREye == null)
            {
                bipREye = VPUtils.FindInChildren(AvatarRoot.transform, "BipREye");
            }
		}

        // The camera reference is optional here. LookAtCamera repeats the same lookup lazily while
        // it is still null.
        GameObject tmpobject = GameObject.Find("ArtistCamera");
        if(tmpobject != null)
        {
            bipCamera = tmpobject.transform;
        }

        // Reset before InitAvatarComponent. If no enabled Animator is found, it stays at the
        // origin.
        vInitialMidEyePos = new Vector3();
        // Must run after the eye bones are found, because it averages their positions into
        // vInitialMidEyePos.
        InitAvatarComponent();
    }

	public override void InitAvatarComponent()
	{
        // Without AvatarRoot nothing is set up and AnimatorComponent stays null, so Update never
        // drives the face.
        if (AvatarRoot == null)
            return;

		AnimatorComponent = (Animator)AvatarRoot.GetComponent(typeof(Animator));
        // If the Animator exists but is disabled, AnimatorComponent is still set and Update still
        // runs UpdateTreeInputs. Every layer index then keeps its default of 0 rather than -1.
        if(AnimatorComponent && AnimatorComponent.enabled)
        {
            AnimatorStateInfo animatorInfo = AnimatorComponent.GetCurrentAnimatorStateInfo(0);
            m_nHeadLRLayerIdx = AnimatorComponent.GetLayerIndex("Head_LR");
            m_nHeadUDLayerIdx = AnimatorComponent.GetLayerIndex("Head_UD");
            m_nHeadTwistLayerIdx = AnimatorComponent.GetLayerIndex("Head_Twist");
            // The three head layers are put into their Blend Tree state once here and are not
            // played again per frame.
            Play("Blend Tree", m_nHeadLRLayerIdx, 1f);
            Play("Blend Tree", m_nHeadUDLayerIdx, 1f);
            Play("Blend Tree", m_nHeadTwistLayerIdx, 1f);

            m_nIdleNaturalPose_L_LayerIdx = AnimatorComponent.GetLayerIndex("idleNaturalPose_L");
            m_nIdleNaturalPose_R_LayerIdx = AnimatorComponent.GetLayerIndex("idleNaturalPose_R");
            // The natural-pose clips are held at their final frame, normalized time 1.
            Play("naturalPose_L", m_nIdleNaturalPose_L_LayerIdx, 1f);
            Play("naturalPose_R", m_nIdleNaturalPose_R_LayerIdx, 1f);

            m_nIdleLayerIdx = AnimatorComponent.GetLayerIndex("idle");

            m_nUnveilTeethUpLayerIdx = AnimatorComponent.GetLayerIndex("MouthUnveilTeethUp");
            m_nUnveilTeethDownLayerIdx = AnimatorComponent.GetLayerIndex("MouthUnveilTeethDown");

            m_nMouthSmileLLayerIdx = AnimatorComponent.GetLayerIndex("Smile_L");
            m_nMouthSmileRLayerIdx = AnimatorComponent.GetLayerIndex("Smile_R");
            m_nMouthSmileVisimeLLayerIdx = AnimatorComponent.GetLayerIndex("Smile_L_Visemes");
            m_nMouthSmileVisimeRLayerIdx = AnimatorComponent.GetLayerIndex("Smile_R_Visemes");
            m_nMouthUpsetLLayerIdx = AnimatorComponent.GetLayerIndex("Upset_L");
            m_nMouthUpsetRLayerIdx = AnimatorComponent.GetLayerIndex("Upset_R");

            m_nOpenMouthSmileLLayerIdx = AnimatorComponent.GetLayerIndex("OpenSmile_L");
            m_nOpenMouthSmileRLayerIdx = AnimatorComponent.GetLayerIndex("OpenSmile_R");
            m_nOpenMouthUpsetLLayerIdx = AnimatorComponent.GetLayerIndex("OpenUpset_L");
            m_nOpenMouthUpsetRLayerIdx = AnimatorComponent.GetLayerIndex("OpenUpset_R");

            m_nKissLayerIdx = AnimatorComponent.GetLayerIndex("Kiss");
            m_nMouthOpenLayerIdx = AnimatorComponent.GetLayerIndex("MouthOpen");

            m_nLeftEyeClosedLayerIdx = AnimatorComponent.GetLayerIndex("LeftEyeClosed");
            m_nLeftEyeSquintLayerIdx = AnimatorComponent.GetLayerIndex("LeftEyeSquint");
            m_nLeftEyeWideOpenLayerIdx = AnimatorComponent.GetLayerIndex("LeftEyeWideOpen");
            m_nRightEyeClosedLayerIdx = AnimatorComponent.GetLayerIndex("RightEyeClosed");
            m_nRightEyeSquintLayerIdx = AnimatorComponent.GetLayerIndex("RightEyeSquint");
            m_nRightEyeWideOpenLayerIdx = AnimatorComponent.GetLayerIndex("RightEyeWideOpen");
            m_nSpecialPose1LayerIdx = AnimatorComponent.GetLayerIndex("SpecialPose01");
            m_nSpecialPose2LayerIdx = AnimatorComponent.GetLayerIndex("SpecialPose02");
            m_nSpecialPose3LayerIdx = AnimatorComponent.GetLayerIndex("SpecialPose03");
            m_nSpecialPose4LayerIdx = AnimatorComponent.GetLayerIndex("SpecialPose04");

            m_nEyebrowsSecHideLayerIdx = AnimatorComponent.GetLayerIndex("EyebrowsHide");
            m_nEyebrowLeftLayerIdx = AnimatorComponent.GetLayerIndex("LeftEyebrow");
            m_nEyebrowRightLayerIdx = AnimatorComponent.GetLayerIndex("RightEyebrow");
            m_nEyebrowLeftExtLayerIdx = AnimatorComponent.GetLayerIndex("LeftEyebrowExt");
            m_nEyebrowRightExtLayerIdx = AnimatorComponent.GetLayerIndex("RightEyebrowExt");
            m_nEyebrowLeftSecLayerIdx = AnimatorComponent.GetLayerIndex("LeftEyebrowSecondary");
            m_nEyebrowRightSecLayerIdx = AnimatorComponent.GetLayerIndex("RightEyebrowSecondary");

            m_nViseme_AA_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_AA");
            m_nViseme_AH_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_AH");
            m_nViseme_AO_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_AO");
            m_nViseme_AW_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_AW");
            m_nViseme_OY_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_OY");
            m_nViseme_EH_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_EH");
            m_nViseme_IH_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_IH");
            m_nViseme_EY_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_EY");
            m_nViseme_Y_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_Y");
            m_nViseme_R_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_R");
            m_nViseme_L_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_L");
            m_nViseme_W_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_W");
            m_nViseme_M_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_M");
            m_nViseme_N_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_N");
            m_nViseme_CH_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_CH");
            m_nViseme_FV_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_FV");

            {
                // ComputeEyeLRPos leaves a vector untouched when its bone is missing, so a missing
                // eye contributes the zero vector. With one eye at (0.06, 1.6, 0) and the other
                // missing, the midpoint becomes (0.03, 0.8, 0).
                Vector3 vEyeL = new Vector3();
                Vector3 vEyeR = new Vector3();
                this.ComputeEyeLRPos(ref vEyeL, ref vEyeR);
                vInitialMidEyePos = 0.5f * vEyeL + 0.5f * vEyeR;
            }
        }
	}

    /// <summary>
    /// Writes each output only when its bone exists, so callers must pre-initialise the vectors.
    /// Both callers in this class pass new zero vectors.
    /// </summary>
    public override void ComputeEyeLRPos(ref Vector3 vEyeLPos, ref Vector3 vEyeRPos)
    {
        if(bipLEye!=null)
            vEyeLPos = bipLEye.position;
        if (bipREye != null)
            vEyeRPos = bipREye.position; 
    }

    /// <summary>
    /// Reports the head bone's world Euler angles in degrees. With no head bone, the caller's value
    /// is kept.
    /// </summary>
    public override void ComputeMatHeadRot(ref Vector3 headRotEulerAngles)
    {
		if(bipHead != null)
		{
            headRotEulerAngles = bipHead.transform.eulerAngles;
		}
    }

    /// <summary>
    /// Fills the eye look values from LookAtPoint, aimed at a point near the main camera, then
    /// rescales them per avatar type.
    /// </summary>
    public override void LookAtCamera(ref float x1, ref float x2, ref float y1)
    {
        // Lazy retry of the lookup done in Start, so a camera object created later is still picked
        // up. Without it the method returns with x1, x2 and y1 unchanged.
        if (bipCamera == null)
        {
            GameObject tmpobject = GameObject.Find("ArtistCamera");
            if (tmpobject)
            {
                bipCamera = tmpobject.transform;
            }
        }
        if (bipCamera == null)
            return;

        // The target is the main camera position moved 15 - 8 = 7 units against the vector
        // VPUtils.AXEZ returns for that camera's transform. Camera.main must find a camera tagged
        // MainCamera when this runs.
        Vector3 targetLookAt = Camera.main.transform.position - VPUtils.AXEZ(Camera.main.transform) * (15.0f - 8.0f);

        LookAtPoint(targetLookAt, ref x1, ref x2, ref y1);

        // For minions the end points are asymmetric: x1 pairs -20 with 1 and 20 with 0.4, x2 pairs
        // -20 with 0.6 and 20 with 0, and y1 uses the narrower input span -5 to 2. The other
        // branch pairs ±20 and ±10 with 1 and 0 symmetrically.
        if (bIsMinion)
        {
            x1 = VPUtils.LinearFunc(-20, 1, 20, 0.4f, x1);
            x2 = VPUtils.LinearFunc(-20, 0.6f, 20, 0, x2);
            y1 = VPUtils.LinearFunc(-5, 1, 2, 0, y1);
        }
        else
        {
            x1 = VPUtils.LinearFunc(-20, 1, 20, 0, x1);
            x2 = VPUtils.LinearFunc(-20, 1, 20, 0, x2);
            y1 = VPUtils.LinearFunc(-10, 1, 10, 0, y1);
        }
    }

	/// <summary>
	/// Lets the base class compute normalized yaw, roll, pitch and body yaw, then narrows yaw, roll
	/// and pitch according to how far the camera is from the eyes along z. yawBodyNorm keeps the
	/// base value.
	/// </summary>
	public override void OrientateHeadBodyAtMouse(ref float yawNorm, ref float rollNorm, ref float pitchNorm, ref float yawBodyNorm)
	{
        Vector3 vEyeL = new Vector3();
        Vector3 vEyeR = new Vector3();
        this.ComputeEyeLRPos(ref vEyeL, ref vEyeR);

        // Vector from the current eye midpoint to the main camera. Only its z component is used
        // below.
        Vector3 targetLookAt = Camera.main.transform.position - vEyeL * 0.5f - vEyeR * 0.5f;
        // All three ratios use the same mapping of the z distance, pairing -3 with 0.1 and -15
        // with 1. A nearer camera therefore yields a smaller ratio and a narrower range of head
        // movement.
        float orientateDisRatioX = VPUtils.LinearFunc(-3f, 0.1f, -15f, 1f, targetLookAt.z);
        float orientateDisRatioY = VPUtils.LinearFunc(-3f, 0.1f, -15f, 1f, targetLookAt.z);
        float orientateDisRatioZ = VPUtils.LinearFunc(-3f, 0.1f, -15f, 1f, targetLookAt.z);

		// The base call must come first, because the remapping below rewrites the values it
		// produced.
		base.OrientateHeadBodyAtMouse(ref yawNorm, ref rollNorm, ref pitchNorm, ref yawBodyNorm);

        // center of the eye 
        Vector3 vInitialMidEye = Camera.main.WorldToScreenPoint(vInitialMidEyePos);
        float eye_x = vInitialMidEye.x / (float)Screen.width;
        float eye_y = vInitialMidEye.y / (float)Screen.height;

        // Both factors are 1, so the two yaw halves below are symmetric.
        float ratioYAW = 1f;
        float ratioROLL = 1.0f;

        // Yaw is remapped in two halves that share the pairing of 0.5 with 0.5. With ratio 0.1,
        // input 1.0 is paired with 0.55 and input 0.0 with 0.45. With ratio 1, the ends stay at
        // 1.0 and 0.0.
        if (yawNorm >= 0.5f)
        {
            yawNorm = VPUtils.LinearFunc(1.0f, 0.5f + orientateDisRatioX * 0.5f * ratioYAW,  0.5f, 0.5f, yawNorm);
        }
        else
        {
            yawNorm = VPUtils.LinearFunc(0.5f, 0.5f, 0.00f, 0.5f - orientateDisRatioX * 0.5f * ratioROLL, yawNorm);
        }
        // Roll and pitch each use one mapping over the whole range, pairing 1.0 with 0.5 + ratio/2
        // and 0.0 with 0.5 - ratio/2.
        rollNorm = VPUtils.LinearFunc(1.0f, 0.5f + orientateDisRatioY * 0.5f,   0.0f, 0.5f - orientateDisRatioY * 0.5f, rollNorm);
        pitchNorm = VPUtils.LinearFunc(1.0f, 0.5f + orientateDisRatioZ * 0.5f,  0.0f, 0.5f - orientateDisRatioZ * 0.5f, pitchNorm);
    }

    /// <summary>
    /// Sets both parameters together, so the controller sees the flag and the index in the same
    /// frame. The flag is not cleared anywhere in this class.
    /// </summary>
    void ActivateSpecialAction(int nIdx)
    {
        AnimatorComponent.SetBool("special_action", true);
        AnimatorComponent.SetFloat("special_action_num", (float)nIdx);
    }

    /// <summary>
    /// Per-frame mapping from tracker inputs to the Animator. Head angles and several mouth, brow
    /// and eye values become float parameters. Most facial layers get a weight, usually times
    /// confidence_size, and are scrubbed with Play to a normalized time equal to a tracker input.
    /// </summary>
    void UpdateTreeInputs()
    {
        // Returns before touching the Animator when MainScript.RunWithoutCpp is set, so the face
        // keeps whatever the last completed run left.
        if (MainScript.RunWithoutCpp) return;

        // This scale multiplies most facial layer weights below. The eye-closed and viseme weights
        // are not scaled by it.
        float confidence_size = m_bRetargetingEnabled ? ULSeeTrackerInterface.THIS.m_retarget.confidence : 1f;
        if(AnimatorComponent == null)
        {
            return;
        }
        {
            // Head yaw, roll and pitch are passed straight through as Animator parameters.
            AnimatorComponent.SetFloat("yaw", trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eFE_Head_Yaw]);
            AnimatorComponent.SetFloat("roll", trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eFE_Head_Roll]);
            AnimatorComponent.SetFloat("pitch", trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eFE_Head_Pitch]);

            // The largest of the mouth-open input and the four stretch inputs. The more the mouth
            // is open or stretched, the less the upper-teeth layer shows.
            float maxMouthCloseVis = Mathf.Max(
                trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU26_Open], trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU20_Mouth_Stretch],
                trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU20R_Mouth_StretchRight], trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU20S_Mouth_StretchUpset],
                trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU20SR_Mouth_StretchUpsetRight]);

            float weight = 1.0f;

            // The upper-teeth weight is the smaller of 1 minus that maximum (clamped to 0..1) and
            // a kiss term pairing 0.1 with 1 and 0.3 with 0, times confidence. For example, a
            // maximum of 0.4 and a kiss of 0.1 give min(0.6, 1) = 0.6.
            SetLayerWeight(m_nUnveilTeethUpLayerIdx, confidence_size * Mathf.Min(1 - Mathf.Clamp01(maxMouthCloseVis), VPUtils.LinearFunc(0.1f, 1, 0.3f, 0, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU18_Kiss])));
            // With weight fixed at 1.0, the first operand of Min is 0, so this lower-teeth weight
            // is never above 0.
            SetLayerWeight(m_nUnveilTeethDownLayerIdx, confidence_size * Mathf.Min(1 - Mathf.Clamp01(weight), VPUtils.LinearFunc(0.1f, 1, 0.3f, 0, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU18_Kiss])));
            // Play with a normalized time jumps the state to that fraction of the clip instead of
            // running it. An input of 0.3 shows the pose 30% of the way through the clip.
            Play("Mouth_unveilledTeeth_U", m_nUnveilTeethUpLayerIdx, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU08_UpperLip_Raise]);
            Play("Mouth_unveilledTeeth_D", m_nUnveilTeethDownLayerIdx, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU10_UpperLip_Down]);

            // Open-smile strength is stretch times mouth open, so it needs both. For example,
            // stretch 0.8 and open 0.5 give 0.4.
            float openSmileLeftWeight = trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU20_Mouth_Stretch] * trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU26_Open];
            float openSmileRightWeight = trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU20R_Mouth_StretchRight] * trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU26_Open];

            // Open and closed smile layers cross-fade. With 0.4 from above, unsure 0 and
            // confidence 1, the open layer gets 0.4 and the closed layer 0.6.
            SetLayerWeight(m_nOpenMouthSmileLLayerIdx, confidence_size * openSmileLeftWeight * (1 - trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU12R_SmileUnsure]));
            SetLayerWeight(m_nOpenMouthSmileRLayerIdx, confidence_size * openSmileRightWeight * (1 - trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU12R_SmileUnsure]));
            SetLayerWeight(m_nMouthSmileLLayerIdx, confidence_size * (1 - openSmileLeftWeight));
            SetLayerWeight(m_nMouthSmileRLayerIdx, confidence_size * (1 - openSmileRightWeight));
            // The viseme smile layers are kept at zero weight, although their clips are still
            // scrubbed just below.
            SetLayerWeight(m_nMouthSmileVisimeLLayerIdx, 0);
            SetLayerWeight(m_nMouthSmileVisimeRLayerIdx, 0);
            Play("MouthClosedLeft_U", m_nMouthSmileLLayerIdx, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU20_Mouth_Stretch]);
            Play("MouthClosedRight_U", m_nMouthSmileRLayerIdx, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU20R_Mouth_StretchRight]);
            Play("MouthClosedLeft_visime_U", m_nMouthSmileVisimeLLayerIdx, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU20_Mouth_Stretch]);
            Play("MouthClosedRight_visime_U", m_nMouthSmileVisimeRLayerIdx, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU20R_Mouth_StretchRight]);
            Play("MouthOpenLeft_U", m_nOpenMouthSmileLLayerIdx, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU20_Mouth_Stretch]);
            Play("MouthOpenRight_U", m_nOpenMouthSmileRLayerIdx, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU20R_Mouth_StretchRight]);

            // Upset layers cross-fade on mouth opening alone. The open pair weighs open × unsure,
            // the closed pair weighs 1 − open, and both are times confidence.
            SetLayerWeight(m_nOpenMouthUpsetLLayerIdx, confidence_size * (trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU26_Open] * trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU12R_SmileUnsure]));
            SetLayerWeight(m_nOpenMouthUpsetRLayerIdx, confidence_size * (trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU26_Open] * trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU12R_SmileUnsure]));
            SetLayerWeight(m_nMouthUpsetLLayerIdx, confidence_size * (1 - trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU26_Open]));
            SetLayerWeight(m_nMouthUpsetRLayerIdx, confidence_size * (1 - trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU26_Open]));
            Play("MouthOpenLeft_D", m_nOpenMouthUpsetLLayerIdx, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU20S_Mouth_StretchUpset]);
            Play("MouthOpenRight_D", m_nOpenMouthUpsetRLayerIdx, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU20SR_Mouth_StretchUpsetRight]);
            Play("MouthClosedLeft_D", m_nMouthUpsetLLayerIdx, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU20S_Mouth_StretchUpset]);
            Play("MouthClosedRight_D", m_nMouthUpsetRLayerIdx, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU20SR_Mouth_StretchUpsetRight]);

            // Kiss and mouth-open layers run at full weight times confidence. Their amount comes
            // from the scrubbed time and the matching Animator float.
            SetLayerWeight(m_nKissLayerIdx, confidence_size * 1.0f);
            Play("Kiss", m_nKissLayerIdx, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU18_Kiss]);
            AnimatorComponent.SetFloat("kiss", trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU18_Kiss]);
            AnimatorComponent.SetFloat("kiss_LR", trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU18LR_KissLeftRight]);

            Play("MouthOpen", m_nMouthOpenLayerIdx, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU26_Open]);
            AnimatorComponent.SetFloat("mouth_open", trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU26_Open]);
            SetLayerWeight(m_nMouthOpenLayerIdx, confidence_size * 1.0f);
            
            AnimatorComponent.SetFloat("mouth_smile_unsure", trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU12R_SmileUnsure]);
            // With bIsGongBao set, the blink layers are parked at weight 0 and time 0. Otherwise
            // they run at weight 1, not scaled by confidence, and are scrubbed to the blink
            // inputs.
            if (bIsGongBao)
            {
                Play("LeftEyeClosed", m_nLeftEyeClosedLayerIdx, 0.0f);
                Play("RightEyeClosed", m_nRightEyeClosedLayerIdx, 0.0f);
                SetLayerWeight(m_nLeftEyeClosedLayerIdx, 0);
                SetLayerWeight(m_nRightEyeClosedLayerIdx,0);
            }
            else
            {
                SetLayerWeight(m_nLeftEyeClosedLayerIdx, 1.0f);
                SetLayerWeight(m_nRightEyeClosedLayerIdx, 1.0f);
                Play("RightEyeClosed", m_nRightEyeClosedLayerIdx, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU45R_BlinkClosed_Right]);
                Play("LeftEyeClosed", m_nLeftEyeClosedLayerIdx, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU45_BlinkClosed_Left]);
            }

            // These defaults are all overwritten from tracker inputs below before they are used.
            float left_eyebrow_ud = 0.5f;
            float right_eyebrow_ud = 0.5f;
            float left_eyebrow_ext_down = 0.5f;
            float right_eyebrow_ext_down = 0.5f;
            float tmpVal = trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU01_InnerBrowRaiser_Left];
            float tmpRegRatio = trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU01LR_InnerBrowRaiser_Right];

            float closedLeftWeight_eb = VPUtils.LinearFunc(0.8f, 1f, 1.0f, 0, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU45_BlinkClosed_Left]);
            float closedRightWeight_eb = VPUtils.LinearFunc(0.8f, 1f, 1.0f, 0, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU45R_BlinkClosed_Right]);
            // Brow layers start each frame at the confidence weight. The minion branch below may
            // overwrite them in the same frame, and the later call wins.
            SetLayerWeight(m_nEyebrowLeftLayerIdx, confidence_size * 1.0f);
            SetLayerWeight(m_nEyebrowRightLayerIdx, confidence_size * 1.0f);
            SetLayerWeight(m_nEyebrowLeftExtLayerIdx, confidence_size * 1.0f);
            SetLayerWeight(m_nEyebrowRightExtLayerIdx, confidence_size * 1.0f);
            // The secondary brow clips are scrubbed here, but this method sets no weight for their
            // layers.
            Play("LeftEyebrow_U_secondary", m_nEyebrowLeftSecLayerIdx, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU05_InnerBrowRaiser_Left]);
            Play("RightEyebrow_U_secondary", m_nEyebrowRightSecLayerIdx, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU05LR_InnerBrowRaiser_Right]);

            left_eyebrow_ud = trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU01_InnerBrowRaiser_Left];
            right_eyebrow_ud = trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU01LR_InnerBrowRaiser_Right];
            left_eyebrow_ext_down = trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU02_OuterBrowRaiser_Left];
            right_eyebrow_ext_down = trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU02LR_OuterBrowRaiser_Right];

            float fSeperateWeightL = 1.0f;
            float fSeperateWeightR = 1.0f;
            float fSeperateExtWeightL = 1.0f;
            float fSeperateExtWeightR = 1.0f;

            // Minion-only brow handling. Blink fades the brow layers, pairing blink 0.5 with 1 and
            // 1.0 with 0. The squint factors pair blink 0 with 1 and 1.0 with 0. The outer brow
            // layers are switched off.
            if (bIsMinion)
            {
                fSeperateWeightL = VPUtils.LinearFunc(0.5f, 1f, 1.0f, 0, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU45_BlinkClosed_Left]);
                fSeperateWeightR = VPUtils.LinearFunc(0.5f, 1f, 1.0f, 0, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU45R_BlinkClosed_Right]); ;
                fSeperateExtWeightL = VPUtils.LinearFunc(0.0f, 1f, 1.0f, 0, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU45_BlinkClosed_Left]); ;
                fSeperateExtWeightR = VPUtils.LinearFunc(0.0f, 1f, 1.0f, 0, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU45R_BlinkClosed_Right]); ;

                // Both brows are averaged into one value with a dead band. Between 0.25 and 0.75,
                // both brow layers are off. At or below 0.25, the weight rises toward 1 as the
                // average nears 0. Above 0.75, it rises toward 1 as the average nears 1.
                float avg_eyebrow_ud = (left_eyebrow_ud * 0.5f + right_eyebrow_ud * 0.5f);
                if ((avg_eyebrow_ud > 0.25f) && (avg_eyebrow_ud < 0.75f))
                {
                    SetLayerWeight(m_nEyebrowLeftLayerIdx, 0);
                    SetLayerWeight(m_nEyebrowRightLayerIdx, 0);
                }
                else if (avg_eyebrow_ud <= 0.25f)
                {
                    SetLayerWeight(m_nEyebrowLeftLayerIdx, confidence_size * fSeperateWeightL *
                        VPUtils.LinearFunc(0.25f, 0, 0.0f, 1f, avg_eyebrow_ud));
                    SetLayerWeight(m_nEyebrowRightLayerIdx, confidence_size * fSeperateWeightR *
                         VPUtils.LinearFunc(0.25f, 0, 0.0f, 1f, avg_eyebrow_ud));
                }
                else
                {
                    SetLayerWeight(m_nEyebrowLeftLayerIdx, confidence_size * fSeperateWeightL *
                        VPUtils.LinearFunc(0.75f, 0, 1f, 1f, avg_eyebrow_ud));
                    SetLayerWeight(m_nEyebrowRightLayerIdx, confidence_size * fSeperateWeightR *
                         VPUtils.LinearFunc(0.75f, 0, 1f, 1f, avg_eyebrow_ud));
                }

                SetLayerWeight(m_nEyebrowLeftExtLayerIdx, 0);
                SetLayerWeight(m_nEyebrowRightExtLayerIdx, 0);
            }
            // For non-minions the squint factors stay at 1, so squint follows the tracker input
            // directly.
            Play("LeftEyeSquint", m_nLeftEyeSquintLayerIdx, fSeperateExtWeightL * trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU07S_EyeSquint_Left]);
            AnimatorComponent.SetFloat("left_eyebrow_ud", left_eyebrow_ud);
            AnimatorComponent.SetFloat("left_eyebrow_ext_ud", left_eyebrow_ext_down);
            Play("RightEyeSquint", m_nRightEyeSquintLayerIdx, fSeperateExtWeightR * trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU07SR_EyeSquint_Right]);
            AnimatorComponent.SetFloat("right_eyebrow_ud", right_eyebrow_ud);
            AnimatorComponent.SetFloat("right_eyebrow_ext_ud", right_eyebrow_ext_down);

            // Eye gaze values go straight to Animator parameters.
            AnimatorComponent.SetFloat("left_eye_lr", trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU62_EyeExpression_L_LeftRight]);
            AnimatorComponent.SetFloat("left_eye_ud", trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU63_EyeExpression_L_UpDown]);
            AnimatorComponent.SetFloat("right_eye_lr", trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU64_EyeExpression_R_LeftRight]);
            AnimatorComponent.SetFloat("right_eye_ud", trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU65_EyeExpression_R_UpDown]);

			//for visemes
			for (int i = m_nViseme_AA_LayerIdx; i <= m_nViseme_FV_LayerIdx; ++i)
			{
                // Layer index i reads viseme slot i − m_nViseme_AA_LayerIdx. With AA at layer 40
                // and FV at layer 55, layer 40 reads visemeInputs[0] and layer 55 reads
                // visemeInputs[15], so visemeInputs must hold at least that many entries.
                SetLayerWeight(i, trackerOutputInfo.visemeInputs[i - m_nViseme_AA_LayerIdx]);
			}
        }
    }

    /// <summary>
    /// Skips the -1 that GetLayerIndex returns for a missing layer, so a controller lacking a layer
    /// causes no call for it. AnimatorComponent must be non-null, and every caller checks that
    /// first.
    /// </summary>
    void SetLayerWeight(int layerIndex, float weight)
    {
        if(layerIndex!=-1)
        {
            AnimatorComponent.SetLayerWeight(layerIndex, weight);
        }
    }

    /// <summary>
    /// Same -1 guard as SetLayerWeight. Calling it every frame with a tracker value holds the state
    /// at that point of its clip.
    /// </summary>
    void Play(string name, int layerIndex, float normalizedTime)
    {
        if (layerIndex != -1)
        {
            AnimatorComponent.Play(name, layerIndex, normalizedTime);
        }
    }

    /// <summary>
    /// Drives the face every frame once InitAvatarComponent has found an Animator on AvatarRoot.
    /// </summary>
    void Update()
    {
        if(AnimatorComponent !=null )
        { 
			UpdateTreeInputs();
		}

    }

    void LateUpdate()
    {
    }
}
