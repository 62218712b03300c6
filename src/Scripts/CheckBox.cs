/*
 * Drives a two-state option button. On start it finds its button and label, localizes the label,
 * loads the option's saved state from PlayerPrefs and pushes it into MainScript.THIS. Each click
 * flips IsOn, applies the new value to MainScript, saves it and may send an analytics event. Type
 * chooses which PlayerPrefs key and which MainScript call each step uses, and IsOn is the state
 * shared by both paths. SetButtonState only recolours the button and label, so it must run after
 * both references are assigned.
 */
using UnityEngine;
using UnityEngine.UI;

public class CheckBox : MonoBehaviour
{
    /// <summary>
    /// PlayerPrefs keys. Booleans are stored as the strings "true" or "false", except
    /// RESOLUTION_STATE, which holds an int. WIFI_DOWNLOAD and AUTO_DOWNLOAD are also the option
    /// names passed to MainScript.SetUserOption.
    /// </summary>
    public const string WIFI_DOWNLOAD = "wifi_download";
    public const string AUTO_DOWNLOAD = "auto_download";
    public const string RESOLUTION_STATE = "ResolutionState";
    public const string RETARGETING = "RetargetingState";
    public const string CALIBRATE_UI = "CalibrateUIState";
    public const string PREVIEW_CROP = "PreviewCropState";
    public const string LEFT_HANDED = "LeftHandedState";
    public const string AUTO_SAVE_MEDIA = "AutoSaveMediaState";

    /// <summary>
    /// Chooses the branch taken in Start and OnButtonClick. CBT_NONE, or any value without a
    /// branch, only toggles and recolours the button.
    /// </summary>
    public enum CheckBoxType
    {
        CBT_NONE,
        CBT_CHANGE_RES,
        CBT_RETARGETING,
        CBT_WIFI_DOWNLOAD,
        CBT_AUTO_DOWNLOAD,
        CBT_USE_CALIBRATE_UI,  
        CBT_PREVIEW_CROP,
        CBT_LEFT_HANDED,
        CBT_AUTO_SAVE_MEDIA, 
    }

    public Button ToggleButton;
    public Text ToggleText;

    /// <summary>
    /// Current state. Its inspector value is the default saved to PlayerPrefs when a key is
    /// missing, and Start overwrites it when a key exists.
    /// </summary>
    public bool IsOn;

    /// <summary>
    /// Localization key for the label. When it is left empty, Start copies the label's current text
    /// into it instead.
    /// </summary>
    public string OptionName;

    public CheckBoxType Type;

