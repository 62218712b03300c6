using System;
using UnityEngine;
using Xunit;

// InputFilter's rules from tracker frames to the avatar's inputs (tTrackerOutputInfo.actionInputs).
// Every test starts as the app does: boot, the daily-login panel dismissed, the first tracked frame (a neutral face
// looking straight, gaze 0,0) auto-calibrates; the expected values are derived from the ranges that calibration leaves.
public class InputFilterTests : IDisposable
{
	InputFilter filter;

	public void Dispose()
	{
		Support.SetEnv("FACERIG_TRACKER_FILE", null);
	}

	void StartTracking()
	{
		// The tracker file is written before Boot, so the first tracked frame is this neutral one
		// and calibration starts from gaze 0,0.
		Support.Track("gazeL=0,0 gazeR=0,0");
		Support.Boot();
		filter = App.Find<InputFilter>("InputFilter");
		filter.SetLookAtPointer(false);
		App.Command("click HideDailyLogin");
		// Two frames after the panel closes let that first frame calibrate before a test writes
		// its own frames.
		Support.Frames(2);
	}

	// A new tracker file, then the frames.
	static void Play(string lines, int frames)
	{
		Support.Track(lines);
		Support.Frames(frames);
	}

	static string Repeat(string line, int count)
	{
		// Each line gets its newline; a count of 0 gives an empty file.
		return string.Concat(System.Linq.Enumerable.Repeat(line + "\n", count));
	}

	float Out(int index)
	{
		return filter.currentAvatar.trackerOutputInfo.actionInputs[index];
	}

	// calibrated eyelid range 0..1.5: closure/1.5, a blink once that reaches 0.55, both lids averaged unless they differ by > 0.3
	[Theory]
	[InlineData(0.9f, 0.6f, 0.5f, 0.5f)]
	[InlineData(1.2f, 0f, 1f, 0f)]
	public void Eyelids_FollowClosureBlinkShutAndMoveTogetherUnlessWinking(float closeL, float closeR, float left, float right)
	{
		StartTracking();

		// First row: 0.9/1.5 = 0.6 and 0.6/1.5 = 0.4 are 0.3 apart, not more. Both take the
		// average 0.5, which is below 0.55, so the left lid's own 0.6 does not blink. Second row:
		// 1.2/1.5 = 0.8 shuts the left lid to 1 and the right stays 0. Invariant keeps the decimal
		// point whatever the culture.
		Play(FormattableString.Invariant($"closeL={closeL} closeR={closeR} gazeL=0,0 gazeR=0,0"), 15);

		Assert.Equal(left, Out(26), 0.01f);
		Assert.Equal(right, Out(27), 0.01f);
		Support.NoExceptions();
	}

	[Fact]
	public void ClosedEye_HoldsItsBrowsAndDropsTheSquint()
	{
		StartTracking();
		Play("innerBrowRaiser=0.36 squintL=0.65 gazeL=0,0 gazeR=0,0", 15);
		// 0.36 lifts the inner brow halfway up, from 0.5 to 0.75; squint 0.65 gives 1.
		Assert.Equal(0.75f, Out(20), 0.01f);
		Assert.Equal(1f, Out(30), 0.01f);

		// Five closed frames come first, so the lids are shut (26 is 1) when the brow drops to
		// -0.18. While the eyes are closed the brow holds 0.75 and the squint goes to 0.
		Play(Repeat("closeL=1 closeR=1 innerBrowRaiser=0.36 squintL=0.65 gazeL=0,0 gazeR=0,0", 5)
			+ "closeL=1 closeR=1 innerBrowRaiser=-0.18 squintL=0.65 gazeL=0,0 gazeR=0,0", 15);
		Assert.Equal(1f, Out(26), 0.01f);
		Assert.Equal(0.75f, Out(20), 0.01f);
		Assert.Equal(0f, Out(30), 0.01f);

		Play("innerBrowRaiser=-0.18 squintL=0.65 gazeL=0,0 gazeR=0,0", 15);
		// With the eyes open again, the brow follows -0.18 halfway down to 0.25 and the squint
		// returns.
		Assert.Equal(0.25f, Out(20), 0.01f);
		Assert.Equal(1f, Out(30), 0.01f);
	}

	// brows 0.5 at the calibrated rest (with a 10% dead zone), up/down halves per side: inner L 20, inner R 21, outer L 22, outer R 23
	[Theory]
	[InlineData("outerBrowRaiserRight=-0.12", 23, 0.25f)]
	[InlineData("innerBrowRaiser=0.05", 20, 0.5f)]
	public void Brows_RaiseAndLowerEachSideAroundTheCalibratedRest(string brow, int index, float expected)
	{
		StartTracking();

		Play(brow + " gazeL=0,0 gazeR=0,0", 15);

		// The other brows must stay at 0.5. In the second row 0.05 lies inside the dead zone, so
		// all four do.
		for (int i = 20; i <= 23; i++)
		{
			Assert.Equal(i == index ? expected : 0.5f, Out(i), 0.01f);
		}
	}

