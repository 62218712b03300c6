using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class LocalizationTests : IDisposable
{
	public void Dispose()
	{
		Support.SetEnv("UNITY_SYSTEM_LANGUAGE", null);
	}

	// The texts of the current (non-EN) language: a private dictionary.
	static Dictionary<string, string> CurrentLanguageTexts(LocalizationManager manager)
	{
		// The dictionary is private, so it is read by reflection.
		return (Dictionary<string, string>)typeof(LocalizationManager).GetField("LocalizationDictionary", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
	}

	// A language without a file falls back to EN and is not saved; EN is saved; unknown keys return the key;
	// a key missing in the current language comes from EN.
	[Fact]
	public void FallbacksToEnglishAndToTheKey()
	{
		Support.Boot();
		LocalizationManager manager = LocalizationManager.THIS;
		Assert.Equal("EN", manager.GetCurrentLanguage());
		Assert.Equal("HD resolution", App.Find<Text>("HDOption/Label").text);
		Assert.Equal("Options", App.Find<Text>("OptionsTab/Text").text);

		// PT has no language file, so the language stays EN and no preference key is written.
		manager.OnSelectedLanguage("PT");
		Assert.Equal("EN", manager.GetCurrentLanguage());
		Assert.False(PlayerPrefs.HasKey(LocalizationManager.USER_LANGUAGE_PLAYER_PREF));
		manager.OnSelectedLanguage("EN");
		Assert.Equal("EN", PlayerPrefs.GetString(LocalizationManager.USER_LANGUAGE_PLAYER_PREF));

		Assert.Equal("txt_noSuchKey", manager.GetLocalizedString("txt_noSuchKey"));
		// The counted overload also returns the bare key, with no number added.
		Assert.Equal("txt_noSuchKey", manager.GetLocalizedString("txt_noSuchKey", 5));

		// txt_open is found in the current dictionary. txt_buy is not, so it comes from EN with
		// the count filled in.
		CurrentLanguageTexts(manager).Add("txt_open", "Ouvrir");
		Assert.Equal("Ouvrir", manager.GetLocalizedString("txt_open"));
		Assert.Equal("Buy 2", manager.GetLocalizedString("txt_buy", 2));
		Support.NoExceptions();
	}
}
