using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The app shell's jobs, driven through the start as a user does.
public class JobsShellTests : IDisposable
{
	public JobsShellTests()
	{
		// the time server answers nothing: rewards use the clock
		Support.SetEnv("UNITY_URL_MAP", "http://www.timeapi.org/utc/now=file:///nonexistent/t3-time.txt");
	}

	public void Dispose()
	{
		// Cleared so these settings do not carry into the next test.
		Support.SetEnv("UNITY_URL_MAP", null);
		Support.SetEnv("FACERIG_TRACKER_FILE", null);
	}

	static InputEventHandler.State State()
	{
		return InputEventHandler.THIS.GetCurrentState();
	}

	// First use: intro over the daily-login panel, timestamp stored; render texture at the saved resolution (1/4), feed 480x640.
	// The next start keeps the timestamp and shows no intro.
	[Fact]
	public void Start()
	{
		string folder = Support.Boot();
		Assert.True(App.Find("IntroPanel").activeSelf);
		Assert.True(App.Find("DailyLoginPanel").activeSelf);
		Assert.Equal(InputEventHandler.State.IntroScreen, State());
		string stamp = PlayerPrefs.GetString(MainScript.FIRST_USE_TIMESTAMP);
		// The stamp is Unix seconds written during boot, so it lies within the minute before now.
		Assert.InRange(long.Parse(stamp), VPUtils.UnixTimeStampUTC() - 60L, VPUtils.UnixTimeStampUTC());
		Texture target = App.Find<RawImage>("MainRenderTargetWidget").texture;
		// 360x640 is the screenshot's 720x1280 halved on each side, a quarter of the pixels.
		Assert.Equal(new Vector2(360f, 640f), new Vector2(target.width, target.height));
		Assert.Equal(480, App.Find<RawImage>("UICameraFeed").texture.width);

		UnityHost.Quit();
		// Same folder: the stored timestamp is read back, not rewritten, and the start skips the
		// intro for the login screen.
		Support.Boot(folder);
		Assert.False(App.Find("IntroPanel").activeSelf);
		Assert.Equal(InputEventHandler.State.LoginScreen, State());
		Assert.Equal(stamp, PlayerPrefs.GetString(MainScript.FIRST_USE_TIMESTAMP));
		Support.NoExceptions();
	}

	// A tap raises the frame rate, idling past FPSSwitchDelay lowers it; a window slides between its pivots over PanelAnimationTime.
	[Fact]
	public void PerFrame()
	{
		Support.StartApp();
		MainScript main = MainScript.THIS;
		Assert.Equal(main.MaxFPS, Application.targetFrameRate);
		// A short delay, so 4 frames without input count as idle.
		main.FPSSwitchDelay = 0.1f;
		Support.Frames(4);
		Assert.Equal(main.MinFPS, Application.targetFrameRate);

		App.Command("click AvatarsButton");
		float y = App.Find("CategoryMenu").transform.localPosition.y;
		// Right after the click the menu lies strictly inside the range, not yet at its -700
		// pivot, so the move is animated rather than a jump.
		Assert.InRange(y, -1499f, -701f);
		Support.Frames(10);
		Assert.Equal(-700f, App.Find("CategoryMenu").transform.localPosition.y);
		Support.NoExceptions();
	}

	// After the render-image copy has run 5 frames, the screenshot panel shows the screen-sized image (no play button).
	[Fact]
	public void Screenshot()
	{
		Support.StartApp();
		App.Command("click ScreenshotButton");
		// The copy runs 5 frames; one more shows the panel.
		Support.Frames(6);

		Assert.True(App.Find("ScreenshotPanel").activeSelf);
		Texture image = App.Find<RawImage>("PreviewImage").texture;
		Assert.Equal(new Vector2(720f, 1280f), new Vector2(image.width, image.height));
		Assert.False(App.Find("ScreenshotPanel/PlayButton").activeSelf);
		Assert.Equal(InputEventHandler.State.ScreenshotScreen, State());
		Support.NoExceptions();
	}

