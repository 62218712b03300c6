/*
 * Loads key-to-translation tables from text files under Resources, keeping a fixed "EN" default
 * table and a separate table for the chosen language. A key is looked up in the chosen table
 * first, then in the default table, and if both miss the key itself is returned. Start builds the
 * default table, takes the language from PlayerPrefs or the system language, loads that language,
 * sets the flag image and pushes translations into the registered UI objects and two native
 * strings. Picking a language from the list panel repeats the load, saves the choice and refreshes
 * the texts. Other code reaches the component through the static THIS that Start assigns.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

public class LocalizationManager : MonoBehaviour {

    public const string LOCALIZATION_PATH = "Localization/";
    /// <summary>
    /// The code is placed into this format and then appended to LOCALIZATION_PATH, so "FR" becomes
    /// the Resources path "Localization/localizationFR", which has no file extension.
    /// </summary>
    public const string LOCALIZATION_FILENAME_FORMAT = "localization{0}";
    public const string USER_LANGUAGE_PLAYER_PREF = "Localization";

    /// <summary>
    /// Native entry point that takes a text id and its translated text; SetNativeTexts calls it.
    /// </summary>
    [DllImport("FaceRig", EntryPoint = "SetLocalizedString")]
    private static extern void SetLocalizedString(string textId, string text);

    private string DefaultLanguage = "EN";

    private string CurrentLanguage;

    /// <summary>
    /// Holds only the chosen language's entries. It stays empty while the default language is
    /// current, so every lookup falls through to DefaultLocalizationDictionary.
    /// </summary>
    private Dictionary<string, string> LocalizationDictionary = new Dictionary<string, string>();

    private Dictionary<string, string> DefaultLocalizationDictionary = new Dictionary<string, string>();

    private TextAsset LocalizationFile;

	public static LocalizationManager THIS = null;

    public Image CurrentLanguageFlag;

    public GameObject LanguageListPanel;

    public void Start() {
        // THIS is assigned only here, so any caller that runs before Start sees null.
        LocalizationManager.THIS = this;
        
        CreateDefaultDictionary();

        // A missing or empty preference falls back to the system language.
        CurrentLanguage = PlayerPrefs.GetString(USER_LANGUAGE_PLAYER_PREF, null);
        if (String.IsNullOrEmpty(CurrentLanguage)) {
            CurrentLanguage = GetIsoLanguageName(Application.systemLanguage.ToString());
        }
        SetLanguage(CurrentLanguage, false);
        SetButtonFlag(CurrentLanguage);

        SetStaticTexts();
    }

    public string GetCurrentLanguage() {
        return CurrentLanguage;
    }
 
    /// <summary>
    /// Maps a SystemLanguage name to a two-letter code, for example "French" to "FR". Null or empty
    /// input returns null, and any language not listed, such as "Korean", returns "EN".
    /// </summary>
    public string GetIsoLanguageName(string languageName) {
        if (String.IsNullOrEmpty(languageName)) {
            return null;
        }

        if (SystemLanguage.English.ToString().Equals(languageName)) {
            return "EN";
        }
        else if (SystemLanguage.French.ToString().Equals(languageName)) {
            return "FR";
        }
        else if (SystemLanguage.Italian.ToString().Equals(languageName)) {
            return "IT";
        }
        else if (SystemLanguage.Spanish.ToString().Equals(languageName)) {
            return "ES";
        }
        else if (SystemLanguage.German.ToString().Equals(languageName)) {
            return "DE";
        }
        else if (SystemLanguage.Japanese.ToString().Equals(languageName)) {
            return "JA";
        }
        else if (SystemLanguage.Chinese.ToString().Equals(languageName)) {
            return "CH";
        }
        else if (SystemLanguage.Russian.ToString().Equals(languageName)) {
            return "RU";
        }
        
        return "EN";
    }

    public void SetLanguage(string language, bool saveCurrentLanguage=true) {
        // The default language loads no file. Clearing the table makes every lookup use the
        // default table.
        if(language == DefaultLanguage) {
            LocalizationDictionary.Clear();
            CurrentLanguage = language;
            if(saveCurrentLanguage) {
                PlayerPrefs.SetString(USER_LANGUAGE_PLAYER_PREF, CurrentLanguage);
            }
        }
        else {
            LocalizationFile = GetLocalizationFile(LOCALIZATION_PATH + String.Format(LOCALIZATION_FILENAME_FORMAT, language));
            // When the file is missing, the code falls back to the default language and leaves the
            // saved preference unchanged.
            if(LocalizationFile == null) {
                CurrentLanguage = DefaultLanguage;
                LocalizationDictionary.Clear();
            }
            else {
                CurrentLanguage = language;
                // CreateDictionary clears the table before refilling it, so entries from the
                // previous language do not remain.
                CreateDictionary(LocalizationFile, LocalizationDictionary);
                if(saveCurrentLanguage) {
                    PlayerPrefs.SetString(USER_LANGUAGE_PLAYER_PREF, CurrentLanguage);
                }
            }
        }
    }

    public void SetStaticTexts() {
        // Each entry tries Text, then CheckBox, then InputField, and only the first component
        // found receives the string. Entries whose textObject is unset are skipped.
        foreach (LocalizedText localizedText in localizedTexts) {
            if(localizedText.textObject) {
                Text txt = localizedText.textObject.GetComponent<Text>();
                if (txt) {
                    txt.text = GetLocalizedString(localizedText.textID);
                    continue;
                }

                CheckBox check = localizedText.textObject.GetComponent<CheckBox>();
                if (check) {
                    check.SetOptionName(GetLocalizedString(localizedText.textID));
                    continue;
                }
                
                InputField input = localizedText.textObject.GetComponent<InputField>();
                if (input) {
                    input.text = GetLocalizedString(localizedText.textID);
                }
            }
        }

        SetNativeTexts();
    }

    public void SetNativeTexts() {
        // These two strings are passed to the native side so that it shows them in the current
        // language.
        SetLocalizedString("txt_shortRecordError", GetLocalizedString("txt_shortRecordError"));
        SetLocalizedString("txt_commonError", GetLocalizedString("txt_commonError"));
    }

    public string GetLocalizedString(string key, params object[] parameters) {
		string localizedString = null;
		// If neither table has the key, the key is returned as is, without unescaping or
		// formatting.
		LocalizationDictionary.TryGetValue(key, out localizedString);

        if (localizedString == null) {
            DefaultLocalizationDictionary.TryGetValue(key, out localizedString);
			if(localizedString == null) {
				return key;
			}
		}

        // Unescape turns escape sequences written in the file, such as \n, into the actual
        // characters.
        localizedString = System.Text.RegularExpressions.Regex.Unescape(localizedString);

        // string.Format runs only when arguments are given, so braces in strings used without
        // arguments stay as they are.
        if(parameters == null || parameters.Length == 0) {
            return localizedString;
        }

        localizedString = string.Format(localizedString, parameters);
        return localizedString;
       
    }

    public void CreateDefaultDictionary() {
        TextAsset defaultLocalizationFile = GetLocalizationFile(LOCALIZATION_PATH + String.Format(LOCALIZATION_FILENAME_FORMAT, DefaultLanguage));
        CreateDictionary(defaultLocalizationFile, DefaultLocalizationDictionary);
    }

    public void CreateDictionary(TextAsset localizationFile, Dictionary<string, string> dictionary) {
        // A null file leaves the table untouched, which keeps its previous contents.
        if(localizationFile == null) {
            return;
        }

        dictionary.Clear();

        

        string[] lines = localizationFile.text.Split('\n');

        //Regex:
        // \b = word boundary
        // \w = word char
        // ;  = comment start char

        Regex keyRegex = new Regex(@"\b\w+\b");
        Regex translationRegex = new Regex(@"\S.*$");

        foreach (string line in lines) {
            // Only a ';' in the first column marks a comment; an indented ';' does not.
            if(line.StartsWith(";")) {
                continue;
            }

            string key = null, translation = null;
            Match match;

            // The key is the first run of word characters. For the line "txt_commonError   Error
            // occurred", the key is "txt_commonError" and the translation is "Error occurred",
            // starting at the first non-space character after the key.
            match = keyRegex.Match(line, 0);
            if (match.Success) {
                key = match.Value;
            }

            match = translationRegex.Match(line, match.Index + match.Value.Length);
            if (match.Success) {
                translation = match.Value;
            }

            if (key != null && translation != null) {
                // If a key appears on more than one line, the later line wins.
                dictionary[key] = translation;
            }
        }
    }

    public TextAsset GetLocalizationFile(string path) {
        TextAsset res = Resources.Load(path) as TextAsset;

        if(res == null) {
            VPUtils.Log("Tried to load " + path + " but it failed!", VPUtils.LogType.INFO);
        }

        return res;
    }

    [Serializable]
    public class LocalizedText {
        public GameObject textObject;
        public string textID;
    }
    public LocalizedText[] localizedTexts;

    public void OnChangeLanguage() {
        // Shows or hides the language list and tells the input handler whether the language select
        // state is active.
        bool active = !LanguageListPanel.activeSelf;
        LanguageListPanel.SetActive(active);
        InputEventHandler.THIS.UpdateState(InputEventHandler.State.LanguageSelectScreen, active);
    }
    public void SetButtonFlag(string language) {
        // The search uses CurrentLanguage, not the parameter. The flag takes its sprite from the
        // "Icon" child of the child object named after that code, and stays unchanged if there is
        // no such child.
        Transform currentLangButton = VPUtils.FindInChildren(LanguageListPanel.transform, CurrentLanguage);
        if(currentLangButton) {
            Image currentLanguageImage = VPUtils.FindInChildren(currentLangButton, "Icon").GetComponent<Image>();
            CurrentLanguageFlag.sprite = currentLanguageImage.sprite;
        }
    }
    public void OnSelectedLanguage(string language) {
        SetLanguage(language);

        // SetLanguage may fall back to the default language, so this comparison shows whether the
        // requested language was actually applied.
        if (CurrentLanguage.Equals(language)) {
            //Only update the flag if it is the same language.
            SetButtonFlag(language);

            // The shop is marked for rebuild only when the language actually changed as requested.
            InAppPurchasesManager.THIS.RebuildShop = true;
        }

        // The texts are refreshed in every case, because a fallback also changes which table is
        // used.
        SetStaticTexts();
    }
}
