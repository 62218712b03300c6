using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The avatar, background and shop jobs, driven through the start as a user does.
public class JobsAvatarShopTests : IDisposable
{
	public JobsAvatarShopTests()
	{
		Support.SetEnv("UNITY_URL_MAP", "http://www.timeapi.org/utc/now=file:///nonexistent/t3-time.txt");
	}

	public void Dispose()
	{
		// Resetting the variables and the bought flag keeps them out of the next test's start.
		Support.SetEnv("UNITY_URL_MAP", null);
		Support.SetEnv("FACERIG_DLC_FILE", null);
		Support.FaceRigTest_SetDlcBought("custom_live2d_and", 0);
	}

	static InputEventHandler.State State()
	{
		return InputEventHandler.THIS.GetCurrentState();
	}

	// Menus built from the list files (locked items named unavailable_ with their state image on); the avatars button opens the
	// current avatar's category, a category button switches menus, the back key closes them; scroll arrows only where items don't fit.
	[Fact]
	public void Menus()
	{
		void Arrows(string menu, bool left, bool right)
		{
			Assert.Equal((left, right), (App.Find(menu + "/LeftArrow").activeSelf, App.Find(menu + "/RightArrow").activeSelf));
		}

		string folder = Support.StartApp();
		// Items come in menu order; locked ones carry the unavailable_ prefix.
		Assert.Equal(new[] { "avatar01", "avatar02" }, Support.Items("AvatarsWindow"));
		Assert.Equal(new[] { "avatarmask01" }, Support.Items("FacemasksWindow"));
		Assert.Equal(new[] { "avatarlive2d01", "unavailable_custom_live2d" }, Support.Items("Live2DWindow"));
		Assert.Equal(new[] { "bg_2d_01", "bg_3d_01" }, Support.Items("BackgroundsWindow"));
		Assert.Equal(new[] { "avatar01" }, Support.Items("RecentWindow"));
		Assert.True(App.Find("unavailable_custom_live2d/StateImage").activeSelf);
		Assert.False(App.Find("AvatarsWindow/avatar02/StateImage").activeSelf);

		App.Command("click AvatarsButton");
		Assert.Equal(InputEventHandler.State.AvatarsSelect, State());
		// Two avatars fit, so neither arrow shows.
		Arrows("AvatarsMenu", false, false);
		App.Command("click CategoryContent/Live2D");
		Support.Frames(10);
		Assert.Equal(InputEventHandler.State.Live2DSelect, State());
		Assert.True(App.Find("Live2DMenu").activeSelf);
		Assert.False(App.Find("AvatarsMenu").activeSelf);

		App.Command("key Escape");
		Support.Frames(10);
		Assert.Equal(InputEventHandler.State.MainScreen, State());
		Assert.False(App.Find("CategoryMenu").activeSelf);
		Assert.False(App.Find("Live2DMenu").activeSelf);

		// eight Live2D items overflow the strip: right arrow, at its end the left one; again so after a fullscreen round trip
		Support.FaceRigTest_SetDlcBought("custom_live2d_and", 1);
		// avatarlive2d0 to avatarlive2d5, plus avatarlive2d01 and the custom_live2d add button,
		// make the eight items.
		for (int i = 0; i < 6; i++)
			Directory.CreateDirectory(Path.Combine(folder, "Live2D", "avatarlive2d" + i));
		// Restarting on the same data folder builds the menu again with the new folders and the
		// bought pack.
		UnityHost.Quit();
		Support.Boot(folder);
		App.Command("click AvatarsButton");
		App.Command("click CategoryContent/Live2D");
		Arrows("Live2DMenu", false, true);
		// Scrolled to the end, only the left arrow shows.
		App.Find<ScrollRect>("Live2DWindow").horizontalNormalizedPosition = 1f;
		Support.Frames(1);
		Arrows("Live2DMenu", true, false);
		App.Command("click Live2DMenu/OpenFullscreenMenu");
		Support.Frames(30);
		App.Command("click Live2DMenu/OpenFullscreenMenu");
		Support.Frames(30);
		// Back from fullscreen, the strip shows only the right arrow, as at its start.
		Arrows("Live2DMenu", false, true);
		Support.NoExceptions();
	}

	// A menu item loads its avatar (scene avatar; Live2D avatar from a Resources bundle): model under AvatarRoot, camera at
	// ArtistCamera, the InputFilter driving the matching component, recent list and load count saved; restored at the next start.
	[Theory]
	[InlineData(null, "AvatarsWindow/avatar02", "avatar02", "avatar02", typeof(Avatar3D))]
	[InlineData("Live2D", "Live2DWindow/avatarlive2d01", "avatarlive2d01", "Live2DAvatar", typeof(Avatar2D))]
	public void LoadAvatar(string category, string item, string avatar, string model, Type component)
	{
		string folder = Support.StartApp();
		App.Command("click AvatarsButton");
		if (category != null)
			App.Command("click CategoryContent/" + category);
		Support.Frames(10);
		App.Command("click " + item);
		Support.Frames(4);

		Assert.Equal(model, App.Find("AvatarRoot").transform.GetChild(0).name);
		Assert.Equal(App.Find("ArtistCamera").transform.position, App.Find("MainCamera").transform.position);
		Assert.IsType(component, App.Find<InputFilter>("InputFilter").currentAvatar);
		Assert.Equal(1, PlayerPrefs.GetInt(BaseAvatarManager.ASSET_LOADED_COUNTER_PREFIX + avatar));
		// Newest first, each name followed by a space: the clicked avatar comes before avatar01,
		// which the start loaded.
		Assert.Equal(avatar + " avatar01 ", PlayerPrefs.GetString(BaseAvatarManager.RECENTLY_LOADED_ASSETS));

		UnityHost.Quit();
		// Booting the same data folder is what makes the next start restore the saved choice.
		Support.Boot(folder);
		Assert.Equal(avatar, BaseAvatarManager.THIS.GetCurrentAvatar().GetName());
		Assert.Equal(model, App.Find("AvatarRoot").transform.GetChild(0).name);
		Support.NoExceptions();
	}

