using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class AvatarListTests
{
	// Where an avatar comes from, checked in this order: DLC bundle file, registered scene, Resources, Live2D folder.
	[Theory]
	[InlineData("avatar77", "scene|dlc/avatar77_and/avatar77_and_bundle.bin", BaseAvatarManager.eAssetLocation.BUNDLE)]
	[InlineData("avatar77", "resources", BaseAvatarManager.eAssetLocation.RESOURCES)]
	[InlineData("avatarlive2dkoi", "Live2D/avatarlive2dkoi/other.model", BaseAvatarManager.eAssetLocation.NONE)]
	public void AvailabilityByLocation(string name, string setup, BaseAvatarManager.eAssetLocation expected)
	{
		string folder = Support.Boot();
		// Each '|'-separated entry is one source: "scene" registers a scene, "resources" adds a
		// list entry, and any other entry is a file path created under the data folder.
		foreach (string part in setup.Split('|'))
		{
			if (part == "scene")
				UnityHost.RegisterScene(name, () => { });
			else if (part == "resources")
				BaseAvatarManager.THIS.Avatars.Add(new BaseAvatarManager.Avatar(name, name, true, false, null));
			else
			{
				string path = Path.Combine(folder, part);
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllText(path, "x");
			}
		}

		// The first case has both a scene and a bundle file, and expects BUNDLE, so the bundle
		// file outranks the scene.
		Assert.Equal(expected, BaseAvatarManager.THIS.CheckIfAvailable(name, BaseAvatarManager.eLoadingType.AVATAR));
	}

	// The recent list is saved newest first and rebuilt in that order at the next start (the loaded avatar moves to the front).
	[Fact]
	public void RecentListKeepsItsOrderAcrossStarts()
	{
		string folder = Support.NewDataFolder();
		// Written directly in the PlayerPrefs file format (key, type s, value). The value is
		// space-separated with a trailing space, and Boot reads it through PlayerPrefs.Load.
		File.WriteAllText(Path.Combine(folder, "PlayerPrefs.txt"), BaseAvatarManager.RECENTLY_LOADED_ASSETS + "\ts\tavatar02 avatarmask01 avatar01 \n");
		Support.Boot(folder);
		Support.Frames(5);
		Assert.Equal(new[] { "avatar01", "avatar02", "avatarmask01" }, App.Find("RecentWindow/Viewport/Content").transform.Cast<Transform>().Select(t => t.name).ToArray());
	}

	// A list file ending in a newline (an empty last line) adds no nameless avatar, and the menu builds.
	[Fact]
	public void ListFileEndingInANewLineAddsNoAvatar()
	{
		Support.Boot();
		BaseAvatarManager manager = BaseAvatarManager.THIS;
		// The extra "\n" makes the last line of the list empty.
		manager.AvatarListTxt = new TextAsset(manager.AvatarListTxt.text + "\n");
		manager.Avatars.Clear();
		// ParseAssetsLists is private, so it is called through reflection. Avatars was cleared
		// first, so the menu shows only what this parse adds.
		typeof(BaseAvatarManager).GetMethod("ParseAssetsLists", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(manager, null);
		manager.GenerateMenu(BaseAvatarManager.eLoadingType.AVATAR);
		Support.Frames(1);
		Assert.Equal(new[] { "avatar01", "avatar02" }, Support.Items("AvatarsWindow"));
		Support.NoExceptions();
	}
}
