/*
 * Turns per-frame face-tracker readings into smoothed, range-normalized animation inputs for the
 * current avatar. Each facial channel is a cDampedNamedVar with an input window and a smoothing
 * time, and UpdateInfo copies their normalized values into currentAvatar.trackerOutputInfo. Update
 * drives each frame: it decides whether the eyelids move together, runs a one-shot automatic
 * calibration on the first tracked frame if one is armed, then calls UpdateFilteredVars. Without a
 * tracked face, UpdateFilteredVars applies the neutral pose from SetDefaultTreeInputs; otherwise
 * it feeds head, lips, blinks, brows, gaze and visemes through the channels, with blink and speech
 * rules on top. Calibration first restores default windows through ResetInputs, then shifts each
 * window around the current pose with AdjustMaxMinToCurrentValue.
 */
using System.Collections.Generic;
using UnityEngine;

public class InputFilter : MonoBehaviour
{
    #region behavior indexes
    /// <summary>
    /// Settings for the random eye jitter in UpdateEyeMovementBehavior, interpolated on
    /// m_fPupilBehavior with breakpoints -1 (TIRED), 0 (NORMAL) and 1 (ALERT). RANGE2 is the
    /// amplitude picked 30% of the time, RANGE1 the amplitude picked otherwise, SMOOTH the jitter
    /// smoothing time and FREQ the multiplier for the wait before the next pick. The TIRED
    /// smoothing value is also the general smoothing time for many facial channels below.
    /// </summary>
    private const float PUPIL_BEHAVIOR_RANGE2_TIRED = 0.0001f;
    private const float PUPIL_BEHAVIOR_RANGE1_TIRED = 0.00001f;
    private const float PUPIL_BEHAVIOR_SMOOTH_TIRED = .05f;
    private const float PUPIL_BEHAVIOR_FREQ_TIRED = 0.015f;

    private const float PUPIL_BEHAVIOR_RANGE2_NORMAL = 0.00005f;
    private const float PUPIL_BEHAVIOR_RANGE1_NORMAL = 0.00001f;
    private const float PUPIL_BEHAVIOR_SMOOTH_NORMAL = 0.008f;
    private const float PUPIL_BEHAVIOR_FREQ_NORMAL = 0.005f;

    private const float PUPIL_BEHAVIOR_RANGE2_ALERT = 0.00015f;
    private const float PUPIL_BEHAVIOR_RANGE1_ALERT = 0.00009f;
    private const float PUPIL_BEHAVIOR_SMOOTH_ALERT = 0.0001f;
    private const float PUPIL_BEHAVIOR_FREQ_ALERT = 0.008f;

    #endregion

    /// <summary>
    /// Read from the MainScript object in Start; while it is null, info stays null and
    /// UpdateFilteredVars treats the frame like an untracked face.
    /// </summary>
    private ULSeeTrackerInterface m_TrackerInterface;
    /// <summary>
    /// Receives the filtered values through trackerOutputInfo and supplies the camera and mouse
    /// look-at targets; when null, UpdateInfo writes nothing and every gaze target stays 0.
    /// </summary>
    public AvatarAnimCompBase currentAvatar;
    /// <summary>
    /// Armed by CalibrateAutoOnFaceTracked and cleared by Update on the first frame with a tracked
    /// face, so automatic calibration runs once per arming.
    /// </summary>
    private bool m_bAutoCalibrateOnFirstFaceTracked;
    /// <summary>
    /// Jaw-open cap used while talking. UpdateVisemes sets it to 1 on silent frames and otherwise
    /// to 1 minus the weight it handed out; UpdateFilteredVars reads it before visemes are updated
    /// again, so the cap lags one frame.
    /// </summary>
    private float m_fVisemeXPerc;

    /// <summary>
    /// One smoothed channel per facial input, built from a range and a smoothing time; its
    /// normalized value is what UpdateInfo outputs. ResetInputs replaces most of these constructor
    /// ranges right away, and calibration replaces them again.
    /// </summary>
    private cDampedNamedVar m_fYaw;
    private cDampedNamedVar m_fRoll;
    private cDampedNamedVar m_fPitch;
    private cDampedNamedVar m_fBodyYaw;
    private cDampedNamedVar m_fBodyRoll;
    private cDampedNamedVar m_fBodyPitch;

    private cDampedNamedVar m_fJawDrop;
    private cDampedNamedVar m_fSmileLeft;
    private cDampedNamedVar m_fSmileRight;
    private cDampedNamedVar m_fUnsureLeft;
    private cDampedNamedVar m_fUnsureRight;
    private cDampedNamedVar m_fKiss;
    private cDampedNamedVar m_fKissLR;
    private cDampedNamedVar m_fSmileUnsure;
    private cDampedNamedVar m_fUnveilTeeth;
    private cDampedNamedVar m_fUnveilTeethDown;

    /// <summary>
    /// Combined brow axes on a 0..1 scale with 0.5 as neutral, built from the raw up/down channels
    /// below. ResetInputs leaves these, the secondary inner axes and m_fEyebrowsHide at their
    /// constructor ranges.
    /// </summary>
    private cDampedNamedVar m_fEyebrowInUpDownLeft;
    private cDampedNamedVar m_fEyebrowInUpDownRight;
    private cDampedNamedVar m_fEyebrowInSecUpDownLeft;
    private cDampedNamedVar m_fEyebrowInSecUpDownRight;
    private cDampedNamedVar m_fEyebrowOutUpDownLeft;
    private cDampedNamedVar m_fEyebrowOutUpDownRight;

    /// <summary>
    /// Raw brow channels. The Up and Down channels of a side are fed the same tracker raiser value,
    /// and their different ranges decide how each responds; the combine step uses Up whenever its
    /// normalized value is above 0 and Down otherwise.
    /// </summary>
    private cDampedNamedVar m_fEyebrowInUpLeft;
    private cDampedNamedVar m_fEyebrowInDownLeft;
    private cDampedNamedVar m_fEyebrowInUpRight;
    private cDampedNamedVar m_fEyebrowInDownRight;
    private cDampedNamedVar m_fEyebrowOutUpLeft;
    private cDampedNamedVar m_fEyebrowOutDownLeft;
    private cDampedNamedVar m_fEyebrowOutUpRight;
    private cDampedNamedVar m_fEyebrowOutDownRight;

    private cDampedNamedVar m_fEyeCloseLeft;
    private cDampedNamedVar m_fEyeCloseRight;
    /// <summary>
    /// Per-eye blink latch, set when a lid's simulated value reaches 0.55 and cleared once the lid
    /// is at 0.99; while set, the lid is driven to its max instead of following the tracker.
    /// </summary>
    private bool m_bEyeBlinkLeft;
    private bool m_bEyeBlinkRight;
    private cDampedNamedVar m_fEyeSquintLeft;
    private cDampedNamedVar m_fEyeSquintRight;
    private cDampedNamedVar m_fEyeLRLeft;
    private cDampedNamedVar m_fEyeLRRight;
    private cDampedNamedVar m_fEyeUDLeft;
    private cDampedNamedVar m_fEyeUDRight;

    /// <summary>
    /// Driven fully on or off each tracked frame: pose 1 and 2 by the TriggerSpecialAction toggles,
    /// pose 4 by a jaw above 0.85. Pose 1 also feeds a material blend weight.
    /// </summary>
    private cDampedNamedVar m_fSpecialPose1;
    private cDampedNamedVar m_fSpecialPose2;
    private cDampedNamedVar m_fSpecialPose3;
    private cDampedNamedVar m_fSpecialPose4;
    private cDampedNamedVar m_fEyebrowsHide;

    /// <summary>
    /// One channel per viseme type, indexed by eVisemeTypes value, so every viseme coming from the
    /// tracker must have an index below eViseme_COUNT.
    /// </summary>
    private cDampedNamedVar[] m_arrVisemes;

    /// <summary>
    /// Cached brow outputs that UpdateInfo copies as-is. SetDefaultTreeInputs and
    /// UpdateFilteredVars refresh them from the combined axes, and ResetInputs sets the neutral
    /// 0.5.
    /// </summary>
    private float m_fEyeBrowInnerLeft;
    private float m_fEyeBrowInnerRight;
    private float m_fEyeBrowOuterLeft;
    private float m_fEyeBrowOuterRight;

    /// <summary>
    /// Eye-jitter state. The timer counts seconds up to m_fEyeMovementFrequency, when new random
    /// targets are chosen for the two critically damped offsets that UpdateInfo adds to the gaze
    /// outputs.
    /// </summary>
    private float m_fEyeMovementFrequency;
    private float m_fEyeMovementRange;
    private float m_fEyeMovementTimer;
    private cCriticallyDampedValue m_fEyeMovementRandX;
    private cCriticallyDampedValue m_fEyeMovementRandY;
    /// <summary>
    /// Selects between tired (-1), normal (0) and alert (1) jitter settings. In this class only the
    /// constructor assigns it, so the jitter runs on the NORMAL values.
    /// </summary>
    private float m_fPupilBehavior;

    /// <summary>
    /// Static, so shared by every InputFilter. s_bLookAtPointer, set through SetLookAtPointer,
    /// turns head and gaze toward the mouse and switches off both eye-contact rules;
    /// s_bAlwaysLookAtCam sends tracked gaze to the camera target when no eye unit component is
    /// positive infinity.
    /// </summary>
    private static bool s_bAlwaysLookAtCam;
    private static bool s_bSpacePressed;
    private static bool s_bLookAtPointer;

    /// <summary>
    /// Toggled by TriggerSpecialAction: ID 1 flips TriggerSpecialPose2 and ID 2 flips
    /// TriggerSpecialPose1. While TriggerSpecialPose2 is on, it also freezes the brows and relaxes
    /// the squint.
    /// </summary>
    private bool TriggerSpecialPose2;
    private bool TriggerSpecialPose1;

    /// <summary>
    /// Overwritten every frame by Update. Lids are linked when the two simulated closures differ by
    /// at most m_fLinkedEyeLidsThresh, so a wink with a difference above 0.3 lets each lid follow
    /// its own eye.
    /// </summary>
    public bool m_bLinkedEyeLids = true;
    public float m_fLinkedEyeLidsThresh = 0.3f;

    /// <summary>
    /// Viseme settings. Rising visemes use the Inc smoothing time and fading ones the Dec time.
    /// Only the first s_nVisemeConstituentsNum tracker constituents are read, and each weight is
    /// raised to s_fVisemeExp, so with 2 a weight of 0.5 counts as 0.25.
    /// </summary>
    protected float s_fIncVisemeSmoothVal = 0.05f;
    protected float s_fDecVisemeSmoothVal = 0.05f;
    protected int s_nVisemeConstituentsNum = 3;
    protected float s_fVisemeExp = 2f;

