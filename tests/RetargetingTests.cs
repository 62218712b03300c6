using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

// Retargeting (LateUpdate) moves the default avatar's lip and jaw bones from ULSeeTrackerInterface.GetRetargetingInfo.
// Lips: offsets (in units of the lip contour's length) added in the support mesh's uv space, whose v runs downwards
// (GetPostProcessedUVs maps the mesh's uv bounds to 1.01..-0.01).
public class RetargetingTests : IDisposable
{
	/// <summary>
	/// These are the bone positions before any offset, keyed by bone name.
	/// </summary>
	Dictionary<string, Vector3> rest = new Dictionary<string, Vector3>();
	List<string> lips = new List<string>();
	float lipLength;
	Vector3 meshSize;

	public void Dispose()
	{
		Support.SetEnv("FACERIG_TRACKER_FILE", null);
	}

	void StartTracking()
	{
		Support.Track("gazeL=0,0 gazeR=0,0");
		Support.Boot();
		App.Command("click HideDailyLogin");
		Support.Frames(2);

		// Retargeting.OuterBoneNames: left corner, upper lip left to right, right corner, lower lip right to left
		lips.Add("BipLLipCorner");
		for (int i = 8; i >= 1; i--) lips.Add("BipLLipUpper_" + i);
		lips.Add("Bip_LipUpper");
		for (int i = 1; i <= 8; i++) lips.Add("BipRLipUpper_" + i);
		lips.Add("BipRLipCorner");
		for (int i = 8; i >= 1; i--) lips.Add("BipRLipDown_" + i);
		lips.Add("Bip_LipDown");
		for (int i = 1; i <= 8; i++) lips.Add("BipLLipDown_" + i);
		foreach (string name in lips.Concat(new[] { "BipJaw" }))
			rest[name] = Bone(name).position;
		// The contour is a closed loop: the modulo joins the last point back to the first.
		for (int i = 0; i < lips.Count; i++)
			lipLength += (rest[lips[i]] - rest[lips[(i + 1) % lips.Count]]).magnitude;
		// Lip offsets are scaled by this size and by lipLength to become uv offsets.
		meshSize = App.Find<Retargeting>("AvatarRoot").SupportMesh.bounds.size;
	}

	static Transform Bone(string name)
	{
		return App.Find(name).transform;
	}

	static void Play(string lines, int frames)
	{
		Support.Track(lines);
		Support.Frames(frames);
	}

	// the 12 lip points all offset by (x, y)
	static string Lips(float x, float y)
	{
		string point = x.ToString(CultureInfo.InvariantCulture) + "," + y.ToString(CultureInfo.InvariantCulture);
		return "lips=" + string.Join(",", Enumerable.Repeat(point, 12));
	}

	// viseme weight >= 0.5 fades the lip retargeting out (the visemes' animation has the lips), <= 0.25 back in
	[Fact]
	public void Visemes_TakeTheLipsOverWhileTalking()
	{
		StartTracking();

		// Twenty lines of AA at 0.9 come first, so the lip retargeting has faded out before the
		// lip offset arrives.
		Play(string.Concat(Enumerable.Repeat("visemes=AA:0.9\n", 20)) + "visemes=AA:0.9 " + Lips(0f, 0.5f), 30);

		Support.Near(rest["Bip_LipUpper"], Bone("Bip_LipUpper").position, "Bip_LipUpper");
	}

	// the jaw turns by the angle between the rest and current jaw-to-lower-lip directions; moving down, the vertical
	// component is kept at its rest value (shear guard), so the lip (0,-0.07,0.07) from the jaw going 1 cm down turns it
	// 2.04 degrees (open) where 1 cm up would turn it the full 4.40 degrees; the jaw faces along its -z, as the head does
	[Fact]
	public void Jaw_TurnsToFollowTheLowerLip()
	{
		float lipMoveY = -0.01f;
		StartTracking();

		// The uv range 1.01..-0.01 spans 1.02 over the mesh height, so 1 cm down is 0.01 * 1.02 /
		// (meshSize.y * lipLength) lip lengths.
		Play(Lips(0f, -lipMoveY * 1.02f / (meshSize.y * lipLength)), 3);

		Transform jaw = Bone("BipJaw");
		Assert.Equal(2.04f, Quaternion.Angle(Bone("BipHead").rotation, jaw.rotation), 0.1f);
		// The jaw faces along -z, so a negative y on -forward means it turned down.
		Assert.Equal(-1, Math.Sign(-jaw.forward.y));
		Support.Near(rest["Bip_LipDown"] + new Vector3(0f, lipMoveY, 0f), Bone("Bip_LipDown").position, "Bip_LipDown");
	}
}
