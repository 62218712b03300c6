using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The shop, rewards, promotions and ads jobs, driven through the start as a user does.
public class JobsShopRewardsTests : IDisposable
{
	const string TimeUrl = "http://www.timeapi.org/utc/now";
	/// <summary>
	/// A field initializer: each test runs on a new instance, so each gets its own data folder, and
	/// the constructor can write into it.
	/// </summary>
	string folder = Support.NewDataFolder();

	// The store's catalogue: the custom Live2D pack and one avatar.
	public JobsShopRewardsTests()
	{
		Support.SetEnv("UNITY_URL_MAP", TimeUrl + "=file:///nonexistent/t4-time.txt");
		string file = Path.Combine(folder, "catalogue.txt");
		File.WriteAllLines(file, new[] { ShopTests.Item("custom_live2d_and", 200), ShopTests.Item("avatar05_and") });
		Support.SetEnv("FACERIG_DLC_FILE", file);
	}

	public void Dispose()
	{
		Support.SetEnv("UNITY_URL_MAP", null);
		Support.SetEnv("FACERIG_DLC_FILE", null);
		Support.SetEnv("FACERIG_SAVEGAME_FILE", null);
		Support.FaceRigTest_SetDlcBought("custom_live2d_and", 0);
	}

	static void OpenLive2DMenu()
	{
		App.Command("click AvatarsButton");
		App.Command("click CategoryContent/Live2D");
		Support.Frames(10);
	}

	// The locked custom-Live2D menu item opens the shop on its preview; buying it with money or unlocking it with CREDS fails
	// (the store answers unpaid): nothing is owned and the menu item stays locked.
	[Fact]
	public void UnavailableItemRedirectsToItsPreviewAndBuyingFails()
	{
		Support.StartApp(folder);
		OpenLive2DMenu();
		App.Command("click unavailable_custom_live2d");
		Support.Frames(12);
		Assert.Equal(InputEventHandler.State.DlcShopPreview, InputEventHandler.THIS.GetCurrentState());
		Assert.True(App.Find("DlcWindow").activeSelf);
		Assert.Equal("Custom Live2D avatars", App.Find<Text>("PreviewPanel/Title").text);

		App.Command("click PreviewPanel/BuyButton");
		Support.Frames(10);
		// 1000 CREDS cover the pack's 200, so the unlock fails only because the store answers
		// unpaid.
		MainScript.THIS.SetLPs(1000);
		App.Command("click PreviewPanel/UnlockButton");
		App.Command("click PopupPanel/YesButton");
		Support.Frames(10);
		// The preview still shows the pack's icon after both failed attempts.
		Assert.Equal("ico_custom_live2d", App.Find<Image>("PreviewAvatarPanel").sprite.name);
		Assert.False(InAppPurchasesManager.IsDlcOwned("custom_live2d_and"));
		Assert.False(InAppPurchasesManager.THIS.AreCustomLive2DAvailable());
		Assert.Equal(new[] { "avatarlive2d01", "unavailable_custom_live2d" }, Support.Items("Live2DWindow"));
		Support.NoExceptions();
	}

	// Owned custom Live2D: the menu's add button opens the download panel; a file:// zip is unzipped into the Live2D folder,
	// the menu gets the avatar, a notification tells; choosing it loads the model from the Live2D folder.
	[Fact]
	public void CustomLive2DImportAndLoad()
	{
		Support.FaceRigTest_SetDlcBought("custom_live2d_and", 1);
		Support.StartApp(folder);
		string zip = Path.Combine(folder, "koi.zip");
		ShopTests.WriteZip(zip, "koi.model", "koi.png");
		OpenLive2DMenu();
		App.Command("click Live2DWindow/custom_live2d");
		Assert.True(App.Find("DownloadCustomLive2DPanel").activeSelf);
		App.Command("type UrlInput " + new Uri(zip).AbsoluteUri);
		App.Command("click DownloadButton");
		Text status = App.Find<Text>("ZipTaskStatus");
		// Polls up to 200 frames, 5 ms apart. If Done never shows, the menu check below fails.
		for (int i = 0; i < 200 && status.text != "Done"; i++)
		{
			System.Threading.Thread.Sleep(5);
			Support.Frames(1);
		}
		Assert.Equal(new[] { "avatarlive2d01", "avatarlive2dkoi", "custom_live2d" }, Support.Items("Live2DWindow"));
		Assert.Equal("Custom Live2D Avatar downloaded", App.Find<Text>("NotificationText").text);

		InAppPurchasesManager.THIS.OnDownloadCustomLive2DAvatar();
		App.Command("click Live2DWindow/avatarlive2dkoi");
		Support.Frames(4);
		// GetFullPath brings the model's path to the same absolute form as the expected one.
		Assert.Equal(Path.Combine(BaseAvatarManager.THIS.Live2DAssetsPath, "avatarlive2dkoi", "koi.model"), Path.GetFullPath(App.Find<LAppModelProxy>("AvatarRoot").path));
		Support.NoExceptions();
	}

