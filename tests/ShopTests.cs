using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ShopTests : IDisposable
{
	string folder = Support.NewDataFolder();

	public void Dispose()
	{
		Support.SetEnv("FACERIG_DLC_FILE", null);
		Support.FaceRigTest_SetDlcBought("custom_live2d_and", 0);
		MainScript.RunWithoutCpp = false;
		MainScript.ServerVersion = 0;
	}

	// One store catalogue line as InAppPurchasesManager.DLCItem reads it.
	internal static string Item(string id, int loyaltyPrice = 100, int rewardPoints = 0, string unlocked = "")
	{
		return "{\"productId\":\"" + id + "\",\"type\":\"inapp\",\"price\":\"$1.99\",\"price_amount_micros\":1990000,\"price_currency_code\":\"USD\","
			+ "\"title\":\"" + id + " (FaceRig)\",\"description\":\"d\",\"ownership\":\"notOwned\",\"loyaltyPrice\":" + loyaltyPrice
			+ ",\"soldWithCash\":\"y\",\"soldWithLP\":\"y\",\"downloadable\":\"y\",\"rewardPoints\":" + rewardPoints + ",\"unlockedDlcs\":[" + unlocked + "]}";
	}

	internal static void BootWithCatalogue(string folder, params string[] lines)
	{
		string file = Path.Combine(folder, "catalogue.txt");
		File.WriteAllLines(file, lines);
		Support.SetEnv("FACERIG_DLC_FILE", file);
		Support.Boot(folder);
	}

	internal static void OpenShop()
	{
		App.Command("click ShopButton");
		Support.Frames(12);
	}

	static string[] Children(string path)
	{
		return App.Find(path).transform.Cast<Transform>().Select(t => t.name).OrderBy(n => n).ToArray();
	}

	[Fact]
	public void CatalogueClassifiesItemsAndSkipsBadOnes()
	{
		BootWithCatalogue(folder,
			Item("lp_small", 0, 500),
			Item("pack_animals_and", 300, 0, "\"avatar05_and\",\"avatar06_and\""),
			Item("custom_live2d_and", 200),
			Item("avatar05_and"),
			Item("avatarlive2d07_and"),
			"{\"productId\":\"avatar09_and\",\"price\":\"$1\"}",
			"not json");
		OpenShop();

		Assert.False(App.Find("ErrorPanel").activeSelf);
		Assert.Equal(new[] { "custom_live2d_and", "pack_animals_and" }, Children("PackContentWindow"));
		Assert.Equal(new[] { "avatar05" }, Children("FacerigAvatarList"));
		Assert.Equal(new[] { "avatarlive2d07" }, Children("Live2DAvatarList"));
		Assert.Equal(new[] { "lp_small" }, Children("LoyaltyPanel/LoyaltyScroll/Viewport/Content"));
		Assert.Equal("txt_lp_smallName: 500 CREDS", App.Find<Text>("lp_small/Title").text);
		Support.NoExceptions();
	}

	// ErrorCheck: an outdated app or a missing savegame shows ErrorPanel instead of the catalogue.
	[Theory]
	[InlineData("newer server", "A new version of the app is available. Please update to continue.")]
	[InlineData("no savegame", "Connecting to Google Play Games...")]
	public void ErrorCheckShowsTheFirstFailingService(string state, string error)
	{
		BootWithCatalogue(folder, Item("avatar05_and"));
		if (state == "newer server")
			MainScript.ServerVersion = MainScript.CurrentVersion + 1;
		if (state == "no savegame")
			MainScript.RunWithoutCpp = true;
		OpenShop();

		Assert.True(App.Find("ErrorPanel").activeSelf);
		Assert.Equal(error, App.Find<Text>("ErrorText").text);
		Assert.Empty(Children("FacerigAvatarList"));
	}

	// The store answers unpaid: neither money nor loyalty points unlock an item, and the custom Live2D import stays shut.
	[Fact]
	public void PurchasesFailAndUnlockNothing()
	{
		BootWithCatalogue(folder, Item("pack_animals_and", 300, 0, "\"avatar05_and\""), Item("avatar05_and"), Item("custom_live2d_and", 200));
		MainScript.THIS.SetLPs(1000);
		OpenShop();
		InAppPurchasesManager shop = InAppPurchasesManager.THIS;

		shop.ShowPreview("custom_live2d_and");
		App.Command("click BuyButton");
		Support.Frames(10);
		shop.ShowPreview("pack_animals_and");
		App.Command("click UnlockButton");
		Assert.True(App.Find("PopupPanel").activeSelf);
		App.Command("click YesButton");
		Support.Frames(10);

		Assert.False(InAppPurchasesManager.IsDlcOwned("pack_animals_and"));
		Assert.False(InAppPurchasesManager.IsDlcOwned("avatar05_and"));
		Assert.False(shop.AreCustomLive2DAvailable());
		Assert.True(App.Find("FacerigAvatarList/avatar05/StateImage").activeSelf);

		string zip = Path.Combine(folder, "a.zip");
		WriteZip(zip, "koi.model");
		shop.DownloadCustomLive2DAvatar(new Uri(zip).AbsoluteUri);
		Support.Frames(5);
		Assert.False(Directory.Exists(Path.Combine(BaseAvatarManager.THIS.Live2DAssetsPath, "avatarlive2dkoi")));
		Support.NoExceptions();
	}

	static void WriteZip(string path, params string[] entries)
	{
		using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
		{
			foreach (string entry in entries)
			{
				using (StreamWriter w = new StreamWriter(zip.CreateEntry(entry).Open()))
					w.Write(entry.EndsWith("/") ? "" : "data of " + entry);
			}
		}
	}

	// Custom Live2D zip layouts (behind the custom Live2D purchase, marked bought by the test).
	[Theory]
	[InlineData("koi.model|koi.png", "avatarlive2dkoi/koi.model|avatarlive2dkoi/koi.png", "Done")]
	[InlineData("fox/|fox/fox.model.json|fox/ico_fox.png", "avatarlive2dfox/fox.model.json|avatarlive2dfox/ico_fox.png", "Done")]
	[InlineData("avatarlive2dcat/cat.model", "avatarlive2dcat/cat.model", "Done")]
	[InlineData("fox/fox.model|fox/../../evil.txt", "", "Invalid Zip")]
	[InlineData("koi.model|../evil.txt", "", "Invalid Zip")]
	[InlineData("", "", "Invalid Zip")]
	public void CustomLive2DZipLayouts(string entries, string expectedFiles, string status)
	{
		Support.FaceRigTest_SetDlcBought("custom_live2d_and", 1);
		BootWithCatalogue(folder, Item("custom_live2d_and", 200));
		while (NotificationManager.IsShowingNotification())
			NotificationManager.THIS.NotificationComplete();
		string zip = Path.Combine(folder, "in.zip");
		if (entries.Length > 0)
			WriteZip(zip, entries.Split('|'));
		else
			File.WriteAllText(zip, "not a zip");

		InAppPurchasesManager.THIS.OnDownloadCustomLive2DAvatar();
		App.Command("type UrlInput " + new Uri(zip).AbsoluteUri);
		App.Command("click DownloadButton");
		Text zipStatus = App.Find<Text>("ZipTaskStatus");
		for (int i = 0; i < 200 && zipStatus.text != status; i++)
		{
			System.Threading.Thread.Sleep(5);
			Support.Frames(1);
		}

		Assert.Equal(status, zipStatus.text);
		string live2D = BaseAvatarManager.THIS.Live2DAssetsPath;
		string[] files = Directory.GetFiles(live2D, "*", SearchOption.AllDirectories)
			.Select(f => Path.GetRelativePath(live2D, f).Replace('\\', '/')).OrderBy(f => f).ToArray();
		Assert.Equal(expectedFiles.Split('|', StringSplitOptions.RemoveEmptyEntries).OrderBy(f => f).ToArray(), files);
		Assert.False(File.Exists(Path.Combine(folder, "evil.txt")));
		if (status == "Done")
		{
			string avatar = expectedFiles.Substring(0, expectedFiles.IndexOf('/'));
			Assert.Equal(BaseAvatarManager.eAssetLocation.LIVE2DFOLDER, BaseAvatarManager.THIS.CheckIfAvailable(avatar, BaseAvatarManager.eLoadingType.LIVE2D));
			Assert.NotNull(App.Find("Live2DWindow/Viewport/Content/" + avatar));
			Assert.Equal("Custom Live2D Avatar downloaded", App.Find<Text>("NotificationText").text);
		}
		Support.NoExceptions();
	}
}