    /// <summary>
    /// Creates every channel, then calls ResetInputs. ResetInputs gives kiss, kiss L/R and the raw
    /// brows different ranges from the ones set here, and its values are the ones in effect. THIS
    /// is left pointing at the last instance constructed.
    /// </summary>
    public InputFilter()
    {
        THIS = this;

        m_bAutoCalibrateOnFirstFaceTracked = false;
        m_fVisemeXPerc = 0f;

        m_fYaw = new cDampedNamedVar(-45f, 45f, PUPIL_BEHAVIOR_SMOOTH_TIRED);
        m_fRoll = new cDampedNamedVar(-30f, 30f, PUPIL_BEHAVIOR_SMOOTH_TIRED);
        m_fPitch = new cDampedNamedVar(-32f, 32f, PUPIL_BEHAVIOR_SMOOTH_TIRED);
        m_fBodyYaw = new cDampedNamedVar(0f, 1f, PUPIL_BEHAVIOR_SMOOTH_TIRED);
        m_fBodyRoll = new cDampedNamedVar(0f, 1f, PUPIL_BEHAVIOR_SMOOTH_TIRED);
        m_fBodyPitch = new cDampedNamedVar(0f, 1f, PUPIL_BEHAVIOR_SMOOTH_TIRED);

        m_fJawDrop = new cDampedNamedVar(-0.6f, 1f, 0.03f);
        m_fSmileLeft = new cDampedNamedVar(-0.9f, -0.4f, PUPIL_BEHAVIOR_SMOOTH_TIRED);
        m_fSmileRight = new cDampedNamedVar(-0.9f, -0.4f, PUPIL_BEHAVIOR_SMOOTH_TIRED);
        m_fUnsureLeft = new cDampedNamedVar(0f, 0.25f, 0.08f);
        m_fUnsureRight = new cDampedNamedVar(0f, 0.25f, 0.08f);
        m_fKiss = new cDampedNamedVar(-1f, 0.6f, PUPIL_BEHAVIOR_SMOOTH_TIRED);
        m_fKissLR = new cDampedNamedVar(0.2f, 0.4f, PUPIL_BEHAVIOR_SMOOTH_TIRED);
        m_fSmileUnsure = new cDampedNamedVar(0f, 1f, 0.01f);
        m_fEyeCloseLeft = new cDampedNamedVar(-0.7f, 1.1f, PUPIL_BEHAVIOR_SMOOTH_TIRED);
        m_fEyeCloseRight = new cDampedNamedVar(-0.7f, 1.1f, PUPIL_BEHAVIOR_SMOOTH_TIRED);

        m_bEyeBlinkLeft = false;
        m_bEyeBlinkRight = false;

        m_fEyeSquintLeft = new cDampedNamedVar(-0.3f, 0.2f, 0.08f);
        m_fEyeSquintRight = new cDampedNamedVar(-0.3f, 0.2f, 0.08f);

        m_fEyeLRLeft = new cDampedNamedVar(-0.4f, 0.3f, 0.08f);
        m_fEyeLRRight = new cDampedNamedVar(-0.4f, 0.3f, 0.08f);
        m_fEyeUDLeft = new cDampedNamedVar(0.5f, 1.4f, 0.08f);
        m_fEyeUDRight = new cDampedNamedVar(0.5f, 1.4f, 0.08f);

        m_fEyebrowInUpDownLeft = new cDampedNamedVar(0f, 1f, 0.04f);
        m_fEyebrowInUpDownRight = new cDampedNamedVar(0f, 1f, 0.04f);
        m_fEyebrowInSecUpDownLeft = new cDampedNamedVar(0f, 1f, 0.04f);
        m_fEyebrowInSecUpDownRight = new cDampedNamedVar(0f, 1f, 0.04f);
        m_fEyebrowOutUpDownLeft = new cDampedNamedVar(0f, 1f, 0.04f);
        m_fEyebrowOutUpDownRight = new cDampedNamedVar(0f, 1f, 0.04f);

        m_fEyebrowInUpLeft = new cDampedNamedVar(0.1f, 0.4f, 0.001f);
        m_fEyebrowInDownLeft = new cDampedNamedVar(-0.1f, 0.1f, 0.001f);
        m_fEyebrowInUpRight = new cDampedNamedVar(0.1f, 0.4f, 0.001f);
        m_fEyebrowInDownRight = new cDampedNamedVar(-0.1f, 0.1f, 0.001f);

        m_fEyebrowOutUpLeft = new cDampedNamedVar(-0.5f, 0f, 0.001f);
        m_fEyebrowOutDownLeft = new cDampedNamedVar(0f, 0.5f, 0.001f);
        m_fEyebrowOutUpRight = new cDampedNamedVar(-0.5f, 0f, 0.001f);
        m_fEyebrowOutDownRight = new cDampedNamedVar(0f, 0.5f, 0.001f);

        m_fSpecialPose1 = new cDampedNamedVar(0f, 1f, 0.1f);
        m_fSpecialPose2 = new cDampedNamedVar(0f, 1f, 0.1f);
        m_fSpecialPose3 = new cDampedNamedVar(0f, 1f, 0.1f);
        m_fSpecialPose4 = new cDampedNamedVar(0f, 1f, 0.1f);

        m_fEyebrowsHide = new cDampedNamedVar(0f, 1f, PUPIL_BEHAVIOR_SMOOTH_TIRED);

        m_fUnveilTeeth = new cDampedNamedVar(-0.1f, 0.5f, PUPIL_BEHAVIOR_SMOOTH_TIRED);
        m_fUnveilTeethDown = new cDampedNamedVar(-0.9f, -0.5f, PUPIL_BEHAVIOR_SMOOTH_TIRED);

        // Sized by eViseme_COUNT so that UpdateVisemes and UpdateInfo can index it directly by
        // viseme enum value.
        m_arrVisemes = new cDampedNamedVar[(int)eVisemeTypes.eViseme_COUNT];
        for (int i = 0; i < (int)eVisemeTypes.eViseme_COUNT; ++i)
        {
            m_arrVisemes[i] = new cDampedNamedVar(0f, 1f, PUPIL_BEHAVIOR_SMOOTH_TIRED);
        }

        // The first jitter target is picked once the timer passes this 0.5 seconds; after that the
        // wait is re-rolled at each pick.
        m_fEyeMovementFrequency = 0.5f;
        m_fEyeMovementRange = 0.00001f;
        m_fEyeMovementTimer = 0f;
        m_fEyeMovementRandX = new cCriticallyDampedValue(0f, 0f, 0.001f);
        m_fEyeMovementRandY = new cCriticallyDampedValue(0f, 0f, 0.001f);
        m_fPupilBehavior = 0f;

        ResetInputs();
    }

    #region singleton

    /// <summary>
    /// Restores default ranges and smoothing for most channels. Calibration calls it first, so each
    /// adjustment starts from these defaults rather than from the windows of an earlier
    /// calibration. The combined brow axes, the secondary inner axes, the brow-hide channel and the
    /// jitter state are not touched.
    /// </summary>
    private void ResetInputs()
    {
        m_fVisemeXPerc = 0f;

        m_fYaw.Reset(-45f, 45, PUPIL_BEHAVIOR_SMOOTH_TIRED);
        m_fRoll.Reset(-30f, 30, PUPIL_BEHAVIOR_SMOOTH_TIRED);
        m_fPitch.Reset(-32f, 32, PUPIL_BEHAVIOR_SMOOTH_TIRED);
        m_fBodyYaw.Reset( 0f, 1, PUPIL_BEHAVIOR_SMOOTH_TIRED);
        m_fBodyRoll.Reset( 0f, 1, PUPIL_BEHAVIOR_SMOOTH_TIRED);
        m_fBodyPitch.Reset( 0f, 1, PUPIL_BEHAVIOR_SMOOTH_TIRED);

        m_fJawDrop.Reset( -0.6f, 1f, 0.03f);
        m_fSmileLeft.Reset( -0.9f, -0.4f, PUPIL_BEHAVIOR_SMOOTH_TIRED);
        m_fSmileRight.Reset( -0.9f, -0.4f, PUPIL_BEHAVIOR_SMOOTH_TIRED);
        m_fUnsureLeft.Reset( 0f, 0.25f, 0.08f);
        m_fUnsureRight.Reset( 0f, 0.25f, 0.08f);
        m_fKiss.Reset( -0.5f, -0.35f, PUPIL_BEHAVIOR_SMOOTH_TIRED);
        m_fKissLR.Reset( -1f, 0f, PUPIL_BEHAVIOR_SMOOTH_TIRED);
        m_fSmileUnsure.Reset( 0f, 1f, 0.01f);
        m_fEyeCloseLeft.Reset( -0.7f, 1.1f, PUPIL_BEHAVIOR_SMOOTH_TIRED);
        m_fEyeCloseRight.Reset( -0.7f, 1.1f, PUPIL_BEHAVIOR_SMOOTH_TIRED);

        m_bEyeBlinkLeft = m_bEyeBlinkRight = false;

        m_fEyeSquintLeft.Reset( -0.3f, 0.2f, 0.08f);
        m_fEyeSquintRight.Reset( -0.3f, 0.2f, 0.08f);

        m_fEyeLRLeft.Reset( -0.4f, 0.3f, 0.08f);
        m_fEyeLRRight.Reset( -0.4f, 0.3f, 0.08f);
        m_fEyeUDLeft.Reset( 0.5f, 1.4f, 0.08f);
        m_fEyeUDRight.Reset( 0.5f, 1.4f, 0.08f);

        // The Down brow channels take their first range argument above the second (0.4 then 0.1,
        // -0.3 then -0.5), the reverse of the Up channels, while both are fed the same raiser
        // input.
        m_fEyebrowInUpLeft.Reset( 0.4f, 1f, 0.0001f);
        m_fEyebrowInDownLeft.Reset( 0.4f, 0.1f, 0.0001f);
        m_fEyebrowInUpRight.Reset( 0.4f, 1f, 0.0001f);
        m_fEyebrowInDownRight.Reset( 0.4f, 0.1f, 0.0001f);

        m_fEyebrowOutUpLeft.Reset( -0.3f, 0f, 0.0001f);
        m_fEyebrowOutDownLeft.Reset( -0.3f, -0.5f, 0.0001f);
        m_fEyebrowOutUpRight.Reset( -0.3f, 0f, 0.0001f);
        m_fEyebrowOutDownRight.Reset( -0.3f, -0.5f, 0.0001f);

        m_fSpecialPose1.Reset( 0f, 1f, 0.1f);
        m_fSpecialPose2.Reset( 0f, 1f, 0.1f);
        m_fSpecialPose3.Reset( 0f, 1f, 0.1f);
        m_fSpecialPose4.Reset( 0f, 1f, 0.1f);

        m_fUnveilTeeth.Reset( -0.1f, 0.5f, PUPIL_BEHAVIOR_SMOOTH_TIRED);
        m_fUnveilTeethDown.Reset( -0.9f, -0.5f, PUPIL_BEHAVIOR_SMOOTH_TIRED);

        for (int i = 0; i < (int)eVisemeTypes.eViseme_COUNT; ++i)
        {
            m_arrVisemes[i].Reset(0f, 1f, PUPIL_BEHAVIOR_SMOOTH_TIRED);
        }
        // Reset the eyebrows info
        m_fEyeBrowInnerLeft = 0.5f;
        m_fEyeBrowInnerRight = 0.5f;
        m_fEyeBrowOuterLeft = 0.5f;
        m_fEyeBrowOuterRight = 0.5f;
    }

    #endregion

    /// <summary>
    /// Static handle to the last constructed instance, assigned in the constructor.
    /// </summary>
    public static InputFilter THIS = null;

    // Use this for initialization
    void Start ()
    {
        // MainScript.THIS must already exist when Start runs, and the tracker interface must be a
        // component on that same GameObject.
        m_TrackerInterface = MainScript.THIS.gameObject.GetComponent<ULSeeTrackerInterface>();
    }

    #region calibration

    /// <summary>
    /// Overload chain. The default offset -9999 lies outside -1.5..1.5, so it selects the
    /// percentage branch, with non-inverted direction and 10% of the current width.
    /// </summary>
    private void AdjustMaxMinToCurrentValue(cDampedNamedVar pVar)
    {
        AdjustMaxMinToCurrentValue(pVar, -9999f);
    }

    private void AdjustMaxMinToCurrentValue(cDampedNamedVar pVar, float fOffset)
    {
        AdjustMaxMinToCurrentValue(pVar, fOffset, false);
    }

    private void AdjustMaxMinToCurrentValue(cDampedNamedVar pVar, float fOffset, bool bInvertedDir)
    {
        AdjustMaxMinToCurrentValue(pVar, fOffset, bInvertedDir, 0.1f);
    }

