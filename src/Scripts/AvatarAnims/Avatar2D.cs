/*
 * Drives a Live2D avatar from face-tracker values. Start creates every animation input and damped
 * variable and sets m_pModel to null, so the model must be assigned after Start.
 * InitAvatarComponent then binds each input to a named parameter of that model, with "shizuku"
 * avatars taking a different set of bindings. Each frame, Update runs UpdateModel, which reads
 * trackerOutputInfo.actionInputs, reshapes the values, and pushes them into the inputs; the
 * eyebrow and eye-form values pass through damped variables first. The camera-facing overrides
 * give 2D answers for eye position, head rotation and look-at values.
 */
using System;
using UnityEngine;
using live2d.framework;
using live2d;

// ==========================================================================
//  Avatar2D
// ==========================================================================
public class Avatar2D : AvatarAnimCompBase {

    #region CLASS_CONSTANTS
    /// <summary>
    /// Sets the size of m_arrInputSpecialPoses and the bound of every loop over it; index 0 is the
    /// cheek/blush slot and indices 1 to 3 are the slots that only non-"shizuku" avatars bind.
    /// </summary>
    const int NUM_SPECIAL_POSES_KEYS = 4;
    #endregion

    #region STATIC_PROPERTIES
    /// <summary>
    /// Start overwrites this each time it runs, so it refers to whichever instance started last.
    /// </summary>
    public static Avatar2D THIS = null;
    #endregion

    #region MEMBERS
    /// <summary>
    /// Start sets this to null, so it must be assigned after Start and before InitAvatarComponent;
    /// if it is still null, InitAvatarComponent returns before binding any input.
    /// </summary>
    public LAppModel m_pModel;
    /// <summary>
    /// Holds the avatar name with the "avatarlive2D" or "avatarlive2d" text removed; it is compared
    /// case-insensitively with "shizuku" to choose the bindings.
    /// </summary>
    string m_strAvatarName;
    /// <summary>
    /// When true, UpdateMouthInputs returns at once and the mouth inputs keep their last values;
    /// the shown code only ever sets it to false.
    /// </summary>
    bool m_bIsTalking;

    cL2DAnimInput m_pInputSpecialAction = null;
    cL2DAnimInput m_pInputSpecialActionEnd = null;
    cL2DAnimInput m_pInputSpecialActionNum = null;
    cL2DAnimInput m_pInputSpecialPose = null;

    cL2DAnimInput m_pInputMouthWideOpen = null;

    cL2DAnimInput m_pInputEyeLeftClosed = null;
    cL2DAnimInput m_pInputEyeRightClosed = null;
    cL2DAnimInput m_pInputEyeLeftSize = null;
    cL2DAnimInput m_pInputEyeRightSize = null;
    cL2DAnimInput m_pInputEyeLeftSquint = null;
    cL2DAnimInput m_pInputEyeRightSquint = null;
    cL2DAnimInput m_pInputEyeLeftPupPosX = null;
    cL2DAnimInput m_pInputEyeRightPupPosX = null;
    cL2DAnimInput m_pInputEyeLeftPupPosY = null;
    cL2DAnimInput m_pInputEyeRightPupPosY = null;

    cL2DAnimInput m_pInputPoutyLip = null;

    cL2DAnimInput m_pInputCheekPufL = null;
    cL2DAnimInput m_pInputCheekPufR = null;

    cL2DAnimInput m_pInputIdle = null;
    cL2DAnimInput m_pInputTalk = null;

    cL2DAnimInput m_pInputMouthSmileWithTeeth = null;

    cL2DAnimInput m_pInputHeadLR = null;
    cL2DAnimInput m_pInputHeadTwist = null;
    cL2DAnimInput m_pInputHeadUD = null;

    cL2DAnimInput m_pInputMoveFB = null;
    cL2DAnimInput m_pInputMoveLR = null;
    cL2DAnimInput m_pInputMoveTwist = null;

