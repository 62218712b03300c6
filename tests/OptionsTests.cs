using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class OptionsTests
{
	static readonly string[] Options = { "HDOption", "RetargetingOption", "CalibrateUIOption", "PreviewCropOption", "LeftHandedOption", "WifiDownloadOption", "AutoSaveMediaOption" };

	static CheckBox Check(string name)
	{
		return App.Find<CheckBox>(name);
	}

	// A click flips the option, applies it through MainScript and saves it to PlayerPrefs; the next start loads it back.
	[Fact]
	public void CheckBoxesApplySaveAndLoadAtNextStart()
	{
		string folder = Support.Boot();
		Assert.True(Check("HDOption").IsOn);
		Assert.Equal("false", PlayerPrefs.GetString(CheckBox.WIFI_DOWNLOAD));
		Assert.Equal("true", PlayerPrefs.GetString(CheckBox.CALIBRATE_UI));
		App.Command("click OptionsButton");
		Support.Frames(12);
		foreach (string option in Options)
			App.Command("click " + option + "/Toggle");

		Assert.False(Check("HDOption").IsOn);
		Assert.Equal((int)MainScript.eResolutionState.RS_1_16TH, PlayerPrefs.GetInt(CheckBox.RESOLUTION_STATE));
		Assert.Equal(MainScript.eResolutionState.RS_1_16TH, MainScript.THIS.ResolutionState);
		Assert.Equal("true", PlayerPrefs.GetString(CheckBox.RETARGETING));
		Assert.True(App.Find<Avatar3D>("InputFilter").m_bRetargetingEnabled);
		Assert.Equal("false", PlayerPrefs.GetString(CheckBox.CALIBRATE_UI));
		Assert.False(MainScript.THIS.UseCalibrateUI);
		Assert.Equal("true", PlayerPrefs.GetString(CheckBox.PREVIEW_CROP));
		Assert.Equal(0.75f, App.Find<AspectRatioFitter>("PreviewImage").aspectRatio);
		Assert.Equal("true", PlayerPrefs.GetString(CheckBox.LEFT_HANDED));
		Assert.True(App.Find("Interface_FaceRig").transform.localScale.x < 0f);
		Assert.Equal("true", PlayerPrefs.GetString(CheckBox.WIFI_DOWNLOAD));
		Assert.Equal("true", PlayerPrefs.GetString(CheckBox.AUTO_SAVE_MEDIA));

		MainScript.THIS.ResolutionState = MainScript.eResolutionState.RS_FULL;
		App.Command("click HDOption/Toggle");
		Assert.False(Check("HDOption").IsOn);
		Assert.Equal((int)MainScript.eResolutionState.RS_1_16TH, PlayerPrefs.GetInt(CheckBox.RESOLUTION_STATE));

		UnityHost.Quit();
		Support.Boot(folder);
		Assert.False(Check("HDOption").IsOn);
		Assert.Equal(MainScript.eResolutionState.RS_1_16TH, MainScript.THIS.ResolutionState);
		Assert.False(Check("CalibrateUIOption").IsOn);
		Assert.False(MainScript.THIS.UseCalibrateUI);
		Assert.True(Check("PreviewCropOption").IsOn);
		Assert.Equal(0.75f, App.Find<AspectRatioFitter>("PreviewImage").aspectRatio);
		Assert.True(Check("LeftHandedOption").IsOn);
		Assert.True(App.Find("Interface_FaceRig").transform.localScale.x < 0f);
		Assert.True(Check("WifiDownloadOption").IsOn);
		Assert.True(Check("AutoSaveMediaOption").IsOn);

		App.Command("click OptionsButton");
		Support.Frames(12);
		App.Command("click HDOption/Toggle");
		Assert.True(Check("HDOption").IsOn);
		Assert.Equal(MainScript.eResolutionState.RS_1_4TH, MainScript.THIS.ResolutionState);
		Support.NoExceptions();
	}

	// Side arrows: shown only for a horizontal scroll, and only toward the side that can still scroll.
	[Fact]
	public void ScrollArrowsFollowTheScrollEnds()
	{
		Support.Boot();
		ScrollRect scroll = App.Find<ScrollRect>("AvatarsWindow");
		ScrollRectController controller = scroll.GetComponent<ScrollRectController>();
		GameObject left = App.Find("AvatarsMenu/LeftArrow"), right = App.Find("AvatarsMenu/RightArrow");
		GameObject[] extra = new GameObject[10];
		for (int i = 0; i < extra.Length; i++)
		{
			extra[i] = new GameObject("extra" + i);
			extra[i].AddComponent<RectTransform>();
			extra[i].transform.SetParent(scroll.content, false);
		}

		controller.EnableIndicators(false);
		Assert.False(left.activeSelf || right.activeSelf);
		controller.EnableIndicators(true);
		Assert.True(left.activeSelf && right.activeSelf);

		scroll.horizontalNormalizedPosition = 0f;
		controller.UpdateIndicators();
		Assert.False(left.activeSelf);
		Assert.True(right.activeSelf);
		scroll.horizontalNormalizedPosition = 1f;
		controller.UpdateIndicators();
		Assert.True(left.activeSelf);
		Assert.False(right.activeSelf);
		scroll.horizontalNormalizedPosition = 0.5f;
		controller.UpdateIndicators();
		Assert.True(left.activeSelf && right.activeSelf);

		foreach (GameObject go in extra)
			Object.DestroyImmediate(go);
		Canvas.ForceUpdateCanvases();
		controller.UpdateIndicators();
		Assert.False(left.activeSelf || right.activeSelf);

		scroll.horizontal = false;
		controller.EnableIndicators(true);
		Assert.False(left.activeSelf || right.activeSelf);
	}
}
