/*
 * Builds the whole main scene in code. Build creates each root object and its UI tree through
 * small helpers, wires button clicks, registers builders for the prefab paths, and then fills the
 * components' inspector fields with the objects it just made. Buttons reach managers that are
 * created late through local variables captured by lambdas, so those variables must be assigned
 * before any click can happen. Components bound by method group are created first, because binding
 * a delegate needs a live instance. The helpers share one layout convention: a plain UI object
 * keeps the RectTransform defaults, and only Panel, Sized and Scroll change anchors, size or
 * position.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

// The main scene as the scene file holds it: GameObjects, their components, inspector fields and button wiring.
public static class MainScene
{
    // A child object with its components (UI objects get their RectTransform by passing typeof(RectTransform)).
    public static GameObject Make(string name, Transform parent, params Type[] components)
    {
        // The object is created at the scene root. Only a non-null parent moves it.
        GameObject go = new GameObject(name);
        // SetParent with worldPositionStays false keeps the new object's local position, rotation
        // and scale, instead of recomputing them to hold its world placement.
        if (parent != null)
            go.transform.SetParent(parent, false);
        // Components are added in the order given. Passing typeof(RectTransform) first swaps the
        // plain Transform for a RectTransform before any UI component goes on.
        foreach (Type type in components)
            go.AddComponent(type);
        return go;
    }

    /// <summary>
    /// Makes a UI object. Make adds only the RectTransform, and this method then adds the requested
    /// components, so the RectTransform is always in place first and the others never need to be
    /// listed with it. The RectTransform keeps its default centred anchors, which is the basis
    /// Sized relies on.
    /// </summary>
    static GameObject Ui(string name, Transform parent, params Type[] components)
    {
        GameObject go = Make(name, parent, typeof(RectTransform));
        foreach (Type type in components)
            go.AddComponent(type);
        return go;
    }

    // A UI object over its whole parent.
    static GameObject Panel(string name, Transform parent, bool active, params Type[] components)
    {
        // Panel is the only helper that stretches an object: anchors from (0,0) to (1,1) with a
        // zero sizeDelta make its rect exactly match the parent's rect, whatever size the parent
        // has.
        GameObject go = Ui(name, parent, components);
        RectTransform rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        // The active flag is applied last, after the components are on. A panel built inactive
        // stays hidden until game code activates it, while its children can still be marked active
        // themselves.
        go.SetActive(active);
        return go;
    }

    /// <summary>
    /// Gives an object a fixed size and offset. With the default centred anchors from Ui, sizeDelta
    /// is the absolute size and anchoredPosition is measured from the parent's centre. For example,
    /// a 1440 by 400 pivot at y -1000 sits 1000 units below the middle of its parent.
    /// </summary>
    static GameObject Sized(GameObject go, float width, float height, float x = 0f, float y = 0f)
    {
        RectTransform rt = (RectTransform)go.transform;
        rt.sizeDelta = new Vector2(width, height);
        rt.anchoredPosition = new Vector2(x, y);
        return go;
    }

    /// <summary>
    /// Makes a Text object. The default empty text covers labels that game code fills at run time,
    /// such as the error and progress texts.
    /// </summary>
    static Text Label(string name, Transform parent, string text = "")
    {
        // GetComponent fetches the Text that Ui just added, so it is never null here.
        Text t = Ui(name, parent, typeof(Text)).GetComponent<Text>();
        t.text = text;
        return t;
    }

    // A button (Image + Button) whose onClick calls what the inspector wires.
    static Button Btn(string name, Transform parent, params UnityAction[] onClick)
    {
        // Every button gets the same 160 by 160 size at the parent's centre. With no onClick
        // arguments, no listener is added, which leaves the button for game code or a later
        // AddPersistentListener call to wire.
        Button b = Sized(Ui(name, parent, typeof(Image), typeof(Button)), 160f, 160f).GetComponent<Button>();
        // Listeners are added in the order passed. The category and prop buttons rely on this to
        // run their close or load step before the second call.
        foreach (UnityAction call in onClick)
            b.onClick.AddPersistentListener(call);
        return b;
    }

    // A scroll view: ScrollRect on the object, a "Viewport" and its grid content (named as given), a scrollbar.
    static ScrollRect Scroll(string name, Transform parent, string contentName, bool horizontal, bool controller = true)
    {
        // The scroll object fills its parent. Callers that need another size call Sized on it
        // afterwards, as the category strip does.
        GameObject go = Panel(name, parent, true, typeof(ScrollRect));
        ScrollRect scroll = go.GetComponent<ScrollRect>();
        // The controller is optional. Passing false leaves no ScrollRectController on the object
        // and no listener on onValueChanged.
        if (controller)
            scroll.onValueChanged.AddPersistentListener(go.AddComponent<ScrollRectController>().UpdateIndicators);
        // The viewport is a full-size child panel, so the visible area matches the scroll object.
        scroll.viewport = (RectTransform)Panel("Viewport", go.transform, true).transform;
        GameObject content = Ui(contentName, scroll.viewport, typeof(GridLayoutGroup));
        RectTransform rt = (RectTransform)content.transform;
        // Content is pinned to the top-left with a top-left pivot, so it grows rightward or
        // downward from that corner.
        rt.anchorMin = new Vector2(0f, 1f);
        // A horizontal strip anchors both x anchors at 0 and keeps a fixed 200-unit height, the
        // height of one cell. A vertical list stretches across the full viewport width and starts
        // with zero height.
        rt.anchorMax = new Vector2(horizontal ? 0f : 1f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.sizeDelta = horizontal ? new Vector2(0f, 200f) : Vector2.zero;
        GridLayoutGroup grid = content.GetComponent<GridLayoutGroup>();
        grid.cellSize = new Vector2(200f, 200f);
        // One fixed row makes horizontal items run rightward. Four fixed columns make vertical
        // items wrap into rows of four. With 200 by 200 cells, ten items form a single 2000-wide
        // row in a strip, or three rows in a list.
        grid.constraint = horizontal ? GridLayoutGroup.Constraint.FixedRowCount : GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = horizontal ? 1 : 4;
        scroll.content = rt;
        // Only one scroll direction is enabled, matching the layout chosen above.
        scroll.horizontal = horizontal;
        scroll.vertical = !horizontal;
        // One scrollbar is made per scroll view, and it is attached to whichever axis is enabled.
        Scrollbar bar = Ui("Scrollbar", go.transform, typeof(Scrollbar)).GetComponent<Scrollbar>();
        if (horizontal)
            scroll.horizontalScrollbar = bar;
        else
            scroll.verticalScrollbar = bar;
        return scroll;
    }

    /// <summary>
    /// A short alias for GetComponent used throughout Build. It returns null if the object lacks T.
    /// </summary>
    static T Get<T>(GameObject go) where T : Component
    {
        return go.GetComponent<T>();
    }

    public static void Build()
    {
        // Objects are made in the order their Awake/Start must run (the engine calls them in creation order):
        // input, localisation, notifications, ads, MainScript, the UI (option check boxes), then the shop, avatars, promotions, rewards...
        // Buttons call the components through these variables, set as the objects are made.
        InAppPurchasesManager shop = null;
        BaseAvatarManager bam = null;
        RewardsScript rewards = null;
        CustomizationManager customization = null;
        PropsManager props = null;
        // The EventSystem is needed for any UI button or scroll view to receive pointer input.
        Make("EventSystem", null, typeof(EventSystem));
        Make("InputEventHandler", null, typeof(InputEventHandler));
        // callbacks, localization and main are created before any button uses them, because their
        // methods are bound by method group, and binding a method group on a null instance throws
        // NullReferenceException.
        UICallbacks callbacks = Get<UICallbacks>(Make("UICallbacks", null, typeof(UICallbacks)));
        LocalizationManager localization = Get<LocalizationManager>(Make("LocalizationManager", null, typeof(LocalizationManager)));
        NotificationManager notifications = Get<NotificationManager>(Make("NotificationManager", null, typeof(NotificationManager)));
        AdsUI ads = Get<AdsUI>(Make("AdsUI", null, typeof(AdsUI)));
        // The main camera object carries the camera together with MainScript and the tracking and
        // video-copy components. MainScript is read back below, and VideoTextureCopy is handed to
        // it later as VideoTextureCopyOwner.
        GameObject mainCamera = Make("MainCamera", null, typeof(Camera), typeof(MainScript), typeof(ULSeeTrackerInterface), typeof(VideoTextureCopy));
        mainCamera.tag = "MainCamera";
        MainScript main = Get<MainScript>(mainCamera);
        Make("UICamera", null, typeof(Camera));
        // The canvas gets its RectTransform first so that Canvas and CanvasScaler go onto a
        // rect-based object.
        GameObject canvas = Make("Canvas", null, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));

        // ---- canvas ----
        Sized(canvas, 1440f, 2560f);
        // The scaler's reference resolution equals the canvas size set just above, 1440 by 2560,
        // so layout numbers elsewhere in Build are in that reference space.
        Get<CanvasScaler>(canvas).referenceResolution = new Vector2(1440f, 2560f);
        Transform c = canvas.transform;
        GameObject renderWidget = Panel("MainRenderTargetWidget", c, true, typeof(RawImage), typeof(PinchZoom), typeof(GameController));
        Transform ui = Panel("UI", c, true).transform;
        GameObject feed = Sized(Ui("UICameraFeed", ui, typeof(RawImage)), 480f, 640f);
        Ui("UICameraFeedOutline", feed.transform, typeof(Image));
        Btn("ChangeCameraFacing", ui, main.ToggleCamera);
        // A second camera-facing button with the same handler starts hidden.
        Btn("ChangeCameraFacingNoFeed", ui, main.ToggleCamera).gameObject.SetActive(false);
        Label("FPSText", ui, "FPS");

        // interface buttons
        GameObject iface = Panel("Interface_FaceRig", ui, true);
        GameObject top = Panel("TopSurface", iface.transform, true);
        GameObject bottom = Panel("BottomSurface", iface.transform, true);
        Button shopButton = Btn("ShopButton", top.transform, callbacks.OnOpenDlcShop);
        // A lambda is needed because bam is still null here. A method group would fail at this
        // point, while the lambda reads bam at click time.
        Btn("OptionsButton", top.transform, () => bam.OnOpenOptionsWindow());
        Button backButton = Btn("BackButton", top.transform, callbacks.OnBackButtonClick);
        Button calibrateFacing = Btn("ChangeCameraFacingCalibrate", top.transform, main.ToggleCamera);
        Button avatarsButton = Btn("AvatarsButton", bottom.transform, () => bam.OnToggleSelectionMenu());
        Button screenshotButton = Btn("ScreenshotButton", bottom.transform, () => main.OnScreenshotButtonClick(false));
        Button videoButton = Btn("VideoButton", bottom.transform, () => callbacks.OnVideoButtonClick(true));
        Button calibrateButton = Btn("CalibrateButton", bottom.transform, () => main.SetCalibrateUI(true, true));
        Btn("PropsButton", bottom.transform, () => props.OnAddProp());
        Btn("CustomizeButton", bottom.transform, () => customization.Toggle());
        // The special-action buttons go through the static InputFilter.THIS at click time, so they
        // need no local variable.
        Btn("OXJ_Action1", bottom.transform, () => InputFilter.THIS.TriggerSpecialAction(1));
        Btn("OXJ_Action2", bottom.transform, () => InputFilter.THIS.TriggerSpecialAction(2));
        // This panel and the loyalty bar panel start inactive. Both are handed later to the avatar
        // and rewards managers to show.
        GameObject useInfo = Panel("AvatarUseInfo", iface.transform, false, typeof(Image));
        Label("AvatarUseInfoText", useInfo.transform);
        GameObject loyaltyBarPanel = Panel("LoyaltyBarPanel", iface.transform, false);
        GameObject loyaltyBar = Ui("LoyaltyBar", loyaltyBarPanel.transform, typeof(Image));

        // pivots of the sliding windows
        GameObject Pivot(string name, float y) { return Sized(Ui(name, ui), 1440f, 400f, 0f, y); }
        GameObject menuShow = Pivot("Pivot_MenuShow", -1000f);
        GameObject menuHide = Pivot("Pivot_MenuHide", -1500f);
        GameObject categoryShow = Pivot("Pivot_CategoryMenuShow", -700f);
        GameObject categoryHide = Pivot("Pivot_CategoryMenuHide", -1500f);
        GameObject fullscreenShow = Pivot("Pivot_FullscreenShow", 0f);
        // The fullscreen hide marker sits at -2560, one full canvas height below the show marker
        // at 0.
        GameObject fullscreenHide = Pivot("Pivot_FullscreenHide", -2560f);
        GameObject customizationShow = Pivot("Pivot_CustomizationWindow_Show", -900f);
        GameObject customizationHide = Pivot("Pivot_CustomizationWindow_Hide", -1500f);

        // category menu and the selection menus
        GameObject categoryMenu = Sized(Ui("CategoryMenu", ui), 1440f, 300f, 0f, -1500f);
        categoryMenu.SetActive(false);
        // the category strip stays active (FinishLoadAvatar reads the text of its "Backgrounds" button); the menu slides behind it
        ScrollRect categoryWindow = Scroll("CategoryWindow", ui, "CategoryContent", true, false);
        // The strip is resized after Scroll because Scroll always stretches to the parent. It
        // becomes a 1440 by 200 band at y -1100.
        Sized(categoryWindow.gameObject, 1440f, 200f, 0f, -1100f);
        // a category button closes the open menu and toggles its own
        Label("Text", Btn("Avatars", categoryWindow.content, () => bam.CloseCurrentSelectionMenu(), () => bam.OnOpenAvatarsWindow()).transform, "Avatars");
        Label("Text", Btn("Facemasks", categoryWindow.content, () => bam.CloseCurrentSelectionMenu(), () => bam.OnOpenFacemasksWindow()).transform, "Facemasks");
        Label("Text", Btn("Live2D", categoryWindow.content, () => bam.CloseCurrentSelectionMenu(), () => bam.OnOpenLive2DWindow()).transform, "Live2D");
        Label("Text", Btn("Recent", categoryWindow.content, () => bam.CloseCurrentSelectionMenu(), () => bam.OnOpenRecentWindow()).transform, "Recent");
        Label("Text", Btn("Backgrounds", categoryWindow.content, () => bam.CloseCurrentSelectionMenu(), () => bam.OnOpenBackgroundsWindow()).transform, "Backgrounds");
        // The selection marker and its delete button live under the category strip and start
        // hidden.
        GameObject selectedAvatar = Ui("SelectedAvatarObject", categoryWindow.transform, typeof(Image));
        Btn("DeleteAvatar", selectedAvatar.transform, () => bam.OnDeleteAsset());
        selectedAvatar.SetActive(false);

        // A local helper that builds one selection menu: arrows, a horizontal scroll view with a
        // controller, and a fullscreen button. The menu starts hidden at the hide height. The
        // scroll view comes back through the out parameter so its GameObject can be given to bam
        // as the window.
        GameObject Menu(string name, string window, out ScrollRect scroll)
        {
            GameObject menu = Sized(Ui(name, ui), 1440f, 400f, 0f, -1500f);
            Ui("LeftArrow", menu.transform, typeof(Image));
            Ui("RightArrow", menu.transform, typeof(Image));
            scroll = Scroll(window, menu.transform, "Content", true);
            GameObject fullscreenPanel = Ui("OpenFullscreenMenuPanel", menu.transform, typeof(Image));
            // The lambda captures this call's own menu, so each fullscreen button opens its own
            // menu.
            Ui("OpenFullscreenMenuButton", Btn("OpenFullscreenMenu", fullscreenPanel.transform, () => callbacks.OnOpenFullscreenSelectMenu(menu)).transform, typeof(Image));
            menu.SetActive(false);
            return menu;
        }
        // The five menus differ only in their names. Each window scroll is kept for the bam fields
        // further down.
        GameObject avatarsMenu = Menu("AvatarsMenu", "AvatarsWindow", out ScrollRect avatarsWindow);
        GameObject facemasksMenu = Menu("FacemasksMenu", "FacemasksWindow", out ScrollRect facemasksWindow);
        GameObject live2DMenu = Menu("Live2DMenu", "Live2DWindow", out ScrollRect live2DWindow);
        GameObject recentMenu = Menu("RecentMenu", "RecentWindow", out ScrollRect recentWindow);
        GameObject backgroundsMenu = Menu("BackgroundsMenu", "BackgroundsWindow", out ScrollRect backgroundsWindow);
        // The selected-background marker is parented to the backgrounds window and starts hidden.
        GameObject selectedBackground = Ui("SelectedBackgroundObject", backgroundsWindow.transform, typeof(Image));
        selectedBackground.SetActive(false);

        // options window
        GameObject options = Panel("OptionsWindow", ui, true, typeof(Image));
        GameObject tabs = Ui("TabsPanel", options.transform);
        // The tabs are made without listeners first, because each listener needs the tab's own
        // GameObject, which exists only after Btn returns.
        GameObject optionsTab = Btn("OptionsTab", tabs.transform).gameObject;
        GameObject aboutTab = Btn("AboutTab", tabs.transform).gameObject;
        optionsTab.GetComponent<Button>().onClick.AddPersistentListener(() => bam.OnOptionsTabsPanelClicked(optionsTab));
        aboutTab.GetComponent<Button>().onClick.AddPersistentListener(() => bam.OnOptionsTabsPanelClicked(aboutTab));
        Text optionsTabText = Label("Text", optionsTab.transform, "Options");
        Text aboutTabText = Label("Text", aboutTab.transform, "About");
        GameObject optionsStrip = Panel("OptionsStrip", options.transform, true);
        ScrollRect optionsScroll = Scroll("OptionsScroll", optionsStrip.transform, "OptionsContent", false, false);
        // The shared Scroll sets four columns for vertical lists. This override makes the options
        // a single column.
        Get<GridLayoutGroup>(optionsScroll.content.gameObject).constraintCount = 1;
        List<CheckBox> checkBoxes = new List<CheckBox>();
        // A local helper that makes one option row. It fills the CheckBox fields with a toggle
        // button and label and records the box in checkBoxes, which later supplies one
        // localized-text entry per option.
        CheckBox Option(string name, CheckBox.CheckBoxType type, string textId)
        {
            GameObject option = Ui(name, optionsScroll.content, typeof(CheckBox));
            CheckBox check = Get<CheckBox>(option);
            check.Type = type;
            check.OptionName = textId;
            check.ToggleButton = Btn("Toggle", option.transform);
            check.ToggleText = Label("Label", option.transform, textId);
            checkBoxes.Add(check);
            return check;
        }
        Option("HDOption", CheckBox.CheckBoxType.CBT_CHANGE_RES, "txt_optionHD");
        Option("RetargetingOption", CheckBox.CheckBoxType.CBT_RETARGETING, "txt_optionRetargeting");
        // Only this option starts switched on. The others keep the CheckBox default.
        Option("CalibrateUIOption", CheckBox.CheckBoxType.CBT_USE_CALIBRATE_UI, "txt_optionCalibrateUI").IsOn = true;
        Option("PreviewCropOption", CheckBox.CheckBoxType.CBT_PREVIEW_CROP, "txt_optionPreviewCrop");
        Option("LeftHandedOption", CheckBox.CheckBoxType.CBT_LEFT_HANDED, "txt_optionLeftHanded");
        Option("WifiDownloadOption", CheckBox.CheckBoxType.CBT_WIFI_DOWNLOAD, "txt_optionWifiDownload");
        Option("AutoDownloadOption", CheckBox.CheckBoxType.CBT_AUTO_DOWNLOAD, "txt_optionAutoDownload");
        Option("AutoSaveMediaOption", CheckBox.CheckBoxType.CBT_AUTO_SAVE_MEDIA, "txt_optionAutoSaveMedia");
        Btn("LanguageButton", optionsStrip.transform, localization.OnChangeLanguage);
        // Find looks up a direct child of the strip by name and finds the language button created
        // on the previous line. The flag image goes under it and is later given to the
        // localization manager.
        Image flag = Ui("Flag", optionsStrip.transform.Find("LanguageButton"), typeof(Image)).GetComponent<Image>();
        // The about strip starts hidden while the options strip is shown, so the window opens on
        // the options tab.
        GameObject aboutStrip = Panel("AboutStrip", options.transform, false);
        Btn("ShareAppButton", aboutStrip.transform, main.OnShareAppButtonClick);
        Btn("SupportButton", aboutStrip.transform, main.OnSupportButtonClick);
        Btn("RateButton", aboutStrip.transform, main.OnRateAppButtonClick);
        Btn("WebsiteButton", aboutStrip.transform, () => main.OnVisitWebsiteButtonClick("http://www.facerig.com"));

        GameObject languages = Panel("LanguageListPanel", ui, false);
        // There are eight language codes. C# foreach gives each iteration its own code variable,
        // so each lambda keeps its own value, and each button selects its language and then calls
        // OnChangeLanguage.
        foreach (string code in new[] { "EN", "FR", "IT", "ES", "DE", "JA", "CH", "RU" })
            Ui("Icon", Btn(code, languages.transform, () => localization.OnSelectedLanguage(code), localization.OnChangeLanguage).transform, typeof(Image));

        // shop
        GameObject dlc = Panel("DlcWindow", ui, true, typeof(Image));
        GameObject shopTabs = Ui("TabsPanel", dlc.transform);
        GameObject loyaltyTab = Btn("LoyaltyPacks", shopTabs.transform).gameObject;
        GameObject packsTab = Btn("AvatarPacks", shopTabs.transform).gameObject;
        // shop is still null here, so these tab listeners are lambdas that read it at click time.
        loyaltyTab.GetComponent<Button>().onClick.AddPersistentListener(() => shop.OnTabsPanelClicked(loyaltyTab));
        packsTab.GetComponent<Button>().onClick.AddPersistentListener(() => shop.OnTabsPanelClicked(packsTab));
        GameObject loyaltyInfo = Ui("LoyaltyInfoPanel", dlc.transform);
        Label("LoyaltyPointsText", loyaltyInfo.transform);
        GameObject buyUnlock = Ui("AvatarPacksBuyUnlock", dlc.transform);
        GameObject avatarsTabs = Ui("AvatarsTabs", buyUnlock.transform);
        GameObject avatarsTab = Btn("Avatars", avatarsTabs.transform).gameObject;
        GameObject dealsTab = Btn("AvatarDeals", avatarsTabs.transform).gameObject;
        avatarsTab.GetComponent<Button>().onClick.AddPersistentListener(() => shop.OnAvatarsTabsPanelClicked(avatarsTab));
        dealsTab.GetComponent<Button>().onClick.AddPersistentListener(() => shop.OnAvatarsTabsPanelClicked(dealsTab));
        // Of the shop's sub-panels, only the avatars panel starts active. The loyalty, packs,
        // preview, popup and error panels start hidden.
        GameObject loyaltyPanel = Panel("LoyaltyPanel", dlc.transform, false);
        Scroll("LoyaltyScroll", loyaltyPanel.transform, "Content", false);
        GameObject avatarsPanel = Panel("AvatarsPanel", dlc.transform, true);
        Ui("Live2DLogo", avatarsPanel.transform, typeof(Image));
        ScrollRect avatarList = Scroll("AvatarList", avatarsPanel.transform, "AvatarListContent", false, false);
        // Scroll puts one grid on the content. It is removed so that the two lists below can each
        // carry their own grid. DestroyImmediate removes it at once rather than at the end of the
        // frame.
        Destroy(Get<GridLayoutGroup>(avatarList.content.gameObject));
        GameObject facerigList = Panel("FacerigAvatarList", avatarList.content, true, typeof(GridLayoutGroup));
        GameObject live2DList = Panel("Live2DAvatarList", avatarList.content, true, typeof(GridLayoutGroup));
        foreach (GameObject list in new[] { facerigList, live2DList })
        {
            // Both lists get the same four-column layout, the same column count Scroll uses for
            // vertical lists.
            Get<GridLayoutGroup>(list).constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            Get<GridLayoutGroup>(list).constraintCount = 4;
        }
        GameObject selectedDlc = Ui("SelectedDlc", avatarsPanel.transform, typeof(Image));
        selectedDlc.SetActive(false);
        GameObject packsPanel = Panel("PacksPanel", dlc.transform, false);
        GameObject packContent = Panel("PackContentWindow", packsPanel.transform, true, typeof(GridLayoutGroup));
        GameObject preview = Panel("PreviewPanel", dlc.transform, false);
        ScrollRect previewScroll = Scroll("PreviewScroll", preview.transform, "Content", false, false);
        Ui("PreviewAvatarPanel", preview.transform, typeof(Image));
        Label("Title", preview.transform);
        ScrollRect descriptionScroll = Scroll("DescriptionScroll", preview.transform, "DescriptionContent", false);
        Label("Description", descriptionScroll.content);
        Ui("LockState", preview.transform, typeof(Image));
        Label("BuyButtonText", Btn("BuyButton", preview.transform).transform);
        Label("UnlockButtonText", Btn("UnlockButton", preview.transform).transform);
        Label("OpenButtonText", Btn("OpenButton", preview.transform).transform);
        GameObject popup = Panel("PopupPanel", dlc.transform, false);
        Label("Description", popup.transform);
        Btn("YesButton", popup.transform);
        Btn("NoButton", popup.transform);
        Btn("OkButton", popup.transform);
        GameObject error = Panel("ErrorPanel", dlc.transform, false);
        Label("ErrorText", error.transform);
        GameObject redeem = Ui("RedeemCode", dlc.transform);
        InputField redeemInput = Ui("RedeemCodeInput", redeem.transform, typeof(InputField)).GetComponent<InputField>();
        Btn("RedeemButton", redeem.transform, () => shop.RedeemDlcCode(redeemInput));
        // RestorePurchases is bound as a static method, so it works although shop is still null.
        GameObject restore = Btn("RestorePurchases", dlc.transform, InAppPurchasesManager.RestorePurchases).gameObject;

        GameObject downloadLive2D = Panel("DownloadCustomLive2DPanel", ui, false);
        InputField urlInput = Ui("UrlInput", downloadLive2D.transform, typeof(InputField)).GetComponent<InputField>();
        // The lambda captures the input field, so the download reads whatever URL is typed at
        // click time.
        Btn("DownloadButton", downloadLive2D.transform, () => shop.DownloadCustomLive2DAvatar(urlInput));
        Btn("TutorialButton", downloadLive2D.transform, () => shop.OnCustomLive2DTutorial());
        Label("ProgressText", downloadLive2D.transform);
        Ui("ProgressBar", downloadLive2D.transform, typeof(Slider));
        Label("ZipTaskStatus", downloadLive2D.transform);
        GameObject tutorialHolder = Panel("DownloadCustomLive2DTutorial", ui, true);
        Ui("LeftArrow", tutorialHolder.transform, typeof(Image));
        Ui("RightArrow", tutorialHolder.transform, typeof(Image));
        // The tutorial holder stays active with its arrows, while the tutorial scroll view itself
        // starts hidden.
        GameObject tutorial = Scroll("DownloadCustomLive2DTutorialPanel", tutorialHolder.transform, "TutorialContent", true).gameObject;
        tutorial.SetActive(false);

        // popups and panels
        GameObject deletePopup = Panel("DeleteAssetPopup", ui, false);
        Label("Text", Ui("Title", deletePopup.transform).transform);
        Label("Description", deletePopup.transform);
        Btn("YesButton", deletePopup.transform);
        Btn("NoButton", deletePopup.transform);
        GameObject loading = Panel("LoadingScreen", ui, false, typeof(Image));

        GameObject dailyLogin = Panel("DailyLoginPanel", ui, false, typeof(Image));
        Btn("HideDailyLogin", dailyLogin.transform, () => rewards.HideDailyLogin());
        // The waiting panel is marked active but sits under the inactive daily-login panel, so it
        // shows only when that parent is activated.
        GameObject waiting = Panel("WaitingSavegamePanel", dailyLogin.transform, true);
        Label("DayInfo", waiting.transform);
        // day, dayInfo and locks are kept as locals for the rewards fields below. Their parent
        // DayPanel starts hidden.
        GameObject dayPanel = Ui("DayPanel", dailyLogin.transform);
        dayPanel.SetActive(false);
        GameObject day = Ui("Day", dayPanel.transform, typeof(Image));
        Text dayInfo = Label("DayInfoText", dayPanel.transform);
        GameObject locks = Ui("Lock", dayPanel.transform, typeof(Image));

        GameObject intro = Panel("IntroPanel", ui, false);
        Ui("IntroMessage", intro.transform, typeof(Image));
        Ui("IntroCalibrateMessage", intro.transform, typeof(Image));

        // The notification popup carries a CanvasGroup and an animation controller on the same
        // object, and starts hidden.
        GameObject notification = Panel("NotificationPopup", ui, false, typeof(CanvasGroup), typeof(GenericAnimController));
        Ui("NotificationIcon", notification.transform, typeof(Image));
        Label("NotificationText", notification.transform);

        GameObject newFace = Panel("NewFaceDetected", ui, false, typeof(RawImage));
        Label("Title", newFace.transform);
        Label("CalibrationDescription", newFace.transform);
        // This button and the calibrate face mask call SetCalibrateUI with false, true, while the
        // bottom-bar calibrate button passes true, true.
        Btn("CalibrateButton", newFace.transform, () => main.SetCalibrateUI(false, true));
        Label("ScanFace", newFace.transform);
        GameObject calibratePreview = Panel("CalibratePreviewPanel", ui, false);
        GameObject calibrateWidget = Sized(Ui("CalibrateCameraPreviewWidget", calibratePreview.transform, typeof(RawImage), typeof(AspectRatioFitter)), 480f, 640f);
        GameObject calibrateMask = Btn("CalibrateFaceMask", calibratePreview.transform, () => main.SetCalibrateUI(false, true)).gameObject;

        GameObject screenshot = Panel("ScreenshotPanel", ui, false);
        GameObject previewFrame = Panel("PreviewFrame", screenshot.transform, true);
        Panel("PreviewImage", previewFrame.transform, true, typeof(RawImage), typeof(AspectRatioFitter));
        // The screenshot animation panel starts hidden inside the hidden screenshot panel.
        Panel("ScreenshotAnim", screenshot.transform, false, typeof(Image), typeof(GenericAnimController));
        Btn("PlayButton", screenshot.transform, main.OnVideoPlay);
        Btn("SharePanel", screenshot.transform);
        Btn("CloseScreenshotButton", screenshot.transform, callbacks.OnBackButtonClick);

        // customisation and props
        GameObject customizationMenu = Sized(Ui("CustomizationMenu", ui), 1440f, 600f, 0f, -1500f);
        customizationMenu.SetActive(false);
        GameObject customizationContent = Ui("CustomizationContent", customizationMenu.transform);
        // Six customization slots are built.
        for (int i = 0; i < 6; i++)
        {
            // index copies i because a for loop has one i for the whole loop. Capturing i directly
            // would make every slot report 6 when clicked, while the copy gives slot 2 the value
            // 2.
            int index = i;
            Button item = Btn("Customization" + i, customizationContent.transform);
            item.onClick.AddPersistentListener(() => customization.OnSelectedCustomization(item, index));
            Label("Name", item.transform);
            // The strip image is white with zero alpha, so it starts invisible.
            Ui("Strip", item.transform, typeof(Image)).GetComponent<Image>().color = new Color(1f, 1f, 1f, 0f);
        }
        GameObject picker = Ui("ColorPicker", customizationMenu.transform, typeof(HSVPicker));
        HSVPicker hsv = Get<HSVPicker>(picker);
        // The preset buttons set hue only for the colours. Hue 0, 1/3 and 2/3 with full saturation
        // and value give red, green and blue, and white uses zero saturation at full value.
        Btn("Red", picker.transform, () => hsv.SetHSV(0f, 1f, 1f));
        Btn("Green", picker.transform, () => hsv.SetHSV(1f / 3f, 1f, 1f));
        Btn("Blue", picker.transform, () => hsv.SetHSV(2f / 3f, 1f, 1f));
        Btn("White", picker.transform, () => hsv.SetHSV(0f, 0f, 1f));
        GameObject customizationStrip = Ui("CustomizationStrip", customizationMenu.transform, typeof(Image));
        GameObject choosePropPanel = Panel("ChoosePropPanel", ui, true);
        // Each prop button loads its prop first and then hides the chooser. props is read at click
        // time.
        Btn("GlassesButton", choosePropPanel.transform, () => props.LoadProp("glasses"), () => props.HidePropWidow());
        Btn("TopHatButton", choosePropPanel.transform, () => props.LoadProp("top_hat"), () => props.HidePropWidow());

        // ---- video canvases ----
        GameObject videoCanvas = Make("VideoCanvas", null, typeof(RectTransform), typeof(Canvas));
        Sized(videoCanvas, 1440f, 2560f);
        GameObject videoWidget = Panel("VideoRenderWidget", videoCanvas.transform, true, typeof(RawImage));
        GameObject aspectMask = Panel("AspectRatioMask", videoCanvas.transform, false);
        // The two masks start hidden with their parent AspectRatioMask.
        Sized(Ui("TopMask", aspectMask.transform, typeof(Image)), 1f, 100f);
        Sized(Ui("BottomMask", aspectMask.transform, typeof(Image)), 1f, 100f);
        GameObject logoPanel = Panel("LogoPanel", videoCanvas.transform, true);
        Sized(Ui("VideoCanvas_Logo", logoPanel.transform, typeof(Image)), 300f, 100f);
        GameObject videoOverlay = Make("VideoCanvasOverlay", null, typeof(RectTransform), typeof(Canvas));
        Sized(videoOverlay, 1440f, 2560f);
        // The overlay's button calls OnVideoButtonClick with false, while the bottom-bar video
        // button passes true.
        Btn("VideoButtonOn", videoOverlay.transform, () => callbacks.OnVideoButtonClick(false));
        GameObject recBlinker = Ui("RecBlinker", videoOverlay.transform, typeof(Image));

        // ---- the other managers ----
        shop = Get<InAppPurchasesManager>(Make("InAppPurchasesManager", null, typeof(InAppPurchasesManager)));
        bam = Get<BaseAvatarManager>(Make("BaseAvatarManager", null, typeof(BaseAvatarManager)));
        Make("PromoManager", null, typeof(PromoManager));
        rewards = Get<RewardsScript>(Make("RewardsScript", null, typeof(RewardsScript)));
        Make("LightManager", null, typeof(LightManager));
        GameObject inputFilter = Make("InputFilter", null, typeof(InputFilter), typeof(Avatar3D), typeof(Avatar2D));
        Make("AnimatedNormals", null, typeof(AnimatedNormals));
        customization = Get<CustomizationManager>(Make("CustomizationManager", null, typeof(CustomizationManager)));
        props = Get<PropsManager>(Make("PropsManager", null, typeof(PropsManager)));
        // A second camera, tagged like the first, carries the output-copy and downscale
        // components. Its Camera gets the capture target at the end of Build.
        GameObject cubemapCamera = Make("Main Camera", null, typeof(Camera), typeof(CopyOutputWithUI), typeof(DownscaleCommandBuffer));
        cubemapCamera.tag = "MainCamera";
        Make("RawImage", null, typeof(RectTransform), typeof(RawImage));
        CubemapConvertor convertor = Get<CubemapConvertor>(Make("CubemapConvertor", null, typeof(CubemapConvertor)));

        // ---- prefabs (assets referenced from the inspector) ----
        UnityHost.RegisterPrefab("UI/MenuItem", () => MenuItem("MenuItem"));
        UnityHost.RegisterPrefab("UI/ShopAvatarItem", () => MenuItem("ShopAvatarItem"));
        // The pack item's promo marker starts hidden, like the one in MenuItem.
        UnityHost.RegisterPrefab("UI/PackItemButton", () =>
        {
            GameObject item = Ui("PackItemButton", null, typeof(Image));
            Label("PackTitle", item.transform);
            Ui("PackImage", item.transform, typeof(Image));
            Btn("PackPreviewButton", item.transform);
            Ui("PackPromoState", item.transform, typeof(Image)).SetActive(false);
            return item;
        });
        UnityHost.RegisterPrefab("UI/LoyaltyPack", () =>
        {
            GameObject item = Ui("LoyaltyPack", null, typeof(Image));
            Label("Title", item.transform);
            Label("Text", Btn("BuyButton", item.transform).transform);
            Ui("Image", item.transform, typeof(Image));
            return item;
        });
        UnityHost.RegisterPrefab("UI/BoneSphere", () =>
        {
            GameObject sphere = Make("BoneSphere", null, typeof(MeshRenderer));
            // The renderer's material property returns the renderer's own instance. The colour set
            // on the next line applies to the new transparent material made from the named shader.
            sphere.GetComponent<MeshRenderer>().material = new Material(Shader.Find("Custom/FRStandardTransparent"));
            sphere.GetComponent<MeshRenderer>().material.SetColor("_Color", Color.white);
            return sphere;
        });

        // ---- inspector fields ----
        localization.CurrentLanguageFlag = flag;
        localization.LanguageListPanel = languages;
        List<LocalizationManager.LocalizedText> texts = new List<LocalizationManager.LocalizedText>();
        foreach (CheckBox check in checkBoxes)
            texts.Add(new LocalizationManager.LocalizedText { textObject = check.gameObject, textID = check.OptionName });
        texts.Add(new LocalizationManager.LocalizedText { textObject = optionsTabText.gameObject, textID = "txt_optionsTab" });
        texts.Add(new LocalizationManager.LocalizedText { textObject = aboutTabText.gameObject, textID = "txt_aboutTab" });
        localization.localizedTexts = texts.ToArray();

        // The array has five slots, none of them filled here.
        notifications.notificationSprites = new Sprite[5];

        // The ads component gets the bottom button bar to move and the main render widget to
        // scale.
        ads.ObjectsToMove = new[] { (RectTransform)bottom.transform };
        ads.ObjectsToScale = new[] { (RectTransform)renderWidget.transform };

        Camera mainCam = Get<Camera>(mainCamera);
        // The main camera's field of view is set to 30 degrees.
        mainCam.fieldOfView = 30f;
        main.NewFaceDetected = newFace;
        main.ScreenshotPanel = screenshot;
        main.NotificationPopup = notification;
        main.VideoCanvas = videoCanvas;
        main.VideoCanvasOverlay = videoOverlay;
        main.RecBlinker = recBlinker;
        main.MainCanvas = canvas;
        main.MainRenderTargetWidget = renderWidget;
        main.VideoRenderWidget = videoWidget;
        main.Interface_FaceRig = iface;
        // The VideoTextureCopy added to the main camera object is passed as its owner.
        main.VideoTextureCopyOwner = Get<VideoTextureCopy>(mainCamera);
        main.CalibratePreviewPanel = calibratePreview;
        main.CalibrateCameraPreviewWidget = calibrateWidget;
        main.CalibrateFaceMask = calibrateMask;
        main.IntroPanel = intro;

        shop.DlcWindow = dlc;
        shop.PacksPanel = packsPanel;
        shop.AvatarsPanel = avatarsPanel;
        shop.SelectedDlc = selectedDlc;
        shop.LoyaltyPanel = loyaltyPanel;
        shop.PreviewPanel = preview;
        shop.PopupPanel = popup;
        shop.LoyaltyInfoPanel = loyaltyInfo;
        shop.ErrorPanel = error;
        shop.TabsPanel = shopTabs;
        shop.AvatarsTabsPanel = avatarsTabs;
        // The three shop prefab loads use paths registered above. The avatar item shares the
        // MenuItem builder with the avatar menu items.
        shop.PackItemButtonPrefab = Resources.Load<GameObject>("UI/PackItemButton");
        shop.LoyaltyPackPrefab = Resources.Load<GameObject>("UI/LoyaltyPack");
        shop.AvatarMenuItemPrefab = Resources.Load<GameObject>("UI/ShopAvatarItem");
        // The pack icons array has three slots, none of them filled here.
        shop.PacksIcons = new Sprite[3];
        shop.FacerigAvatarList = facerigList;
        shop.Live2DAvatarList = live2DList;
        shop.PackContentWindow = packContent;
        shop.RedeemCodeObject = redeem;
        shop.RestorePurchasesObject = restore;
        shop.DownloadCustomLive2DPanel = downloadLive2D;
        shop.DownloadCustomLive2DTutorialPanel = tutorial;

        // The menu item comes from the MenuItem builder, and the four lists are text assets loaded
        // by name.
        bam.MenuItemPrefab = Resources.Load<GameObject>("UI/MenuItem");
        bam.AvatarListTxt = Resources.Load<TextAsset>("AvatarList");
        bam.FacemaskListTxt = Resources.Load<TextAsset>("FacemaskList");
        bam.BackgroundListTxt = Resources.Load<TextAsset>("BackgroundList");
        bam.Live2DListTxt = Resources.Load<TextAsset>("Live2DList");
        bam.InterfaceFacerig = iface;
        bam.ShopWindow = dlc;
        bam.CategoryWindow = categoryWindow.gameObject;
        bam.AvatarsWindow = avatarsWindow.gameObject;
        bam.FacemasksWindow = facemasksWindow.gameObject;
        bam.Live2DWindow = live2DWindow.gameObject;
        bam.RecentWindow = recentWindow.gameObject;
        bam.BackgroundsWindow = backgroundsWindow.gameObject;
        bam.CategoryMenu = categoryMenu;
        bam.AvatarsMenu = avatarsMenu;
        bam.FacemasksMenu = facemasksMenu;
        bam.Live2DMenu = live2DMenu;
        bam.RecentMenu = recentMenu;
        bam.BackgroundsMenu = backgroundsMenu;
        bam.AvatarsButton = avatarsButton;
        bam.ScreenshotButton = screenshotButton;
        bam.VideoButton = videoButton;
        bam.CalibrateButton = calibrateButton;
        bam.ShopButton = shopButton;
        bam.BackButton = backButton;
        bam.ChangeCameraFacingButton = calibrateFacing;
        bam.Pivot_MenuShow = menuShow;
        bam.Pivot_MenuHide = menuHide;
        bam.Pivot_CategoryMenuShow = categoryShow;
        bam.Pivot_CategoryMenuHide = categoryHide;
        bam.SelectedAvatarObject = selectedAvatar;
        bam.SelectedBackgroundObject = selectedBackground;
        bam.DeleteAssetPopup = deletePopup;
        bam.OptionsWindow = options;
        bam.Pivot_FullscreenShow = fullscreenShow;
        bam.Pivot_FullscreenHide = fullscreenHide;
        bam.LoyaltyBarPanel = loyaltyBarPanel;
        bam.AvatarUseInfo = useInfo;
        bam.LoadingScreen = loading;
        bam.MainCamera = mainCam;
        bam.InputFilterComp = Get<InputFilter>(inputFilter);
        // A relative path string handed to the avatar manager for custom Live2D avatars.
        bam.Live2DCustomAvatarsPath = "Live2D/";

        // The loyalty bar panel is shared: both bam and rewards get the same object.
        rewards.loyaltyBarPanel = loyaltyBarPanel;
        rewards.loyaltyBar = loyaltyBar;
        rewards.dailyLoginPanel = dailyLogin;
        rewards.WaitingSavegamePanel = waiting;
        rewards.day = day;
        rewards.dayInfo = dayInfo.gameObject;
        rewards.locks = locks;
        // Seven reward values are given, one per entry.
        rewards.RewardsForDays = new[] { 10, 15, 20, 25, 30, 40, 50 };
        rewards.fillTime = 30f;

        customization.CustomizationMenu = customizationMenu;
        customization.CustomizationContentRoot = customizationContent;
        customization.CustomizationStrip = customizationStrip;
        customization.ColorPicker = picker;
        // The customization markers sit at -900 for show and -1500 for hide. The hide height
        // matches the menu's starting height of -1500.
        customization.Pivot_CustomizationWindow_Show = customizationShow;
        customization.Pivot_CustomizationWindow_Hide = customizationHide;

        props.ChoosePropUIRoot = choosePropPanel;
        // The sphere template is the BoneSphere builder registered above.
        props.SphereTemplate = Resources.Load<GameObject>("UI/BoneSphere");

        // cubemap capture: the capture camera renders into a target the size of the cubemaps
        Camera captureCam = Get<Camera>(cubemapCamera);
        // The capture target is 8 by 8 with a 24-bit depth buffer, matching the cubemaps' 8-unit
        // face size.
        captureCam.targetTexture = new RenderTexture(8, 8, 24, RenderTextureFormat.ARGB32);
        // One source and one target cubemap are given, each RGBA32 without mipmaps.
        convertor.SourceCubeMaps = new List<Cubemap> { new Cubemap(8, TextureFormat.RGBA32, false) };
        convertor.TargetCubeMaps = new List<Cubemap> { new Cubemap(8, TextureFormat.RGBA32, false) };
    }

    /// <summary>
    /// Builds one grid item for the avatar menus and the shop list. Its 200 by 200 size and
    /// preferred layout size match the 200-unit grid cells set by Scroll.
    /// </summary>
    static GameObject MenuItem(string name)
    {
        GameObject item = Sized(Ui(name, null, typeof(Image), typeof(Button), typeof(LayoutElement)), 200f, 200f);
        Get<LayoutElement>(item).preferredWidth = 200f;
        Get<LayoutElement>(item).preferredHeight = 200f;
        Ui("StateImage", item.transform, typeof(Image), typeof(Animation));
        GameObject promoState = Ui("PromoState", item.transform, typeof(Image));
        Label("PromoText", promoState.transform);
        // The promo badge starts hidden.
        promoState.SetActive(false);
        return item;
    }

    /// <summary>
    /// Wraps DestroyImmediate, so the component is gone as soon as the call returns.
    /// </summary>
    static void Destroy(Component c)
    {
        UnityEngine.Object.DestroyImmediate(c);
    }
}