    cL2DAnimInput m_pInputHandR_FB = null;
    cL2DAnimInput m_pInputHandR_LR = null;
    cL2DAnimInput m_pInputHandR_UD = null;
    cL2DAnimInput m_pInputHandR_solo_LR = null;
    cL2DAnimInput m_pInputHandR_solo_UD = null;
    cL2DAnimInput m_pInputHandR_solo_twist = null;
    cL2DAnimInput m_pInputHandR_Finger0 = null;
    cL2DAnimInput m_pInputHandR_Finger1 = null;
    cL2DAnimInput m_pInputHandR_Finger2 = null;
    cL2DAnimInput m_pInputHandR_Finger3 = null;
    cL2DAnimInput m_pInputHandR_Finger4 = null;
    cL2DAnimInput m_pInputHandL_FB = null;
    cL2DAnimInput m_pInputHandL_LR = null;
    cL2DAnimInput m_pInputHandL_UD = null;
    cL2DAnimInput m_pInputHandL_solo_LR = null;
    cL2DAnimInput m_pInputHandL_solo_UD = null;
    cL2DAnimInput m_pInputHandL_solo_twist = null;
    cL2DAnimInput m_pInputHandL_Finger0 = null;
    cL2DAnimInput m_pInputHandL_Finger1 = null;
    cL2DAnimInput m_pInputHandL_Finger2 = null;
    cL2DAnimInput m_pInputHandL_Finger3 = null;
    cL2DAnimInput m_pInputHandL_Finger4 = null;
    cL2DAnimInput m_pInputMouthForm = null;
    cL2DAnimInput m_pInputEyeBrowR_Y = null;
    cL2DAnimInput m_pInputEyeBrowL_Y = null;
    cL2DAnimInput m_pInputEyeBrowR_Form = null;
    cL2DAnimInput m_pInputEyeBrowL_Form = null;
    cL2DAnimInput m_pInputEyeBrowR_Angle = null;
    cL2DAnimInput m_pInputEyeBrowL_Angle = null;

    cL2DAnimInput m_pInputEyeForm;

    /// <summary>
    /// Has NUM_SPECIAL_POSES_KEYS slots and is filled in Start; InitAvatarComponent resets every
    /// slot before binding any of them.
    /// </summary>
    cL2DAnimInput[] m_arrInputSpecialPoses = null;

    cL2DAnimInput m_pInputBreath = null;

    /// <summary>
    /// These damped variables smooth the eyebrow and eye-form targets; UpdateEyebrowsInputs feeds
    /// them a target each frame and then copies their normalized current value into the matching
    /// input.
    /// </summary>
    cDampedNamedVar m_pVarEyeBrowR_Y = null;
    cDampedNamedVar m_pVarEyeBrowL_Y = null;
    cDampedNamedVar m_pVarEyeBrowR_Form = null;
    cDampedNamedVar m_pVarEyeBrowL_Form = null;
    cDampedNamedVar m_pVarEyeBrowR_Angle = null;
    cDampedNamedVar m_pVarEyeBrowL_Angle = null;
    cDampedNamedVar m_pVarEyeForm = null;
    #endregion

    //--------------------------------------------------------------------------

    void RemapRangeOnInput(cL2DAnimInput input, float fMin, float fMax, float fMid) {
        // Forwards the range and midpoint to the input in one call, keeping the two settings
        // together.
        input.SetParamRemappedRange(fMin, fMax);
        input.SetParamRemapMid(fMid);
    }

