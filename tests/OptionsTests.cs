/*
 * Drives the options panel through App commands: one click on each option's toggle must flip it,
 * save the new value to PlayerPrefs and apply it live to MainScript, the avatar, the preview image
 * and the interface. The test then restarts on the same data folder and checks that every option
 * is loaded back. The folder returned by the first Boot has to go to the second Boot, because the
 * second start has nothing else to carry the saved state. The panel gets frames after opening
 * before any click reaches a toggle.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class OptionsTests
{
	/// <summary>
	/// The order of the clicks. Each name plus "/Toggle" is the clickable child, and Check reads
	/// the CheckBox on the name itself.
	/// </summary>
	static readonly string[] Options = { "HDOption", "RetargetingOption", "CalibrateUIOption", "PreviewCropOption", "LeftHandedOption", "WifiDownloadOption", "AutoSaveMediaOption" };

	static CheckBox Check(string name)
	{
		return App.Find<CheckBox>(name);
	}

	// A click flips the option, applies it through MainScript and saves it to PlayerPrefs; the next start loads it back.
	[Fact]
	public void CheckBoxesApplySaveAndLoadAtNextStart()
	{
		// This folder is kept for the restart further down.
		string folder = Support.Boot();
		// Defaults before any click: HD is on, Wi-Fi download is saved as "false" and calibrate UI
		// as "true".
		Assert.True(Check("HDOption").IsOn);
		Assert.Equal("false", PlayerPrefs.GetString(CheckBox.WIFI_DOWNLOAD));
		Assert.Equal("true", PlayerPrefs.GetString(CheckBox.CALIBRATE_UI));
		App.Command("click OptionsButton");
		// The test waits twelve frames after opening the panel before it clicks.
		Support.Frames(12);
		foreach (string option in Options)
			App.Command("click " + option + "/Toggle");

		// Turning HD off maps to RS_1_16TH, both in the saved int and in MainScript.
		Assert.False(Check("HDOption").IsOn);
		Assert.Equal((int)MainScript.eResolutionState.RS_1_16TH, PlayerPrefs.GetInt(CheckBox.RESOLUTION_STATE));
		Assert.Equal(MainScript.eResolutionState.RS_1_16TH, MainScript.THIS.ResolutionState);
		Assert.Equal("true", PlayerPrefs.GetString(CheckBox.RETARGETING));
		Assert.True(App.Find<Avatar3D>("InputFilter").m_bRetargetingEnabled);
		Assert.Equal("false", PlayerPrefs.GetString(CheckBox.CALIBRATE_UI));
		Assert.False(MainScript.THIS.UseCalibrateUI);
		Assert.Equal("true", PlayerPrefs.GetString(CheckBox.PREVIEW_CROP));
		// With preview crop on, the preview's fitter uses a 0.75 aspect ratio.
		Assert.Equal(0.75f, App.Find<AspectRatioFitter>("PreviewImage").aspectRatio);
		Assert.Equal("true", PlayerPrefs.GetString(CheckBox.LEFT_HANDED));
		// Left-handed mode mirrors the interface through a negative x scale.
		Assert.True(App.Find("Interface_FaceRig").transform.localScale.x < 0f);
		Assert.Equal("true", PlayerPrefs.GetString(CheckBox.WIFI_DOWNLOAD));
		Assert.Equal("true", PlayerPrefs.GetString(CheckBox.AUTO_SAVE_MEDIA));

		// The resolution is set to RS_FULL behind the checkbox. A click then leaves the box off
		// and saves RS_1_16TH again.
		MainScript.THIS.ResolutionState = MainScript.eResolutionState.RS_FULL;
		App.Command("click HDOption/Toggle");
		Assert.False(Check("HDOption").IsOn);
		Assert.Equal((int)MainScript.eResolutionState.RS_1_16TH, PlayerPrefs.GetInt(CheckBox.RESOLUTION_STATE));

		// Boot resets the app statics, so after Quit only what was saved carries over.
		UnityHost.Quit();
		Support.Boot(folder);
		Assert.False(Check("HDOption").IsOn);
		Assert.Equal(MainScript.eResolutionState.RS_1_16TH, MainScript.THIS.ResolutionState);
		Assert.True(Check("RetargetingOption").IsOn);
		Assert.False(Check("CalibrateUIOption").IsOn);
		Assert.False(MainScript.THIS.UseCalibrateUI);
		Assert.True(Check("PreviewCropOption").IsOn);
		Assert.Equal(0.75f, App.Find<AspectRatioFitter>("PreviewImage").aspectRatio);
		Assert.True(Check("LeftHandedOption").IsOn);
		Assert.True(App.Find("Interface_FaceRig").transform.localScale.x < 0f);
		Assert.True(Check("WifiDownloadOption").IsOn);
		Assert.True(Check("AutoSaveMediaOption").IsOn);

		// After the reload, one click turns HD on again and picks RS_1_4TH, not RS_FULL.
		App.Command("click OptionsButton");
		Support.Frames(12);
		App.Command("click HDOption/Toggle");
		Assert.True(Check("HDOption").IsOn);
		Assert.Equal(MainScript.eResolutionState.RS_1_4TH, MainScript.THIS.ResolutionState);
		Support.NoExceptions();
	}
}