	// unknown gaze (+Infinity): the eyes keep their last gaze (at the range's edge the tracker's) unless the head turns the way
	// they look, then they turn to the camera (the head faces it: 0.5)
	[Fact]
	public void UnknownGaze_KeepsTheLastGazeUnlessTheHeadTurnsThatWay()
	{
		StartTracking();
		// The yaw=10 line carries no gaze, so the gaze is unknown. The head turns away from the
		// -0.5 look, so the eyes keep it: 0 at the range's edge.
		Play(Repeat("gazeL=-0.5,0 gazeR=-0.5,0", 10) + "yaw=10", 25);
		Assert.Equal(0f, Out(32), 0.04f);
		Assert.Equal(0f, Out(34), 0.04f);

		// Now the head turns the way the eyes looked, so both go to 0.5.
		Play("yaw=-10", 25);

		Assert.Equal(0.5f, Out(32), 0.05f);
		Assert.Equal(0.5f, Out(34), 0.05f);
	}

	// the current pose becomes neutral: head angles as tracker offsets, eyelid and brow ranges start at the current values
	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void Calibration_MakesTheCurrentPoseNeutral(bool automatic)
	{
		StartTracking();
		Play("yaw=20 pitch=10 roll=-15 closeL=0.3 closeR=0.3 innerBrowRaiser=0.36 gazeL=0,0 gazeR=0,0", 15);
		// Yaw 20 over a 90 range is (45 + 20) / 90 and pitch 10 over 64 is (32 + 10) / 64. The
		// lids read 0.3/1.5 = 0.2.
		Assert.Equal(65f / 90f, Out(1), 0.01f);
		Assert.Equal(42f / 64f, Out(0), 0.01f);
		Assert.Equal(0.25f, Out(2), 0.01f);
		Assert.Equal(0.2f, Out(26), 0.01f);
		Assert.Equal(0.75f, Out(20), 0.01f);

		filter.AdjustDefaultIntervalsToCurrentPose(automatic);
		Support.Frames(15);

		ULSeeTrackerInterface tracker = App.Find<ULSeeTrackerInterface>("MainCamera");
		// Both modes store the head angles as the tracker's offsets, so the same pose now reads
		// 0.5.
		Assert.Equal(new[] { 20f, 10f, -15f }, new[] { tracker.YawOffset, tracker.PitchOffset, tracker.RollOffset });
		Assert.Equal(0.5f, Out(1), 0.01f);
		Assert.Equal(0.5f, Out(0), 0.01f);
		Assert.Equal(0.5f, Out(2), 0.01f);
		Assert.Equal(0f, Out(26), 0.01f);
		Assert.Equal(0.5f, Out(20), 0.01f);
	}

	[Fact]
	public void LostFace_ReturnsToTheNeutralPose()
	{
		StartTracking();
		Play("yaw=30 closeL=0.6 closeR=0.6 jawDrop=0.75 gazeL=0,0 gazeR=0,0", 15);
		Assert.Equal(75f / 90f, Out(1), 0.01f);
		Assert.Equal(0.4f, Out(26), 0.01f);
		// A jaw drop of 0.75 on its 0..1.5 range gives 0.5.
		Assert.Equal(0.5f, Out(13), 0.01f);

		Play("face=0", 15);

		Assert.Equal(0.5f, Out(1), 0.01f);
		Assert.Equal(0f, Out(26), 0.01f);
		Assert.Equal(0f, Out(13), 0.01f);
	}

	// jaw 13 (calibrated 0..1.5) is left to the visemes while talking; smile 9 (0.2..0.7) is dropped while kissing (kiss 0.1..0.25)
	[Theory]
	[InlineData("jawDrop=1.5 visemes=AA:1", 13, 0f)]
	[InlineData("mouthStretch=0.7", 9, 1f)]
	[InlineData("kiss=0.25 mouthStretch=0.7", 9, 0f)]
	public void Mouth_JawWaitsForVisemesAndKissCancelsSmile(string mouth, int index, float expected)
	{
		StartTracking();

		Play(mouth + " gazeL=0,0 gazeR=0,0", 20);

		// Row one: the jaw at its top, 1.5, still reads 0 while viseme AA plays. Row two: 0.7 is
		// the smile's top, 1. Row three: a kiss at its top, 0.25, drops that same smile to 0.
		Assert.Equal(expected, Out(index), 0.01f);
	}
}