    /// <summary>
    /// Slides a channel's input window so it sits relative to the current input, keeping its width
    /// |max - min| unless clamping to -1.5..1.5 cuts it. An offset inside -1.5..1.5 puts the window
    /// edge at current + offset; any other offset uses fPercInterval times the width instead.
    /// Example, non-inverted, range 0..1, current 0.2: offset 0 gives 0.2..1.2, and percent -0.5
    /// gives -0.3..0.7, centered on the current value.
    /// </summary>
    private void AdjustMaxMinToCurrentValue(cDampedNamedVar pVar, float fOffset, bool bInvertedDir, float fPercInterval)
    {
        if (pVar == null)
        {
            return;
        }

        // Everything is measured from GetValueIn, which is why AdjustDefaultIntervalsToCurrentPose
        // feeds the squint, lid and gaze channels a fresh reading just before calling this.
        float fCurrentValue = pVar.GetValueIn();
        float fCurrentInterval = Mathf.Abs(pVar.GetRangeMax() - pVar.GetRangeMin());
        if (!bInvertedDir)
        {
            if (fOffset >= -1.5f && fOffset <= 1.5f)
            {
                // Min is set first and max is derived from the clamped min, so near the bounds the
                // window shrinks. Example: current 1.4 with offset 0 gives min 1.4 and max
                // clamp(2.4) = 1.5.
                pVar.SetRangeMin(Mathf.Clamp(fCurrentValue + fOffset, -1.5f, 1.5f));
                pVar.SetRangeMax(Mathf.Clamp(pVar.GetRangeMin() + fCurrentInterval, -1.5f, 1.5f));
            }
            else
            {
                pVar.SetRangeMin(Mathf.Clamp(fCurrentValue + fPercInterval * fCurrentInterval, -1.5f, 1.5f));
                pVar.SetRangeMax(Mathf.Clamp(pVar.GetRangeMin() + fCurrentInterval, -1.5f, 1.5f));
            }
        }
        else
        {
            // The inverted direction measures from the top: max becomes current - offset and min
            // sits one width below. Example: current 0.3, offset 0.1, width 0.5 gives max 0.2 and
            // min -0.3.
            if (fOffset >= -1.5f && fOffset <= 1.5f)
            {
                pVar.SetRangeMax(Mathf.Clamp(fCurrentValue - fOffset, -1.5f, 1.5f));
                pVar.SetRangeMin(Mathf.Clamp(pVar.GetRangeMax() - fCurrentInterval, -1.5f, 1.5f));
            }
            else
            {
                // In the inverted percentage form, both edges are derived downward from the
                // current value. Example: current 0.2, width 0.3, percent 0.1 gives min 0.17 and
                // max 0.17 - 0.3 = -0.13, so max ends below min. The Down brow channels are
                // calibrated through this branch.
                pVar.SetRangeMin(Mathf.Clamp(fCurrentValue - fCurrentInterval * fPercInterval, -1.5f, 1.5f));
                pVar.SetRangeMax(Mathf.Clamp(pVar.GetRangeMin() - fCurrentInterval, -1.5f, 1.5f));
            }
        }
    }

    #endregion

    #region other methods

    /// <summary>
    /// Decides whether gaze is sent to the camera target. Null info or pointer mode give false. If
    /// any eye unit component is positive infinity, the result depends on whether the averaged
    /// left/right gaze lies on the same side of 0.5 as the sign of the head yaw; yaw exactly 0
    /// gives false. Otherwise only s_bAlwaysLookAtCam can make it true.
    /// </summary>
    private bool ShouldArtificiallyLookAtCam(tTrackerInfo info)
    {
        if (info == null)
        {
            return false;
        }

        #region look at UI pointer

        if (s_bLookAtPointer)
        {
            return false;
        }

        #endregion

        #region 26dec artificial eye contact check

        // The comparison is with +Infinity only; NaN or -Infinity components go on to the forced
        // eye-contact check.
        if (info.eyeLeftUnit.x == float.PositiveInfinity || info.eyeRightUnit.x == float.PositiveInfinity ||
            info.eyeLeftUnit.y == float.PositiveInfinity || info.eyeRightUnit.y == float.PositiveInfinity)
        {
            // Reads the gaze channels' normalized values instead of the infinite eye units.
            // Example: yaw -10 with averaged gaze 0.3 returns true; yaw -10 with gaze 0.7 returns
            // false.
            float fGazeLRPerc = 0.5f * m_fEyeLRLeft.GetNormalizedCurrentValue() + 0.5f * m_fEyeLRRight.GetNormalizedCurrentValue();
            if ((info.fYaw < 0f && fGazeLRPerc < 0.5f) || (info.fYaw > 0f && fGazeLRPerc > 0.5f))
            {
                return true;
            }

            return false;
        }

        #endregion

        #region forced eye contact

        if (s_bAlwaysLookAtCam)
        {
            return true;
        }

        #endregion

        return false;
    }

    /// <summary>
    /// Inside the infinite-eye-unit case this is the complement of ShouldArtificiallyLookAtCam: it
    /// returns true exactly when that method's side test fails, including yaw 0. In every other
    /// case it returns false. UpdateFilteredVars checks it first, and when it is true the gaze
    /// channels keep their values for the frame.
    /// </summary>
    private bool ShouldArtificiallyLookBack(tTrackerInfo info)
    {
        if (info == null)
        {
            return false;
        }

        #region look at UI pointer

        if (s_bLookAtPointer)
        {
            return false;
        }

        #endregion

        #region 26dec artificial eye contact check

        if (info.eyeLeftUnit.x == float.PositiveInfinity || info.eyeRightUnit.x == float.PositiveInfinity ||
            info.eyeLeftUnit.y == float.PositiveInfinity || info.eyeRightUnit.y == float.PositiveInfinity)
        {
            float fGazeLRPerc = 0.5f * m_fEyeLRLeft.GetNormalizedCurrentValue() + 0.5f * m_fEyeLRRight.GetNormalizedCurrentValue();
            if ((info.fYaw < 0f && fGazeLRPerc < 0.5f) || (info.fYaw > 0f && fGazeLRPerc > 0.5f))
            {
                return false;
            }

            return true;
        }

        #endregion

        return false;
    }

    /// <summary>
    /// Pushes one frame of raw tracker readings into the channels without the blink, speech and
    /// gaze rules of UpdateFilteredVars, so calibration has current values to measure from. Update
    /// calls it only when info is non-null and the face is tracked.
    /// </summary>
    private void UpdateInputVarsWithCurrentValuesFromTracker()
    {
        tTrackerInfo info = null;
        if (m_TrackerInterface)
        {
            info = m_TrackerInterface.GetTrackerInfo();
        }

        // update body (non filtered)
        m_fBodyYaw.UpdateToMid();
        m_fBodyRoll.UpdateToMid();
        m_fBodyPitch.UpdateToMid();

        // lips
        m_fUnveilTeeth.Update(info.actionUnits.fUpperLipLift);
        m_fUnveilTeethDown.Update(info.actionUnits.fLowerLipDrop);
        m_fKissLR.Update(info.actionUnits.fKissLR);
        m_fKiss.Update(info.actionUnits.fKiss);
        m_fSmileUnsure.Update(info.actionUnits.fMouthCornerLift);
        m_fJawDrop.Update(info.actionUnits.fJawDrop);

        m_fSmileLeft.Update(info.actionUnits.fMouthStretch);
        m_fSmileRight.Update(info.actionUnits.fMouthStretchRight);

        m_fUnsureLeft.Update(info.actionUnits.fMouthStretchUpset);
        m_fUnsureRight.Update(info.actionUnits.fMouthStretchUpsetRight);

        // eyelids
        // average out eye closure
        float fAvgEyeClosure = 0.5f * info.eyeLeftClosure + 0.5f * info.eyeRightClosure;
        // Both lids get the average closure here, whatever m_bLinkedEyeLids holds.
        m_fEyeCloseLeft.Update(fAvgEyeClosure);
        m_fEyeCloseRight.Update(fAvgEyeClosure);

        // eye blows
        m_fEyebrowInUpLeft.Update(info.actionUnits.fInnerBrowRaiser);
        // The Up and Down channels of each side receive the same raiser value; their ranges
        // separate the raise from the lowering.
        m_fEyebrowInDownLeft.Update(info.actionUnits.fInnerBrowRaiser);

        m_fEyebrowOutUpLeft.Update(info.actionUnits.fOuterBrowRaiser);
        m_fEyebrowOutDownLeft.Update(info.actionUnits.fOuterBrowRaiser);

        m_fEyebrowInUpRight.Update(info.actionUnits.fInnerBrowRaiserRight);
        m_fEyebrowInDownRight.Update(info.actionUnits.fInnerBrowRaiserRight);

        m_fEyebrowOutUpRight.Update(info.actionUnits.fOuterBrowRaiserRight);
        m_fEyebrowOutDownRight.Update(info.actionUnits.fOuterBrowRaiserRight);

        // squint
        m_fEyeSquintLeft.Update(info.eyeLeftSquint);
        m_fEyeSquintRight.Update(info.eyeRightSquint);

        // Gaze is fed the avatar's camera look-at target rather than the tracker eye units;
        // without an avatar the target stays 0, the low end of each channel's range.
        float fEyeLeftLR = 0, fEyeRightLR = 0, fEyesUD = 0;
        if (currentAvatar != null)
        {

            currentAvatar.LookAtCamera(ref fEyeLeftLR, ref fEyeRightLR, ref fEyesUD);
        }

        // LinearFunc maps the 0..1 target onto the channel's range, 0 to GetRangeMin and 1 to
        // GetRangeMax. Example: 0.5 on the default -0.4..0.3 left/right range gives -0.05.
        m_fEyeLRLeft.Update(VPUtils.LinearFunc(0f, m_fEyeLRLeft.GetRangeMin(), 1f, m_fEyeLRLeft.GetRangeMax(), fEyeLeftLR));
        m_fEyeLRRight.Update(VPUtils.LinearFunc(0f, m_fEyeLRRight.GetRangeMin(), 1f, m_fEyeLRRight.GetRangeMax(), fEyeRightLR));
        m_fEyeUDLeft.Update(VPUtils.LinearFunc(0f, m_fEyeUDLeft.GetRangeMin(), 1f, m_fEyeUDLeft.GetRangeMax(), fEyesUD));
        m_fEyeUDRight.Update(VPUtils.LinearFunc(0f, m_fEyeUDRight.GetRangeMin(), 1f, m_fEyeUDRight.GetRangeMax(), fEyesUD));

        // Eye brows...
        if (m_fEyebrowInUpLeft.GetNormalizedCurrentValue() > 0f)
        {
            // Merges Up and Down into one 0..1 axis. A positive Up value v maps to 0.5 + 0.5v (0.4
            // gives 0.7); otherwise the Down value d maps to 0.5 - 0.5d (0.6 gives 0.2). A neutral
            // brow therefore reads 0.5.
            m_fEyebrowInUpDownLeft.Update(VPUtils.LinearFunc(0f, 0.5f, 1f, 1f, m_fEyebrowInUpLeft.GetNormalizedCurrentValue()));
        }
        else
        {
            m_fEyebrowInUpDownLeft.Update(VPUtils.LinearFunc(1f, 0f, 0f, 0.5f, m_fEyebrowInDownLeft.GetNormalizedCurrentValue()));
        }

        if (m_fEyebrowInUpRight.GetNormalizedCurrentValue() > 0f)
        {
            m_fEyebrowInUpDownRight.Update(VPUtils.LinearFunc(0f, 0.5f, 1f, 1f, m_fEyebrowInUpRight.GetNormalizedCurrentValue()));
        }
        else
        {
            m_fEyebrowInUpDownRight.Update(VPUtils.LinearFunc(1f, 0f, 0f, 0.5f, m_fEyebrowInDownRight.GetNormalizedCurrentValue()));
        }

        if (m_fEyebrowOutUpLeft.GetNormalizedCurrentValue() > 0f)
        {
            m_fEyebrowOutUpDownLeft.Update(VPUtils.LinearFunc(0f, 0.5f, 1f, 1f, m_fEyebrowOutUpLeft.GetNormalizedCurrentValue()));
        }
        else
        {
            m_fEyebrowOutUpDownLeft.Update(VPUtils.LinearFunc(1f, 0f, 0f, 0.5f, m_fEyebrowOutDownLeft.GetNormalizedCurrentValue()));
        }

        if (m_fEyebrowOutUpRight.GetNormalizedCurrentValue() > 0f)
        {
            m_fEyebrowOutUpDownRight.Update(VPUtils.LinearFunc(0f, 0.5f, 1f, 1f, m_fEyebrowOutUpRight.GetNormalizedCurrentValue()));
        }
        else
        {
            m_fEyebrowOutUpDownRight.Update(VPUtils.LinearFunc(1f, 0f, 0f, 0.5f, m_fEyebrowOutDownRight.GetNormalizedCurrentValue()));
        }
    }