    //--------------------------------------------------------------------------
    public override void Start() {
        // Must run before InitAvatarComponent and Update, because both dereference the inputs and
        // damped variables that are created below.
        THIS = this;
        m_pModel = null;

        m_strAvatarName = string.Empty;

        m_bIsTalking = false;

        // Update reads actionInputs from this object every frame, so it has to exist before the
        // first Update.
        trackerOutputInfo = new tTrackerOutputInfo();

        m_pInputSpecialAction = new cL2DAnimInput();
        m_pInputSpecialActionEnd = new cL2DAnimInput();
        m_pInputSpecialActionNum = new cL2DAnimInput();
        m_pInputSpecialPose = new cL2DAnimInput();

        m_pInputMouthWideOpen = new cL2DAnimInput();

        m_pInputEyeLeftClosed = new cL2DAnimInput();
        m_pInputEyeRightClosed = new cL2DAnimInput();
        m_pInputEyeLeftSize = new cL2DAnimInput();
        m_pInputEyeRightSize = new cL2DAnimInput();
        m_pInputEyeLeftSquint = new cL2DAnimInput();
        m_pInputEyeRightSquint = new cL2DAnimInput();
        m_pInputEyeLeftPupPosX = new cL2DAnimInput();
        m_pInputEyeRightPupPosX = new cL2DAnimInput();
        m_pInputEyeLeftPupPosY = new cL2DAnimInput();
        m_pInputEyeRightPupPosY = new cL2DAnimInput();

        m_pInputPoutyLip = new cL2DAnimInput();

        m_pInputCheekPufL = new cL2DAnimInput();
        m_pInputCheekPufR = new cL2DAnimInput();

        m_pInputIdle = new cL2DAnimInput();
        m_pInputTalk = new cL2DAnimInput();

        m_pInputMouthSmileWithTeeth = new cL2DAnimInput();

        m_pInputHeadLR = new cL2DAnimInput();
        m_pInputHeadTwist = new cL2DAnimInput();
        m_pInputHeadUD = new cL2DAnimInput();

        m_pInputMoveFB = new cL2DAnimInput();
        m_pInputMoveLR = new cL2DAnimInput();
        m_pInputMoveTwist = new cL2DAnimInput();

        m_pInputHandR_FB = new cL2DAnimInput();
        m_pInputHandR_LR = new cL2DAnimInput();
        m_pInputHandR_UD = new cL2DAnimInput();
        m_pInputHandR_solo_LR = new cL2DAnimInput();
        m_pInputHandR_solo_UD = new cL2DAnimInput();
        m_pInputHandR_solo_twist = new cL2DAnimInput();
        m_pInputHandR_Finger0 = new cL2DAnimInput();
        m_pInputHandR_Finger1 = new cL2DAnimInput();
        m_pInputHandR_Finger2 = new cL2DAnimInput();
        m_pInputHandR_Finger3 = new cL2DAnimInput();
        m_pInputHandR_Finger4 = new cL2DAnimInput();
        m_pInputHandL_FB = new cL2DAnimInput();
        m_pInputHandL_LR = new cL2DAnimInput();
        m_pInputHandL_UD = new cL2DAnimInput();
        m_pInputHandL_solo_LR = new cL2DAnimInput();
        m_pInputHandL_solo_UD = new cL2DAnimInput();
        m_pInputHandL_solo_twist = new cL2DAnimInput();
        m_pInputHandL_Finger0 = new cL2DAnimInput();
        m_pInputHandL_Finger1 = new cL2DAnimInput();
        m_pInputHandL_Finger2 = new cL2DAnimInput();
        m_pInputHandL_Finger3 = new cL2DAnimInput();
        m_pInputHandL_Finger4 = new cL2DAnimInput();
        m_pInputMouthForm = new cL2DAnimInput();
        m_pInputEyeBrowR_Y = new cL2DAnimInput();
        m_pInputEyeBrowL_Y = new cL2DAnimInput();
        m_pInputEyeBrowR_Form = new cL2DAnimInput();
        m_pInputEyeBrowL_Form = new cL2DAnimInput();
        m_pInputEyeBrowR_Angle = new cL2DAnimInput();
        m_pInputEyeBrowL_Angle = new cL2DAnimInput();

        m_pInputEyeForm = new cL2DAnimInput();
        
        // Every slot gets an instance here, so the index loops in InitAvatarComponent do not meet
        // null entries.
        m_arrInputSpecialPoses = new cL2DAnimInput[NUM_SPECIAL_POSES_KEYS];
        for(int nInputIndex=0; nInputIndex<NUM_SPECIAL_POSES_KEYS; ++nInputIndex) {
            m_arrInputSpecialPoses[nInputIndex] = new cL2DAnimInput();
        }

        m_pInputBreath = new cL2DAnimInput();

        // The constructor arguments here are only starting values; InitAvatarComponent calls Reset
        // with its own values, and for the angle variables those values differ from these.
        m_pVarEyeBrowR_Y = new cDampedNamedVar(1.0f, 0.0f, 0.05f);
        m_pVarEyeBrowL_Y = new cDampedNamedVar(1.0f, 0.0f, 0.05f);
        m_pVarEyeBrowR_Form = new cDampedNamedVar(1.0f, 0.0f, 0.25f);
        m_pVarEyeBrowL_Form = new cDampedNamedVar(1.0f, 0.0f, 0.25f);
        m_pVarEyeBrowR_Angle = new cDampedNamedVar(1.0f, 0.0f, 0.15f);
        m_pVarEyeBrowL_Angle = new cDampedNamedVar(1.0f, 0.0f, 0.15f);
        m_pVarEyeForm = new cDampedNamedVar(0.0f, 1.0f, 0.15f);
    }

