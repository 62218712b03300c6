/*
 * Bridges a native face tracking library into the data the avatar code reads. Each frame, unless
 * MainScript runs without native code, Update fills reusable buffers from three native calls. It
 * unpacks them into one tTrackerInfo (head angles, eyes, action units, visemes and five face-mask
 * landmark sets) and one retargeting record, and tells MainScript when a face is found or lost.
 * Callers get the same two objects every frame, updated in place. CalibrateRetargeting records the
 * current pose and offsets as neutral, and later offsets are reported relative to them.
 */
using System.Runtime.InteropServices;
using UnityEngine;

public class ULSeeTrackerInterface : MonoBehaviour
{
    // head angles, gaze, eyes, talking and action units of the tracked face; returns 1 while a face is tracked
    [DllImport("FaceRig")]   static extern int GetTrackerResults(float[] Values, int NumValues);
    // outer lips, left and right eyebrow offsets from the neutral face; returns the confidence 0..1
    [DllImport("FaceRig")]   static extern float GetRetargetingOffsets(float[] Offsets, int NumOffsets);
    // pitch, yaw, roll, mouth open and the 68 landmarks of one face; returns 1 when that face is tracked
    [DllImport("FaceRig")]   static extern int GetFaceMaskLandmarks(int FaceIndex, float[] Values, int NumValues);

    public enum Status
    {
        NoFaces,
        FaceTracked
    }

    /// <summary>
    /// 3 angles, 4 eye direction values, 2 closures, 2 squints, 1 talking flag and 14 action units,
    /// in the exact order ReadTrackerValues reads them.
    /// </summary>
    const int NUM_TRACKER_VALUES = 26;
    const int NUM_LIPS_POINTS = 12;
    const int NUM_EYEBROW_POINTS = 5;
    const int NUM_LANDMARKS = 68;
    /// <summary>
    /// Pitch, yaw, roll and mouth open, then x and y for each landmark: 4 + 136 = 140 floats.
    /// </summary>
    const int NUM_MASK_VALUES = 4 + 2 * NUM_LANDMARKS;
    const float VISEME_SMOOTH_TIME = 0.05f;

    public static ULSeeTrackerInterface THIS = null;

    public float YawOffset = 0f;
    public float PitchOffset = 0f;
    public float RollOffset = 0f;

    public Retargeting.TrackerData m_retarget = new Retargeting.TrackerData();

    private tTrackerInfo m_info = new tTrackerInfo();
    private Status m_lastStatus = Status.NoFaces;
    /// <summary>
    /// False until the first Update has reported a status, so the first frame always reports even
    /// when nothing changed.
    /// </summary>
    private bool m_statusReported = false;

    private float[] m_values = new float[NUM_TRACKER_VALUES];
    /// <summary>
    /// 44 floats: x,y pairs for the 12 lip points, then the 5 left and the 5 right eyebrow points.
    /// </summary>
    private float[] m_retargetOffsets = new float[2 * (NUM_LIPS_POINTS + 2 * NUM_EYEBROW_POINTS)];
    /// <summary>
    /// Same layout as the offsets; all zero until CalibrateRetargeting copies the current offsets
    /// in.
    /// </summary>
    private float[] m_retargetCalibration = new float[2 * (NUM_LIPS_POINTS + 2 * NUM_EYEBROW_POINTS)];
    private float m_retargetConfidence = 0f;
    private float[] m_maskValues = new float[NUM_MASK_VALUES];
    private int[] m_visemeTypes = new int[3];
    private float[] m_visemeWeights = new float[3];

    void Awake()
    {
        THIS = this;

        m_retarget.outer_lips = new Vector2[NUM_LIPS_POINTS];
        m_retarget.eyebrow_left = new Vector2[NUM_EYEBROW_POINTS];
        m_retarget.eyebrow_right = new Vector2[NUM_EYEBROW_POINTS];

        // 68 landmarks, then the left and right pupil
        foreach (FaceMask.TrackerData face in m_info.FaceMasks)
        {
            // 70 points: the 68 landmarks plus the two pupils that ReadFaceMask computes. Each
            // contour range below includes begin and excludes end.
            face.data = new Vector2[NUM_LANDMARKS + 2];
            SetContour(face, FaceMask.ContourType.Cheeks, 0, 17);
            SetContour(face, FaceMask.ContourType.LeftEyebrow, 17, 22);
            SetContour(face, FaceMask.ContourType.RightEyebrow, 22, 27);
            SetContour(face, FaceMask.ContourType.NoseRidge, 27, 31);
            SetContour(face, FaceMask.ContourType.NoseBase, 31, 36);
            SetContour(face, FaceMask.ContourType.LeftEye, 36, 42);
            SetContour(face, FaceMask.ContourType.RightEye, 42, 48);
            SetContour(face, FaceMask.ContourType.OuterLips, 48, 60);
            SetContour(face, FaceMask.ContourType.InnerLips, 60, 68);
            SetContour(face, FaceMask.ContourType.LeftPupil, 68, 69);
            SetContour(face, FaceMask.ContourType.RightPupil, 69, 70);
        }
    }