	void Start()
    {
        // Unassigned references are looked up on this object or its children, and the first Button
        // and Text found are used.
        if ( ToggleButton == null && gameObject != null )
        {
            ToggleButton = gameObject.GetComponentInChildren<Button>();
        }

        if ( ToggleText == null && gameObject != null )
        {
            ToggleText = gameObject.GetComponentInChildren<Text>();
        }

        // Without both references nothing below runs: no click listener is added and no saved
        // state is loaded.
        if ( ToggleButton == null || ToggleText == null)
        {
            return;
        }

        // The runtime listener is skipped when any persistent onClick entry already targets this
        // component, so the component is not registered twice.
        int nPersistantEventCount = ToggleButton.onClick.GetPersistentEventCount();

        bool alreadyAdded = false;

        for (int i = 0; i < nPersistantEventCount; i++)
        {
            if ( this.Equals (ToggleButton.onClick.GetPersistentTarget(i)))
            {
                alreadyAdded = true; //Already added it!
                break;
            }
        }

        if ( !alreadyAdded )
        {
            ToggleButton.onClick.AddListener( OnButtonClick );
        }

        if ( OptionName.Length > 0 )
        {
            ToggleText.text = LocalizationManager.THIS.GetLocalizedString( OptionName );
        }
        else
        {
            OptionName = ToggleText.text;
        }

        if ( Type == CheckBoxType.CBT_CHANGE_RES  )
        {
            // The saved int is compared with RS_1_4TH, and any other stored value means off.
            // Without a saved value, the live MainScript resolution decides.
            if ( PlayerPrefs.HasKey(RESOLUTION_STATE) ) //Are we starting this lab in 1/4th mode?
            {
                int result = PlayerPrefs.GetInt (RESOLUTION_STATE);
                IsOn = (result == (int)MainScript.eResolutionState.RS_1_4TH);
            }
            else
            {
                IsOn = MainScript.THIS.ResolutionState == MainScript.eResolutionState.RS_1_4TH;
            }
        
            SetButtonState(IsOn);
        }
        else if ( Type == CheckBoxType.CBT_RETARGETING )
        {
            // Unlike the branches below, a missing key is not written back and MainScript is not
            // told the state here. Only the button colours follow IsOn.
            if ( PlayerPrefs.HasKey(RETARGETING) )
            {
                string result = PlayerPrefs.GetString (RETARGETING);
                // Only the exact string "true" turns the option on; any other stored text reads as
                // off.
                IsOn = ("true".Equals (result)) ? true : false;
            }
            SetButtonState(IsOn);
        }
        else if ( Type == CheckBoxType.CBT_WIFI_DOWNLOAD )
        {
            if ( PlayerPrefs.HasKey(WIFI_DOWNLOAD) )
            {
                string result = PlayerPrefs.GetString (WIFI_DOWNLOAD);
                IsOn = ("true".Equals (result)) ? true : false;
            }
            else
            {
                // When the key is missing, the inspector default is saved so later launches read
                // the same value.
                PlayerPrefs.SetString(WIFI_DOWNLOAD, IsOn ? "true" : "false" );
                PlayerPrefs.Save();
            }
            // Applied to MainScript whether the value came from PlayerPrefs or from the default.
            MainScript.THIS.SetUserOption(CheckBox.WIFI_DOWNLOAD, IsOn ? "true" : "false" );
            SetButtonState(IsOn);
        }
        else if ( Type == CheckBoxType.CBT_AUTO_DOWNLOAD )
        {
            if ( PlayerPrefs.HasKey(AUTO_DOWNLOAD) ) 
            {
                string result = PlayerPrefs.GetString (AUTO_DOWNLOAD);
                IsOn = ("true".Equals (result)) ? true : false;
            }
            else
            {
                PlayerPrefs.SetString(AUTO_DOWNLOAD, IsOn ? "true" : "false" );
                PlayerPrefs.Save();
            }
            MainScript.THIS.SetUserOption(CheckBox.AUTO_DOWNLOAD, IsOn ? "true" : "false" );
            SetButtonState(IsOn);
        }
        else if ( Type == CheckBoxType.CBT_USE_CALIBRATE_UI )
        {
            if ( PlayerPrefs.HasKey(CALIBRATE_UI) ) 
            {
                string result = PlayerPrefs.GetString (CALIBRATE_UI);
                IsOn = ("true".Equals (result)) ? true : false;
            }
            else
            {
                PlayerPrefs.SetString(CALIBRATE_UI, IsOn ? "true" : "false" );
                PlayerPrefs.Save();
            }
            MainScript.THIS.SetUseCalibrateUIState( IsOn );
            SetButtonState(IsOn);
        }
        else if ( Type == CheckBoxType.CBT_PREVIEW_CROP )
        {
            if ( PlayerPrefs.HasKey(PREVIEW_CROP) ) 
            {
                string result = PlayerPrefs.GetString (PREVIEW_CROP);
                IsOn = ("true".Equals (result)) ? true : false;
            }
            else
            {
                PlayerPrefs.SetString(PREVIEW_CROP, IsOn ? "true" : "false" );
                PlayerPrefs.Save();
            }
            MainScript.THIS.SetPreviewCrop( IsOn );
            SetButtonState(IsOn);
        }
        else if ( Type == CheckBoxType.CBT_LEFT_HANDED )
        {
            if ( PlayerPrefs.HasKey(LEFT_HANDED) ) 
            {
                string result = PlayerPrefs.GetString (LEFT_HANDED);
                IsOn = ("true".Equals (result)) ? true : false;
            }
            else
            {
                PlayerPrefs.SetString(LEFT_HANDED, IsOn ? "true" : "false" );
                PlayerPrefs.Save();
            }
            MainScript.THIS.SetLeftHandedMode( IsOn );
            SetButtonState(IsOn);
        }      
        else if (Type == CheckBoxType.CBT_AUTO_SAVE_MEDIA)
        {
            // This option is only loaded, saved and shown; no MainScript call is made for it.
            if (PlayerPrefs.HasKey(AUTO_SAVE_MEDIA))
            {
                string result = PlayerPrefs.GetString(AUTO_SAVE_MEDIA);
                IsOn = ("true".Equals(result)) ? true : false;
            }
            else
            {
                PlayerPrefs.SetString(AUTO_SAVE_MEDIA, IsOn ? "true" : "false");
                PlayerPrefs.Save();
            }
            SetButtonState(IsOn);
        }
        else
        {
           // Types without a branch keep their inspector IsOn and are not persisted.
           SetButtonState(IsOn);
        }
    }