    public override void InitAvatarComponent() {

        // Both letter cases of the prefix are stripped. For example, "avatarlive2DShizuku" becomes
        // "Shizuku", which the later ToLower comparisons treat as "shizuku".
        m_strAvatarName = BaseAvatarManager.THIS.GetCurrentAvatar().GetName().Replace("avatarlive2D", string.Empty).Replace("avatarlive2d", string.Empty);

        m_bIsTalking = false;

        // An early return leaves every input unbound; Update still calls Set on them each frame.
        if(m_pModel == null) {
            VPUtils.Log("Could not initialize avatar component for 2d avatar, model is null", VPUtils.LogType.INFO);
            return;
        }

        live2d.ALive2DModel model = m_pModel.getLive2DModel();

        //----------------------------------------------------------------------
        // misc inputs
        //----------------------------------------------------------------------
        m_pInputEyeBrowR_Y.Init(model, "PARAM_BROW_R_Y", -1.0f, 1.0f, 0.0f);
        m_pInputEyeBrowL_Y.Init(model, "PARAM_BROW_L_Y", -1.0f, 1.0f, 0.0f);
        m_pInputEyeBrowR_Form.Init(model, "PARAM_BROW_R_FORM", -1.0f, 1.0f, 0.0f);
        m_pInputEyeBrowL_Form.Init(model, "PARAM_BROW_L_FORM", -1.0f, 1.0f, 0.0f);
        m_pInputEyeBrowR_Angle.Init(model, "PARAM_BROW_R_ANGLE", -1.0f, 1.0f, 0.0f);
        m_pInputEyeBrowL_Angle.Init(model, "PARAM_BROW_L_ANGLE", -1.0f, 1.0f, 0.0f);
        // Resetting here restarts the smoothing whenever an avatar is initialized again. The angle
        // variables get (0, 0.8, 0.15) here, where Start used (1, 0, 0.15).
        m_pVarEyeBrowR_Y.Reset(1, 0.0f, 0.05f);
        m_pVarEyeBrowL_Y.Reset(1, 0.0f, 0.05f);
        m_pVarEyeBrowR_Form.Reset(1.0f, 0.0f, 0.25f);
        m_pVarEyeBrowL_Form.Reset(1.0f, 0.0f, 0.25f);
        m_pVarEyeBrowR_Angle.Reset(0.0f, 0.8f, 0.15f);
        m_pVarEyeBrowL_Angle.Reset(0.0f, 0.8f, 0.15f);
        m_pVarEyeForm.Reset(0.0f, 1.0f, 0.15f);

        m_pInputHandL_UD.Init(model, "PARAM_ARM_L", -1.0f, 1.0f, 0.0f);
        m_pInputHandR_UD.Init(model, "PARAM_ARM_R", -1.0f, 1.0f, 0.0f);
        m_pInputHandL_solo_LR.Init(model, "PARAM_HAND_L", -1.0f, 1.0f, 0.0f);
        m_pInputHandR_solo_LR.Init(model, "PARAM_HAND_R", -1.0f, 1.0f, 0.0f);

        // "shizuku" binds body twist to PARAM_BODY_X and resets the eye-form input instead of
        // binding it; other avatars use PARAM_BODY_ANGLE_X and PARAM_EYE_FORM. The range is given
        // as 10 then -10, reversed from the order used for the brows.
        if (m_strAvatarName.ToLower().CompareTo("shizuku") == 0) {
            m_pInputMoveTwist.Init(model, "PARAM_BODY_X", 10.0f, -10.0f, 0.0f);
            m_pInputEyeForm.Reset();
        } else {
            m_pInputMoveTwist.Init(model, "PARAM_BODY_ANGLE_X", 10.0f, -10.0f, 0.0f);
            m_pInputEyeForm.Init(model, "PARAM_EYE_FORM", -1.0f, 1.0f, 0.0f);
        }

        m_pInputBreath.Init(model, "PARAM_BREATH", 0.0f, 1.0f, 0.5f);

        //----------------------------------------------------------------------
        // special poses
        //----------------------------------------------------------------------
        for(int i=0; i<NUM_SPECIAL_POSES_KEYS; ++i) {
            // Clearing all slots first means a slot that is not bound below holds nothing from a
            // previous avatar.
            m_arrInputSpecialPoses[i].Reset();
        }

        bool bIsInputNameShizuku = m_strAvatarName.ToLower().CompareTo("shizuku") == 0;

        // For "shizuku", PARAM_CHEEK is never looked up, so only PARAM_TERE can fill the merged
        // slot.
        int nCheekParamIndex = bIsInputNameShizuku ? -1 : model.getParamIndex("PARAM_CHEEK");
        int nTereParamIndex = model.getParamIndex("PARAM_TERE");
        int nMergeParamIndex = -1;

        // The code treats -1 as a parameter that was not found. If both indices are found, the
        // lower one wins; for example, cheek 12 and tere 7 give 7. Otherwise Max picks the one
        // that was found (cheek -1 and tere 7 give 7), or -1 when neither is found.
        if(nCheekParamIndex !=-1 && nTereParamIndex != -1) {
            nMergeParamIndex = Mathf.Min(nCheekParamIndex, nTereParamIndex);
        } else {
            nMergeParamIndex = Mathf.Max(nCheekParamIndex, nTereParamIndex);
        }

        // This slot is bound by parameter index rather than by name, because the index was chosen
        // from two candidate names.
        m_arrInputSpecialPoses[0].Init(model, nMergeParamIndex, 0.0f, 1.0f, 0.5f);

        if (m_strAvatarName.ToLower().CompareTo("shizuku") != 0) {
            m_arrInputSpecialPoses[1].Init(model, "PARAM_TEAR", 0.0f, 1.0f, 0.5f);
            m_arrInputSpecialPoses[2].Init(model, "PARAM_RAGE", 0.0f, 1.0f, 0.5f);
            m_arrInputSpecialPoses[3].Init(model, "PARAM_HAIR_FLUFFY", 0.0f, 1.0f, 0.5f);
        } else {
            m_arrInputSpecialPoses[1].Reset();
            m_arrInputSpecialPoses[2].Reset();
            m_arrInputSpecialPoses[3].Reset();
        }

        // The head inputs are given 30 then -30, so the range is reversed; ComputeMatHeadRot reads
        // these inputs back.
        m_pInputHeadUD.Init(model, "PARAM_ANGLE_Y", 30.0f, -30.0f, 0.5f);
        m_pInputHeadTwist.Init(model, "PARAM_ANGLE_X", 30.0f, -30.0f, 0.5f);
        m_pInputHeadLR.Init(model, "PARAM_ANGLE_Z", 30.0f, -30.0f, 0.5f);

        // For "shizuku", the body left/right input is never bound, yet UpdateHead still sets it
        // every frame.
        if (m_strAvatarName.ToLower().CompareTo("shizuku") != 0) {
            m_pInputMoveLR.Init(model, "PARAM_BODY_ANGLE_Z", 10.0f, -10.0f, 0.5f);
        }
        m_pInputMouthWideOpen.Init(model, "PARAM_MOUTH_OPEN_Y", 0.0f, 1.0f, 0.5f);

        // The closed and size inputs on each side bind the same PARAM_EYE_*_OPEN parameter, and
        // each input is handed its opposite-side partner of the same kind.
        m_pInputEyeLeftClosed.Init(model, "PARAM_EYE_L_OPEN", 1.0f, 0.0f, 0.5f, m_pInputEyeRightClosed);
        m_pInputEyeRightClosed.Init(model, "PARAM_EYE_R_OPEN", 1.0f, 0.0f, 0.5f, m_pInputEyeLeftClosed);
        m_pInputEyeLeftSize.Init(model, "PARAM_EYE_L_OPEN", 1.0f, 2.0f, 1.5f, m_pInputEyeRightSize);
        m_pInputEyeRightSize.Init(model, "PARAM_EYE_R_OPEN", 1.0f, 2.0f, 1.5f, m_pInputEyeLeftSize);
        // The left and right pupil inputs bind the same PARAM_EYE_BALL_X and PARAM_EYE_BALL_Y
        // parameters, so both eyes drive one pupil position.
        m_pInputEyeLeftPupPosX.Init(model, "PARAM_EYE_BALL_X", -1.0f, 1.0f, 0.5f);
        m_pInputEyeLeftPupPosY.Init(model, "PARAM_EYE_BALL_Y", -1.0f, 1.0f, 0.5f);
        m_pInputEyeRightPupPosX.Init(model, "PARAM_EYE_BALL_X", -1.0f, 1.0f, 0.5f);
        m_pInputEyeRightPupPosY.Init(model, "PARAM_EYE_BALL_Y", -1.0f, 1.0f, 0.5f);

        m_pInputMouthForm.Init(model, "PARAM_MOUTH_FORM", -1.0f, 1.0f, 0.0f);

    }