	// Sharing gives the daily screenshot reward (once a day), hands the pixels to the share sheet and closes the panel.
	[Fact]
	public void ShareScreenshot()
	{
		Support.StartApp();
		MainScript main = MainScript.THIS;
		// A saved time of 0 makes today's screenshot reward due.
		main.SetSavedTime(0, DailyReward.Screenshot);
		App.Command("click ScreenshotButton");
		Support.Frames(6);
		int points = main.GetLPs();

		App.Command("click SharePanel");
		Assert.Equal(points + RewardsScript.THIS.DailyScreenshotRewardValue, main.GetLPs());
		// The stored time is today's date at 02:00 in seconds since 1970, not the moment of
		// sharing.
		Assert.Equal((long)DateTime.Today.AddHours(2.0).Subtract(new DateTime(1970, 1, 1)).TotalSeconds, main.GetSavedTime(DailyReward.Screenshot));
		Assert.False(App.Find("ScreenshotPanel").activeSelf);
		Assert.Equal(InputEventHandler.State.MainScreen, State());

		// A second share on the same day adds nothing.
		App.Command("click ScreenshotButton");
		Support.Frames(6);
		App.Command("click SharePanel");
		Assert.Equal(points + RewardsScript.THIS.DailyScreenshotRewardValue, main.GetLPs());
		Support.NoExceptions();
	}

