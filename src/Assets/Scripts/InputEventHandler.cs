/*
 * Keeps a stack of open screens and popups, with MainScreen always at the bottom, and routes the
 * back action to whatever is on top. Screens call EnterState, ExitState or UpdateState as they
 * open and close, and every change asks BaseAvatarManager to refresh its interface buttons for the
 * new top state. The Escape key and the on-screen back button both go through OnBack. OnBack
 * changes the stack itself only for the main screen and the exit popup; for other states it calls
 * that screen's close method.
 */
using System.Collections.Generic;
using UnityEngine;

public class InputEventHandler : MonoBehaviour
{
    public enum State
    {
        MainScreen,
        IntroScreen,
        LoginScreen,
        AvatarsSelect,
        FacemasksSelect,
        Live2DSelect,
        RecentSelect,
        BackgroundsSelect,
        FullscreenSelectMenu,
        Calibrate,
        ScreenshotScreen,
        VideoScreen,
        SettingsScreen,
        LanguageSelectScreen,
        DlcShopMain,
        DlcShopPreview,
        DlcShopPopup,
        DeletePopup,
        ExitAppPopup,
        DownloadCustomLive2DAvatar,
        DownloadCustomLive2DAvatarTutorial
    }

    public static InputEventHandler THIS = null;

    /// <summary>
    /// The last element is the current state; Awake seeds MainScreen, which EnterState and
    /// ExitState never remove.
    /// </summary>
    private List<State> States = new List<State>();

    void Awake()
    {
        // There is a single static instance; a second component would replace it.
        THIS = this;
        States.Clear();
        States.Add(State.MainScreen);
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            OnBack(true);
        }
    }

    /// <summary>
    /// Relies on Awake having run, since before that the list is empty and indexing throws.
    /// </summary>
    public State GetCurrentState()
    {
        return States[States.Count - 1];
    }

    public void EnterState(State state)
    {
        // Removing before adding moves an already open state to the top instead of listing it
        // twice: entering Settings, then Avatars, then Settings again gives MainScreen, Avatars,
        // Settings.
        if (state != State.MainScreen)
        {
            States.Remove(state);
            States.Add(state);
        }
        OnStateChanged();
    }

    public void ExitState(State state)
    {
        // A state that is not in the list is ignored, yet listeners are still notified.
        if (state != State.MainScreen)
        {
            States.Remove(state);
        }
        OnStateChanged();
    }

    public void UpdateState(State state, bool on)
    {
        if (on)
            EnterState(state);
        else
            ExitState(state);
    }

    private void OnStateChanged()
    {
        if (BaseAvatarManager.THIS != null)
            BaseAvatarManager.THIS.UpdateInterfaceButtons(GetCurrentState());
    }

    // Closes the screen on top through its own close call; isBackKey: the device back key (Escape)
    public void OnBack(bool isBackKey)
    {
        State state = GetCurrentState();
        VPUtils.Log("Back from " + state, VPUtils.LogType.INFO);

        switch (state)
        {
            case State.MainScreen:
                // Only the hardware back key offers to quit; the on-screen back button does
                // nothing on the main screen.
                if (isBackKey)
                    EnterState(State.ExitAppPopup);
                break;
            case State.ExitAppPopup:
                // A second back key press while the exit popup is on top quits the application.
                if (isBackKey)
                    Application.Quit();
                else
                    ExitState(State.ExitAppPopup);
                break;
            case State.IntroScreen:
                MainScript.THIS.StartActiveIntro(false);
                break;
            case State.LoginScreen:
                RewardsScript.THIS.HideDailyLogin();
                break;
            case State.AvatarsSelect:
            case State.FacemasksSelect:
            case State.Live2DSelect:
            case State.RecentSelect:
            case State.BackgroundsSelect:
                // All five selection lists close through the same handler.
                BaseAvatarManager.THIS.OnToggleSelectionMenu();
                break;
            case State.FullscreenSelectMenu:
                BaseAvatarManager.THIS.OnOpenFullscreenSelectMenu(BaseAvatarManager.THIS.GetCurrentSelectionMenu());
                break;
            case State.Calibrate:
                MainScript.THIS.HideCalibrateUI();
                break;
            case State.ScreenshotScreen:
                MainScript.THIS.ShowScreenShotWindow(false);
                break;
            case State.VideoScreen:
                MainScript.THIS.StopVideoRecording();
                break;
            case State.SettingsScreen:
                BaseAvatarManager.THIS.ShowOptionsWindow(false);
                break;
            case State.LanguageSelectScreen:
                LocalizationManager.THIS.OnChangeLanguage();
                break;
            case State.DlcShopMain:
                BaseAvatarManager.THIS.OnOpenDlcShop();
                break;
            case State.DlcShopPreview:
                InAppPurchasesManager.THIS.ShowPreviewPanel(false, true);
                break;
            case State.DlcShopPopup:
                InAppPurchasesManager.THIS.ShowQuestionPopup(false);
                break;
            case State.DeletePopup:
                BaseAvatarManager.THIS.DeleteAsset(false);
                break;
            case State.DownloadCustomLive2DAvatar:
                InAppPurchasesManager.THIS.OnDownloadCustomLive2DAvatar();
                break;
            case State.DownloadCustomLive2DAvatarTutorial:
                InAppPurchasesManager.THIS.OnCustomLive2DTutorial();
                break;
        }
    }
}