    //--------------------------------------------------------------------------
    public override void ComputeEyeLRPos(ref Vector3 vEyeLPos, ref Vector3 vEyeRPos) {
        // NB: not meaningful for 2d avatars, just put them isomorphically into the camera
        vEyeLPos = vEyeRPos = Camera.main.transform.position + VPUtils.AXEZ(Camera.main.transform) * 1.0f;
    }

    //--------------------------------------------------------------------------
    public override void ComputeMatHeadRot(ref Vector3 headRotEulerAngles) {

        // Converts the current head up/down and twist input values, using the argument pairs (0,
        // -30) and (1, 30), into angles that are added to the camera's rotation.
        float fHeadUD = VPUtils.LinearFunc(0.0f, -30.0f, 1.0f, 30.0f, m_pInputHeadUD.Get());
        float fHeadTwist = VPUtils.LinearFunc(0.0f, -30.0f, 1.0f, 30.0f, m_pInputHeadTwist.Get());
        Vector3 v3EulerAngleCorrection = new Vector3(fHeadUD, fHeadTwist, 0.0f);

        // The head rotation follows the camera's Euler angles, with the pitch and yaw corrections
        // added on x and y; z is left as the camera's.
        headRotEulerAngles = Camera.main.transform.rotation.eulerAngles;
        headRotEulerAngles += v3EulerAngleCorrection;
    }