    public void OnButtonClick()
    {
        // Toggled first so every branch below acts on the new state.
        IsOn = !IsOn;

        if ( Type == CheckBoxType.CBT_CHANGE_RES )
        {
            // Resolution is changed through MainScript only when it is not RS_FULL; otherwise the
            // toggle is undone. This branch writes nothing to PlayerPrefs.
            if ( MainScript.THIS.ResolutionState != MainScript.eResolutionState.RS_FULL )
            {
                MainScript.THIS.OnChangeResButton();
            }  
            else
            {
                IsOn = !IsOn; //Is just a visual effect we dont send the toggle event
            }
        }
        else if ( Type == CheckBoxType.CBT_RETARGETING )
        {
		    // EnableRetargeting takes 1 for on and 0 for off. Retargeting sends no analytics
		    // event.
		    MainScript.THIS.EnableRetargeting( (IsOn) ? 1 : 0 );

            PlayerPrefs.SetString(RETARGETING, IsOn ? "true" : "false" );
            PlayerPrefs.Save();
        }
        else if ( Type == CheckBoxType.CBT_AUTO_DOWNLOAD )
        {
		    MainScript.THIS.SetUserOption( AUTO_DOWNLOAD, IsOn ? "true" : "false" );
            PlayerPrefs.SetString(AUTO_DOWNLOAD, IsOn ? "true" : "false" ); 
            PlayerPrefs.Save();
            MainScript.AnalyticsEvent("Option AUTO_DOWNLOAD turned ", "State", IsOn ? "ON" : "OFF");
        }           
        else if ( Type == CheckBoxType.CBT_WIFI_DOWNLOAD )
        {
		    MainScript.THIS.SetUserOption( WIFI_DOWNLOAD, IsOn ? "true" : "false" );
            PlayerPrefs.SetString(WIFI_DOWNLOAD, IsOn ? "true" : "false" );
            PlayerPrefs.Save();
            MainScript.AnalyticsEvent("Option WIFI_DOWNLOAD turned ", "State", IsOn ? "ON" : "OFF");
        }
        else if ( Type == CheckBoxType.CBT_USE_CALIBRATE_UI )
        {
            MainScript.THIS.SetUseCalibrateUIState( IsOn );
            PlayerPrefs.SetString(CALIBRATE_UI, IsOn ? "true" : "false" );
            PlayerPrefs.Save();
            MainScript.AnalyticsEvent("Option CALIBRATE_UI turned ", "State", IsOn ? "ON" : "OFF");
        }
        else if ( Type == CheckBoxType.CBT_PREVIEW_CROP )
        {
            MainScript.THIS.SetPreviewCrop( IsOn );
            PlayerPrefs.SetString(PREVIEW_CROP, IsOn ? "true" : "false" );
            PlayerPrefs.Save();
            MainScript.AnalyticsEvent("Option PREVIEW_CROP turned ", "State", IsOn ? "ON" : "OFF");
        }
        else if (Type == CheckBoxType.CBT_LEFT_HANDED)
        {
            MainScript.THIS.SetLeftHandedMode( IsOn );
            PlayerPrefs.SetString(LEFT_HANDED, IsOn ? "true" : "false" );
            PlayerPrefs.Save();
            MainScript.AnalyticsEvent("Option LEFT_HANDED turned ", "State", IsOn ? "ON" : "OFF");
        }
        else if (Type == CheckBoxType.CBT_AUTO_SAVE_MEDIA)
        {
            // Saved only, with no MainScript call or analytics event.
            PlayerPrefs.SetString(AUTO_SAVE_MEDIA, IsOn ? "true" : "false");
            PlayerPrefs.Save();
        }


        // Runs for every type, including a reverted CBT_CHANGE_RES click, so the colours match
        // IsOn after each click.
        SetButtonState(IsOn);
    }

    /// <summary>
    /// Shows state with the button's ColorBlock colours. On uses disabledColor for the image and
    /// normalColor for the label; off uses pressedColor for both. It dereferences ToggleButton and
    /// ToggleText, so both must be set before it is called.
    /// </summary>
    public void SetButtonState(bool value)
    {
        if ( value )
        {
            ToggleButton.image.color = ToggleButton.colors.disabledColor; 
            ToggleText.color = ToggleButton.colors.normalColor;
        }
        else
        {
            ToggleButton.image.color = ToggleButton.colors.pressedColor;
            ToggleText.color = ToggleButton.colors.pressedColor;
        }
    }

    /// <summary>
    /// Sets the label text as given, without localization, and leaves OptionName unchanged.
    /// </summary>
    public void SetOptionName(string optionName)
    {
        ToggleText.text = optionName;
    }
}
