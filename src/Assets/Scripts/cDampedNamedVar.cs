/*
 * Converts a raw target into an inner damped value and smooths it frame by frame. Each call hands
 * VPUtils.LinearFunc the pairs (range min, input min) and (range max, input max) together with the
 * target, then passes the result to cCriticallyDampedValue, which eases toward it with SmoothDamp
 * and snaps once within 0.001. The last raw target is kept in m_fValueIn, so UpdateToSameValue and
 * GetValueIn can reuse it. Update or one of its UpdateTo wrappers should run each frame for the
 * damped value to move.
 */
using UnityEngine;

class cDampedNamedVar
{
    // Our damped value.
    private cCriticallyDampedValue m_var;

    // The output range is a min and a max value. We just want to perform this range conversion automatically for this class.
    private float m_fRangeMin;
    private float m_fRangeMax;

    private float m_fValueIn;

    /// <summary>
    /// Only stored and returned; SetSmoothTime changes the live smooth time without touching this
    /// copy.
    /// </summary>
    private float m_fInitialSmoothTime;

    private float m_fInputMin;
    private float m_fInputMax;

    public cDampedNamedVar()
        : this(0.0f, 1.0f, 0.1f, 0.0f, 0.0f, 0, 1)
    { }

    public cDampedNamedVar(float fRangeMin, float fRangeMax)
        : this(fRangeMin, fRangeMax, 0.1f, 0.0f, 0.0f, 0, 1)
    { }

    public cDampedNamedVar(float fRangeMin, float fRangeMax, float fSmoothTime)
        : this(fRangeMin, fRangeMax, fSmoothTime, 0.0f, 0.0f, 0, 1)
    { }

    public cDampedNamedVar(float fRangeMin, float fRangeMax, float fSmoothTime, float fCurrentValue,
        float fTargetValue, float fInputMin, float fInputMax)
    {
        m_var = new cCriticallyDampedValue(fCurrentValue, fTargetValue, fSmoothTime);
        m_fRangeMin = fRangeMin;
        m_fRangeMax = fRangeMax;
        m_fValueIn = 0.0f;
        m_fInitialSmoothTime = fSmoothTime;
        m_fInputMin = fInputMin;
        m_fInputMax = fInputMax;
    }

    /// <summary>
    /// Leaves the current damped value and the last raw target as they are, so the next update
    /// starts easing from where the value stood.
    /// </summary>
    public void Reset(float fRangeMin, float fRangeMax, float fSmoothTime)
    {
        m_fRangeMin = fRangeMin;
        m_fRangeMax = fRangeMax;
        m_var.SetSmoothTime(fSmoothTime);
        m_fInitialSmoothTime = fSmoothTime;
        m_fInputMin = 0.0f;
        m_fInputMax = 1.0f;
    }

    public void SetSmoothTime(float fSmoothTime)
    {
        m_var.SetSmoothTime(fSmoothTime);
    }

    // Call Update() each rendered frame.
    public void Update(float fTarget)
    {
        // The raw value is stored before conversion, so GetValueIn reports it in the caller's
        // units.
        m_fValueIn = fTarget;
        float fToLower = VPUtils.LinearFunc(m_fRangeMin, m_fInputMin, m_fRangeMax, m_fInputMax, fTarget);
        m_var.Update(fToLower);
    }

    // Updates toward the last target value that was provided.
    public void UpdateToSameValue()
    {
        // Reconverts with the current range and input bounds, so a SetRange or SetInput call since
        // the last Update shifts the damped target.
        float fToLower = VPUtils.LinearFunc(m_fRangeMin, m_fInputMin, m_fRangeMax, m_fInputMax, m_fValueIn);
        m_var.Update(fToLower);
    }

    // Returns the converted and clamped value for a target without changing the damped value.
    public float SimulateUpdate(float fTarget)
    {
        // Only the clamp to 0..1 applies here; Update and UpdateToSameValue pass the converted
        // value to the damped value unclamped.
        float fToLower = VPUtils.LinearFunc(m_fRangeMin, m_fInputMin, m_fRangeMax, m_fInputMax, fTarget);

        return Mathf.Clamp01(fToLower);
    }

    public float GetValueIn()
    {
        return m_fValueIn;
    }

    public float GetTargetValue()
    {
        return m_var.GetTargetValue();
    }

    public void UpdateToMin()
    {
        Update(m_fRangeMin);
    }

    public void UpdateToMid()
    {
        // Midpoint of the range, for example 10 and 20 give 15.
        Update((m_fRangeMin * 0.5f) + (m_fRangeMax * 0.5f));
    }

    public void UpdateToPercent(float fPerc)
    {
        // fPerc is not clamped: with range 10..20, 0.25 gives 12.5 and 1.5 gives 25.
        Update((m_fRangeMin * (1.0f - fPerc)) + (m_fRangeMax * (fPerc)));
    }

    public void UpdateToMax()
    {
        Update(m_fRangeMax);
    }

    public float GetRangeMax()
    {
        return m_fRangeMax;
    }

    public float GetRangeMin()
    {
        return m_fRangeMin;
    }

    public void SetRangeMax(float f)
    {
        m_fRangeMax = f;
    }

    public void SetRangeMin(float f)
    {
        m_fRangeMin = f;
    }

    public void SetInputMax(float f)
    {
        m_fInputMax = f;
    }

    public void SetInputMin(float f)
    {
        m_fInputMin = f;
    }

    /// <summary>
    /// Clamps the smoothed value to 0..1 when read, while the stored value itself can lie outside
    /// that span.
    /// </summary>
    public float GetNormalizedCurrentValue()
    {
        return Mathf.Clamp01(m_var.GetCurrentValue());
    }

    // If our initial smooth time needs updating, this helps you to do that.
    public void SetInitialSmoothTime(float f)
    {
        m_fInitialSmoothTime = f;
    }

    public float GetInitialSmoothTime()
    {
        return m_fInitialSmoothTime;
    }

    public override string ToString()
    {
        return m_var.GetCurrentValue().ToString();
    }
}
