/*
 * Each test builds a fresh host world and runs one frame before any stepping, then drives a damped
 * value by hand and checks what it reports. The internal cDampedNamedVar is reached only through
 * the reflective Damped wrapper, while the public cCriticallyDampedValue is stepped directly
 * through Step, which updates and then reads back.
 */
using System;
using UnityEngine;
using Xunit;

// cDampedNamedVar (range -> 0..1 input, damped) and cCriticallyDampedValue (the spring under it), as InputFilter uses them.
public class DampingTests
{
	// an empty world and one frame: Time.deltaTime = 1/30 for the springs
	public DampingTests()
	{
		UnityHost.Reset(Support.NewDataFolder(), Support.NewDataFolder());
		UnityHost.Frame();
	}

	// cDampedNamedVar is internal to the app's assembly: its public members through reflection
	class Damped
	{
		static readonly Type type = typeof(InputFilter).Assembly.GetType("cDampedNamedVar");
		readonly object var;

		public Damped(float min, float max, float smoothTime)
		{
			var = Activator.CreateInstance(type, min, max, smoothTime);
		}

		public float Call(string method, params object[] args)
		{
			// The overload is chosen by the runtime types of args, so a float literal must be
			// passed (135f, not 135) or a different overload is looked up; a call without args
			// finds the parameterless one, and a void method's null result comes back as NaN.
			object result = type.GetMethod(method, Array.ConvertAll(args, a => a.GetType())).Invoke(var, args);
			return result is float f ? f : float.NaN;
		}
	}

	static float Step(cCriticallyDampedValue value, float target)
	{
		value.Update(target);
		return value.GetCurrentValue();
	}

	[Fact]
	public void Update_ApproachesTheMappedTargetAndClampsTheOutput()
	{
		Damped yaw = new Damped(-45f, 45f, 0.05f);
		float previous = yaw.Call("GetNormalizedCurrentValue");
		for (int i = 0; i < 30; i++)
		{
			yaw.Call("Update", 135f);
			// The target is 135 mapped onto -45..45 without clamping, (135 - (-45)) / 90 = 2,
			// while the current value stays within 0..1.
			Assert.Equal(2f, yaw.Call("GetTargetValue"), 0.0001f);
			Assert.InRange(yaw.Call("GetNormalizedCurrentValue"), previous, 1f);
			previous = yaw.Call("GetNormalizedCurrentValue");
		}
		Assert.Equal(1f, previous);
		// GetValueIn still gives the raw input, 135, not the mapped or clamped value.
		Assert.Equal(135f, yaw.Call("GetValueIn"));

		yaw.Call("UpdateToPercent", 0.25f);
		Assert.Equal(0.25f, yaw.Call("GetTargetValue"), 0.0001f);
		yaw.Call("UpdateToMid");
		Assert.Equal(0.5f, yaw.Call("GetTargetValue"), 0.0001f);
	}

	[Fact]
	public void CriticallyDamped_ConvergesWithoutOvershootAndSnapsWhenClose()
	{
		cCriticallyDampedValue value = new cCriticallyDampedValue(0f, 0f, 0.05f);
		float previous = 0f;
		for (int i = 0; i < 20; i++)
		{
			float current = Step(value, 1f);
			Assert.InRange(current, previous, 1f);
			previous = current;
		}
		// No precision is given, so the value must equal 1 exactly: within 20 steps the spring has
		// to snap onto the target, not just come close.
		Assert.Equal(1f, previous);
		for (int i = 0; i < 20; i++)
			Assert.InRange(Step(value, 0f), 0f, 1f);
		Assert.Equal(0f, value.GetCurrentValue());

		float first = Step(new cCriticallyDampedValue(0f, 0f, 0.05f), 1f);
		Assert.InRange(first, 0.01f, 0.99f);
		Assert.InRange(Step(new cCriticallyDampedValue(0f, 0f, 0.5f), 1f), 0.0001f, first - 0.01f);
		// From 0.9995 the gap is small enough that a single step lands exactly on 1, even with a
		// smoothTime of 10.
		Assert.Equal(1f, Step(new cCriticallyDampedValue(0.9995f, 0f, 10f), 1f));
	}

	// SlowValue (FaceMask's animation speed, Retargeting's viseme fade) rests at its initial value until given a target.
	[Fact]
	public void SlowValue_RestsAtItsInitialValueUntilGivenATarget()
	{
		SlowValue value = new SlowValue(1f, 2f);
		value.Update(0.1f);
		Assert.Equal(1f, value.Value);
		value.Target = 2f;
		value.Update(0.1f);
		Assert.Equal(1.2f, value.Value, 4);
	}
}