	// Recording: video canvases up, input controllers on the video widget, one frame recorded per frame;
	// stop: main canvas back, controllers removed, the video preview (play button) left on screen; play shows the recorded file.
	[Fact]
	public void Video()
	{
		Support.StartApp();
		App.Command("click VideoButton");
		Support.Frames(5);
		Assert.Equal(InputEventHandler.State.VideoScreen, State());
		Assert.False(App.Find("Canvas").activeSelf);
		Assert.True(App.Find("VideoCanvasOverlay").activeSelf);
		Assert.NotNull(App.Find("VideoRenderWidget").GetComponent<PinchZoom>());
		// FrameID is private and read by name. If it is renamed, GetField returns null and this
		// line throws. Six matches frames=6 in the recorded file.
		Assert.Equal(6, (int)typeof(MainScript).GetField("FrameID", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(MainScript.THIS));

		App.Command("click VideoButtonOn");
		Assert.True(App.Find("Canvas").activeSelf);
		Assert.False(App.Find("VideoCanvas").activeSelf);
		Assert.Null(App.Find("VideoRenderWidget").GetComponent<PinchZoom>());
		Assert.True(App.Find("ScreenshotPanel/PlayButton").activeSelf);

		// The first output line is the play call followed by the recorded file's path.
		string played = Support.Output(() => App.Command("click PlayButton"))[0];
		Assert.StartsWith("Handheld.PlayFullScreenMovie ", played);
		Assert.StartsWith("frames=6 ", File.ReadAllText(played.Substring("Handheld.PlayFullScreenMovie ".Length)));
		Support.NoExceptions();
	}

	// The calibration panel opens from the button or from the calibrate timer (on by default) once the face is lost; no face yet:
	// it says so and Calibrate is off; the tracked face sets the title and enables Calibrate; calibrating closes it and shows
	// the calibration notification.
	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void Calibrate(bool timer)
	{
		Support.StartApp();
		// No face is tracked yet, so the panel cannot calibrate.
		Assert.Equal("No face detected", App.Find<Text>("NewFaceDetected/Title").text);
		Assert.False(App.Find<Button>("NewFaceDetected/CalibrateButton").interactable);
		Support.Track("yaw=0");
		Support.Frames(2);
		if (timer)
		{
			// With the short delay, 6 frames without a face open the panel. The face comes back
			// before the check.
			MainScript.THIS.CalibrateActivationDelay = 0.1f;
			Support.Track("face=0");
			Support.Frames(6);
			Support.Track("yaw=0");
		}
		else
			App.Command("click BottomSurface/CalibrateButton");
		Support.Frames(2);

		Assert.True(App.Find("CalibratePreviewPanel").activeSelf);
		Assert.Equal(InputEventHandler.State.Calibrate, State());
		Assert.Equal("Face detected", App.Find<Text>("NewFaceDetected/Title").text);

		App.Command("click NewFaceDetected/CalibrateButton");
		Support.Frames(20);
		Assert.False(App.Find("CalibratePreviewPanel").activeSelf);
		Assert.Equal(InputEventHandler.State.MainScreen, State());
		Assert.Equal("Calibration done", App.Find<Text>("NotificationText").text);
		Support.NoExceptions();
	}

	// The options window opens on the options tab with localised labels, switches to the about tab, and closes with Back.
	[Fact]
	public void Options()
	{
		Support.StartApp();
		App.Command("click OptionsButton");
		Support.Frames(10);
		Assert.Equal(InputEventHandler.State.SettingsScreen, State());
		Assert.True(App.Find("OptionsStrip").activeInHierarchy);
		Assert.Equal("Left-handed", App.Find<Text>("LeftHandedOption/Label").text);

		App.Command("click AboutTab");
		Assert.True(App.Find("AboutStrip").activeInHierarchy);
		Assert.False(App.Find("OptionsStrip").activeSelf);

		App.Command("click BackButton");
		Support.Frames(10);
		Assert.False(App.Find("OptionsWindow").activeSelf);
		Assert.Equal(InputEventHandler.State.MainScreen, State());
		Support.NoExceptions();
	}

	// The facing button flips the camera and rebuilds the feed with the facing's uv; a second press within the cooldown is ignored.
	[Fact]
	public void CameraFacing()
	{
		Support.StartApp();
		MainScript main = MainScript.THIS;
		bool front = main.IsCameraFacingFront();
		GameObject videoFeed = main.UICameraFeed2;

		// The second click falls inside the cooldown, so the facing flips only once.
		App.Command("click ChangeCameraFacing");
		App.Command("click ChangeCameraFacing");
		Assert.Equal(!front, main.IsCameraFacingFront());
		Assert.Equal(front ? MainScript.BackFacingUV : MainScript.FrontFacingUV, App.Find<RawImage>("UICameraFeed").uvRect);
		// The second camera feed is built anew, not reused.
		Assert.NotSame(videoFeed, main.UICameraFeed2);

		// With the shorter cooldown, 3 frames are enough for the next click to flip it back.
		main.ChangeCameraFacingButtonDelay = 0.05f;
		Support.Frames(3);
		App.Command("click ChangeCameraFacing");
		Assert.Equal(front, main.IsCameraFacingFront());
		Assert.Equal(front ? MainScript.FrontFacingUV : MainScript.BackFacingUV, App.Find<RawImage>("UICameraFeed").uvRect);
		Support.NoExceptions();
	}

	// The loyalty reward's notification shows; the calibration notification waits in the queue until the popup's animation ends.
	[Fact]
	public void Notifications()
	{
		// A saved login time of 0 makes the loyalty reward due at this start.
		Support.setTimeString("0", (int)DailyReward.Login);
		Support.Boot();
		// Short fill, fade and show times let the whole sequence run in a few frames.
		RewardsScript.THIS.fillTime = 0.001f;
		GenericAnimController popup = App.Find<GenericAnimController>("NotificationPopup");
		popup.FadeTime = 0.02f;
		popup.NotificationShowTime = 0.1f;
		Text text = App.Find<Text>("NotificationText");
		App.Command("click HideDailyLogin");
		App.Command("tap");
		Assert.Equal("Daily reward: 10 CREDS", text.text);

		App.Command("click BottomSurface/CalibrateButton");
		App.Command("click CalibrateFaceMask");
		// The calibration notification waits while the reward's popup is still up.
		Assert.Equal("Daily reward: 10 CREDS", text.text);
		Support.Frames(3);
		Assert.Equal("Calibration done", text.text);
		Assert.True(popup.gameObject.activeSelf);
		Support.NoExceptions();
	}

	// The language list opens from the options; choosing a language saves it, rebuilds the texts and closes the list.
	[Fact]
	public void Localisation()
	{
		Support.StartApp();
		Text optionsTab = App.Find<Text>("OptionsTab/Text");
		// The stale text proves the language choice rewrites labels already on screen.
		optionsTab.text = "stale";
		App.Command("click OptionsButton");
		App.Command("click LanguageButton");
		Assert.True(App.Find("LanguageListPanel").activeSelf);
		Assert.Equal(InputEventHandler.State.LanguageSelectScreen, State());

		App.Command("click LanguageListPanel/EN");
		Assert.Equal("EN", PlayerPrefs.GetString(LocalizationManager.USER_LANGUAGE_PLAYER_PREF));
		Assert.Equal("Options", optionsTab.text);
		Assert.False(App.Find("LanguageListPanel").activeSelf);
		Assert.Equal(InputEventHandler.State.SettingsScreen, State());

		App.Command("click LanguageButton");
		App.Command("click LanguageListPanel/FR");
		Assert.Equal("FR", PlayerPrefs.GetString(LocalizationManager.USER_LANGUAGE_PLAYER_PREF));
		Assert.Equal("Résolution HD", App.Find<Text>("HDOption/Label").text);
		Assert.Equal("À propos", App.Find<Text>("AboutTab/Text").text);
		Support.NoExceptions();
	}
}