    /// <summary>
    /// Calibrates to the current face. Manual mode asks the tracker to recalibrate retargeting;
    /// automatic mode stores the current head pitch, yaw and roll as offsets that
    /// UpdateFilteredVars subtracts later. All ranges are then reset and each channel's window is
    /// shifted around its current value. The R key calls it with false, and Update's one-shot auto
    /// calibration with true.
    /// </summary>
    public void AdjustDefaultIntervalsToCurrentPose(bool bAutomatic)
    {
        tTrackerInfo info = null;

        if (m_TrackerInterface != null)
        {
            info = m_TrackerInterface.GetTrackerInfo();
        }

        if (!bAutomatic)
        {
            m_TrackerInterface.CalibrateRetargeting();
        }
        else
        {
            // The offsets come from the same info frame read above.
            m_TrackerInterface.SetPitchOffset(info.fPitch);
            m_TrackerInterface.SetYawOffset(info.fYaw);
            m_TrackerInterface.SetRollOffset(info.fRoll);
        }

        // make all idle 
        ResetInputs();

        // eyebrows
        AdjustMaxMinToCurrentValue(m_fEyebrowInDownLeft, -9999f, true);
        // Brow and lip channels get no fresh Update here, so they are adjusted around whatever
        // GetValueIn returns after ResetInputs. Down brow channels use the inverted percentage
        // branch, and Up channels the non-inverted 10% branch.
        AdjustMaxMinToCurrentValue(m_fEyebrowInUpLeft);
        AdjustMaxMinToCurrentValue(m_fEyebrowInDownRight, -9999f, true);
        AdjustMaxMinToCurrentValue(m_fEyebrowInUpRight);

        AdjustMaxMinToCurrentValue(m_fEyebrowOutDownLeft, -9999f, true);
        AdjustMaxMinToCurrentValue(m_fEyebrowOutUpLeft);
        AdjustMaxMinToCurrentValue(m_fEyebrowOutDownRight, -9999f, true);
        AdjustMaxMinToCurrentValue(m_fEyebrowOutUpRight);

        m_fEyeSquintLeft.Update(info.eyeLeftSquint);
        m_fEyeSquintRight.Update(info.eyeRightSquint);
        // Offset 0.15 puts each squint window's min 0.15 above the current squint, so a squint has
        // to rise that far past the resting value before it enters the window.
        AdjustMaxMinToCurrentValue(m_fEyeSquintLeft, 0.15f);
        AdjustMaxMinToCurrentValue(m_fEyeSquintRight, 0.15f);

        // eyelids...
        if (m_bLinkedEyeLids)
        {
            // Uses m_bLinkedEyeLids as Update last set it; linked lids both take the average
            // closure.
            m_fEyeCloseLeft.Update(0.5f * info.eyeLeftClosure + 0.5f * info.eyeRightClosure);
            m_fEyeCloseRight.Update(0.5f * info.eyeLeftClosure + 0.5f * info.eyeRightClosure);
        }
        else
        {
            m_fEyeCloseLeft.Update(info.eyeLeftClosure);
            m_fEyeCloseRight.Update(info.eyeRightClosure);
        }

        // Percent 0 puts each lid window's min exactly at the current closure and keeps the
        // default 1.8 width, so the current lid opening becomes the window's low end.
        AdjustMaxMinToCurrentValue(m_fEyeCloseLeft, -9999f, false, 0f);
        AdjustMaxMinToCurrentValue(m_fEyeCloseRight, -9999f, false, 0f);

        // gaze
        float fXOrientationLeft = info.eyeRightUnit.x;
        // The left gaze channels are fed the right eye unit, and the right channels the left eye
        // unit.
        float fXOrientationRight = info.eyeLeftUnit.x;

        float fYOrientationLeft = info.eyeRightUnit.y;
        float fYOrientationRight = info.eyeLeftUnit.y;

        m_fEyeLRLeft.Update(fXOrientationLeft);
        m_fEyeLRRight.Update(fXOrientationRight);
        m_fEyeUDLeft.Update(fYOrientationLeft);
        m_fEyeUDRight.Update(fYOrientationRight);

        // Percent -0.5 centers each gaze window on the current eye direction and keeps its width:
        // 0.7 for left/right, 0.9 for up/down.
        AdjustMaxMinToCurrentValue(m_fEyeLRLeft, -9999f, false, -0.5f);
        AdjustMaxMinToCurrentValue(m_fEyeLRRight, -9999f, false, -0.5f);
        AdjustMaxMinToCurrentValue(m_fEyeUDLeft, -9999f, false, -0.5f);
        AdjustMaxMinToCurrentValue(m_fEyeUDRight, -9999f, false, -0.5f);

        // lips
        AdjustMaxMinToCurrentValue(m_fSmileLeft, 0.2f);
        // Lip offsets place each window's min above the resting value. With offset 1.3, the min is
        // current + 1.3, which clamps to 1.5 once the current value is above 0.2, and the max
        // clamps to 1.5 as well.
        AdjustMaxMinToCurrentValue(m_fUnsureLeft, 1.3f);
        AdjustMaxMinToCurrentValue(m_fKiss, 0.1f);
        // Kiss L/R is centered on its current value, like the gaze channels.
        AdjustMaxMinToCurrentValue(m_fKissLR, -9999f, false, -0.5f);

        AdjustMaxMinToCurrentValue(m_fSmileRight, 0.2f);
        AdjustMaxMinToCurrentValue(m_fUnsureRight, 1.3f);

        AdjustMaxMinToCurrentValue(m_fUnveilTeeth);
        // Offset 0 on teeth-down and jaw makes the current pose the low end of each window.
        AdjustMaxMinToCurrentValue(m_fUnveilTeethDown, 0f);
        AdjustMaxMinToCurrentValue(m_fJawDrop, 0f);
    }

    /// <summary>
    /// Writes a static flag, so it affects every InputFilter on both the tracked and untracked
    /// paths.
    /// </summary>
    public void SetLookAtPointer(bool value)
    {
        s_bLookAtPointer = value;
    }

    /// <summary>
    /// Neutral pose used while no face is tracked. Head and body go to mid, or follow the mouse in
    /// pointer mode; mouth, lids and squint go to their mins; gaze follows the avatar's camera or
    /// mouse target; brows settle at mid; visemes are reset. It also refreshes the cached brow
    /// values that UpdateInfo outputs.
    /// </summary>
    private void SetDefaultTreeInputs()
    {
        if (m_fSpecialPose2 == null)
        {
            return;
        }

        // head & body
        {
            float _fNormYaw = 0.5f;
            float _fNormRoll = 0.5f;
            float _fNormPitch = 0.5f;
            float _fNormBodyYaw = 0.5f;

            if (currentAvatar != null && s_bLookAtPointer)
            {
                // The four mouse fractions start at 0.5, which stays if the avatar leaves them
                // unchanged, and are applied with UpdateToPercent; body roll and pitch still go to
                // mid.
                currentAvatar.OrientateHeadBodyAtMouse(ref _fNormYaw, ref _fNormRoll, ref _fNormPitch, ref _fNormBodyYaw);

                m_fYaw.UpdateToPercent(_fNormYaw);
                m_fRoll.UpdateToPercent(_fNormRoll);
                m_fPitch.UpdateToPercent(_fNormPitch);
                m_fBodyYaw.UpdateToPercent(_fNormBodyYaw);
                m_fBodyRoll.UpdateToMid();
                m_fBodyPitch.UpdateToMid();
            }
            else
            {
                m_fYaw.UpdateToMid();
                m_fRoll.UpdateToMid();
                m_fPitch.UpdateToMid();
                m_fBodyYaw.UpdateToMid();
                m_fBodyRoll.UpdateToMid();
                m_fBodyPitch.UpdateToMid();
            }
        }

        //update...
        m_fUnveilTeeth.UpdateToMin();
        m_fUnveilTeethDown.UpdateToMin();
        m_fSmileLeft.UpdateToMin();
        m_fSmileRight.UpdateToMin();
        m_fUnsureLeft.UpdateToMin();
        m_fUnsureRight.UpdateToMin();
        m_fKiss.UpdateToMin();
        m_fKissLR.UpdateToMid();
        m_fJawDrop.UpdateToMin();
        m_fSmileUnsure.UpdateToMin();

        m_fEyeCloseRight.UpdateToMin();
        m_fEyeCloseLeft.UpdateToMin();

        m_fEyebrowInUpDownLeft.UpdateToMid();
        m_fEyebrowInUpDownRight.UpdateToMid();

        m_fEyebrowInSecUpDownLeft.UpdateToMid();
        m_fEyebrowInSecUpDownRight.UpdateToMid();

        m_fEyebrowOutUpDownLeft.UpdateToMid();
        m_fEyebrowOutUpDownRight.UpdateToMid();

        m_fEyeSquintLeft.UpdateToMin();
        m_fEyeSquintRight.UpdateToMin();

        m_fEyebrowsHide.UpdateToMin();

        float fEyeLeftLR = 0, fEyeRightLR = 0, fEyesUD = 0;
        if (currentAvatar != null)
        {
            if (!s_bLookAtPointer)
            {
                currentAvatar.LookAtCamera(ref fEyeLeftLR, ref fEyeRightLR, ref fEyesUD);
            }
            else
            {
                currentAvatar.LookAtMouse(ref fEyeLeftLR, ref fEyeRightLR, ref fEyesUD);
            }
        }

        m_fEyeLRLeft.Update(VPUtils.LinearFunc(0f, m_fEyeLRLeft.GetRangeMin(), 1f, m_fEyeLRLeft.GetRangeMax(), fEyeLeftLR));
        m_fEyeLRRight.Update(VPUtils.LinearFunc(0f, m_fEyeLRRight.GetRangeMin(), 1f, m_fEyeLRRight.GetRangeMax(), fEyeRightLR));
        m_fEyeUDLeft.Update(VPUtils.LinearFunc(0f, m_fEyeUDLeft.GetRangeMin(), 1f, m_fEyeUDLeft.GetRangeMax(), fEyesUD));
        m_fEyeUDRight.Update(VPUtils.LinearFunc(0f, m_fEyeUDRight.GetRangeMin(), 1f, m_fEyeUDRight.GetRangeMax(), fEyesUD));

        m_fEyebrowInUpLeft.UpdateToMin();
        m_fEyebrowInDownLeft.UpdateToMax();
        m_fEyebrowOutUpLeft.UpdateToMax();
        m_fEyebrowOutDownLeft.UpdateToMin();

        m_fEyebrowInUpRight.UpdateToMin();
        m_fEyebrowInDownRight.UpdateToMax();
        m_fEyebrowOutUpRight.UpdateToMax();
        m_fEyebrowOutDownRight.UpdateToMin();

        // update ... eyebrows mid
        m_fEyebrowInUpDownLeft.UpdateToMid();
        m_fEyebrowInUpDownRight.UpdateToMid();

        m_fEyebrowOutUpDownLeft.UpdateToMid();
        m_fEyebrowOutUpDownRight.UpdateToMid();

        m_fEyebrowInSecUpDownLeft.UpdateToMid();
        m_fEyebrowInSecUpDownRight.UpdateToMid();

        // The cached brow values are taken after the combined axes were sent to mid, so UpdateInfo
        // outputs their current damped values.
        m_fEyeBrowInnerLeft = m_fEyebrowInUpDownLeft.GetNormalizedCurrentValue();
        m_fEyeBrowInnerRight = m_fEyebrowInUpDownRight.GetNormalizedCurrentValue();
        m_fEyeBrowOuterLeft = m_fEyebrowOutUpDownLeft.GetNormalizedCurrentValue();
        m_fEyeBrowOuterRight = m_fEyebrowOutUpDownRight.GetNormalizedCurrentValue();

        for (int i = 0; i < (int)eVisemeTypes.eViseme_COUNT; ++i)
        {
            // Visemes are Reset on every untracked frame rather than faded, putting them back to
            // the 0..1 range with the TIRED smoothing time.
            m_arrVisemes[i].Reset(0f, 1f, PUPIL_BEHAVIOR_SMOOTH_TIRED);
        }
    }

