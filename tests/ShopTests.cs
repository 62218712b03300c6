/*
 * Writes a store catalogue of JSON lines, points FACERIG_DLC_FILE at it and boots. It then checks
 * the shop's error panel and the custom Live2D zip download. Dispose restores the environment
 * variable, the bought flag and the MainScript statics RunWithoutCpp and ServerVersion, which
 * these tests change. BootWithCatalogue and OpenShop are internal so that PromoTests can reuse
 * them.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ShopTests : IDisposable
{
	/// <summary>
	/// xUnit creates a new instance for each test, so every test gets its own folder.
	/// </summary>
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
		// loyaltyPrice and rewardPoints are written unquoted as numbers. The unlocked text goes
		// raw inside the brackets, so callers pass ids that are already quoted.
		return "{\"productId\":\"" + id + "\",\"type\":\"inapp\",\"price\":\"$1.99\",\"price_amount_micros\":1990000,\"price_currency_code\":\"USD\","
			+ "\"title\":\"" + id + " (FaceRig)\",\"description\":\"d\",\"ownership\":\"notOwned\",\"loyaltyPrice\":" + loyaltyPrice
			+ ",\"soldWithCash\":\"y\",\"soldWithLP\":\"y\",\"downloadable\":\"y\",\"rewardPoints\":" + rewardPoints + ",\"unlockedDlcs\":[" + unlocked + "]}";
	}

	internal static void BootWithCatalogue(string folder, params string[] lines)
	{
		string file = Path.Combine(folder, "catalogue.txt");
		// The catalogue has one line per item.
		File.WriteAllLines(file, lines);
		Support.SetEnv("FACERIG_DLC_FILE", file);
		Support.Boot(folder);
	}

	internal static void OpenShop()
	{
		App.Command("click ShopButton");
		Support.Frames(12);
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
		// The avatar list has no children, so no catalogue item was listed.
		Assert.Empty(App.Find("FacerigAvatarList").transform.Cast<Transform>());
	}

	internal static void WriteZip(string path, params string[] entries)
	{
		using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
		{
			foreach (string entry in entries)
			{
				// Entries ending in "/" become empty directory entries, and every other entry
				// holds "data of " plus its name.
				using (StreamWriter w = new StreamWriter(zip.CreateEntry(entry).Open()))
					w.Write(entry.EndsWith("/") ? "" : "data of " + entry);
			}
		}
	}

	// Custom Live2D zips of folders (renamed avatarlive2d<folder> unless so named; entries outside the folder refused), behind the
	// custom Live2D purchase, marked bought by the test.
	[Theory]
	[InlineData("fox/|fox/fox.model.json|fox/ico_fox.png", "avatarlive2dfox/fox.model.json|avatarlive2dfox/ico_fox.png", "Done")]
	[InlineData("avatarlive2dcat/cat.model", "avatarlive2dcat/cat.model", "Done")]
	[InlineData("fox/fox.model|fox/../../evil.txt", "", "Invalid Zip")]
	public void CustomLive2DZipLayouts(string entries, string expectedFiles, string status)
	{
		Support.FaceRigTest_SetDlcBought("custom_live2d_and", 1);
		BootWithCatalogue(folder, Item("custom_live2d_and", 200));
		// Pending notifications are dismissed first, so the NotificationText checked later belongs
		// to the download.
		while (NotificationManager.IsShowingNotification())
			NotificationManager.THIS.NotificationComplete();
		string zip = Path.Combine(folder, "in.zip");
		WriteZip(zip, entries.Split('|'));

		InAppPurchasesManager.THIS.OnDownloadCustomLive2DAvatar();
		App.Command("type UrlInput " + new Uri(zip).AbsoluteUri);
		App.Command("click DownloadButton");
		Text zipStatus = App.Find<Text>("ZipTaskStatus");
		// The loop polls at most 200 times, sleeping 5 ms and running one frame each time, and
		// stops as soon as the status matches.
		for (int i = 0; i < 200 && zipStatus.text != status; i++)
		{
			System.Threading.Thread.Sleep(5);
			Support.Frames(1);
		}

		Assert.Equal(status, zipStatus.text);
		string live2D = BaseAvatarManager.THIS.Live2DAssetsPath;
		// Paths are taken relative to the Live2D folder, use forward slashes and are sorted, so
		// the comparison ignores the OS separator and the listing order.
		string[] files = Directory.GetFiles(live2D, "*", SearchOption.AllDirectories)
			.Select(f => Path.GetRelativePath(live2D, f).Replace('\\', '/')).OrderBy(f => f).ToArray();
		// RemoveEmptyEntries turns an empty expectation into an empty array for the refused zip.
		Assert.Equal(expectedFiles.Split('|', StringSplitOptions.RemoveEmptyEntries).OrderBy(f => f).ToArray(), files);
		// The parent-escaping entry must not have written anything into the data folder.
		Assert.False(File.Exists(Path.Combine(folder, "evil.txt")));
		if (status == "Done")
		{
			// The avatar name is the first path segment of the expected files, for example
			// "avatarlive2dfox".
			string avatar = expectedFiles.Substring(0, expectedFiles.IndexOf('/'));
			Assert.Equal(BaseAvatarManager.eAssetLocation.LIVE2DFOLDER, BaseAvatarManager.THIS.CheckIfAvailable(avatar, BaseAvatarManager.eLoadingType.LIVE2D));
			Assert.NotNull(App.Find("Live2DWindow/Viewport/Content/" + avatar));
			Assert.Equal("Custom Live2D Avatar downloaded", App.Find<Text>("NotificationText").text);
		}
		Support.NoExceptions();
	}
}