    void Start()
    {
        if (!MainScript.RunWithoutCpp)
        {
            MainScript.SetMainFaceIndex(0);
        }
    }

    void Update()
    {
        if (MainScript.RunWithoutCpp)
        {
            return;
        }

        // Any nonzero return counts as tracking.
        bool bTracking = GetTrackerResults(m_values, m_values.Length) != 0;
        ReadTrackerValues(bTracking);

        MainScript.GetLatestVisemes(m_visemeTypes, m_visemeWeights, m_visemeTypes.Length);
        for (int i = 0; i < m_info.arrVisemeConstituents.Length; i++)
        {
            // Any type outside 0..COUNT-1, such as -1, becomes NONE with weight 0. The writes go
            // straight into the array, which works because array elements of a struct type are
            // variables.
            bool bValid = m_visemeTypes[i] >= 0 && m_visemeTypes[i] < (int)eVisemeTypes.eViseme_COUNT;
            m_info.arrVisemeConstituents[i].nViseme = bValid ? (eVisemeTypes)m_visemeTypes[i] : eVisemeTypes.eViseme_NONE;
            m_info.arrVisemeConstituents[i].fWeight = bValid ? m_visemeWeights[i] : 0f;
            m_info.arrVisemeConstituents[i].fSmoothTime = VISEME_SMOOTH_TIME;
        }

        m_retargetConfidence = GetRetargetingOffsets(m_retargetOffsets, m_retargetOffsets.Length);
        UpdateRetargeting();

        for (int i = 0; i < m_info.FaceMasks.Length; i++)
        {
            ReadFaceMask(m_info.FaceMasks[i], GetFaceMaskLandmarks(i, m_maskValues, m_maskValues.Length) != 0);
        }

        Status status = bTracking ? Status.FaceTracked : Status.NoFaces;
        // Reports on a change or on the first frame. The timer call only follows a real change, so
        // a first frame with no face reports false but starts no timer, because the last status
        // starts as NoFaces.
        if (status != m_lastStatus || !m_statusReported)
        {
            MainScript.THIS.SetFaceDetectedState(bTracking);
            // Losing the face starts the calibration screen timer; finding it again passes false.
            if (status != m_lastStatus)
                MainScript.THIS.StartCalibrateScreenTimer(!bTracking);
            m_lastStatus = status;
            m_statusReported = true;
        }
    }

    private void ReadTrackerValues(bool bTracking)
    {
        int k = 0;
        m_info.bIsTracking = bTracking;
        m_info.fYaw = m_values[k++];
        m_info.fPitch = m_values[k++];
        m_info.fRoll = m_values[k++];
        // Arguments are evaluated left to right, so x is read before y.
        m_info.eyeLeftUnit = new Vector2(m_values[k++], m_values[k++]);
        m_info.eyeRightUnit = new Vector2(m_values[k++], m_values[k++]);
        m_info.eyeLeftClosure = m_values[k++];
        m_info.eyeRightClosure = m_values[k++];
        m_info.eyeLeftSquint = m_values[k++];
        m_info.eyeRightSquint = m_values[k++];
        // Talking is forced false whenever no face is tracked.
        m_info.bIsTalking = m_values[k++] != 0f && bTracking;

        // tActionUnits is a class, so these writes land in m_info's own object.
        tTrackerInfo.tActionUnits au = m_info.actionUnits;
        au.fUpperLipLift = m_values[k++];
        au.fLowerLipDrop = m_values[k++];
        au.fKissLR = m_values[k++];
        au.fKiss = m_values[k++];
        au.fMouthCornerLift = m_values[k++];
        au.fJawDrop = m_values[k++];
        au.fMouthStretch = m_values[k++];
        au.fMouthStretchRight = m_values[k++];
        au.fMouthStretchUpset = m_values[k++];
        au.fMouthStretchUpsetRight = m_values[k++];
        au.fInnerBrowRaiser = m_values[k++];
        au.fOuterBrowRaiser = m_values[k++];
        au.fInnerBrowRaiserRight = m_values[k++];
        au.fOuterBrowRaiserRight = m_values[k++];
    }

