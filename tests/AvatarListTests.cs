using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class AvatarListTests
{
	// One avatar a line: name, "friendly name", LoadFromResources, retargeting, "blended normals path"; '#' and '//' comment lines.
	[Fact]
	public void ListParserReadsFieldsAndSkipsComments()
	{
		Support.Boot();
		List<BaseAvatarManager.Avatar> avatars = new List<BaseAvatarManager.Avatar>();
		typeof(BaseAvatarManager).GetMethod("ParseAvatarListFile", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(BaseAvatarManager.THIS, new object[] { new TextAsset(
			"# name \"friendly name\" LoadFromResources RetargetingState \"AnimTreeForBlendedNormals\"\n" +
			"// avatar03 \"Old\" true true\n" +
			"avatar07 \"Big Cat\" true true \"BlendedNormals/avatar07\"\n" +
			"avatar08 \"Owl\" True false\n" +
			"avatarmask09 \"Mask Nine\" false false\n" +
			"avatarlive2DKoi \"Koi\" false true"), avatars });

		Assert.Equal(new[] { "avatar07", "avatar08", "avatarmask09", "avatarlive2DKoi" }, avatars.ConvertAll(a => a.Name));
		BaseAvatarManager.Avatar cat = avatars[0], owl = avatars[1], mask = avatars[2], koi = avatars[3];
		Assert.Equal("Big Cat", cat.FriendlyName);
		Assert.True(cat.LoadFromResources);
		Assert.True(cat.RetargetingState);
		Assert.Equal("BlendedNormals/avatar07", cat.AnimTreeForBlendedNormals);
		Assert.True(cat.Is3DAvatar());
		Assert.False(owl.LoadFromResources);
		Assert.Null(owl.AnimTreeForBlendedNormals);
		Assert.True(mask.IsFacemask());
		Assert.False(mask.Is3DAvatar());
		Assert.True(koi.IsLive2D());
		Assert.True(koi.RetargetingState);
		Assert.False(koi.Is3DAvatar());
	}

	// Where an avatar comes from, checked in this order: DLC bundle file, registered scene, Resources, Live2D folder.
	[Theory]
	[InlineData("avatar77", "scene|dlc/avatar77_and/avatar77_and_bundle.bin", BaseAvatarManager.eAssetLocation.BUNDLE)]
	[InlineData("avatar77", "scene|resources", BaseAvatarManager.eAssetLocation.SCENE)]
	[InlineData("avatar77", "resources", BaseAvatarManager.eAssetLocation.RESOURCES)]
	[InlineData("avatarlive2dkoi", "Live2D/avatarlive2dkoi/koi.model", BaseAvatarManager.eAssetLocation.LIVE2DFOLDER)]
	[InlineData("avatarlive2dkoi", "Live2D/avatarlive2dkoi/koi.model.json", BaseAvatarManager.eAssetLocation.LIVE2DFOLDER)]
	[InlineData("avatarlive2dkoi", "Live2D/avatarlive2dkoi/other.model", BaseAvatarManager.eAssetLocation.NONE)]
	public void AvailabilityByLocation(string name, string setup, BaseAvatarManager.eAssetLocation expected)
	{
		string folder = Support.Boot();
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

		Assert.Equal(expected, BaseAvatarManager.THIS.CheckIfAvailable(name, BaseAvatarManager.eLoadingType.AVATAR));
	}

	// The recent list is saved newest first and rebuilt in that order at the next start (the loaded avatar moves to the front).
	[Fact]
	public void RecentListKeepsItsOrderAcrossStarts()
	{
		string folder = Support.NewDataFolder();
		File.WriteAllText(Path.Combine(folder, "PlayerPrefs.txt"), BaseAvatarManager.RECENTLY_LOADED_ASSETS + "\ts\tavatar02 avatarmask01 avatar01 \n");
		Support.Boot(folder);
		Support.Frames(5);
		Assert.Equal(new[] { "avatar01", "avatar02", "avatarmask01" }, App.Find("RecentWindow/Viewport/Content").transform.Cast<Transform>().Select(t => t.name).ToArray());
	}
}
