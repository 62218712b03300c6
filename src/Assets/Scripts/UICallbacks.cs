/*
 * Handlers wired to UI buttons. Most forward to the manager singletons, using the clicked button's
 * name as the asset name. Static helpers tint a button as selected or not.
 */
using UnityEngine;
using UnityEngine.UI;

public class UICallbacks : MonoBehaviour
{
    public static UICallbacks THIS = null;

    private const string UNAVAILABLE_PREFIX = "unavailable_";

    void Awake()
    {
        THIS = this;
    }

    public static void SetButtonState(Button button, bool selected)
    {
        if (button == null || button.image == null)
            return;

        // Tints the image with the button's own pressed or normal color.
        button.image.color = selected ? button.colors.pressedColor : button.colors.normalColor;
    }

    public static void SetInterfaceButtonState(Button button, bool active)
    {
        SetButtonState(button, active);
    }

    public void OnChooseAvatar(Button button)
    {
        BaseAvatarManager.THIS.LoadAvatar(button.name);
    }

    public void OnChooseBackground(Button button)
    {
        BaseAvatarManager.THIS.LoadBackground(button.name);
    }

    public void OnChooseUnavailableAsset(Button button)
    {
        string assetName = button.name;
        // A button named "unavailable_Foo" asks for asset "Foo"; names without the prefix pass
        // unchanged.
        if (assetName.StartsWith(UNAVAILABLE_PREFIX))
            assetName = assetName.Substring(UNAVAILABLE_PREFIX.Length);

        // A purchase targets the whole pack for the custom Live2D pack id, or for any Live2D asset
        // while Live2D avatars are not sold one by one.
        bool isPack = assetName.Equals(InAppPurchasesManager.customLive2DPackID)
            || (BaseAvatarManager.IsLive2D(assetName) && !InAppPurchasesManager.THIS.ShowLive2DAvatarsIndividually);
        InAppPurchasesManager.THIS.RedirectToDlcItemBuy(assetName, isPack);
    }

    public void OnOpenDlcShop()
    {
        BaseAvatarManager.THIS.OnOpenDlcShop();
    }

    public void OnOpenFullscreenSelectMenu(GameObject menu)
    {
        // A null menu falls back to the currently open selection menu.
        BaseAvatarManager.THIS.OnOpenFullscreenSelectMenu(menu != null ? menu : BaseAvatarManager.THIS.GetCurrentSelectionMenu());
    }

    public void OnVideoButtonClick(bool start)
    {
        // Recording is judged by VideoScreen being the top state, so a start click during
        // recording is ignored, while a stop click always stops.
        bool recording = InputEventHandler.THIS.GetCurrentState() == InputEventHandler.State.VideoScreen;
        if (start && !recording)
        {
            MainScript.THIS.OnVideoButtonClick();
        }
        else if (!start)
        {
            MainScript.THIS.StopVideoRecording();
        }
    }

    public void OnBackButtonClick()
    {
        InputEventHandler.THIS.OnBack(false);
    }

    public void AddReward(int LP, DailyReward rewardType)
    {
        // A reward that is not available is skipped without a message.
        if (RewardsScript.THIS == null || !RewardsScript.THIS.DailyRewardAvailable(rewardType))
            return;

        RewardsScript.THIS.GetDailyReward(LP, rewardType);
    }
}