	// The default 2D background is fitted to the render texture (360x640, 64x32 texture: scale 1 - 920/360 / (1 + 920/360));
	// choosing the 3D one replaces it under BackgroundRoot as a cubemap background; the choice is restored at the next start.
	[Fact]
	public void LoadBackground()
	{
		string folder = Support.StartApp();
		Material plane = App.Find<MeshRenderer>("BackgroundRoot/bg_2d_01").material;
		Assert.Equal(new Vector4(360f, 640f, 0f, 0f), plane.GetVector("_Resolution"));
		// 920/360 over 1 + 920/360 equals 920/1280 = 0.71875, so the scale is 0.28125, checked to
		// 5 decimals.
		Assert.Equal(0.28125f, plane.GetVector("_Scale").x, 5);

		App.Command("click AvatarsButton");
		App.Command("click CategoryContent/Backgrounds");
		Support.Frames(10);
		App.Command("click BackgroundsWindow/bg_3d_01");
		Support.Frames(3);
		// The 2D plane is gone. Only the 3D background and its AmbientLight remain, in this order.
		Assert.Equal(new[] { "bg_3d_01", "AmbientLight" }, App.Find("BackgroundRoot").transform.Cast<Transform>().Select(t => t.name).ToArray());
		Assert.Equal(BaseAvatarManager.eBackgroundType.BT_3D, BaseAvatarManager.THIS.GetCurrentBackground().Type);

		UnityHost.Quit();
		Support.Boot(folder);
		Assert.Equal("bg_3d_01", BaseAvatarManager.THIS.GetCurrentBackground().GetName());
		Assert.NotNull(App.Find("BackgroundRoot/bg_3d_01"));
		Support.NoExceptions();
	}

	// A custom Live2D avatar (behind the custom Live2D pack) loads from the Live2D folder; DeleteAvatar asks, Yes removes its
	// folder, reloads the previous avatar and rebuilds the Live2D menu without it.
	[Fact]
	public void DeleteCustomAvatar()
	{
		Support.FaceRigTest_SetDlcBought("custom_live2d_and", 1);
		string folder = Support.NewDataFolder();
		string koi = Path.Combine(folder, "Live2D", "avatarlive2dkoi");
		Directory.CreateDirectory(koi);
		File.WriteAllText(Path.Combine(koi, "koi.model"), "model");
		Support.StartApp(folder);
		App.Command("click AvatarsButton");
		App.Command("click CategoryContent/Live2D");
		Support.Frames(10);
		App.Command("click Live2DWindow/avatarlive2dkoi");
		Support.Frames(4);

		App.Command("click DeleteAvatar");
		Assert.Equal("Delete Koi from this device?", App.Find<Text>("DeleteAssetPopup/Description").text);
		App.Command("click DeleteAssetPopup/YesButton");
		Support.Frames(6);
		Assert.False(Directory.Exists(koi));
		// avatar01 is the avatar the start loaded, before koi.
		Assert.Equal("avatar01", BaseAvatarManager.THIS.GetCurrentAvatar().GetName());
		// With the pack bought, the add button is listed as custom_live2d, without the
		// unavailable_ prefix.
		Assert.Equal(new[] { "avatarlive2d01", "custom_live2d" }, Support.Items("Live2DWindow"));
		Assert.False(App.Find("DeleteAssetPopup").activeSelf);
		Support.NoExceptions();
	}

	// The shop opens full screen (interface: back only) with the points and the catalogue's avatars; an item opens its preview,
	// Back closes the preview, then the shop.
	[Fact]
	public void Shop()
	{
		string folder = Support.NewDataFolder();
		string catalogue = Path.Combine(folder, "catalogue.txt");
		File.WriteAllLines(catalogue, new[] { ShopTests.Item("avatar01_and", 120), ShopTests.Item("lp_small", 0, 500) });
		Support.SetEnv("FACERIG_DLC_FILE", catalogue);
		Support.StartApp(folder);
		// The points are set after the start, so the header shows 345 whatever the login rewards
		// gave.
		MainScript.THIS.SetLPs(345);

		App.Command("click ShopButton");
		Support.Frames(10);
		Assert.Equal(InputEventHandler.State.DlcShopMain, State());
		Assert.Equal("You have 345 CREDS", App.Find<Text>("LoyaltyPointsText").text);
		Assert.False(App.Find("ShopButton").activeSelf);

		App.Command("click FacerigAvatarList/avatar01");
		Assert.True(App.Find("PreviewPanel").activeSelf);
		Assert.Equal("Panda", App.Find<Text>("PreviewPanel/Title").text);
		Assert.Equal("Unlock for 120 CREDS\n", App.Find<Text>("UnlockButtonText").text);

		// The first Back only closes the preview; the second closes the shop and returns to the
		// main screen.
		App.Command("click BackButton");
		Assert.False(App.Find("PreviewPanel").activeSelf);
		App.Command("click BackButton");
		Support.Frames(10);
		Assert.False(App.Find("DlcWindow").activeSelf);
		Assert.Equal(InputEventHandler.State.MainScreen, State());
		Support.NoExceptions();
	}
}
