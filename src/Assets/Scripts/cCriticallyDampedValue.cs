using UnityEngine;

public class cCriticallyDampedValue
{
    protected float m_fCurrentValue;
    protected float m_fTargetValue;
    protected float m_fCurrentVelocity;
    protected float m_fSmoothTime;

    /// <summary>
    /// Starts at 0 with a target of 0 and a smooth time of 0.1.
    /// </summary>
    public cCriticallyDampedValue()
        : this(0.000f, 0.000f, 0.100f)
    { }

    public cCriticallyDampedValue(float fCurrentValue, float fTargetValue, float fSmoothTime)
    {
        m_fCurrentValue = fCurrentValue;
        m_fTargetValue = fTargetValue;
        m_fSmoothTime = fSmoothTime;
    }

    // Update() should be called every rendered frame.
    public void Update(float fTarget)
    {
        m_fTargetValue = fTarget;

        // Within 0.001 of the target the value snaps to it, so it settles exactly instead of
        // creeping toward it in ever smaller steps.
        if (Mathf.Abs(m_fCurrentValue - m_fTargetValue) > 0.001f)
        {
            // SmoothDamp uses the frame's delta time by default, so calling this more or less than
            // once per frame changes the damping speed.
            m_fCurrentValue = Mathf.SmoothDamp(m_fCurrentValue, m_fTargetValue, ref m_fCurrentVelocity, m_fSmoothTime);
        }
        else
        {
            m_fCurrentValue = m_fTargetValue;
        }
    }

    public void SetSmoothTime(float fSmoothTime)
    {
        m_fSmoothTime = fSmoothTime;
    }

    public float GetSmoothTime()
    {
        return m_fSmoothTime;
    }

    // Returns the current value, that constantly lags behind the target by design.
    public float GetCurrentValue()
    {
        return m_fCurrentValue;
    }

    // Useful for debugging, returns the current value.
    public override string ToString()
    {
        return m_fCurrentValue.ToString();
    }

    // Returns the target value that the current value smoothly interpolates to.
    public float GetTargetValue()
    {
        return m_fTargetValue;
    }
}