    /// <summary>
    /// Copies each channel's normalized value into currentAvatar.trackerOutputInfo at its
    /// action-unit or viseme index, and does nothing without an avatar or output info. Both paths
    /// of UpdateFilteredVars call it last, after the channels are updated for the frame.
    /// </summary>
    private void UpdateInfo()
    {
        if (currentAvatar == null)
        {
            return;
        }

        if (currentAvatar.trackerOutputInfo == null)
        {

            return;
        }

        // head & body
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eFE_Head_Yaw]/*1*/ = m_fYaw.GetNormalizedCurrentValue();
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eFE_Head_Roll]/*2*/ = m_fRoll.GetNormalizedCurrentValue();
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eFE_Head_Pitch]/*0*/ = m_fPitch.GetNormalizedCurrentValue();
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eFE_Body_Yaw]/*4*/ = m_fBodyYaw.GetNormalizedCurrentValue();
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eFE_Body_Roll]/*5*/ = m_fBodyRoll.GetNormalizedCurrentValue();
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eFE_Body_Pitch]/*3*/ = m_fBodyPitch.GetNormalizedCurrentValue();

        // lips and smile
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU08_UpperLip_Raise]/*16*/ = m_fUnveilTeeth.GetNormalizedCurrentValue();
        currentAvatar.trackerOutputInfo.actionInputs[(int)(eActionUnitTypes.eAU10_UpperLip_Down)]/*17*/ = m_fUnveilTeethDown.GetNormalizedCurrentValue();
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU20_Mouth_Stretch]/*9*/ = m_fSmileLeft.GetNormalizedCurrentValue();
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU20R_Mouth_StretchRight]/*10*/ = m_fSmileRight.GetNormalizedCurrentValue();
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU20S_Mouth_StretchUpset]/*11*/ = m_fUnsureLeft.GetNormalizedCurrentValue();
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU20SR_Mouth_StretchUpsetRight]/*12*/ = m_fUnsureRight.GetNormalizedCurrentValue();
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU18_Kiss]/*14*/ = m_fKiss.GetNormalizedCurrentValue();
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU18LR_KissLeftRight]/*15*/ = m_fKissLR.GetNormalizedCurrentValue();
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU26_Open]/*13*/ = m_fJawDrop.GetNormalizedCurrentValue();
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU12R_SmileUnsure]/*8*/ = m_fSmileUnsure.GetNormalizedCurrentValue();

        // eyes-ex
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU01_InnerBrowRaiser_Left]/*20*/ = m_fEyeBrowInnerLeft;
        // Brows use the cached floats, which keep their last value until one of the two update
        // paths recomputes them.
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU01LR_InnerBrowRaiser_Right]/*21*/ = m_fEyeBrowInnerRight;
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU02_OuterBrowRaiser_Left]/*22*/ = m_fEyeBrowOuterLeft;
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU02LR_OuterBrowRaiser_Right]/*23*/ = m_fEyeBrowOuterRight;

        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU05_InnerBrowRaiser_Left]/*24*/ = m_fEyebrowInSecUpDownLeft.GetNormalizedCurrentValue();
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU05LR_InnerBrowRaiser_Right]/*25*/ = m_fEyebrowInSecUpDownRight.GetNormalizedCurrentValue();

        // Gaze outputs add the jitter offsets, with X scaled by 0.55 and Y by 0.8; the sums are
        // written without clamping.
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU62_EyeExpression_L_LeftRight]/*32*/ = m_fEyeLRLeft.GetNormalizedCurrentValue() + 0.55f * m_fEyeMovementRandX.GetCurrentValue();
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU63_EyeExpression_L_UpDown]/*33*/ = m_fEyeUDLeft.GetNormalizedCurrentValue() + 0.8f * m_fEyeMovementRandY.GetCurrentValue();
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU64_EyeExpression_R_LeftRight]/*34*/ = m_fEyeLRRight.GetNormalizedCurrentValue() + 0.55f * m_fEyeMovementRandX.GetCurrentValue();
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU65_EyeExpression_R_UpDown]/*35*/ = m_fEyeUDRight.GetNormalizedCurrentValue() + 0.8f * m_fEyeMovementRandY.GetCurrentValue();

        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU45_BlinkClosed_Left]/*26*/ = m_fEyeCloseLeft.GetNormalizedCurrentValue();
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU45R_BlinkClosed_Right]/*27*/ = m_fEyeCloseRight.GetNormalizedCurrentValue();

        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU07S_EyeSquint_Left]/*30*/ = m_fEyeSquintLeft.GetNormalizedCurrentValue();
        currentAvatar.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU07SR_EyeSquint_Right]/*31*/ = m_fEyeSquintRight.GetNormalizedCurrentValue();

        for (int i = 0; i < (int)eVisemeTypes.eViseme_COUNT; ++i)
        {
            currentAvatar.trackerOutputInfo.visemeInputs[i]/*0 - 15*/= m_arrVisemes[i].GetNormalizedCurrentValue();
        }
    }

    /// <summary>
    /// Toggles a special pose from a UI action and sets that button's alpha from the state before
    /// the flip: turning a pose on gives alpha 1, turning it off gives 0.5. ID 1 toggles
    /// TriggerSpecialPose2 and ID 2 toggles TriggerSpecialPose1; other IDs do nothing.
    /// </summary>
    public void TriggerSpecialAction(int ID)
    {
        if (ID == 1)
        {
            float f = 1f;
            if (TriggerSpecialPose2) f = 0.5f;
            VPUtils.SetButtonAlpha("OXJ_Action1", f);
            TriggerSpecialPose2 = !TriggerSpecialPose2;
        }

        if (ID == 2)
        {
            float f = 1f;
            if (TriggerSpecialPose1) f = 0.5f;
            VPUtils.SetButtonAlpha("OXJ_Action2", f);
            TriggerSpecialPose1 = !TriggerSpecialPose1;
        }
    }

    /// <summary>
    /// True when any of the UW, OW, EY or IH viseme channels is above 0.1; while talking, this caps
    /// kiss at 0.1.
    /// </summary>
    private bool ArePursingLipsVisemesActive()
    {
        if (m_arrVisemes[(int)eVisemeTypes.eViseme_UW].GetNormalizedCurrentValue() > 0.1f || m_arrVisemes[(int)eVisemeTypes.eViseme_OW].GetNormalizedCurrentValue() > 0.1f ||
            m_arrVisemes[(int)eVisemeTypes.eViseme_EY].GetNormalizedCurrentValue() > 0.1f || m_arrVisemes[(int)eVisemeTypes.eViseme_IH].GetNormalizedCurrentValue() > 0.1f)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// True when M, W or FV is above 0.1. It is only consulted when no pursing viseme is active,
    /// and then caps the jaw at 0 and kiss at 0.4.
    /// </summary>
    private bool AreClosingLipsVisemesActive()
    {
        if (m_arrVisemes[(int)eVisemeTypes.eViseme_M].GetNormalizedCurrentValue() > 0.1f || m_arrVisemes[(int)eVisemeTypes.eViseme_W].GetNormalizedCurrentValue() > 0.1f ||
            m_arrVisemes[(int)eVisemeTypes.eViseme_FV].GetNormalizedCurrentValue() > 0.1f)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Same 0.1 threshold applied across every viseme channel.
    /// </summary>
    private bool AreVisemesActive()
    {
        for (int i = 0; i < m_arrVisemes.Length; ++i)
        {
            if (m_arrVisemes[i].GetNormalizedCurrentValue() > 0.1f)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Arms a one-time automatic calibration, which runs inside the next Update that has a tracked
    /// face, before that frame's filtering.
    /// </summary>
    public void CalibrateAutoOnFaceTracked()
    {
        m_bAutoCalibrateOnFirstFaceTracked = true;
    }

    /// <summary>
    /// Main per-frame filter. Special poses and eye jitter are updated first on every frame;
    /// without a tracked face it applies the neutral pose and stops. With tracking it updates head,
    /// speech-dependent mouth caps, lips, blinks, brows, gaze and visemes in that order, then
    /// outputs through UpdateInfo. The mouth caps rely on m_fVisemeXPerc from the previous
    /// UpdateVisemes, and brow freezing relies on the lid values set just before it.
    /// </summary>
    private void UpdateFilteredVars()
    {
        tTrackerInfo info = null;
        if (m_TrackerInterface)
        {
            info = m_TrackerInterface.GetTrackerInfo();
        }

        // special action 1
        bool bTriggerAction1 = false;
        if (Input.GetKeyDown(KeyCode.A))
        {
            s_bSpacePressed = !s_bSpacePressed;
        }

        // TriggerSpecialPose2 is kept in bTriggerAction1 because it also freezes the brows and
        // relaxes the squint later in this frame.
        bTriggerAction1 = TriggerSpecialPose2;
        if (bTriggerAction1) { m_fSpecialPose2.UpdateToMax(); } else { m_fSpecialPose2.UpdateToMin(); }

        // special action 2
        bool bTriggerAction2 = m_fJawDrop.GetNormalizedCurrentValue() > 0.85f;
        // The jaw has not been updated yet in this frame, so special pose 4 follows the previous
        // jaw value.
        if (bTriggerAction2) { m_fSpecialPose4.UpdateToMax(); } else { m_fSpecialPose4.UpdateToMin(); }

        if (TriggerSpecialPose1) { m_fSpecialPose1.UpdateToMax(); } else { m_fSpecialPose1.UpdateToMin(); }

        // Special pose 1 does not pass through UpdateInfo; it reaches the avatar only as the
        // _BlendWeight of the material on the GameObject named BlendedMesh_03. That object is
        // looked up by name every frame and skipped if it is missing or lacks the property.
        float fSpecialPos1Val = m_fSpecialPose1.GetNormalizedCurrentValue();

        GameObject meshTemp = GameObject.Find("BlendedMesh_03");

        if (meshTemp != null)
        {
            SkinnedMeshRenderer mesh = meshTemp.GetComponent<SkinnedMeshRenderer>();
            if (mesh != null)
            {
                if (mesh.material.HasProperty("_BlendWeight"))
                {
                    mesh.material.SetFloat("_BlendWeight", fSpecialPos1Val);
                }
            }
        }

        // temporal behavior,should be somewhere else
        UpdateEyeMovementBehavior();

        // no info? use from default tree
        if (info == null || !info.bIsTracking)
        {
            // generic update inputs values... in this case - regular tree
            SetDefaultTreeInputs();

            // update inputs after variables update
            UpdateInfo();
            // Returning here skips head, mouth, blink, gaze and viseme filtering; the R key
            // calibration below is also unavailable while the face is untracked.
            return;
        }

        // conditional actions depending on speaking - special viseme cases
        bool bFaceIsSpeaking = info.bIsTalking;

        #region extra logic

        // Manual recalibration runs before this frame's head and lip updates, so those updates
        // already use the new ranges.
        if (Input.GetKeyDown(KeyCode.R))
        {
            AdjustDefaultIntervalsToCurrentPose(false);
        }

        #endregion

        #region head

        // info is non-null here because of the return above, so these always read the tracker.
        float fYaw = info != null ? info.fYaw : 0f;
        float fRoll = info != null ? info.fRoll : 0f;
        float fPitch = info != null ? info.fPitch : 0f;

        if (currentAvatar != null && s_bLookAtPointer)
        {
            float _fNormYaw = 0.5f;
            float _fNormRoll = 0.5f;
            float _fNormPitch = 0.5f;
            float _fNormBodyYaw = 0.5f;

            currentAvatar.OrientateHeadBodyAtMouse(ref _fNormYaw, ref _fNormRoll, ref _fNormPitch, ref _fNormBodyYaw);

            m_fYaw.UpdateToPercent(_fNormYaw);
            m_fRoll.UpdateToPercent(_fNormRoll);
            m_fPitch.UpdateToPercent(_fNormPitch);
            m_fBodyYaw.UpdateToPercent(_fNormBodyYaw);
            m_fBodyRoll.UpdateToMid();
            m_fBodyPitch.UpdateToMid();
        }
        else
        {
            // Head angles are fed relative to the calibrated offsets. Example: a stored yaw offset
            // of 5 and a tracker yaw of 12 feed 7 into m_fYaw on its -45..45 range.
            m_fYaw.Update(fYaw - m_TrackerInterface.YawOffset);
            m_fRoll.Update(fRoll - m_TrackerInterface.RollOffset);
            m_fPitch.Update(fPitch - m_TrackerInterface.PitchOffset);
            m_fBodyYaw.UpdateToMid();
            m_fBodyRoll.UpdateToMid();
            m_fBodyPitch.UpdateToMid();
        }

        #endregion

        #region structures

        // While talking, the teeth channels are capped at 0, and the kiss and jaw caps depend on
        // which viseme group is active, with the jaw limited by m_fVisemeXPerc; when not talking,
        // every cap returns to 1. Example: m_fVisemeXPerc 0.16 sets the jaw input max to 0.16.
        if (bFaceIsSpeaking)
        {
            m_fUnveilTeeth.SetInputMax(0f);
            m_fUnveilTeethDown.SetInputMax(0f);

            if (ArePursingLipsVisemesActive())
            {
                m_fKiss.SetInputMax(0.1f);
                m_fJawDrop.SetInputMax(m_fVisemeXPerc);
            }
            else if (AreClosingLipsVisemesActive())
            {
                m_fKiss.SetInputMax(0.4f);
                m_fJawDrop.SetInputMax(0f);
            }
            else
            {
                m_fKiss.SetInputMax(0.5f);
                m_fJawDrop.SetInputMax(m_fVisemeXPerc);
            }
            // Kiss L/R goes to mid here and still receives the tracker reading in the lip updates
            // below.
            m_fKissLR.UpdateToMid();
        }
        else
        {
            m_fUnveilTeeth.SetInputMax(1f);
            m_fUnveilTeethDown.SetInputMax(1f);

            m_fKiss.SetInputMax(1f);
            m_fJawDrop.SetInputMax(1f);
        }

        // lips

        m_fUnveilTeeth.Update(info.actionUnits.fUpperLipLift);
        m_fUnveilTeethDown.Update(info.actionUnits.fLowerLipDrop);
        m_fKissLR.Update(info.actionUnits.fKissLR);
        m_fKiss.Update(info.actionUnits.fKiss);
        m_fSmileUnsure.Update(info.actionUnits.fMouthCornerLift);
        // A kiss above 0.35 normalized, using the value just updated, sends the smile and unsure
        // channels to min while the jaw still follows the tracker.
        if (m_fKiss.GetNormalizedCurrentValue() > 0.35f)
        {
            m_fJawDrop.Update(info.actionUnits.fJawDrop);
            m_fSmileLeft.UpdateToMin();
            m_fSmileRight.UpdateToMin();
            m_fUnsureLeft.UpdateToMin();
            m_fUnsureRight.UpdateToMin();
        }
        else
        {
            m_fJawDrop.Update(info.actionUnits.fJawDrop);
            m_fSmileLeft.Update(info.actionUnits.fMouthStretch);
            m_fSmileRight.Update(info.actionUnits.fMouthStretchRight);
            m_fUnsureLeft.Update(info.actionUnits.fMouthStretchUpset);
            m_fUnsureRight.Update(info.actionUnits.fMouthStretchUpsetRight);
        }

        #endregion

        #region eye blinking & gaze, eyebrows position

        // lids regular behavior
        if (m_bEyeBlinkLeft)
        {
            // Blink latch: once set, the lid is pushed to max each frame until it reaches 0.99;
            // then the latch clears and the block below resumes tracking in the same frame.
            if (m_fEyeCloseLeft.GetNormalizedCurrentValue() < 0.99f)
            {
                m_fEyeCloseLeft.UpdateToMax();
            }
            else
            {
                m_bEyeBlinkLeft = false;
            }
        }

        if (!m_bEyeBlinkLeft)
        {
            float _fInputVal = 0f;

            // Linked lids use the average of both eyes' closure, following m_bLinkedEyeLids as
            // Update set it this frame.
            if (m_bLinkedEyeLids)
            {
                _fInputVal = 0.5f * info.eyeLeftClosure + 0.5f * info.eyeRightClosure;
            }
            else
            {
                _fInputVal = info.eyeLeftClosure;
            }

            // If SimulateUpdate on the reading reaches 0.55, the lid goes to full closure and the
            // latch is set instead of following the reading. Example: a value of 0.6 starts a
            // blink, while 0.4 is followed directly. Both branches set the TIRED smoothing time.
            if (m_fEyeCloseLeft.SimulateUpdate(_fInputVal) >= 0.55f)
            {
                m_fEyeCloseLeft.SetSmoothTime(PUPIL_BEHAVIOR_SMOOTH_TIRED);
                m_fEyeCloseLeft.UpdateToMax();
                m_bEyeBlinkLeft = true;
            }
            else
            {
                m_fEyeCloseLeft.SetSmoothTime(PUPIL_BEHAVIOR_SMOOTH_TIRED);
                m_fEyeCloseLeft.Update(_fInputVal);
            }
        }

        if (m_bEyeBlinkRight)
        {
            if (m_fEyeCloseRight.GetNormalizedCurrentValue() < 0.99f)
            {
                m_fEyeCloseRight.UpdateToMax();
            }
            else
            {
                m_bEyeBlinkRight = false;
            }
        }

        if (!m_bEyeBlinkRight)
        {
            float _fInputVal = 0f;
            if (m_bLinkedEyeLids)
            {
                _fInputVal = 0.5f * info.eyeLeftClosure + 0.5f * info.eyeRightClosure;
            }
            else
            {
                _fInputVal = info.eyeRightClosure;
            }

            // Same latch rule as the left lid, using the right eye's own closure when the lids are
            // unlinked.
            if (m_fEyeCloseRight.SimulateUpdate(_fInputVal) >= 0.55f)
            {
                m_fEyeCloseRight.SetSmoothTime(PUPIL_BEHAVIOR_SMOOTH_TIRED);
                m_fEyeCloseRight.UpdateToMax();
                m_bEyeBlinkRight = true;
            }
            else
            {
                m_fEyeCloseRight.SetSmoothTime(PUPIL_BEHAVIOR_SMOOTH_TIRED);
                m_fEyeCloseRight.Update(_fInputVal);
            }
        }

        // close eyebrow if blinking
        bool bLeftEyeBlinking = m_fEyeCloseLeft.GetNormalizedCurrentValue() > 0.75f;
        // A lid above 0.75 normalized counts as closed for the brow rules below; this reads the
        // lid values set just above.
        bool bRightEyeBlinking = m_fEyeCloseRight.GetNormalizedCurrentValue() > 0.75f;

        // left eyebrow settings
        if (bLeftEyeBlinking || bTriggerAction1)
        {
            // While the eye is closed or action 1 is on, the brows hold their value and the squint
            // goes to min with FREQ_NORMAL (0.005) as its smoothing time.
            m_fEyebrowInUpLeft.UpdateToSameValue();
            m_fEyebrowInDownLeft.UpdateToSameValue();
            m_fEyebrowOutUpLeft.UpdateToSameValue();
            m_fEyebrowOutDownLeft.UpdateToSameValue();
            m_fEyeSquintLeft.SetSmoothTime(PUPIL_BEHAVIOR_FREQ_NORMAL);
            m_fEyeSquintLeft.UpdateToMin();
        }
        else
        {
            m_fEyebrowInUpLeft.Update(info.actionUnits.fInnerBrowRaiser);
            m_fEyebrowInDownLeft.Update(info.actionUnits.fInnerBrowRaiser);
            m_fEyebrowOutUpLeft.Update(info.actionUnits.fOuterBrowRaiser);
            m_fEyebrowOutDownLeft.Update(info.actionUnits.fOuterBrowRaiser);
            m_fEyeSquintLeft.SetSmoothTime(0.08f);
            // Head yaw reduces the left squint input: LinearFunc gives 0 at yaw 0 and 0.6 at yaw
            // -45, so a yaw of -22.5 subtracts 0.3.
            m_fEyeSquintLeft.Update(info.eyeLeftSquint - VPUtils.LinearFunc(0f, 0f, -45f, 0.6f, info.fYaw));
        }

        // right eyebrow settings
        if (bRightEyeBlinking || bTriggerAction1)
        {
            m_fEyebrowInUpRight.UpdateToSameValue();
            m_fEyebrowInDownRight.UpdateToSameValue();
            m_fEyebrowOutUpRight.UpdateToSameValue();
            m_fEyebrowOutDownRight.UpdateToSameValue();
            m_fEyeSquintRight.SetSmoothTime(PUPIL_BEHAVIOR_FREQ_NORMAL);
            m_fEyeSquintRight.UpdateToMin();
        }
        else
        {
            m_fEyebrowInUpRight.Update(info.actionUnits.fInnerBrowRaiserRight);
            m_fEyebrowInDownRight.Update(info.actionUnits.fInnerBrowRaiserRight);
            m_fEyebrowOutUpRight.Update(info.actionUnits.fOuterBrowRaiserRight);
            m_fEyebrowOutDownRight.Update(info.actionUnits.fOuterBrowRaiserRight);
            m_fEyeSquintRight.SetSmoothTime(0.08f);
            // Mirror of the left rule: the subtraction reaches 0.6 at yaw +45.
            m_fEyeSquintRight.Update(info.eyeRightSquint - VPUtils.LinearFunc(0f, 0f, 45f, 0.6f, info.fYaw));
        }

        // gaze
        float fEyeLeftLR = 0, fEyeRightLR = 0, fEyesUD = 0;
        // Camera or mouse target from the avatar; all three values stay 0 without one.
        if (currentAvatar != null)
        {
            if (!s_bLookAtPointer)
            {
                currentAvatar.LookAtCamera(ref fEyeLeftLR, ref fEyeRightLR, ref fEyesUD);
            }
            else
            {
                currentAvatar.LookAtMouse(ref fEyeLeftLR, ref fEyeRightLR, ref fEyesUD);
            }
        }

        // In pointer mode the eyes follow the mouse target directly and both eye-contact rules are
        // skipped.
        if (s_bLookAtPointer)
        {
            m_fEyeLRLeft.Update(VPUtils.LinearFunc(0f, m_fEyeLRLeft.GetRangeMin(), 1f, m_fEyeLRLeft.GetRangeMax(), fEyeLeftLR));
            m_fEyeLRRight.Update(VPUtils.LinearFunc(0f, m_fEyeLRRight.GetRangeMin(), 1f, m_fEyeLRRight.GetRangeMax(), fEyeRightLR));
            m_fEyeUDLeft.Update(VPUtils.LinearFunc(0f, m_fEyeUDLeft.GetRangeMin(), 1f, m_fEyeUDLeft.GetRangeMax(), fEyesUD));
            m_fEyeUDRight.Update(VPUtils.LinearFunc(0f, m_fEyeUDRight.GetRangeMin(), 1f, m_fEyeUDRight.GetRangeMax(), fEyesUD));
        }
        else
        {
            #region look at cam behavior

            // The tracker eye directions are averaged over both eyes, and SimulateUpdate turns the
            // averages into percentages for the gaze channels; these decide below whether the
            // tracker gaze is used at all.
            float fAvgOrientationX = info.eyeLeftUnit.x * 0.5f + info.eyeRightUnit.x * 0.5f;
            float fAvgOrientationY = info.eyeLeftUnit.y * 0.5f + info.eyeRightUnit.y * 0.5f;

            float fGazeLRPerc = m_fEyeLRLeft.SimulateUpdate(fAvgOrientationX) * 0.5f + m_fEyeLRRight.SimulateUpdate(fAvgOrientationX) * 0.5f;
            float fGazeUDPerc = m_fEyeUDLeft.SimulateUpdate(fAvgOrientationY) * 0.5f + m_fEyeUDRight.SimulateUpdate(fAvgOrientationY) * 0.5f;

            // When true, the gaze channels get no update this frame and keep their values.
            if (ShouldArtificiallyLookBack(info))
            {
                // keep the current gaze
            }
            else
            {
                // During a blink, or when eye contact is forced, gaze goes to the avatar's camera
                // target.
                if (m_bEyeBlinkLeft || m_bEyeBlinkRight || ShouldArtificiallyLookAtCam(info))
                {
                    m_fEyeLRLeft.Update(VPUtils.LinearFunc(0f, m_fEyeLRLeft.GetRangeMin(), 1f, m_fEyeLRLeft.GetRangeMax(), fEyeLeftLR));
                    m_fEyeLRRight.Update(VPUtils.LinearFunc(0f, m_fEyeLRRight.GetRangeMin(), 1f, m_fEyeLRRight.GetRangeMax(), fEyeRightLR));
                    m_fEyeUDLeft.Update(VPUtils.LinearFunc(0f, m_fEyeUDLeft.GetRangeMin(), 1f, m_fEyeUDLeft.GetRangeMax(), fEyesUD));
                    m_fEyeUDRight.Update(VPUtils.LinearFunc(0f, m_fEyeUDRight.GetRangeMin(), 1f, m_fEyeUDRight.GetRangeMax(), fEyesUD));
                }
                else
                {
                    #region mod for non-deterministic behavior

                    // Tracker gaze is used only when its percentage lies outside 0.02..0.98, near
                    // an edge of the calibrated window; anywhere in between, the eyes aim at the
                    // camera target. The two axes are decided separately, so 0.99 left/right with
                    // 0.5 up/down follows the tracker horizontally only.
                    if (!s_bLookAtPointer && (fGazeLRPerc < 0.02f || fGazeLRPerc > 0.98f))
                    {
                        m_fEyeLRLeft.Update(fAvgOrientationX);
                        m_fEyeLRRight.Update(fAvgOrientationX);
                    }
                    else
                    {
                        m_fEyeLRLeft.Update(VPUtils.LinearFunc(0f, m_fEyeLRLeft.GetRangeMin(), 1f, m_fEyeLRLeft.GetRangeMax(), fEyeLeftLR));
                        m_fEyeLRRight.Update(VPUtils.LinearFunc(0f, m_fEyeLRRight.GetRangeMin(), 1f, m_fEyeLRRight.GetRangeMax(), fEyeRightLR));
                    }

                    if (!s_bLookAtPointer && (fGazeUDPerc < 0.02f || fGazeUDPerc > 0.98f))
                    {
                        m_fEyeUDLeft.Update(fAvgOrientationY);
                        m_fEyeUDRight.Update(fAvgOrientationY);
                    }
                    else
                    {
                        m_fEyeUDLeft.Update(VPUtils.LinearFunc(0f, m_fEyeUDLeft.GetRangeMin(), 1f, m_fEyeUDLeft.GetRangeMax(), fEyesUD));
                        m_fEyeUDRight.Update(VPUtils.LinearFunc(0f, m_fEyeUDRight.GetRangeMin(), 1f, m_fEyeUDRight.GetRangeMax(), fEyesUD));
                    }

                    #endregion
                }
            }

            #endregion
        }

        // eyebrow additional (like surprise)
        bool bEyebrowsHidden = m_fEyebrowInUpLeft.GetNormalizedCurrentValue() > 0.6f || m_fEyebrowInUpRight.GetNormalizedCurrentValue() > 0.6f ||
                                m_fEyebrowOutUpLeft.GetNormalizedCurrentValue() > 0.8f || m_fEyebrowOutUpRight.GetNormalizedCurrentValue() > 0.8f;

        // The brow-hide channel goes to 0 when an inner raise tops 0.6 or an outer raise tops 0.8
        // on either side, and to 1 otherwise; UpdateInfo does not output it.
        m_fEyebrowsHide.Update(bEyebrowsHidden ? 0f : 1f);

        #region Simple eyebrow positions

        // Both raw channels of a side can be positive together because they share one input; this
        // only logs at INFO level when they differ by more than 0.1, and the Up value wins below.
        if (m_fEyebrowInUpLeft.GetNormalizedCurrentValue() > 0f && m_fEyebrowInDownLeft.GetNormalizedCurrentValue() > 0f &&
            Mathf.Abs(m_fEyebrowInUpLeft.GetNormalizedCurrentValue() - m_fEyebrowInDownLeft.GetNormalizedCurrentValue()) > 0.1)
        {
            VPUtils.Log("Error.. eyebrows, up and down simultanously", VPUtils.LogType.INFO);
        }

        if (m_fEyebrowInUpLeft.GetNormalizedCurrentValue() > 0f)
        {
            m_fEyebrowInUpDownLeft.Update(VPUtils.LinearFunc(0f, 0.5f, 1f, 1f, m_fEyebrowInUpLeft.GetNormalizedCurrentValue()));
        }
        else
        {
            m_fEyebrowInUpDownLeft.Update(VPUtils.LinearFunc(1f, 0f, 0f, 0.5f, m_fEyebrowInDownLeft.GetNormalizedCurrentValue()));
        }

        if (m_fEyebrowInUpRight.GetNormalizedCurrentValue() > 0f)
        {
            m_fEyebrowInUpDownRight.Update(VPUtils.LinearFunc(0f, 0.5f, 1f, 1f, m_fEyebrowInUpRight.GetNormalizedCurrentValue()));
        }
        else
        {
            m_fEyebrowInUpDownRight.Update(VPUtils.LinearFunc(1f, 0f, 0f, 0.5f, m_fEyebrowInDownRight.GetNormalizedCurrentValue()));
        }

        if (m_fEyebrowOutUpLeft.GetNormalizedCurrentValue() > 0f)
        {
            m_fEyebrowOutUpDownLeft.Update(VPUtils.LinearFunc(0f, 0.5f, 1f, 1f, m_fEyebrowOutUpLeft.GetNormalizedCurrentValue()));
        }
        else
        {
            m_fEyebrowOutUpDownLeft.Update(VPUtils.LinearFunc(1f, 0f, 0f, 0.5f, m_fEyebrowOutDownLeft.GetNormalizedCurrentValue()));
        }

        if (m_fEyebrowOutUpRight.GetNormalizedCurrentValue() > 0f)
        {
            m_fEyebrowOutUpDownRight.Update(VPUtils.LinearFunc(0f, 0.5f, 1f, 1f, m_fEyebrowOutUpRight.GetNormalizedCurrentValue()));
        }
        else
        {
            m_fEyebrowOutUpDownRight.Update(VPUtils.LinearFunc(1f, 0f, 0f, 0.5f, m_fEyebrowOutDownRight.GetNormalizedCurrentValue()));
        }

        // Cached for UpdateInfo, which outputs these floats rather than reading the combined
        // channels.
        m_fEyeBrowInnerLeft = m_fEyebrowInUpDownLeft.GetNormalizedCurrentValue();
        m_fEyeBrowInnerRight = m_fEyebrowInUpDownRight.GetNormalizedCurrentValue();

        m_fEyeBrowOuterLeft = m_fEyebrowOutUpDownLeft.GetNormalizedCurrentValue();
        m_fEyeBrowOuterRight = m_fEyebrowOutUpDownRight.GetNormalizedCurrentValue();

        #endregion

        #endregion

        #region visemes

        // visemes
        UpdateVisemes(info);
        #endregion

        // update inputs after variables update
        UpdateInfo();
    }

    private bool IsTongueOut()
    {
        return false;
    }

    /// <summary>
    /// Spreads the tracker's top viseme constituents over the viseme channels and writes the
    /// results back into info.visemeInputs. Silent frames fade every channel to 0. Otherwise each
    /// weight is squared, the heaviest gets 1 minus the others' squared weights, the rest get their
    /// own squared weight, and every channel not named fades to 0. m_fVisemeXPerc keeps the share
    /// not assigned to any channel, for the next jaw cap.
    /// </summary>
    private void UpdateVisemes(tTrackerInfo info)
    {
        bool bIsTalking = info.bIsTalking;

        // nothing?
        bool bIsSilence = false;

        // When not talking, every channel fades with the Dec smoothing time and m_fVisemeXPerc
        // becomes 1, which lifts the jaw cap.
        if (!bIsTalking || bIsSilence)
        {
            for (int i = 0; i < (int)eVisemeTypes.eViseme_COUNT; ++i)
            {
                m_arrVisemes[i].SetSmoothTime(s_fDecVisemeSmoothVal);
                m_arrVisemes[i].Update(0f);

                info.visemeInputs[i] = m_arrVisemes[i].GetNormalizedCurrentValue();
            }

            m_fVisemeXPerc = 1f;
            return;
        }

        List<int> lUpdatedVisemes = new List<int>();
        float fVisemesSummaryWeight = 0f;
        float fTopWeightVal = 0f;

        eVisemeTypes nTopViseme = eVisemeTypes.eViseme_NONE;
        float fSumWeights = 0f;
        List<float> lWeights = new List<float>();

        // falsify if tongue is out
        if (IsTongueOut())
        {
            // With the tongue out, a constituent outside NONE, AO, AW, EH, IH, EY and Y is cleared
            // in info and its weight moves to the next slot; the last slot's weight is dropped
            // instead. Example: weights 0.5, 0.3, 0.2 with only slot 0 disallowed become 0, 0.8,
            // 0.2.
            for (int i = 0; i < s_nVisemeConstituentsNum; ++i)
            {
                tVisemeConstituent oTempViseme = info.arrVisemeConstituents[i];
                if (oTempViseme.nViseme != eVisemeTypes.eViseme_NONE && oTempViseme.nViseme != eVisemeTypes.eViseme_AO &&
                    oTempViseme.nViseme != eVisemeTypes.eViseme_AW && oTempViseme.nViseme != eVisemeTypes.eViseme_EH &&
                    oTempViseme.nViseme != eVisemeTypes.eViseme_IH && oTempViseme.nViseme != eVisemeTypes.eViseme_EY &&
                    oTempViseme.nViseme != eVisemeTypes.eViseme_Y)
                {
                    info.arrVisemeConstituents[i].nViseme = eVisemeTypes.eViseme_NONE;

                    if (i < s_nVisemeConstituentsNum - 1)
                    {
                        info.arrVisemeConstituents[i + 1].fWeight += info.arrVisemeConstituents[i].fWeight;
                    }

                    info.arrVisemeConstituents[i].fWeight = 0f;
                }
            }
        }

        #region find best weighted one

        // Smoothing passed to every updated viseme; the heaviest constituent's own fSmoothTime
        // replaces it.
        float _fTopWeightSmooth = 0.1f;

        for (int i = 0; i < s_nVisemeConstituentsNum; ++i)
        {
            tVisemeConstituent oTempViseme = info.arrVisemeConstituents[i];

            float fWeightPow = Mathf.Pow(oTempViseme.fWeight, s_fVisemeExp);
            lWeights.Add(fWeightPow);

            fSumWeights += fWeightPow;

            // Strict > keeps the earlier slot on ties, and zero weights never become top. A NONE
            // slot can still be the heaviest, and then no top channel is updated below.
            if (fWeightPow > 0f && fWeightPow > fTopWeightVal)
            {
                fTopWeightVal = fWeightPow;
                nTopViseme = oTempViseme.nViseme;
                _fTopWeightSmooth = oTempViseme.fSmoothTime;
            }
        }

        // update top and non-top..
        if (nTopViseme != eVisemeTypes.eViseme_NONE)
        {
            // The top value is 1 minus the squared weights of all other slots, NONE slots and
            // duplicates of the top viseme included. Example: weights 0.7, 0.5, 0.2 square to
            // 0.49, 0.25 and 0.04, so the top channel gets 1 - 0.29 = 0.71 and the others get 0.25
            // and 0.04.
            float fTopViseme = 1f - (fSumWeights - fTopWeightVal);

            m_arrVisemes[(int)nTopViseme].SetInitialSmoothTime(_fTopWeightSmooth);
            m_arrVisemes[(int)nTopViseme].SetSmoothTime(s_fIncVisemeSmoothVal);
            m_arrVisemes[(int)nTopViseme].Update(fTopViseme);
            lUpdatedVisemes.Add((int)nTopViseme);
            fVisemesSummaryWeight += fTopViseme;
        }

        for (int i = 0; i < s_nVisemeConstituentsNum; ++i)
        {
            tVisemeConstituent oTempViseme = info.arrVisemeConstituents[i];

            // Slots repeating the top viseme or holding NONE are skipped. Two slots with the same
            // non-top viseme update that channel twice, and both weights count toward the summary.
            if (oTempViseme.nViseme != nTopViseme && oTempViseme.nViseme != eVisemeTypes.eViseme_NONE)
            {
                m_arrVisemes[(int)oTempViseme.nViseme].SetInitialSmoothTime(_fTopWeightSmooth);
                m_arrVisemes[(int)oTempViseme.nViseme].SetSmoothTime(s_fIncVisemeSmoothVal);
                m_arrVisemes[(int)oTempViseme.nViseme].Update(lWeights[i]);
                lUpdatedVisemes.Add((int)oTempViseme.nViseme);
                fVisemesSummaryWeight += lWeights[i];
            }
        }

        #endregion

        // update others
        for (int i = 0; i < (int)eVisemeTypes.eViseme_COUNT; ++i)
        {
            // Any channel not updated above fades to 0 with the Dec smoothing time, since
            // bIsSilence is false on this path.
            bool bAlreadyUpdated = false;

            for (int j = 0; j < lUpdatedVisemes.Count; ++j)
            {
                if (i == lUpdatedVisemes[j])
                {
                    bAlreadyUpdated = true;
                    break;
                }
            }

            if (!bAlreadyUpdated)
            {
                if (bIsSilence)
                {
                    if (nTopViseme == eVisemeTypes.eViseme_M || nTopViseme == eVisemeTypes.eViseme_FV)
                    {
                        if (m_arrVisemes[i].GetNormalizedCurrentValue() > 0.05f)
                        {
                            m_arrVisemes[i].SetSmoothTime(s_fDecVisemeSmoothVal);
                        }
                    }
                }
                else
                {
                    m_arrVisemes[i].SetSmoothTime(s_fDecVisemeSmoothVal);
                }
                m_arrVisemes[i].Update(0f);
            }

            // Writes each channel value back into the tracker info, so info.visemeInputs matches
            // what UpdateInfo sends to the avatar.
            if (info != null && info.visemeInputs != null)
            {
                info.visemeInputs[i] = m_arrVisemes[i].GetNormalizedCurrentValue();
            }
        }

        // Example: 0.8 on a viseme and 0.4 on NONE square to 0.64 and 0.16. The top gets 0.84, the
        // summary is 0.84, and m_fVisemeXPerc becomes 0.16, capping the jaw next frame. With every
        // slot on a distinct viseme the summary is 1 and the cap is 0; with no positive weight the
        // cap stays 1.
        m_fVisemeXPerc = 1f - fVisemesSummaryWeight;
    }

    /// <summary>
    /// Random eye micro-movement. Between picks, both offsets keep converging on their targets;
    /// after m_fEyeMovementFrequency seconds it picks a new amplitude, wait and targets from the
    /// tired, normal or alert settings, interpolated on m_fPupilBehavior.
    /// </summary>
    void UpdateEyeMovementBehavior()
    {
        m_fEyeMovementTimer += Time.deltaTime;

        float fTimeMultiplier = 1f;

        if (m_fEyeMovementTimer > m_fEyeMovementFrequency)
        {
            float fCurrentRange = 0f;
            float fCurrentRandomRange = 0f;

            float fCurrentVibrationSmoothTime = 0.01f;
            float fCurrentFrequency = 0.5f;

            // A value of m_fPupilBehavior outside -1..1 leaves amplitude 0, smoothing 0.01 and
            // frequency 0.5, so the new targets are 0.
            if (m_fPupilBehavior >= -1f && m_fPupilBehavior < 0f)
            {
                fCurrentRange = VPUtils.LinearFunc(-1f, PUPIL_BEHAVIOR_RANGE2_TIRED * fTimeMultiplier, 0f, PUPIL_BEHAVIOR_RANGE2_NORMAL * fTimeMultiplier, m_fPupilBehavior);
                fCurrentRandomRange = VPUtils.LinearFunc(-1f, PUPIL_BEHAVIOR_RANGE1_TIRED * fTimeMultiplier, 0f, PUPIL_BEHAVIOR_RANGE1_TIRED * fTimeMultiplier, m_fPupilBehavior);
                fCurrentVibrationSmoothTime = VPUtils.LinearFunc(-1f, PUPIL_BEHAVIOR_SMOOTH_TIRED, 0f, PUPIL_BEHAVIOR_SMOOTH_NORMAL, m_fPupilBehavior);
                fCurrentFrequency = VPUtils.LinearFunc(-1f, PUPIL_BEHAVIOR_FREQ_TIRED, 0f, PUPIL_BEHAVIOR_FREQ_NORMAL, m_fPupilBehavior);
            }
            else if (m_fPupilBehavior >= 0f && m_fPupilBehavior <= 1f)
            {
                // At m_fPupilBehavior 0 this gives the NORMAL values: 0.00005 and 0.00001 for the
                // two amplitudes, 0.008 smoothing and 0.005 frequency. At 1 it gives the ALERT
                // values.
                fCurrentRange = VPUtils.LinearFunc(0f, PUPIL_BEHAVIOR_RANGE2_NORMAL * fTimeMultiplier, 1f, PUPIL_BEHAVIOR_RANGE2_ALERT * fTimeMultiplier, m_fPupilBehavior);
                fCurrentRandomRange = VPUtils.LinearFunc(0f, PUPIL_BEHAVIOR_RANGE1_NORMAL * fTimeMultiplier, 1f, PUPIL_BEHAVIOR_RANGE1_ALERT * fTimeMultiplier, m_fPupilBehavior);
                fCurrentVibrationSmoothTime = VPUtils.LinearFunc(0f, PUPIL_BEHAVIOR_SMOOTH_NORMAL, 1f, PUPIL_BEHAVIOR_SMOOTH_ALERT, m_fPupilBehavior);
                fCurrentFrequency = VPUtils.LinearFunc(0f, PUPIL_BEHAVIOR_FREQ_NORMAL, 1f, PUPIL_BEHAVIOR_FREQ_ALERT, m_fPupilBehavior);
            }

            // Random.Range on ints excludes the max, so 30 of the 100 outcomes pick the RANGE2
            // amplitude and the other 70 the RANGE1 amplitude.
            if (Random.Range(0, 100) < 30)
            {
                m_fEyeMovementRange = fCurrentRange;
            }
            else
            {
                m_fEyeMovementRange = fCurrentRandomRange;
            }
            // The next wait is 0 to 99 times the frequency; with 0.005 that is 0 to 0.495 seconds.
            m_fEyeMovementFrequency = Random.Range(0, 100) * fCurrentFrequency;

            // Each target is a random sign times 0..999 times the amplitude, with Y a further 0.3
            // times smaller. Example: amplitude 0.00005 and a draw of 600 give an X target of
            // ±0.03, which UpdateInfo scales by 0.55 to ±0.0165.
            m_fEyeMovementRandX.Update((Random.Range(0, 2) == 0 ? 1 : -1) * Random.Range(0, 1000) * m_fEyeMovementRange);
            m_fEyeMovementRandY.Update((Random.Range(0, 2) == 0 ? 1 : -1) * Random.Range(0, 1000) * m_fEyeMovementRange * 0.3f);

            m_fEyeMovementRandX.SetSmoothTime(fCurrentVibrationSmoothTime);
            m_fEyeMovementRandY.SetSmoothTime(fCurrentVibrationSmoothTime);

            // Reset to 0 after a pick, so any time past the wait is dropped.
            m_fEyeMovementTimer = 0f;
        }
        else
        {
            // Between picks, the offsets keep moving toward their existing targets.
            m_fEyeMovementRandX.Update(m_fEyeMovementRandX.GetTargetValue());
            m_fEyeMovementRandY.Update(m_fEyeMovementRandY.GetTargetValue());
        }
    }

    // Update is called once per frame
    void Update ()
    {
        // Per-frame entry point: chooses linked or separate lids, runs an armed auto calibration
        // once, then filters. Nothing runs when MainScript.RunWithoutCpp is set.
        tTrackerInfo info = null;
        if (m_TrackerInterface)
        {
            info = m_TrackerInterface.GetTrackerInfo();
        }

        if (MainScript.RunWithoutCpp)
        {
            return;
        }

        // Lid linking compares SimulateUpdate on each eye's own closure, using 0 when there is no
        // info. Example: 0.8 against 0.2 differs by 0.6, above the default 0.3 threshold, so the
        // lids are unlinked for this frame's filtering.
        float fLeft = m_fEyeCloseLeft.SimulateUpdate(info != null ? info.eyeLeftClosure : 0f);
        float fRight = m_fEyeCloseRight.SimulateUpdate(info != null ? info.eyeRightClosure : 0f);
        float fDelta = Mathf.Abs(fLeft - fRight);

        if (fDelta > m_fLinkedEyeLidsThresh)
        {
            m_bLinkedEyeLids = false;
        }
        else
        {
            m_bLinkedEyeLids = true;
        }

        if (m_bAutoCalibrateOnFirstFaceTracked && info != null && info.bIsTracking)
        {
            // Cleared before calibrating, so calibration runs once per CalibrateAutoOnFaceTracked
            // call. UpdateInputVarsWithCurrentValuesFromTracker comes first so the channels hold
            // this frame's readings when their windows are shifted.
            m_bAutoCalibrateOnFirstFaceTracked = false;

            #region update input vars right online...

            UpdateInputVarsWithCurrentValuesFromTracker();

            #endregion

            AdjustDefaultIntervalsToCurrentPose(true);
        }

        #region updated filtered  values

        // Runs after any calibration in the same frame, so new ranges and head offsets apply at
        // once.
        UpdateFilteredVars();

        #endregion
    }

    void LateUpdate ()
    {
    }

    #endregion

    /// <summary>
    /// The values -1, 0 and 1 match the m_fPupilBehavior breakpoints used in
    /// UpdateEyeMovementBehavior; None is -2, outside the -1..1 span those branches cover.
    /// </summary>
    private enum eEyesBehavior
    {
        eEyesBehavior_None = -2,
        eEyesBehavior_Tired = -1,
        eEyesBehavior_Normal = 0,
        eEyesBehavior_Alert = 1
    };
}