	// First login of a new savegame file: first-time bonus 150 and day 1 gives 10; hiding the panel gives nothing more and
	// starts the loyalty bar, which after its fill time gives DailyLoginRewardValue once. A start a day later, reading the
	// file this one wrote: day 2 gives 15, no first-time bonus again.
	[Fact]
	public void FirstLoginThenLoyaltyBarOnceThenDay2()
	{
		string save = Path.Combine(folder, "savegame.txt");
		Support.SetEnv("FACERIG_SAVEGAME_FILE", save);
		Support.Boot(folder);
		Assert.Equal("Day 1: collect 10 CREDS", App.Find<Text>("DayInfoText").text);
		// A first-time bonus of 150 plus 10 for day 1.
		Assert.Equal(160, MainScript.THIS.GetLPs());

		RewardsScript.THIS.fillTime = 1f;
		App.Command("click HideDailyLogin");
		// Hiding the panel gives nothing: still 160.
		Assert.Equal(160, MainScript.THIS.GetLPs());
		Assert.True(App.Find("LoyaltyBarPanel").activeSelf);
		Support.Frames(30);
		Assert.False(App.Find("LoyaltyBarPanel").activeSelf);
		Support.Frames(30);
		// The bar's reward is 170 - 160 = 10, given once across the 60 frames.
		Assert.Equal(170, MainScript.THIS.GetLPs());

		string time = Path.Combine(folder, "time.txt");
		// Tomorrow at noon local time, sent as UTC, is what the time server answers at the second
		// start.
		File.WriteAllText(time, DateTime.Today.AddDays(1).AddHours(12).ToUniversalTime().ToString("s") + "Z");
		Support.SetEnv("UNITY_URL_MAP", TimeUrl + "=" + new Uri(time).AbsoluteUri);
		// A copy, so the second start reads what the first wrote.
		File.Copy(save, save + ".next");
		Support.SetEnv("FACERIG_SAVEGAME_FILE", save + ".next");
		Support.Boot(folder);
		Assert.Equal("Day 2: collect 15 CREDS", App.Find<Text>("DayInfoText").text);
		// 170 + 15 = 185, with no second 150.
		Assert.Equal(185, MainScript.THIS.GetLPs());
		Support.NoExceptions();
	}

	// The promo server (PromoURL mapped to a local file) badges the promoted pack in the shop and schedules the generic promo
	// notifications: 6, every 14 days from the first multiple of 14 days after the month's start, alternating the 2 messages.
	[Fact]
	public void PromoBadgesPackAndSchedulesNotifications()
	{
		string promo = Path.Combine(folder, "promo.txt");
		File.WriteAllText(promo, "{\"productId\":\"custom_live2d\",\"loyaltyDiscount\":-50,\"moneyDiscount\":0,\"startDate\":\"2000-01-01\",\"endDate\":\"2099-12-31\"}\n");
		Support.SetEnv("UNITY_URL_MAP", TimeUrl + "=file:///nonexistent/t4-time.txt;https://promo.example/fb/js/promo.php=" + new Uri(promo).AbsoluteUri);
		string[] scheduled = Support.Output(() => Support.StartApp(folder)).Where(l => l.Contains("PushNotificationManager.AddLocalNotification")).ToArray();
		DateTime start = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
		// n points to the first multiple of 14 days after now. On the 20th, 19.x days / 14 gives
		// 1, so n = 2. The first date is then the 1st plus 28 days and the sixth the 1st plus 98.
		int n = (int)((DateTime.Now - start).TotalDays / 14) + 1;
		// The last 20 characters are the yyyy-MM-dd HH:mm:ss stamp and its closing parenthesis.
		Assert.Equal(Enumerable.Range(n, 6).Select(k => start.AddDays(14 * k).ToString("yyyy-MM-dd HH:mm:ss") + ")"), scheduled.Select(l => l.Trim().Substring(l.Trim().Length - 20)));
		// The third ", " field is the message; the two messages alternate.
		Assert.Equal(2, scheduled.Select(l => l.Split(", ")[2]).Distinct().Count());

		App.Command("click ShopButton");
		Support.Frames(12);
		Assert.True(App.Find("PackContentWindow/custom_live2d_and/PackPromoState").activeSelf);
		Support.NoExceptions();
	}

	// Banner shown (150 of 1920 px): ObjectsToMove go up 2560 * 150 / 1920 = 200, ObjectsToScale start above the banner;
	// ToggleAds(false) puts them back.
	[Fact]
	public void AdsMoveTheUiForTheBanner()
	{
		Support.StartApp(folder);
		RectTransform bottom = (RectTransform)App.Find("BottomSurface").transform;
		RectTransform widget = (RectTransform)App.Find("MainRenderTargetWidget").transform;
		Support.Frames(16);
		// 2560 * 150 / 1920 = 200.
		Assert.Equal(new Vector2(0f, 200f), bottom.anchoredPosition);
		// 150/1920 = 0.078125; the pivot drops by half of that, to 0.4609375.
		Assert.Equal(new Vector2(0f, 150f / 1920f), widget.anchorMin);
		Assert.Equal(new Vector2(0.5f, 0.5f - 0.5f * 150f / 1920f), widget.pivot);

		AdsUI.THIS.ToggleAds(false);
		Assert.Equal(Vector2.zero, bottom.anchoredPosition);
		Assert.Equal(Vector2.zero, widget.anchorMin);
		Support.NoExceptions();
	}
}
