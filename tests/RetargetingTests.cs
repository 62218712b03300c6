using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// Retargeting (LateUpdate) moves the default avatar's lip, brow and jaw bones from ULSeeTrackerInterface.GetRetargetingInfo.
// Lips: offsets (in units of the lip contour's length) added in the support mesh's uv space, whose v runs downwards
// (GetPostProcessedUVs maps the mesh's uv bounds to 1.01..-0.01); brows: offset.y along the head's up axis times 0.875.
public class RetargetingTests : IDisposable
{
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
		Play("gazeL=0,0 gazeR=0,0", 0);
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
		foreach (string name in lips.Concat(Brow("L")).Concat(Brow("R")).Concat(new[] { "BipJaw" }))
			rest[name] = Bone(name).position;
		for (int i = 0; i < lips.Count; i++)
			lipLength += (rest[lips[i]] - rest[lips[(i + 1) % lips.Count]]).magnitude;
		meshSize = App.Find<Retargeting>("AvatarRoot").SupportMesh.bounds.size;
	}

	static string[] Brow(string side)
	{
		return Enumerable.Range(0, 5).Select(i => "Bip" + side + "Eyebrow_" + i).ToArray();
	}

	static Transform Bone(string name)
	{
		return App.Find(name).transform;
	}

	static void Play(string lines, int frames)
	{
		string file = Path.Combine(Support.NewDataFolder(), "tracker.txt");
		File.WriteAllText(file, lines);
		Support.SetEnv("FACERIG_TRACKER_FILE", file);
		Support.Frames(frames);
	}

	// the 12 lip points all offset by (x, y)
	static string Lips(float x, float y)
	{
		string point = x.ToString(CultureInfo.InvariantCulture) + "," + y.ToString(CultureInfo.InvariantCulture);
		return "lips=" + string.Join(",", Enumerable.Repeat(point, 12));
	}

	static void Near(Vector3 expected, Vector3 actual, string name)
	{
		Assert.True((expected - actual).magnitude < 1e-4f, name + ": expected " + expected.x + " " + expected.y + " " + expected.z + " got " + actual.x + " " + actual.y + " " + actual.z);
	}

	[Fact]
	public void LipsAndBrows_FollowTheOffsetsScaledByConfidence()
	{
		StartTracking();

		Play("confidence=0.5 " + Lips(0.1f, 0.5f) + " browL=0,0.1,0,0.2,0,0.3,0,0.4,0,0.5 browR=0.5,0,0.5,0,0.5,0,0.5,0,0.5,0", 3);

		Vector3 lipMove = new Vector3(0.1f * 0.5f * lipLength * meshSize.x / 1.02f, -0.5f * 0.5f * lipLength * meshSize.y / 1.02f, 0f);
		foreach (string name in lips)
			Near(rest[name] + lipMove, Bone(name).position, name);
		string[] left = Brow("L");
		float browLength = (rest[left[4]] - rest[left[0]]).magnitude;
		for (int i = 0; i < 5; i++)
		{
			Near(rest[left[i]] + new Vector3(0f, 0.875f * 0.5f * browLength * 0.1f * (i + 1), 0f), Bone(left[i]).position, left[i]);
			Near(rest[Brow("R")[i]], Bone(Brow("R")[i]).position, Brow("R")[i]);
		}
		Support.NoExceptions();
	}

	// viseme weight >= 0.5 fades the lip retargeting out (the visemes' animation has the lips), <= 0.25 back in
	[Theory]
	[InlineData("AA:0.9", false)]
	[InlineData("AA:0.2", true)]
	public void Visemes_TakeTheLipsOverWhileTalking(string viseme, bool follows)
	{
		StartTracking();

		Play(string.Concat(Enumerable.Repeat("visemes=" + viseme + "\n", 20)) + "visemes=" + viseme + " " + Lips(0f, 0.5f), 30);

		float moved = follows ? -0.5f * lipLength * meshSize.y / 1.02f : 0f;
		Near(rest["Bip_LipUpper"] + new Vector3(0f, moved, 0f), Bone("Bip_LipUpper").position, "Bip_LipUpper");
	}

	// the jaw turns by the angle between the rest and current jaw-to-lower-lip directions; moving down, the vertical
	// component is kept at its rest value (shear guard), so the lip (0,-0.07,0.07) from the jaw going 1 cm down turns it
	// 2.04 degrees (open) while 1 cm up turns it the full 4.40 degrees (closed); the jaw faces along its -z, as the head does
	[Theory]
	[InlineData(-0.01f, 2.04f, -1)]
	[InlineData(0.01f, 4.40f, 1)]
	public void Jaw_TurnsToFollowTheLowerLip(float lipMoveY, float degrees, int tipDirection)
	{
		StartTracking();

		Play(Lips(0f, -lipMoveY * 1.02f / (meshSize.y * lipLength)), 3);

		Transform jaw = Bone("BipJaw");
		Assert.Equal(degrees, Quaternion.Angle(Bone("BipHead").rotation, jaw.rotation), 0.1f);
		Assert.Equal(tipDirection, Math.Sign(-jaw.forward.y));
		Near(rest["Bip_LipDown"] + new Vector3(0f, lipMoveY, 0f), Bone("Bip_LipDown").position, "Bip_LipDown");
	}
}