    //--------------------------------------------------------------------------
    public override void LookAtCamera(ref float x1, ref float x2, ref float y1) {
        // Fills x1, x2 and y1 through LookAtPoint using the camera position, then reshapes them
        // below.
        Transform t = Camera.main.transform;

        Vector3 v3CamPos = t.position;
        LookAtPoint(v3CamPos, ref x1, ref x2, ref y1);

        // The x arguments pair -20 with 1 and 20 with 0, so the x mapping runs in reverse; the y
        // mapping pairs -10 with 0 and 10 with 1.
        x1 = VPUtils.LinearFunc(-20.0f, 1.0f, 20.0f, 0.0f, x1);
        x2 = VPUtils.LinearFunc(-20.0f, 1.0f, 20.0f, 0.0f, x2);
        y1 = VPUtils.LinearFunc(-10.0f, 0.0f, 10.0f, 1.0f, y1);
    }



    /// <summary>
    /// Reshapes each blink value in two pieces that meet at the threshold 0.33. Inputs up to 0.33
    /// use the pairs (0, 0) and (0.33, 0.1), and higher inputs use (0.33, 0.1) and (1, 1). Because
    /// both pieces share the point (0.33, 0.1), the curve has no jump at the threshold.
    /// </summary>
    void UpdateEyesLidsInputs() {

        float fEyeL = trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU45_BlinkClosed_Left];
        float fEyeR = trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU45R_BlinkClosed_Right];

        if(fEyeL <= 0.33f) {
            fEyeL = VPUtils.LinearFunc(0.0f, 0.0f, 0.33f, 0.1f, fEyeL);
        }else {
            fEyeL = VPUtils.LinearFunc(0.33f, 0.1f, 1.0f, 1.0f, fEyeL);
        }

        if(fEyeR <= 0.33f) {
            fEyeR = VPUtils.LinearFunc(0.0f, 0.0f, 0.33f, 0.1f, fEyeR);
        }else {
            fEyeR = VPUtils.LinearFunc(0.33f, 0.1f, 1.0f, 1.0f, fEyeR);
        }

        m_pInputEyeLeftClosed.Set(fEyeL);
        m_pInputEyeRightClosed.Set(fEyeR);
    }

    /// <summary>
    /// Both eye-size inputs get the same value, the equal-weight average of actionInputs[28] and
    /// [29]; for example, 0.6 and 0.2 give 0.4 for each eye.
    /// </summary>
    void UpdateEyesInputs() {

        m_pInputEyeLeftSize.Set(
            trackerOutputInfo.actionInputs[28] * 0.5f +
            trackerOutputInfo.actionInputs[29] * 0.5f);

        m_pInputEyeRightSize.Set(
            trackerOutputInfo.actionInputs[28] * 0.5f +
            trackerOutputInfo.actionInputs[29] * 0.5f);

        // Unlike eye size, each pupil input reads its own side's tracker value, even though both
        // sides are bound to the same model parameters.
        m_pInputEyeLeftPupPosX.Set(trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU62_EyeExpression_L_LeftRight]);
        m_pInputEyeRightPupPosX.Set(trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU64_EyeExpression_R_LeftRight]);

        m_pInputEyeLeftPupPosY.Set(trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU63_EyeExpression_L_UpDown]);
        m_pInputEyeRightPupPosY.Set(trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU65_EyeExpression_R_UpDown]);
    }

    /// <summary>
    /// Each side's height target is the average of its inner and outer raiser. Above 0.5 it uses
    /// the pairs (0.5, 0.5) and (0.75, 0); otherwise it uses (0.25, 1) and (0.5, 0.5). Both pieces
    /// pass through (0.5, 0.5). For example, raisers 0.8 and 0.6 average 0.7, which takes the upper
    /// branch.
    /// </summary>
    void UpdateEyebrowsInputs() {

        float fBrowR_Up = trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU02LR_OuterBrowRaiser_Right];
        float fBrowR_Down = trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU01LR_InnerBrowRaiser_Right];

        float fBrowR_Y = 0.5f;

        if (fBrowR_Down * 0.5f + fBrowR_Up * 0.5f > 0.5f) {          
            fBrowR_Y = VPUtils.LinearFunc(0.5f, 0.5f, 0.75f, 0.0f, fBrowR_Down * 0.5f + fBrowR_Up * 0.5f);
        } else {
            fBrowR_Y= VPUtils.LinearFunc(0.25f, 1.0f, 0.5f, 0.5f, fBrowR_Down * 0.5f + fBrowR_Up * 0.5f);
        }

        float fBrowL_Up = trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU02_OuterBrowRaiser_Left];
        float fBrowL_Down = trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU01_InnerBrowRaiser_Left];

        float fBrowL_Y = 0.5f;

 
        if (fBrowL_Down * 0.5f + fBrowL_Up * 0.5f > 0.5f) {
            fBrowL_Y = VPUtils.LinearFunc(0.5f, 0.5f, 0.75f, 0.0f, fBrowL_Down * 0.5f + fBrowL_Up * 0.5f);
        } else {
            fBrowL_Y = VPUtils.LinearFunc(0.25f, 1.0f, 0.5f, 0.5f, fBrowL_Down * 0.5f + fBrowL_Up * 0.5f);
        }

        // The form variables get the same target as the height variables; they differ only in the
        // damping values set at Reset.
        m_pVarEyeBrowR_Y.Update(fBrowR_Y);
        m_pVarEyeBrowL_Y.Update(fBrowL_Y);
        m_pVarEyeBrowR_Form.Update(fBrowR_Y);
        m_pVarEyeBrowL_Form.Update(fBrowL_Y);

        // The angle targets take the raw inner-raiser value of each side, without the piecewise
        // reshaping.
        m_pVarEyeBrowR_Angle.Update(trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU01LR_InnerBrowRaiser_Right]);
        m_pVarEyeBrowL_Angle.Update(trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU01_InnerBrowRaiser_Left]);

        // The eye form is driven by the average of the two inner raisers; for example, 0.4 and 0.8
        // give 0.6.
        float fEyeFormFinalValue_n = trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU01LR_InnerBrowRaiser_Right] * 0.5f + trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU01_InnerBrowRaiser_Left] * 0.5f;

        m_pVarEyeForm.Update(fEyeFormFinalValue_n);

        // The damped variables are updated above, before these reads, so each input receives the
        // value smoothed during this frame.
        m_pInputEyeBrowR_Y.Set(m_pVarEyeBrowR_Y.GetNormalizedCurrentValue());
        m_pInputEyeBrowL_Y.Set(m_pVarEyeBrowL_Y.GetNormalizedCurrentValue());
        m_pInputEyeBrowR_Form.Set(m_pVarEyeBrowR_Form.GetNormalizedCurrentValue());
        m_pInputEyeBrowL_Form.Set(m_pVarEyeBrowL_Form.GetNormalizedCurrentValue());
        m_pInputEyeBrowR_Angle.Set(m_pVarEyeBrowR_Angle.GetNormalizedCurrentValue());
        m_pInputEyeBrowL_Angle.Set(m_pVarEyeBrowL_Angle.GetNormalizedCurrentValue());

        m_pInputEyeForm.Set(m_pVarEyeForm.GetNormalizedCurrentValue());
    }


    /// <summary>
    /// While m_bIsTalking is set, the mouth form and openness are left alone.
    /// </summary>
    void UpdateMouthInputs() {

        if(m_bIsTalking) {
            return;
        }

        // The argument is the average stretch minus the average upset stretch, passed with the
        // pairs (-1, 0) and (1, 1). For example, stretch values of 0.8 and 0.6 average 0.7 and
        // upset values of 0.2 and 0 average 0.1, so 0.6 is passed.
        float fMouthForm_Value = VPUtils.LinearFunc(
            -1.0f,
            0.0f,
            1.0f,
            1.0f,
            trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU20_Mouth_Stretch] * 0.5f +
            trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU20R_Mouth_StretchRight] * 0.5f -
            (trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU20S_Mouth_StretchUpset] * 0.5f + trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU20SR_Mouth_StretchUpsetRight] * 0.5f));

        m_pInputMouthForm.Set(fMouthForm_Value);
        m_pInputMouthWideOpen.Set(trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU26_Open]);
    }

    void UpdateHead() {

        // Tracker yaw drives the twist input, pitch drives up/down, and roll drives left/right.
        m_pInputHeadTwist.Set(trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eFE_Head_Yaw]);
        m_pInputHeadUD.Set(trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eFE_Head_Pitch]);
        m_pInputHeadLR.Set(trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eFE_Head_Roll]);

        // project last legs movements to body, for realism
        float fLegLRCompensation = 0.0f;

        float fLegsLR = trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eFE_Head_Roll];

        const float LEG_CONST_AMPLITUDE = 0.07f;

        // Head roll is turned into a body offset using the pairs (0, 0.07) and (1, -0.07), and
        // that offset is added to the body roll below.
        fLegLRCompensation = VPUtils.LinearFunc(0.0f, LEG_CONST_AMPLITUDE, 1.0f, -LEG_CONST_AMPLITUDE, fLegsLR);
        m_pInputMoveLR.Set(trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eFE_Body_Roll] + fLegLRCompensation);
        m_pInputMoveFB.Set(trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eFE_Body_Pitch]);
        m_pInputMoveTwist.Set(trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eFE_Body_Yaw]);
    }

    //--------------------------------------------------------------------------
    public void UpdateModel() {

        // Time.time * 0.6 * PI gives a sine period of 2 / 0.6, about 3.33 seconds. Breath is 0.5
        // at t = 0 and reaches 1 at about t = 0.83 s, so the value stays between 0 and 1.
        float fAngleInTime = Time.time * 0.6f * Mathf.PI;

        m_pInputBreath.Set(0.5f + 0.5f * Mathf.Sin(fAngleInTime));

        // Each of these steps writes to its own inputs and reads only tracker data and its own
        // damped variables, so they do not depend on each other's results within a frame.
        UpdateHead();
        UpdateEyebrowsInputs();
        UpdateMouthInputs();
        UpdateEyesInputs();
        UpdateEyesLidsInputs();
    }

    void UpdateSpecialPoses() {

    }

    /// <summary>
    /// Unity calls this every frame, so the model inputs follow the latest tracker values once per
    /// frame.
    /// </summary>
    void Update () {
        UpdateModel();
    }

    //--------------------------------------------------------------------------
}
