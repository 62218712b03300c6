/*
 * Holds one frame of face tracking results, filled in place by the tracker interface. These cover
 * the tracking and talking flags, head angles, eye direction, closure and squint, mouth and brow
 * action units, up to three weighted visemes and five face-mask landmark sets. The constructor
 * prepares the arrays so they can be written without null checks.
 */
using UnityEngine;

public class tTrackerInfo
{
    public class tActionUnits
    {
        public float fUpperLipLift;
        public float fLowerLipDrop;
        public float fKissLR;
        public float fKiss;
        public float fMouthCornerLift;
        public float fJawDrop;
        public float fMouthStretch;
        public float fMouthStretchRight;
        public float fMouthStretchUpset;
        public float fMouthStretchUpsetRight;
        public float fInnerBrowRaiser;
        public float fOuterBrowRaiser;
        public float fInnerBrowRaiserRight;
        public float fOuterBrowRaiserRight;
    }

    public bool bIsTracking;
    public bool bIsTalking;

    // degrees
    public float fYaw;
    public float fPitch;
    public float fRoll;

    // x = +Infinity while the gaze is unknown
    public Vector2 eyeLeftUnit = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
    public Vector2 eyeRightUnit = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
    public float eyeLeftClosure;
    public float eyeRightClosure;
    public float eyeLeftSquint;
    public float eyeRightSquint;

    public tActionUnits actionUnits = new tActionUnits();

    /// <summary>
    /// Three slots; the constructor sets each to NONE, since a default struct would read as viseme
    /// 0, AA.
    /// </summary>
    public tVisemeConstituent[] arrVisemeConstituents = new tVisemeConstituent[3];
    /// <summary>
    /// One input per viseme, sized by eViseme_COUNT, which is 16.
    /// </summary>
    public float[] visemeInputs = new float[(int)eVisemeTypes.eViseme_COUNT];

    /// <summary>
    /// The constructor creates each record; the tracker queries faces 0 to 4 into them.
    /// </summary>
    public FaceMask.TrackerData[] FaceMasks = new FaceMask.TrackerData[5];

    public tTrackerInfo()
    {
        for (int i = 0; i < arrVisemeConstituents.Length; i++)
        {
            arrVisemeConstituents[i].nViseme = eVisemeTypes.eViseme_NONE;
        }

        for (int i = 0; i < FaceMasks.Length; i++)
        {
            FaceMasks[i] = new FaceMask.TrackerData();
        }
    }
}