    private void UpdateRetargeting()
    {
        m_retarget.valid = m_info.bIsTracking;
        m_retarget.confidence = m_info.bIsTracking ? m_retargetConfidence : 0f;

        // With no face the offsets are not computed, and the confidence is 0.
        if (!m_info.bIsTracking)
        {
            m_retarget.Clear();
            return;
        }

        // ReadOffsets returns the next index: the lips use floats 0..23, the left brow 24..33 and
        // the right brow 34..43.
        int k = 0;
        k = ReadOffsets(m_retarget.outer_lips, k);
        k = ReadOffsets(m_retarget.eyebrow_left, k);
        ReadOffsets(m_retarget.eyebrow_right, k);
    }

    private int ReadOffsets(Vector2[] points, int k)
    {
        for (int i = 0; i < points.Length; i++, k += 2)
        {
            // Offset minus calibration: a raw 0.3 calibrated at 0.1 gives 0.2.
            points[i] = new Vector2(m_retargetOffsets[k] - m_retargetCalibration[k], m_retargetOffsets[k + 1] - m_retargetCalibration[k + 1]);
        }

        return k;
    }

    private void ReadFaceMask(FaceMask.TrackerData face, bool bValid)
    {
        face.valid = bValid;
        // An untracked face keeps its previous landmarks; only its valid flag changes.
        if (!bValid)
        {
            return;
        }

        face.angles = new Vector3(m_maskValues[0], m_maskValues[1], m_maskValues[2]);
        face.mouth_open = m_maskValues[3];

        Vector2 sum = Vector2.zero;
        for (int i = 0; i < NUM_LANDMARKS; i++)
        {
            face.data[i] = new Vector2(m_maskValues[4 + 2 * i], m_maskValues[5 + 2 * i]);
            sum += face.data[i];
        }

        // The center averages the 68 landmarks only, because the pupils are written afterwards.
        face.center = sum / NUM_LANDMARKS;
        // Pupils are the means of the eye contours, landmarks 36..41 and 42..47.
        face.data[NUM_LANDMARKS] = Average(face.data, 36, 42);
        face.data[NUM_LANDMARKS + 1] = Average(face.data, 42, 48);
    }

    /// <summary>
    /// end is exclusive; a begin equal to end would divide by zero, which the calls here never do.
    /// </summary>
    private static Vector2 Average(Vector2[] points, int begin, int end)
    {
        Vector2 sum = Vector2.zero;
        for (int i = begin; i < end; i++)
        {
            sum += points[i];
        }

        return sum / (end - begin);
    }

    private static void SetContour(FaceMask.TrackerData face, FaceMask.ContourType type, int begin, int end)
    {
        face.contours[(int)type].begin = begin;
        face.contours[(int)type].end = end;
    }

    public tTrackerInfo GetTrackerInfo()
    {
        // The live object, overwritten by each Update, so holders of it see later frames' values.
        return m_info;
    }

    public Retargeting.TrackerData GetRetargetingInfo()
    {
        return m_retarget;
    }

    /// <summary>
    /// The next Update compares against this value, so setting FaceTracked while no face is seen
    /// triggers the lost-face report and the timer on the next frame.
    /// </summary>
    public void SetLastULSeeStatus(Status status)
    {
        m_lastStatus = status;
    }

    public void SetYawOffset(float fOffset)
    {
        YawOffset = fOffset;
    }

    public void SetPitchOffset(float fOffset)
    {
        PitchOffset = fOffset;
    }

    public void SetRollOffset(float fOffset)
    {
        RollOffset = fOffset;
    }

    // the current pose becomes the neutral one
    public void CalibrateRetargeting()
    {
        SetYawOffset(m_info.fYaw);
        SetPitchOffset(m_info.fPitch);
        SetRollOffset(m_info.fRoll);

        System.Array.Copy(m_retargetOffsets, m_retargetCalibration, m_retargetOffsets.Length);
        // Recomputing at once makes the retargeting record read zero offsets straight away while a
        // face is tracked.
        UpdateRetargeting();
    }
}
