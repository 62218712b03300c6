/*
 * Moves Value toward Target at Speed units per second without overshooting, so 0 toward 1 at speed
 * 2 reaches 1 after 0.5 seconds.
 */
using UnityEngine;

public class SlowValue {

	public float Value;
	public float Target;
	public float Speed = 1f;

	public SlowValue(float fInitialValue = 0f, float fSpeed = 1f) {
		Value = Target = fInitialValue;
		Speed = fSpeed;
	}
	public void Update(float fDeltaTime) {
		if (Value == Target) return;
		if (Value < Target) Value = Mathf.Min(Value + Speed * fDeltaTime, Target);
		else Value = Mathf.Max(Value - Speed * fDeltaTime, Target);
	}
	public void Update() { Update(Time.deltaTime); }
}
