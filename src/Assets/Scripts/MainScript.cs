/*
 * Bridges Unity to a native plugin: it initialises the native app, owns the render textures the
 * avatar is drawn into, and on each main-camera render passes a rotating camera-feed texture and
 * the video texture to the native AppRun call, then shows the feed in the UI. Screenshots work as
 * a handshake: a button clears TakeScreenshot, ProcessVideoTextureCopy copies a frame after five
 * rendered frames and sets the flag, and the ProcessScreenshot coroutine, waiting on that flag,
 * fills the preview panel. Video recording reuses that screenshot path for its preview, then a
 * coroutine makes the native recording calls at the end of each frame until StopVideoRecording.
 * Calibration UI, render-resolution scaling, frame-rate throttling, camera facing and analytics
 * forwarding are also driven from here, and many native calls are skipped when RunWithoutCpp is
 * set.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine.UI;

/// <summary>
/// Singleton-style MonoBehaviour: Awake stores itself in the static THIS, so a later instance would
/// replace the reference other scripts use.
/// </summary>
public class MainScript : MonoBehaviour
{
    public delegate int CallbackDelegate(int x, int y, float R, float G, float B);
    
    /// <summary>
    /// Entry points exported by the native plugin. Many wrappers below skip them when RunWithoutCpp
    /// is set and return a fallback, but some (loyalty points, banners, DLC strings, purchase
    /// result, camera facing) call through unconditionally.
    /// </summary>
    [DllImport("FaceRig")]   static extern void AppInit(int CameraIndex);
    /// <summary>
    /// Reports the camera preview size and pixel order; CreateTexturePreview selects RGBA32 when
    /// IsBGRA is 0 and BGRA32 for any other value.
    /// </summary>
    [DllImport("FaceRig")]   public static extern void GetPreviewTextureSize(ref int Width, ref int Height, ref int IsBGRA);
    [DllImport("FaceRig")]   static extern int GetCameraRotation();
    [DllImport("FaceRig")]   public static extern System.IntPtr GetPreviewTextureID();
    /// <summary>
    /// Called from OnRenderObject with the native pointers of the feed texture chosen for this
    /// frame and of VideoRenderTexture; either may be a zero pointer.
    /// </summary>
    [DllImport("FaceRig")]   static extern void AppRun(IntPtr PreviewTextureID, IntPtr UnityMainTexture);
    [DllImport("FaceRig")]   static extern void AppDestroy();
    [DllImport("FaceRig")]   public static extern void EnableLandmarks(int enable);
    [DllImport("FaceRig")]   public static extern void SetMainFaceIndex(int Index);
    [DllImport("FaceRig")]   static extern void ShareScreenshot(Color32[] Pixels, int Width, int Height);
    [DllImport("FaceRig")]   public static extern void OnReceivedMicSamples(float[] SampleFloats, int NumSamples);
    [DllImport("FaceRig")]   public static extern void GetLatestVisemes(int[] VisemesTypes, float[] VisemeWeights, int NumVisemes);
    [DllImport("FaceRig")]   static extern void GetPreferredVideoSize(ref int Width, ref int Height);
    /// <summary>
    /// Called once on the first recorded frame in RecordFrame and once more in StopVideoRecording,
    /// each time with the current 3:4 crop flag.
    /// </summary>
    [DllImport("FaceRig")]   static extern void StartStopVideoRecording(bool MustBe3By4);
    [DllImport("FaceRig")]   static extern void ShareVideo();
    /// <summary>
    /// Length and contents of the recorded video path; OnVideoPlay sizes its buffer as the reported
    /// length plus one.
    /// </summary>
    [DllImport("FaceRig")]   static extern void getVideoString(StringBuilder dest, int strlen);
    [DllImport("FaceRig")]   static extern int getVideoStringLength();
    [DllImport("FaceRig")]   static extern void AppendVideoFrame(Color32[] Pixels, int Width, int Height);
    [DllImport("FaceRig")]   static extern int IsInAppBillingSetup();
    [DllImport("FaceRig")]   static extern int getDLCCount();
    /// <summary>
    /// DLC strings are read the same way: length first, then a buffer one larger than that length.
    /// </summary>
    [DllImport("FaceRig")]   static extern void getDLCString(int index, StringBuilder dest, int strlen);
    [DllImport("FaceRig")]   static extern int getDLCStringLength(int index);
    [DllImport("FaceRig")]   static extern int GetPurchaseResult();
    [DllImport("FaceRig")]   static extern int BannerLoaded();
    [DllImport("FaceRig")]   static extern int BannerRequired();
    [DllImport("FaceRig")]   static extern int getBannerHeight();
    [DllImport("FaceRig")]   static extern int getDeviceHeight();
    [DllImport("FaceRig")]   static extern void addLoyaltyPoints(int number);
    [DllImport("FaceRig")]   static extern void setLoyaltyPoints(int number);
    [DllImport("FaceRig")]   static extern int getLoyaltyPoints();
    [DllImport("FaceRig")]   static extern int isSavegameAvailable();
    /// <summary>
    /// Saved timestamps are exchanged as decimal strings per DailyReward kind; GetSavedTime and
    /// SetSavedTime convert them to and from long.
    /// </summary>
    [DllImport("FaceRig")]   static extern void setTimeString(string str, DailyReward rewardType);
    [DllImport("FaceRig")]   static extern void getTimeString(StringBuilder dest, string src, int n, DailyReward rewardType);
    [DllImport("FaceRig")]   static extern void setDayCount(int count);
    [DllImport("FaceRig")]   static extern int getDayCount();
    [DllImport("FaceRig")]   static extern void unlockAchievement(int index);
    [DllImport("FaceRig")]   static extern int isFrontFacingCamera();
    [DllImport("FaceRig")]   static extern void setFrontFacingCamera(int state);
    [DllImport("FaceRig")]   static extern int getServerVersion();
    [DllImport("FaceRig")]   static extern int getCurrentAppVersion();
    [DllImport("FaceRig")]   static extern int isConnectedToInternet();
    [DllImport("FaceRig")]   static extern int deleteAllDldedAvatars();
    [DllImport("FaceRig")]   static extern void setUserOption(string optName, string optValue);
    [DllImport("FaceRig")]   static extern int isNotificationReady();
	/// <summary>
	/// popNotification fills a buffer whose capacity GetNotificationString sets to
	/// getNotificationSize plus one.
	/// </summary>
	[DllImport("FaceRig")]   static extern int getNotificationSize(int index);
	[DllImport("FaceRig")]   static extern void popNotification(int index, StringBuilder dest, int strlen);

    [DllImport("FaceRig")]   static extern IntPtr GetRenderEventFunc();
    [DllImport("FaceRig")]	 public static extern void NativeCommand(string Command, string Params);
    [DllImport("FaceRig")]	 public static extern void FlurryAnalyticsEvent(string Event, string Params);

	[DllImport("FaceRig")]	static extern void retryServicesConnectionSafe();

	[DllImport("FaceRig")]   static extern void ShareApplication();   
	[DllImport("FaceRig")]   static extern void GetSupport();
	[DllImport("FaceRig")]   static extern void RateApplication();
	[DllImport("FaceRig")]   static extern void VisitWebsite(string url);
    [DllImport("FaceRig")]   public static extern void toggleAds(bool val);

	/// <summary>
	/// Both AES calls take explicit lengths; the wrappers EncBytesAES and DecBytesAES pass each
	/// array's full Length, so the output array has to be allocated by the caller.
	/// </summary>
	[DllImport ("FaceRig")]	 public static extern void encryptBytesAES (byte[] input, int length, byte[] output, int outputLength, byte[] key, int keyLen);
	[DllImport ("FaceRig")]	 public static extern void decryptBytesAES (byte[] input, int length, byte[] output, int outputLength, byte[] key, int keyLen);

    /// <summary>
    /// PlayerPrefs key holding the Unix UTC timestamp of first launch; an absent or empty value
    /// marks first use.
    /// </summary>
    public const string FIRST_USE_TIMESTAMP = "FirstUseTimestamp";

    /// <summary>
    /// Assigned in Awake; it is null until this object has woken up.
    /// </summary>
    public static MainScript THIS;
	
    /// <summary>
    /// When true, every native call guarded by it is skipped and local fallbacks are used, such as
    /// a 480x640 preview, half-screen video size and version 1.
    /// </summary>
    public static bool RunWithoutCpp = false;
    /// <summary>
    /// Filled in Start from the native app version (1 without native code) and stored in
    /// PlayerPrefs under MajorVersion.
    /// </summary>
    public static int CurrentVersion = 1;
    /// <summary>
    /// Zero means not yet fetched; GetServerVersion keeps the first non-zero native answer.
    /// </summary>
    public static int ServerVersion = 0;
    /// <summary>
    /// True only when a stored MajorVersion exists and differs from CurrentVersion, so a fresh
    /// install leaves it false.
    /// </summary>
    public static bool MajorVersionChanged = false;

    /// <summary>
    /// Frame-rate targets for UpdateApplicationFPS: MaxFPS after a tap, MinFPS once FPSSwitchDelay
    /// seconds have passed.
    /// </summary>
    public int MaxFPS = 60;
    public int MinFPS = 30;
    public float FPSSwitchDelay = 5f;

    private Animator AnimatorComponent = null;

    public GameObject NewFaceDetected;
    public GameObject ScreenshotPanel;
    public GameObject NotificationPopup;

    public GameObject VideoCanvas;
    public GameObject VideoCanvasOverlay;
    public GameObject RecBlinker;
    public GameObject MainCanvas;

    /// <summary>
    /// Render target of the main camera; SetNewResolution recreates it on every resolution change
    /// and rebinds the widgets that show it.
    /// </summary>
    private RenderTexture MainRenderTexture;
    private Camera       MainCamera;
    private Camera       UICamera;

    public GameObject MainRenderTargetWidget = null;
    public GameObject VideoRenderWidget = null;
    public GameObject Interface_FaceRig = null;

    public VideoTextureCopy VideoTextureCopyOwner = null;

    public bool MicIsSilent = false;

    /// <summary>
    /// Size of MainRenderTexture relative to the screen: RS_FULL keeps the screen size, RS_1_4TH
    /// halves each side (a quarter of the pixels) and RS_1_16TH quarters each side.
    /// </summary>
    public enum eResolutionState {
        RS_FULL = 0,
        RS_1_4TH = 1,
        RS_1_16TH = 2
    };

    /// <summary>
    /// Persisted in PlayerPrefs under ResolutionState, except RS_FULL, which SetResolutionType
    /// applies but does not save.
    /// </summary>
    public eResolutionState ResolutionState = eResolutionState.RS_1_4TH;

    /// <summary>
    /// Static, so SetupBuild does its work once per process even if another MainScript instance is
    /// created.
    /// </summary>
    private static bool BuildWasSetup = false;
    /// <summary>
    /// Checked only by the non-timed AnalyticsEvent overload, after its log line has been written.
    /// </summary>
    private static bool EnableAnlytics = true;

    public bool UseCalibrateUI = false;
    public GameObject CalibratePreviewPanel;
    public GameObject CalibrateCameraPreviewWidget;
    public GameObject CalibrateFaceMask;
    /// <summary>
    /// Seconds counted by UpdateCalibrateScreen since StartCalibrateScreenTimer(true); once it
    /// exceeds CalibrateActivationDelay the calibration UI opens once.
    /// </summary>
    [HideInInspector]
    public float CalibrateActivationDelayTimer = 0f;
    /// <summary>
    /// Alpha the camera preview fades to in ShowCalibrateUI, while the face mask and face-detected
    /// panel fade to 1.
    /// </summary>
    public float CalibrateMaxAlpha = .5f;
    public float CalibrateActivationDelay = 10f;
    public float CalibrateFadeDelay = .5f;
    public float CalibrateAnimationTime = .5f;
    [HideInInspector]
    public bool IsCalibrateTimerStarted = false;

    /// <summary>
    /// Camera rotation in degrees from native code; 90 and 270 are handled as sideways, which swaps
    /// width and height in the layout math.
    /// </summary>
    [HideInInspector]
    public int CameraRotation = 0;
    /// <summary>
    /// Current slot in uiFeedTextures, advanced once per processed render by
    /// getNextReadForFeedTexture.
    /// </summary>
    int readForFeedIndex = 0;
    /// <summary>
    /// True while screenshots and video use the 3:4 crop; changed only through SetPreviewCrop.
    /// </summary>
    bool previewCropState = false;
    public GameObject IntroPanel;
    public RuntimeAnimatorController BaseController;

    [HideInInspector]
    public Texture2D PreviewTexture;

    /// <summary>
    /// Three camera-feed textures used in rotation, so the one handed to AppRun this render is not
    /// the one currently shown in the UI.
    /// </summary>
    [HideInInspector]
    public Texture2D[]      uiFeedTextures = new Texture2D[3];
    public GameObject       UICameraFeed;
    public GameObject       UICameraFeed2;

    /// <summary>
    /// The back-facing rect starts at y=1 with height -1, which flips the image vertically;
    /// CameraFeedUV holds whichever applies and is reapplied whenever the preview is rebuilt.
    /// </summary>
    public static Rect      FrontFacingUV = new Rect(0.0f, 0.0f, 1.0f, 1.0f);
    public static Rect      BackFacingUV = new Rect(0.0f, 1.0f, 1.0f, -1.0f);
    public static Rect      CameraFeedUV = FrontFacingUV;
    public static Texture2D CameraFeedTexture = null;
    public static Color32[] TexturePixels = null;

    /// <summary>
    /// Cooldown after a camera switch; ChangeCameraFacingButtonTimer is -1 when idle and counts up
    /// from 0 while ToggleCamera is locked.
    /// </summary>
    public float ChangeCameraFacingButtonDelay = 3f;
    [HideInInspector]
    public float ChangeCameraFacingButtonTimer = -1f;

    /// <summary>
    /// Handshake flag: cleared when a screenshot is requested, set by ProcessVideoTextureCopy once
    /// ScreenshotRenderTexture holds a frame, and polled by ProcessScreenshot.
    /// </summary>
    private bool TakeScreenshot = false;
    /// <summary>
    /// Frames rendered since the screenshot request; the copy is taken on the fifth.
    /// </summary>
    private int Frames = 0;

    // timers
    private float FPSDelayTimer = 0f;

    //Video Recording
    private bool VideoRecording = false;
    /// <summary>
    /// Whether RecordFrame has already made the native start call for the current recording.
    /// </summary>
    private bool StartedToRecord = false;
    /// <summary>
    /// Screen size at recording start, handed back to SetScreenResolution when recording stops.
    /// </summary>
    private Vector2 BeforeVideoRes = new Vector2(0f,0f);
    /// <summary>
    /// Last seen screen size: Update compares against it to detect resizes, and SetResolutionType
    /// derives MainRenderTexture's size from it.
    /// </summary>
    private Vector2 OriginalScreenRes = new Vector2(0f,0f);
    private RenderTexture ScreenshotRenderTexture;
    private RenderTexture VideoRenderTexture;
    /// <summary>
    /// ScreenshotTexture is recreated for every share, while screenshotTexture below is created
    /// once for the cropped preview and reused.
    /// </summary>
    private Texture2D ScreenshotTexture;
    private Texture2D screenshotTexture;
    /// <summary>
    /// Video frame size: the screen size refined by the native preferred size, or half the screen
    /// without native code.
    /// </summary>
    private int VideoWidth = 0;
    private int VideoHeight = 0;
    private Rect VideoRect;
    private Color32[] FramePixels;
    private int FrameID = 0;


    /// <summary>
    /// Hooks error logs here rather than in Start, so errors raised in later Start methods are
    /// forwarded too.
    /// </summary>
    void Awake()
    {
        THIS = this;
        InitRegisterUnityLogs();        
    }

    // Use this for initialization
    void Start()
    {
        VPUtils.Log("UNITY STARTED MainScript", VPUtils.LogType.INFO);

        
        Transform fpsText = VPUtils.FindInChildren(MainCanvas.transform, "FPSText");
        if (fpsText)
            fpsText.gameObject.SetActive(false);

        // Starts at the low frame rate; a tap raises it through UpdateApplicationFPS.
        Application.targetFrameRate = MinFPS;

        // Must be set before SetResolutionType below, which sizes MainRenderTexture from these
        // values.
        OriginalScreenRes.x = Screen.width;
        OriginalScreenRes.y = Screen.height;

        Shader.EnableKeyword("NORMAL_MAPPING_ON");
        Shader.EnableKeyword("SPECULAR_MAPPING_ON");

        // Scales the drag threshold by dpi relative to 264: a threshold of 10 becomes 20 at 528
        // dpi and 5 at 132 dpi. A dpi of 0 means none was reported, and the threshold is kept.
        int originalTreshold = UnityEngine.EventSystems.EventSystem.current.pixelDragThreshold;

        float dpi = Screen.dpi;

        if (dpi > 0)
            UnityEngine.EventSystems.EventSystem.current.pixelDragThreshold = (int)((originalTreshold * dpi) / 264);

        VPUtils.Log("Pixel drag threshold - " + UnityEngine.EventSystems.EventSystem.current.pixelDragThreshold + " - device dpi - " + Screen.dpi, VPUtils.LogType.INFO);


        // Cameras are found by object name; the UI camera starts disabled and is enabled for
        // screenshots and recording.
        GameObject mainCamera = GameObject.Find("MainCamera");
        GameObject uiCamera = GameObject.Find("UICamera");

        if (mainCamera != null) MainCamera = mainCamera.GetComponent<Camera>();

        if (uiCamera != null)
        {
            UICamera = uiCamera.GetComponent<Camera>();
            uiCamera.SetActive(false);
        }

        // Loads the stored state (RS_1_4TH by default) and forces the update, because
        // MainRenderTexture does not exist yet even when the stored state equals the field's
        // value.
        ResolutionState = (eResolutionState)PlayerPrefs.GetInt("ResolutionState", (int)eResolutionState.RS_1_4TH);
        SetResolutionType(ResolutionState, true);

        if (!RunWithoutCpp)
            CameraRotation = GetCameraRotation();

        // The render widget gets the texture through whichever component it carries: a RawImage
        // directly, a SpriteRenderer in both _MainTex and _SecondTex, and an Image gets nothing.
        MainRenderTargetWidget = GameObject.Find("MainRenderTargetWidget");

        if (MainRenderTargetWidget != null)
        {
            RawImage       RI = MainRenderTargetWidget.GetComponent<RawImage>();
            Image          Img = MainRenderTargetWidget.GetComponent<Image>();
            SpriteRenderer SR = MainRenderTargetWidget.GetComponent<SpriteRenderer>();

            if (RI != null)
            {
                RI.texture = MainRenderTexture;
            }
			else if (Img != null)
			{
			}
			else if (SR != null)
			{
				Material mt = SR.material;
                
				mt.SetTexture("_MainTex",   MainRenderTexture);
                mt.SetTexture("_SecondTex", MainRenderTexture);
            }
        }

        // Runs after MainRenderTexture exists because the background scale is derived from its
        // size.
        Setup2DBackground();

        if (VideoRenderWidget != null)
        {
            RawImage RI = VideoRenderWidget.GetComponent<RawImage>();
            RI.texture = MainRenderTexture;
        }

        // The preview keeps the screen's aspect so an uncropped screenshot fits it.
        Transform PreviewImageTransform = VPUtils.FindInChildren(ScreenshotPanel.transform, "PreviewImage");

        if (PreviewImageTransform)
        {
            PreviewImageTransform.GetComponent<AspectRatioFitter>().aspectRatio = (float)Screen.width / (float)Screen.height;
        }
		
		if (!RunWithoutCpp) {
            CurrentVersion = getCurrentAppVersion ();
        } else {
            CurrentVersion = 1;
        }
        
        // A missing key leaves MajorVersionChanged false; the current version is written
        // afterwards either way, so the flag is only true on the first launch after a version
        // change.
        if (PlayerPrefs.HasKey("MajorVersion"))
        {
            if (PlayerPrefs.GetInt("MajorVersion") != CurrentVersion)
            {
                MajorVersionChanged = true;
            }
        }

        PlayerPrefs.SetInt("MajorVersion", CurrentVersion);


        VPUtils.Log("Before AppInit", VPUtils.LogType.INFO);

		// Native init and feed setup run after CameraRotation is read, because
		// CreateTexturePreview lays out the feed from it.
		OnLevelLoadAsync (null);

        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        MicIsSilent = false;

        InputEventHandler.THIS.EnterState(InputEventHandler.State.MainScreen);

		bool multiThreaded = SystemInfo.graphicsMultiThreaded;
		VPUtils.Log("SystemInfo.graphicsMultiThreaded = " + multiThreaded, VPUtils.LogType.INFO);
    }

    /// <summary>
    /// Only logs the received text; nothing else is done with it.
    /// </summary>
    public static void IOSReceiveMessage(string TheMessage)
    {
        VPUtils.Log("Inside IOSReceiveMessage -> " + TheMessage, VPUtils.LogType.INFO);
    }



    /// <summary>
    /// Returns true on first use and shows the intro. The localized sprites are loaded from
    /// Resources paths ending in the lowercase current language, and the scene's sprite is kept
    /// when none is found. Storing the timestamp makes every later call return false.
    /// </summary>
    public bool StartIntroAnimation()
    {
        bool isFirstUse = !PlayerPrefs.HasKey(FIRST_USE_TIMESTAMP) || PlayerPrefs.GetString(FIRST_USE_TIMESTAMP, string.Empty).Equals(string.Empty);

		if (isFirstUse)
        {
            Image img = VPUtils.FindInChildren(IntroPanel.transform, "IntroMessage").GetComponent<Image>();
            Image imgc = VPUtils.FindInChildren(IntroPanel.transform, "IntroCalibrateMessage").GetComponent<Image>();

            Sprite localizedSpr = Resources.Load<Sprite>("Localization/intro_splash_msg2_" + LocalizationManager.THIS.GetCurrentLanguage().ToLower());
            if (localizedSpr)
            {
                img.sprite = localizedSpr;
            }

            Sprite localizedSprc = Resources.Load<Sprite>("Localization/intro_splash_calib_" + LocalizationManager.THIS.GetCurrentLanguage().ToLower());
            if (localizedSprc)
            {
                imgc.sprite = localizedSprc;
            }

            StartActiveIntro();

            string timeStamp = VPUtils.UnixTimeStampUTC().ToString();
            PlayerPrefs.SetString(FIRST_USE_TIMESTAMP, timeStamp);
        }

        return isFirstUse;
    }


    private void CheckIntroAnimation()
    {
        // A tap closes the intro only after layer 0 of its Animator has played past one full cycle
        // and is not blending, or at once if it has no Animator.
        if (IntroPanel != null && IntroPanel.activeSelf && Input.GetMouseButtonDown(0))
        {
            Animator animator = IntroPanel.GetComponent<Animator>();

			if (animator == null || (animator.GetCurrentAnimatorStateInfo(0).normalizedTime > 1.0f && !animator.IsInTransition(0)))
                StartActiveIntro(false);
        }
    }

    /// <summary>
    /// Mirrors the panel's visibility in the input state machine; does nothing when no panel is
    /// assigned.
    /// </summary>
    public void StartActiveIntro(bool value = true)
    {
        if (IntroPanel == null)
            return;

        IntroPanel.SetActive(value);

		InputEventHandler.THIS.UpdateState(InputEventHandler.State.IntroScreen, value);
    }

    /// <summary>
    /// Called from every Update but does its work only once: activates the interface and runs the
    /// avatar manager's post-load step.
    /// </summary>
    public void SetupBuild()
    {
        if (BuildWasSetup)
            return;

		bool usedInstantiatedIntro = false;

        if (Interface_FaceRig != null)
        {
            Interface_FaceRig.SetActive(true);
        }


		if (!usedInstantiatedIntro)
		{
			BaseAvatarManager.THIS.OnPostLoadAvatar();
		}

        BuildWasSetup = true;
    }
    /// <summary>
    /// Finds the current background's object by name under the background root and applies the
    /// scaling; returns quietly when the manager, root, background or object is missing.
    /// </summary>
    public void Setup2DBackground()
    {
		if (!BaseAvatarManager.THIS)
			return;

		Transform BackgroundObject = null;

		GameObject BargroundsRoot = BaseAvatarManager.THIS.GetBackgroundRoot();
		BaseAvatarManager.Background CurBackground = BaseAvatarManager.THIS.GetCurrentBackground();

		if (BargroundsRoot != null && CurBackground != null)
		{
			BackgroundObject = VPUtils.FindInChildren(BargroundsRoot.transform, CurBackground.GetName());
		}

        
		if (BackgroundObject)
        {
            Setup2DBackground(BackgroundObject.gameObject);
        }
    }
    public void Setup2DBackground(GameObject BackgroundObject)
    {
        // Does nothing until MainRenderTexture exists; Start and SetNewResolution both reach this
        // after creating it.
        if ((BackgroundObject != null) && (MainRenderTexture != null))
        {
            MeshRenderer MR = BackgroundObject.GetComponent<MeshRenderer>();

            Vector4 ResolutionVector = new Vector4(MainRenderTexture.width, MainRenderTexture.height, 0f, 0f);
            Vector4 TextureSizeVector = new Vector4(0f, 0f, 0f, 0f);

            if ( MR.material.HasProperty("_Resolution") )
            {
                MR.material.SetVector("_Resolution", ResolutionVector);
            }

            Texture background = MR.material.GetTexture("_MainTex");
            if (background != null)
            {
                TextureSizeVector = new Vector4(background.width, background.height, 0f, 0f);
                MR.material.SetVector("_MainTexSize", TextureSizeVector);
            }


            // Horizontal scale from how much wider the background would be than the render target
            // at equal height. Example: target 540x960 and background 1024x1024 give Aspect 1,
            // MaxWidth 960, Dif 420, DifPercent 0.778 and _Scale.x 0.222. A narrower 512x1024
            // background gives DifPercent -0.111 and a scale of 1.111.
            float Aspect = TextureSizeVector.x / TextureSizeVector.y;
            float MaxWidth = ResolutionVector.y * Aspect;
            float Dif = MaxWidth - ResolutionVector.x;
            float DifPercent = Dif / ResolutionVector.x;

            float ScaleAdd = 1f;

            // Above 100% the excess is compressed to DifPercent/(1+DifPercent), keeping the scale
            // above zero: a 2048x512 background on 540x960 gives 6.11, reduced to 0.859, so
            // _Scale.x is 0.141.
            if (DifPercent > 1f)
            {
                float	Max = 1f+DifPercent;
                DifPercent = DifPercent / Max;
            }

            ScaleAdd = 1f - DifPercent;

            Vector4 ScaleVector = new Vector4(ScaleAdd, 1f, 1f,1f);

            MR.material.SetVector("_Scale", ScaleVector);
        }
    }
    /// <summary>
    /// Params are flattened as key, value pairs joined with "$%": ("State","OFF") becomes
    /// "State$%OFF" and ("a","1","b","2") becomes "a$%1$%b$%2". An odd count or no params sends an
    /// empty parameter string.
    /// </summary>
    public static void AnalyticsEvent(string Event, params string[] Params)
    {
        // Events are dropped entirely while BaseAvatarManager's counter is below 3 and its flag is
        // enabled.
        if (BaseAvatarManager.iPhone6sHackCounter < 3 && BaseAvatarManager.iPhone6sHackEnabled)
            return;

        string ParamString = String.Empty;

        string SplitString = "$%";

        if (Params != null && Params.Length > 0 && Params.Length % 2 == 0)
        {
            for (int i = 0; i + 1 < Params.Length; i += 2)
            {
                if (i == 0)
                    ParamString += (Params[i] + SplitString + Params[i + 1]);
                else
                    ParamString += SplitString + Params[i] + SplitString + Params[i + 1];
            }
        }

        VPUtils.Log("Event " + Event, VPUtils.LogType.INFO);

        // The log above is written before this check, so disabled analytics still leave a log
        // line.
        if (!EnableAnlytics)
            return;

        if (!RunWithoutCpp)
            FlurryAnalyticsEvent(Event, ParamString);
    }
    /// <summary>
    /// Timed variant: sends "Begin TimedEvent &lt;name&gt;" when BeginEnd is true and "End
    /// TimedEvent &lt;name&gt;" otherwise, with parameters built as in the other overload. It
    /// ignores EnableAnlytics and logs even without native code.
    /// </summary>
    public static void AnalyticsEvent(string Event, bool BeginEnd, params string[] Params)
    {
        if (BaseAvatarManager.iPhone6sHackCounter < 3 && BaseAvatarManager.iPhone6sHackEnabled)
            return;

        if (!RunWithoutCpp)
        {
            string ParamString = String.Empty;

            string SplitString = "$%";

            if (Params != null && Params.Length > 0 && Params.Length % 2 == 0)
            {
                for (int i = 0; i + 1 < Params.Length; i += 2)
                {
                    if (i == 0)
                        ParamString += (Params[i] + SplitString + Params[i + 1]);
                    else
                        ParamString += SplitString + Params[i] + SplitString + Params[i + 1];
                }
            }

            string Begin = "Begin";
            if (!BeginEnd)
                Begin = "End";

            string TimedEvent = Begin + " TimedEvent " + Event;

            FlurryAnalyticsEvent(TimedEvent, ParamString);
        }
        VPUtils.Log("Event " + Event + " is " + BeginEnd, VPUtils.LogType.INFO);

    }
    /// <summary>
    /// Native init with camera 0 comes before CreateTexturePreview because the feed size is queried
    /// from native code. It then allocates the video and screenshot render textures and hides the
    /// screenshot, video and blinker UI.
    /// </summary>
    void OnLevelLoadAsync(string Level)
    {

        if (!RunWithoutCpp)
        {
            int CameraIndex = 0;

            AppInit(CameraIndex);
        }

        CreateTexturePreview();

        if (!RunWithoutCpp)
        {
            VideoWidth = Screen.width;
            VideoHeight = Screen.height;

            // The screen size is passed as the starting value; the native call may replace it with
            // its preferred size.
            GetPreferredVideoSize(ref VideoWidth, ref VideoHeight);
        }
        else
        {
            VideoWidth = Screen.width / 2;
            VideoHeight = Screen.height / 2;
        }

        VideoRenderTexture = new RenderTexture(VideoWidth, VideoHeight, 0, RenderTextureFormat.ARGB32);
        // The screenshot target uses the full screen size with a depth buffer, independent of the
        // render resolution state.
        ScreenshotRenderTexture = new RenderTexture(Screen.width, Screen.height, 24, RenderTextureFormat.ARGB32);
        ScreenshotRenderTexture.anisoLevel = 0;

        if (ScreenshotPanel != null)
        {
            ScreenshotPanel.SetActive(false);
        }

        if (MainCanvas == null)
            MainCanvas = GameObject.Find("Canvas");

        if (VideoCanvas != null)
            VideoCanvas.SetActive(false);

        if (VideoCanvasOverlay != null)
            VideoCanvasOverlay.SetActive(false);

        if (RecBlinker != null)
            RecBlinker.SetActive(false);
    }
    /// <summary>
    /// Flips the recording indicator once per second until StopVideoRecording stops it by name.
    /// </summary>
    IEnumerator RecBlinkerCoroutine()
    {
        while (true)
        {
            yield return new WaitForSeconds(1.0f);

            if (RecBlinker != null)
            {
                if (RecBlinker.activeInHierarchy)
                    RecBlinker.SetActive(false);
                else
                    RecBlinker.SetActive(true);
            }
        }
    }
    /// <summary>
    /// Reference resolution of the Canvas object's CanvasScaler, or zero when the canvas or scaler
    /// is missing.
    /// </summary>
    Vector2 GetCanvasUnits()
    {
        GameObject CanvasObject = GameObject.Find("Canvas");

        if (CanvasObject != null)
        {
            CanvasScaler TheCanvasScaler = CanvasObject.GetComponent<CanvasScaler>();
            if (TheCanvasScaler != null)
            {
                return TheCanvasScaler.referenceResolution;
            }
        }
        return new Vector2(0f, 0f);
    }
    /// <summary>
    /// Converts canvas units to pixels by dividing by the canvas-to-screen ratio: with a 1080x1920
    /// reference on a 540x960 screen, (100, 200) becomes (50, 100).
    /// </summary>
    public Vector2 ConvertToScreenRes(Vector2 ScreenSize)
    {
        Vector2 CanvasUnits = GetCanvasUnits();
        Vector2 ActualScreenSize = new Vector2(Screen.width, Screen.height);

        Vector2 UIPosDifference = new Vector2(CanvasUnits.x / ActualScreenSize.x, CanvasUnits.y / ActualScreenSize.y);
        return new Vector2(ScreenSize.x / UIPosDifference.x, ScreenSize.y / UIPosDifference.y);
    }
    /// <summary>
    /// Rebuilds the three feed textures at the native preview size (480x640 BGRA without native
    /// code) and lays out the on-screen feed, the camera-switch button and the calibration preview
    /// for the current CameraRotation. It also recreates the VideoCanvas copy of the feed, and is
    /// called again after every camera switch.
    /// </summary>
    void CreateTexturePreview()
    {
        int Width = 480;
        int Height = 640;
        int IsBGRA = 1;

        if (!RunWithoutCpp)
            GetPreviewTextureSize(ref Width, ref Height, ref IsBGRA);

        VPUtils.Log("GetPreviewTextureSize returned Width="+Width+" Height="+Height+" IsBGRA="+IsBGRA, VPUtils.LogType.INFO);

        float aspectRatio = (float)Width / (float)Height;
        
        TextureFormat TheTextureFormat = TextureFormat.BGRA32;
        if (IsBGRA == 0)
            TheTextureFormat = TextureFormat.RGBA32;
        
        // Existing textures are destroyed before replacement, so all three slots are refreshed
        // together on each rebuild.
        for (int i = 0; i < uiFeedTextures.Length; i++)
        {
            if (uiFeedTextures[i] != null)
                Destroy(uiFeedTextures[i]);
            uiFeedTextures[i] = new Texture2D(Width, Height, TheTextureFormat, false);
            uiFeedTextures[i].filterMode = FilterMode.Bilinear;
            uiFeedTextures[i].wrapMode = TextureWrapMode.Clamp;
        }
        
        float MaxWidth = 0.0f;
        float MaxHeight = 0.0f;

        UICameraFeed = VPUtils.FindInChildren(MainCanvas.transform, "UICameraFeed").gameObject;
        if (UICameraFeed)
        {
            RawImage TheImage = UICameraFeed.GetComponent<RawImage>();
            if (TheImage != null)
            {
                TheImage.texture = getNextLoadToFeedTexture();
                UICameraFeed.transform.localRotation = Quaternion.Euler(0.0f, 0.0f, -CameraRotation);
                // The local names are swapped, but the sizeDelta set below works out to (Width,
                // Height) of the texture.
                MaxHeight = Width;
                MaxWidth = Height;

                TheImage.GetComponent<RectTransform>().sizeDelta = new Vector2(MaxHeight, MaxWidth);

                TheImage.uvRect = CameraFeedUV;

       
                RectTransform MyRectTransform = UICameraFeed.GetComponent<RectTransform>();
                Vector2 MoveAnchoredPosition;
                Vector2 MoveToPosition = new Vector2(-50.0f, -50.0f);
                
                // Sideways rotation uses half of the swapped dimensions: a 480x640 feed at 90
                // degrees is anchored at (-320, -240) plus (-50, -50), that is (-370, -290).
                if (CameraRotation == 90 || CameraRotation == 270)
                {
                    MoveAnchoredPosition = new Vector2(-Height / 2.0f, -Width / 2.0f) + MoveToPosition;
                }
                else
                {
                    MoveAnchoredPosition = new Vector2(-Width / 2.0f, -Height / 2.0f) + MoveToPosition;
                }
                MyRectTransform.anchoredPosition = MoveAnchoredPosition;


                RectTransform ThePanel = UICameraFeed.GetComponent<RectTransform>();

                Transform ChangeFacingButtonTransform = VPUtils.FindInChildren(UICameraFeed.transform.parent, "ChangeCameraFacing");
                if (ChangeFacingButtonTransform)
                {
                    //Set button position and size
                    RectTransform ChangeFacingButtonRt = ChangeFacingButtonTransform.GetComponent<RectTransform>();
                    // The switch button is 40% of the feed's size and placed by the feed's
                    // displayed height (Width when sideways, Height otherwise) minus the button's
                    // own height, with the same (-50, -50) offset.
                    ChangeFacingButtonRt.sizeDelta = ThePanel.sizeDelta * 0.4f;

                    Vector2 PosSnap;
                    if (CameraRotation == 90 || CameraRotation == 270)
                    {
                        PosSnap = new Vector2(0f, -MaxHeight + ChangeFacingButtonRt.rect.height);
                    }
                    else
                    {
                        PosSnap = new Vector2(0f, -MaxWidth + ChangeFacingButtonRt.rect.height);
                    }
                    ChangeFacingButtonRt.anchoredPosition = PosSnap + MoveToPosition;
                }
            }
        }
        
        // Sizes the calibration preview from the main render widget's height: a 540x960 widget and
        // a 0.75-aspect feed give 960x1280 when sideways and 720x960 otherwise.
        if ( CalibratePreviewPanel != null )
        {
            RawImage TheImage = CalibrateCameraPreviewWidget.GetComponent<RawImage>();
            if (TheImage != null)
            {
                TheImage.texture = getNextLoadToFeedTexture();

                RectTransform MainRectTransform = MainRenderTargetWidget.GetComponent<RectTransform>();
                Rect        MainRenderWidgetSize = MainRectTransform.rect;
                Vector2     MaxSize = new Vector2(MainRenderWidgetSize.width, MainRenderWidgetSize.height);
                float       TexAspect = aspectRatio;


                CalibrateCameraPreviewWidget.transform.localRotation = Quaternion.Euler(0.0f, 0.0f, -CameraRotation);


                if (CameraRotation == 90 || CameraRotation == 270)
                {
                    MaxSize.x = MaxSize.y;
                    MaxSize.y = MaxSize.y / TexAspect;
                }
                else
                {
                    MaxSize.x = MaxSize.y * TexAspect;
                }

                CalibrateCameraPreviewWidget.GetComponent<RectTransform>().sizeDelta = new Vector2(MaxSize.x, MaxSize.y);

                TheImage.uvRect = CameraFeedUV;
          

                CalibrateCameraPreviewWidget.GetComponent<AspectRatioFitter>().aspectRatio = TexAspect;

            }
        }
        
        

        //AspectRatioFitter
        if (UICameraFeed2)
        {
            // Destroyed immediately rather than at frame end, so only the new copy exists under
            // VideoCanvas afterwards.
            DestroyImmediate(UICameraFeed2);
        }

        // The clone keeps its local layout under VideoCanvas; with the 3:4 crop on it is lowered
        // by the top mask's height, matching the shift SetPreviewCrop applies when the crop
        // changes.
        UICameraFeed2 = Instantiate(UICameraFeed);
		UICameraFeed2.transform.SetParent(VideoCanvas.transform, false);

		if (previewCropState)
		{
			Transform TopMask = VPUtils.FindInChildren(VideoCanvas.transform, "TopMask");
			float topMaskHeight = TopMask.GetComponent<RectTransform>().rect.height;
			UICameraFeed2.transform.localPosition -= new Vector3(0, topMaskHeight, 0);
		}

		// Forces layout now so rect sizes read later in the same frame reflect these changes.
		Canvas.ForceUpdateCanvases ();
    }

    /// <summary>
    /// Points the visible feed widgets at the current slot, which is the texture passed to AppRun
    /// on the previous processed render; inactive widgets are left alone.
    /// </summary>
    void SetPreviewTextureToUI()
    {
        Texture2D TextureToRead = getNextLoadToFeedTexture();


        if (UICameraFeed == null)
            UICameraFeed = VPUtils.FindInChildren(MainCanvas.transform, "UICameraFeed").gameObject;

        if (UICameraFeed && UICameraFeed.activeSelf)
        {
            RawImage TheImage = UICameraFeed.GetComponent<RawImage>();
            if (TheImage != null)
            {
                TheImage.texture = TextureToRead;
            }
        }

        if (CalibrateCameraPreviewWidget.activeSelf)
        {
            RawImage TheImage = CalibrateCameraPreviewWidget.GetComponent<RawImage>();
            if (TheImage != null)
            {
                TheImage.texture = TextureToRead;
            }
        }
    }

    /// <summary>
    /// Switches between drawing the avatar (main camera and render widget on, UI camera off) and a
    /// UI-only view. The tracker stays enabled when either value or keepTrackingOn is true.
    /// </summary>
    public void EnableAvatarDraw(bool value, bool keepTrackingOn = false)
    {
        ULSeeTrackerInterface MainCameraTrackerInterface = MainCamera.gameObject.GetComponent<ULSeeTrackerInterface>();
        if (MainCamera.enabled == value && MainCameraTrackerInterface.enabled == keepTrackingOn)
            return;

        MainCamera.enabled = value;
        UICamera.gameObject.SetActive(!value);
        MainRenderTargetWidget.SetActive(value);

        MainCameraTrackerInterface.enabled = keepTrackingOn ? keepTrackingOn : value;

		GameObject avatarRoot = BaseAvatarManager.THIS.GetAvatarRoot();

		if (avatarRoot)
		{
	        // Children follow value, except that "TrackingStuff" is kept active when tracking is
	        // kept, and under children named "avatar..." only the non-"Character" children and the
	        // Animator are toggled, so the character object itself stays active.
	        foreach (Transform obj in avatarRoot.transform)
	        {
	            if (keepTrackingOn && obj.name.Equals("TrackingStuff"))
	            {
	                obj.gameObject.SetActive(true);
	                continue;
	            }

	            if (obj.name.StartsWith("avatar"))
	            {
	                foreach (Transform innerObj in obj)
	                {
	                    if (innerObj.name.Equals("Character"))
	                        continue;

	                    innerObj.gameObject.SetActive(value);
	                }


	                Animator anim = obj.gameObject.GetComponent<Animator>();
	                if (anim)
	                {
	                    anim.enabled = value;
	                }
	            }
	            else
	            {
	                obj.gameObject.SetActive(value);
	            }
	        }

	        // The root is forced active so the toggles above alone decide what is visible.
	        avatarRoot.SetActive(true);
		}



        // For non-facemask avatars the background follows value: SetActiveRecursively sets the
        // whole hierarchy, then only the root is re-enabled so its children stay as set. The
        // camera feed and its outline follow the same value.
        if (!BaseAvatarManager.THIS.IsCurrentAvatarFacemask())
        {
			GameObject backgroundRoot = BaseAvatarManager.THIS.GetBackgroundRoot();
			if (backgroundRoot)
			{
				backgroundRoot.SetActiveRecursively(value);
				backgroundRoot.SetActive(true);
			}

            if (UICameraFeed != null)
            {
                UICameraFeed.SetActive(value);
                Transform Outline = VPUtils.FindInChildren(UICameraFeed.transform, "UICameraFeedOutline");
                if (Outline != null)
                    Outline.gameObject.SetActive(value);
            }
        }
    }

    /// <summary>
    /// Arms or disarms the calibration auto-open timer and restarts its count; ignored while the
    /// calibration UI is not in use.
    /// </summary>
    public void StartCalibrateScreenTimer(bool value)
    {
        if (!UseCalibrateUI)
            return;

        IsCalibrateTimerStarted = value;
        CalibrateActivationDelayTimer = 0;
    }

    /// <summary>
    /// A detected face fades the calibrate button and scanner text to full alpha and enables both
    /// calibrate buttons; no face fades them to 0.7 and disables them.
    /// </summary>
    public void SetFaceDetectedState(bool IsFaceDetected = true)
    {
        Text Title = VPUtils.FindInChildren(NewFaceDetected.transform, "Title").GetComponent<Text>();
        Text Description = VPUtils.FindInChildren(NewFaceDetected.transform, "CalibrationDescription").GetComponent<Text>();
        Button CalibrateButton = VPUtils.FindInChildren(NewFaceDetected.transform, "CalibrateButton").GetComponent<Button>();
        Text Scanner = VPUtils.FindInChildren(NewFaceDetected.transform, "ScanFace").GetComponent<Text>();

        Button CalibrateButtonShort = VPUtils.FindInChildren(CalibratePreviewPanel.transform, "CalibrateFaceMask").GetComponent<Button>();

        if (IsFaceDetected)
        {
            Title.text = LocalizationManager.THIS.GetLocalizedString("txt_faceDetectedTitle");
            Description.text = LocalizationManager.THIS.GetLocalizedString("txt_calibrationDescription");

            BaseAvatarManager.THIS.UIAnimationManager.Add(new BaseAvatarManager.UIFadeAnimation(CalibrateButton.gameObject, CalibrateAnimationTime, 1.0f, null));
            BaseAvatarManager.THIS.UIAnimationManager.Add(new BaseAvatarManager.UIFadeAnimation(Scanner.gameObject, CalibrateAnimationTime, 1.0f, null));

            CalibrateButton.interactable = true;

            UICallbacks.SetButtonState(CalibrateButtonShort, true);
        }
        else
        {
            Title.text = LocalizationManager.THIS.GetLocalizedString("txt_noFaceDetectedTitle");
            Description.text = LocalizationManager.THIS.GetLocalizedString("txt_calibrationDescription");

            BaseAvatarManager.THIS.UIAnimationManager.Add(new BaseAvatarManager.UIFadeAnimation(CalibrateButton.gameObject, CalibrateAnimationTime, 0.7f, null));
            BaseAvatarManager.THIS.UIAnimationManager.Add(new BaseAvatarManager.UIFadeAnimation(Scanner.gameObject, CalibrateAnimationTime, 0.7f, null));

            CalibrateButton.interactable = false;

            UICallbacks.SetButtonState(CalibrateButtonShort, false);
        }
    }

    public bool GetCalibrateUIState()
    {
        return (CalibratePreviewPanel != null && CalibratePreviewPanel.activeSelf);
    }

    public void UpdateCalibrateScreen()
    {
        if (!UseCalibrateUI)
            return;

        if (IsCalibrateTimerStarted)
        {
            CalibrateActivationDelayTimer += Time.deltaTime;
            // With the default 10 s delay at 60 fps, about 600 updates pass before the panel
            // opens.
            if (CalibrateActivationDelayTimer > CalibrateActivationDelay)
            {
                SetCalibrateUI(true);
                CalibrateActivationDelayTimer = 0f;

                // Once triggered, don't want it to automatically trigger again
                IsCalibrateTimerStarted = false;
            }
        }
    }

    public static bool IsCurrentAvatarAMask()
    {
        BaseAvatarManager.Avatar MyAvatar = BaseAvatarManager.THIS.GetCurrentAvatar();

        if (MyAvatar != null && MyAvatar.IsFacemask())
            return true;

        return false;
    }

    /// <summary>
    /// Turning it off cancels pending fades on the preview and face mask, switches landmarks off
    /// for a facemask avatar and hides the panel; turning it on only sets the flag.
    /// </summary>
    public void SetUseCalibrateUIState(bool value)
    {
        if (value)
        {
            UseCalibrateUI = true;
        }
        else
        {
            UseCalibrateUI = false;
            if (BaseAvatarManager.THIS != null)
            {
                BaseAvatarManager.THIS.UIAnimationManager.Animations.RemoveAll(x => x.Target.Equals(CalibrateCameraPreviewWidget));
                BaseAvatarManager.THIS.UIAnimationManager.Animations.RemoveAll(x => x.Target.Equals(CalibrateFaceMask));
            }

            if (!RunWithoutCpp && BaseAvatarManager.THIS)
            {
                BaseAvatarManager.Avatar Avatar = BaseAvatarManager.THIS.GetCurrentAvatar();
                if (Avatar != null && Avatar.IsFacemask())
                {
                     EnableLandmarks(0);
                }
            }

            CalibratePreviewPanel.SetActive(false);
        }
    }

    /// <summary>
    /// ForceCalibrate bypasses the UseCalibrateUI flag and the already-hidden shortcut, but the
    /// panel must exist and the input state must be one of the browsing or calibrate screens listed
    /// below.
    /// </summary>
    public void SetCalibrateUI(bool value, bool ForceCalibrate = false)
    {
        if ((!ForceCalibrate && !UseCalibrateUI) || CalibratePreviewPanel == null)
            return;

        if (!ForceCalibrate && !CalibratePreviewPanel.activeSelf && !value)
            return;

        InputEventHandler.State TheState = InputEventHandler.THIS.GetCurrentState();
        if (TheState != InputEventHandler.State.MainScreen &&
            TheState != InputEventHandler.State.AvatarsSelect && 
            TheState != InputEventHandler.State.FacemasksSelect && 
            TheState != InputEventHandler.State.Live2DSelect && 
            TheState != InputEventHandler.State.BackgroundsSelect &&
            TheState != InputEventHandler.State.RecentSelect &&
            TheState != InputEventHandler.State.Calibrate)
        {
            return;
        }

        // Pending fades on the three calibration targets are removed first, so only the fades
        // started below remain for them.
        BaseAvatarManager.THIS.UIAnimationManager.Animations.RemoveAll(x => (x.Target.Equals(CalibrateCameraPreviewWidget) || x.Target.Equals(CalibrateFaceMask) || x.Target.Equals(NewFaceDetected)));

        if (value)
            ShowCalibrateUI();
        else
        {
            // Hiding counts as a finished calibration: the input filter's default intervals are
            // adjusted to the current pose, a notification is queued and achievement 1 is
            // unlocked.
            if (InputFilter.THIS != null)
                InputFilter.THIS.AdjustDefaultIntervalsToCurrentPose(false);

            HideCalibrateUI();

            // enqueue calibration success message
            NotificationManager.THIS.EnqueueNotification(NotificationManager.NotificationType.Calibration, LocalizationManager.THIS.GetLocalizedString("txt_calibrationNotification"));

            // unlock calibration achievement
            UnlockAchievement(1);
        }
    }

    /// <summary>
    /// Landmarks go off, the preview and face-detected panel start at alpha 0 and fade in, and when
    /// the preview fade finishes avatar drawing is turned off while tracking continues. The tracker
    /// status is reset to NoFaces and the Calibrate input state is entered.
    /// </summary>
    public void ShowCalibrateUI()
    {
        if (!RunWithoutCpp)
        {
            EnableLandmarks(0);
        }

        CalibratePreviewPanel.SetActive(true);

        RawImage CardImage = CalibrateCameraPreviewWidget.GetComponent<RawImage>();
        if (CardImage != null)
        {
            CardImage.color = VPUtils.GetColor(CardImage.color, 0f);
        }

        BaseAvatarManager.THIS.UIAnimationManager.Add(new BaseAvatarManager.UIFadeAnimation(CalibrateCameraPreviewWidget, CalibrateAnimationTime, CalibrateMaxAlpha,
            () => EnableAvatarDraw(false, true)));

        BaseAvatarManager.THIS.UIAnimationManager.Add(new BaseAvatarManager.UIFadeAnimation(CalibrateFaceMask, CalibrateAnimationTime, 1.0f, null));

        NewFaceDetected.SetActive(true);
        RawImage NFDImage = NewFaceDetected.GetComponent<RawImage>();
        if (NFDImage != null)
        {
            NFDImage.color = VPUtils.GetColor(NFDImage.color, 0f);
        }
        BaseAvatarManager.THIS.UIAnimationManager.Add(new BaseAvatarManager.UIFadeAnimation(NewFaceDetected, CalibrateAnimationTime, 1.0f, null));

        ULSeeTrackerInterface.THIS.SetLastULSeeStatus(ULSeeTrackerInterface.Status.NoFaces);

        InputEventHandler.THIS.EnterState(InputEventHandler.State.Calibrate);
    }
    /// <summary>
    /// Reverses ShowCalibrateUI: unfinished fades are dropped, avatar drawing resumes with
    /// tracking, and the preview fades out; only when that fade completes is the panel deactivated
    /// and landmarks re-enabled for non-facemask avatars.
    /// </summary>
    public void HideCalibrateUI()
    {
        if (BaseAvatarManager.THIS.UIAnimationManager.HasUnfinishedAnimations(CalibrateCameraPreviewWidget))
        {
            BaseAvatarManager.THIS.UIAnimationManager.Animations.RemoveAll(x => (x.Target == CalibrateCameraPreviewWidget || x.Target == CalibrateFaceMask));
        }

        EnableAvatarDraw(true, true);
        NewFaceDetected.SetActive(false);

        BaseAvatarManager.THIS.UIAnimationManager.Add(new BaseAvatarManager.UIFadeAnimation(CalibrateCameraPreviewWidget, CalibrateAnimationTime, 0.0f,
            () => { CalibratePreviewPanel.SetActive(false); 
                if (!RunWithoutCpp && !BaseAvatarManager.THIS.GetCurrentAvatar().IsFacemask())
                {
                    EnableLandmarks(1);
                }
            }
            ));

        BaseAvatarManager.THIS.UIAnimationManager.Add(new BaseAvatarManager.UIFadeAnimation(CalibrateFaceMask, CalibrateAnimationTime, 0.0f, null));

        InputEventHandler.THIS.ExitState(InputEventHandler.State.Calibrate);
    }

    /// <summary>
    /// MirrorDir is -1 only when the interface's x scale sign disagrees with the request (positive
    /// for right-handed, negative for left-handed), so repeated calls with the same state change
    /// nothing.
    /// </summary>
    public void SetLeftHandedMode(bool state = true)
    {
        int MirrorDir = (state == true && Interface_FaceRig.transform.localScale.x > 0.0f) || (state == false && Interface_FaceRig.transform.localScale.x < 0.0f) ? -1 : 1;

        Interface_FaceRig.transform.localScale = new Vector3(Interface_FaceRig.transform.localScale.x * MirrorDir, this.Interface_FaceRig.transform.localScale.y, Interface_FaceRig.transform.localScale.z);

        Transform BottomSurface = VPUtils.FindInChildren(Interface_FaceRig.transform, "BottomSurface");
        // Each BottomSurface child gets the same flip, so its world x sign is back to what it was
        // while its position follows the mirrored parent.
        foreach(Transform TheTransform in BottomSurface)
        {
            TheTransform.transform.localScale = new Vector3(TheTransform.transform.localScale.x * MirrorDir, TheTransform.transform.localScale.y, TheTransform.transform.localScale.z);
        }
    }

    /// <summary>
    /// Frame hook for VideoTextureCopyOwner: while a screenshot is pending it counts frames and on
    /// the fifth copies the source into ScreenshotRenderTexture and sets TakeScreenshot, releasing
    /// ProcessScreenshot. While recording each frame also goes into VideoRenderTexture, and the
    /// source is always copied to destination so the image still reaches the screen.
    /// </summary>
    public void ProcessVideoTextureCopy(RenderTexture source, RenderTexture destination)
    {

        if (!TakeScreenshot)
        {
            Frames++;

            if (Frames >= 5)
            {
                Graphics.Blit(source, ScreenshotRenderTexture);
                TakeScreenshot = true;
                Frames = 0;

                // Outside recording the owner is disabled after the capture, so the extra copies
                // stop until the next request re-enables it.
                if (VideoTextureCopyOwner != null && !VideoRecording)
                {
                    VideoTextureCopyOwner.enabled = false;
                }
            }
        }

        if (VideoRecording)
        {
            Graphics.Blit(source, VideoRenderTexture);
        }

        Graphics.Blit(source, destination);
    }
    /// <summary>
    /// Maps screen pixels to canvas units centered on the canvas: with a 1080x1920 reference on a
    /// 540x960 screen, (270, 480) scales to (540, 960) and minus the half reference becomes (0, 0).
    /// Without a canvas scaler the position comes back unchanged.
    /// </summary>
    Vector2 ToUISpace(Vector2 Pos)
    {
        GameObject CanvasObject = GameObject.Find("Canvas");

        if (CanvasObject != null)
        {
            CanvasScaler TheCanvasScaler = CanvasObject.GetComponent<CanvasScaler>();
            if (TheCanvasScaler != null)
            {
                Vector2 TransformPosition = Pos;

                Vector2 CanvasToScreenRatio = new Vector2(TheCanvasScaler.referenceResolution.x / Screen.width, TheCanvasScaler.referenceResolution.y / Screen.height);

                TransformPosition = new Vector2(TransformPosition.x * CanvasToScreenRatio.x, TransformPosition.y * CanvasToScreenRatio.y);

                TransformPosition.x -= (TheCanvasScaler.referenceResolution.x / 2.0f);
                TransformPosition.y -= (TheCanvasScaler.referenceResolution.y / 2.0f);

                return TransformPosition;
            }
        }
        return Pos;
    }
    void OnResize()
    {
        SetResolutionType(ResolutionState, false);
    }
    // Update is called once per frame
    void Update()
    {
        // SetupBuild returns at once after its first run.
        SetupBuild();

        // Resizes are not tracked during recording, so OriginalScreenRes keeps the pre-recording
        // size until recording stops.
        if (!VideoRecording)
        {
            if (OriginalScreenRes.x != Screen.width || OriginalScreenRes.y != Screen.height)
            {
                OriginalScreenRes.x = Screen.width;
                OriginalScreenRes.y = Screen.height;

                OnResize();
            }
        }

        CheckIntroAnimation();
        UpdateCalibrateScreen();
        UpdateApplicationFPS();
        UpdateCameraFacing();
    }

    /// <summary>
    /// The timer runs continuously and is reset only when a tap switches the rate up; once it
    /// exceeds FPSSwitchDelay the rate drops back to MinFPS. With the defaults a tap gives 60 fps
    /// for about 5 s before returning to 30.
    /// </summary>
    public void UpdateApplicationFPS()
    {
        FPSDelayTimer += Time.deltaTime;

        if (FPSDelayTimer > FPSSwitchDelay && Application.targetFrameRate != MinFPS)
        {
            Application.targetFrameRate = MinFPS;
        }
        else if (Input.GetMouseButtonDown(0) && Application.targetFrameRate != MaxFPS)
        {
            Application.targetFrameRate = MaxFPS;
            FPSDelayTimer = 0;
        }
    }

    /// <summary>
    /// Drives native processing once per main-camera render. The call is skipped when nothing shows
    /// the feed: feed, calibration panel and video canvas all inactive and the avatar not a
    /// facemask.
    /// </summary>
    void OnRenderObject()
    {
        if (Camera.current != Camera.main)
            return;

        if (RunWithoutCpp)
            return;

        
        if (!UICameraFeed.activeSelf && !CalibratePreviewPanel.activeSelf && BaseAvatarManager.THIS != null &&
            !BaseAvatarManager.THIS.GetCurrentAvatar().IsFacemask() && !VideoCanvas.activeSelf)
            return;

       
        // Advances the feed rotation; the returned texture's pointer goes to AppRun, and a missing
        // texture or video target is passed as a zero pointer.
        Texture2D TextureToRead = getNextReadForFeedTexture();
        
        IntPtr Ptr1 = TextureToRead != null ? TextureToRead.GetNativeTexturePtr() : (IntPtr)0;
        IntPtr Ptr2 = VideoRenderTexture != null ? VideoRenderTexture.GetNativeTexturePtr() : (IntPtr)0;

        if (!RunWithoutCpp)
        {
            AppRun(Ptr1, Ptr2);
        }

        SetPreviewTextureToUI();
    }

    /// <summary>
    /// Returns the current slot without advancing it; this is the texture the UI shows.
    /// </summary>
    public Texture2D getNextLoadToFeedTexture()
    {
        return uiFeedTextures[readForFeedIndex];

    }

    /// <summary>
    /// Returns the slot before the current index, then advances. With three slots and index 0 it
    /// returns slot 2 and moves to 1, so the UI shows slot 1; on the next render slot 0 goes to
    /// AppRun and slot 2, handed over one render earlier, is shown.
    /// </summary>
    Texture2D getNextReadForFeedTexture()
    {
        int i = (readForFeedIndex + uiFeedTextures.Length - 1) % uiFeedTextures.Length;
        readForFeedIndex = (readForFeedIndex + 1) % uiFeedTextures.Length;
        return uiFeedTextures[i];
    }


    void LateUpdate()
    {

    }

    /// <summary>
    /// Shuts the native app down on quit; skipped without native code.
    /// </summary>
    void OnApplicationQuit()
    {
        VPUtils.Log("Application quit.", VPUtils.LogType.INFO);

        if (!RunWithoutCpp)
        {
            AppDestroy();
        }
    }

    /// <summary>
    /// Sets the popup's icon and text, then starts its animation; without a GenericAnimController
    /// the content is still set but only a log line follows.
    /// </summary>
    public void PushNotification(Sprite spr, string message)
    {
		VPUtils.Log("Showing notification \"" + message + "\"", VPUtils.LogType.INFO);

        GenericAnimController FoundController = NotificationPopup.GetComponent<GenericAnimController>();
        Image NotificationIcon = VPUtils.FindInChildren(NotificationPopup.transform, "NotificationIcon").gameObject.GetComponent<Image>();
        Text NotificationText = VPUtils.FindInChildren(NotificationPopup.transform, "NotificationText").gameObject.GetComponent<Text>();

        NotificationIcon.sprite = spr;
        NotificationText.text = message;

        if (FoundController)
        {
            FoundController.StartNotificationAnim(true);
        }
        else
        {
            VPUtils.Log("controller 2 was null, Animation failed to start", VPUtils.LogType.INFO);
        }
    }

    /// <summary>
    /// Starts the screenshot handshake: clears TakeScreenshot, re-enables the frame copier and UI
    /// camera so ProcessVideoTextureCopy runs, shows VideoCanvas and starts ProcessScreenshot. The
    /// flash animation plays only for real screenshots; video recording reuses this path with
    /// isUsedForVideo set.
    /// </summary>
    public void OnScreenshotButtonClick(bool isUsedForVideo = false)
    {
        TakeScreenshot = false;

        if (VideoTextureCopyOwner != null)
        {
            VideoTextureCopyOwner.enabled = true;
            UICamera.gameObject.SetActive(true);
        }

        VideoCanvas.SetActive(true);

        GameObject Final = VPUtils.FindInChildren(ScreenshotPanel.transform, "ScreenshotAnim").gameObject;
        GenericAnimController FoundController = Final.GetComponent<GenericAnimController>();

        if (FoundController && !isUsedForVideo)
        {
            FoundController.StartScreenshotAnim(true);
        }

        StartCoroutine(ProcessScreenshot(isUsedForVideo));

        InputEventHandler.THIS.EnterState(InputEventHandler.State.ScreenshotScreen);
    }

    /// <summary>
    /// Grants the daily screenshot reward, sends the cropped or full image to native sharing and
    /// closes the panel; landmarks are turned back on unless a facemask is active.
    /// </summary>
    public void OnShareScreenshotButtonClick()
    {
        UICallbacks.THIS.AddReward(RewardsScript.THIS.DailyScreenshotRewardValue, DailyReward.Screenshot);
        AnalyticsEvent("Shared Screenshot");
        CallNativeShareScreenshot();
        ShowScreenShotWindow(false);

        if (!IsCurrentAvatarAMask())
        {
            EnableLandmarks(1);
        }
    }

    /// <summary>
    /// Finds the object by name anywhere in the scene and toggles its Image; does nothing if either
    /// is missing.
    /// </summary>
    public void ShowUIImage(string ImageName, bool Show)
    {
        GameObject FoundObject = GameObject.Find(ImageName);
        if (FoundObject != null)
        {
            Image PreviewImage = FoundObject.GetComponent<Image>();
            if (PreviewImage != null)
            {
                PreviewImage.enabled = Show;
            }
        }
    }

    /// <summary>
    /// Banner and device-height queries call native code directly, with no RunWithoutCpp fallback.
    /// </summary>
    public int GetBannerState()
    {
        return BannerLoaded();
    }

    public int GetBannerRequired()
    {
        return BannerRequired();
    }

    public int GetBannerHeight()
    {
        return getBannerHeight();
    }

    public int GetDeviceHeight()
    {
        return getDeviceHeight();
    }

    /// <summary>
    /// Billing, DLC count and savegame status return 0 without native code.
    /// </summary>
    public int GetInventoryStatus()
    {
        if (!RunWithoutCpp)
            return IsInAppBillingSetup();

        return 0;
    }

    public int GetDlcCount()
    {
        if (!RunWithoutCpp)
            return getDLCCount();

        return 0;
    }

	/// <summary>
	/// Reads the saved timestamp for the reward kind into a 31-character buffer, trims padding and
	/// parses it; Convert.ToInt64 throws if the trimmed text is not a valid number. Returns 0
	/// without native code.
	/// </summary>
	public long GetSavedTime(DailyReward rewardType)
    {
        if (!RunWithoutCpp)
        {
            StringBuilder sb = new StringBuilder ();
            sb.Length = 31; //max for 64 bit long is 19 digits and minus sign
            getTimeString (sb, "this is the source string", sb.Length, rewardType);
            String str = sb.ToString();
            str = str.Trim ();
            return Convert.ToInt64 (str);
        }
        else
            return 0;
    }

	/// <summary>
	/// Stores the time as its decimal text, e.g. 1500 becomes "1500".
	/// </summary>
	public void SetSavedTime(long timeInMilis, DailyReward rewardType)
    {
        if (!RunWithoutCpp)
        {
            setTimeString(timeInMilis.ToString(), rewardType);
        }
    }

    public void SetDayCount(int count)
    {
        if (!RunWithoutCpp)
        {
            setDayCount(count);
        }
    }

    public int GetDayCount()
    {
        if (!RunWithoutCpp)
        {
            return getDayCount();
        }
        else
            return 0;
    }

    public void UnlockAchievement(int index)
    {
        if (!RunWithoutCpp)
        {
            unlockAchievement(index);
        }
    }

    /// <summary>
    /// Loyalty-point calls go straight to native code, with no RunWithoutCpp check.
    /// </summary>
    public void AddLPs(int number)
    {
        addLoyaltyPoints(number);
    }

    public void SetLPs(int number)
    {
        setLoyaltyPoints(number);
    }

    public int GetLPs()
    {
        return getLoyaltyPoints();
    }

    public int IsSavegameSetup()
    {
        if (!RunWithoutCpp)
            return isSavegameAvailable();
        return 0;
    }

    /// <summary>
    /// Keeps the first non-zero native answer; while the stored value is 0, each call asks native
    /// code again.
    /// </summary>
    public int GetServerVersion()
    {
        if (ServerVersion == 0)
        {
            ServerVersion = getServerVersion();
        }
        else
        {
            VPUtils.Log("MainScript.ServerVersion is " + ServerVersion, VPUtils.LogType.INFO);
        }

        return ServerVersion;

    }

    /// <summary>
    /// A non-positive server version means it could not be read and gives false, a match with
    /// CurrentVersion gives true, and any other value false. Up to three GetServerVersion calls are
    /// made, each re-querying native code while the stored value is still 0.
    /// </summary>
    public bool isAppUpToDate()
    {
        if (GetServerVersion() > 0 && GetServerVersion() == CurrentVersion)
        {
            VPUtils.Log("VRS App is up to date", VPUtils.LogType.INFO);
            return true;
        }
        else if (GetServerVersion() <= 0)
        {
            VPUtils.Log("VRS Cannot check server version", VPUtils.LogType.INFO);
            return false;
        }
        else
        {
            VPUtils.Log("VRS App isn't updated", VPUtils.LogType.INFO);
            return false;
        }
    }

    /// <summary>
    /// Buffer length is the reported length plus one for the terminator, e.g. 12 characters get 13
    /// slots; a negative length returns an empty string.
    /// </summary>
    public string GetDlcString(int index)
    {
        int strlen = GetDlcStringSize(index);
        if (strlen < 0)
            return string.Empty;

        StringBuilder dest = new StringBuilder();
        dest.Length = strlen + 1;
        getDLCString(index, dest, dest.Length);
        return dest.ToString();
    }

    /// <summary>
    /// Same sizing as GetDlcString but through Capacity; returns an empty string without native
    /// code or for a negative size.
    /// </summary>
    public string GetNotificationString(int index)
    {
		string str = string.Empty;

		if (!RunWithoutCpp)
		{
	        int strlen = getNotificationSize(index);
	        if (strlen < 0)
	            return string.Empty;

	        StringBuilder dest = new StringBuilder(strlen + 1);



	        popNotification(index, dest, dest.Capacity);
	        str = dest.ToString();
		}

        return str;
    }

    /// <summary>
    /// -1 without native code; otherwise the native value is returned as is.
    /// </summary>
    public int IsNotificationReady()
    {
        if (!RunWithoutCpp)
            return isNotificationReady();
		else
			return -1;
    }

    /// <summary>
    /// Only a native value of exactly 1 counts as front-facing.
    /// </summary>
    public bool IsCameraFacingFront()
    {
        if (isFrontFacingCamera() == 1)
            return true;
        else
            return false;
    }

    /// <summary>
    /// Front is encoded as 1 and back as -1.
    /// </summary>
    public void SetCameraFacingFront(bool value)
    {
        setFrontFacingCamera(value ? 1 : -1);
    }

    /// <summary>
    /// Updates Unity's side after the native camera switched: rereads the rotation, picks the
    /// vertically flipped UV for the back camera, sets every feed pixel to white, rebuilds the
    /// preview layout and sends OnCameraFacingChanged through the avatar hierarchy.
    /// </summary>
    public void ToggleCameraFacingFrontUnity()
    {
        CameraRotation = GetCameraRotation();

        if (IsCameraFacingFront())
            CameraFeedUV = FrontFacingUV;
        else
            CameraFeedUV = BackFacingUV;

        for (int i = 0; i < uiFeedTextures.Length; i++)
        {
            Texture2D currentTexture = uiFeedTextures[i];

            // Cost grows with texture size: a 480x640 texture takes 307,200 SetPixel calls, three
            // times over.
            for (int x = 0; x < currentTexture.width; x++)
            {
                for (int y = 0; y < currentTexture.height; y++)
                {
                    currentTexture.SetPixel(x, y, Color.white);
                }
            }
        }
        
        CreateTexturePreview();

        GameObject avatarRoot = BaseAvatarManager.THIS.GetAvatarRoot();

        if (avatarRoot != null)
        {
            avatarRoot.BroadcastMessage("OnCameraFacingChanged", SendMessageOptions.DontRequireReceiver);
        }
    }

    /// <summary>
    /// Taps are ignored while the cooldown runs: the timer is set to 0 here and UpdateCameraFacing
    /// frees it after ChangeCameraFacingButtonDelay seconds (3 by default). The native facing is
    /// flipped before Unity's side is updated.
    /// </summary>
    public void ToggleCamera()
    {
            if (ChangeCameraFacingButtonTimer >= 0)
                return;

            ChangeCameraFacingButtonTimer = 0.0f;

            if (IsCameraFacingFront())
            {
                SetCameraFacingFront(false);
            }
            else
            {
                SetCameraFacingFront(true);
            }

            ToggleCameraFacingFrontUnity();
    }

    /// <summary>
    /// Counts only while the cooldown is active (timer at or above 0) and returns to -1 once the
    /// delay is exceeded.
    /// </summary>
    void UpdateCameraFacing()
    {
        if (ChangeCameraFacingButtonTimer < 0)
            return;

        ChangeCameraFacingButtonTimer += Time.deltaTime;

        if (ChangeCameraFacingButtonTimer > ChangeCameraFacingButtonDelay)
        {
            ChangeCameraFacingButtonTimer = -1.0f;
        }
    }

    public int GetDlcStringSize(int index)
    {
        return getDLCStringLength(index);
    }

    public int GetPurchaseStatus()
    {
        return GetPurchaseResult();
    }

    /// <summary>
    /// Skipped without native code; OnChangeResButton uses it to set StablePose.
    /// </summary>
    public void SetUserOption(string opt, string val)
    {
        if (!RunWithoutCpp)
            setUserOption(opt, val);
    }

    /// <summary>
    /// Returns the tracked screen size, not MainRenderTexture's size, which GetCurrentResolution
    /// gives.
    /// </summary>
    public Vector2 GetResolution()
    {
        return OriginalScreenRes;
    }

	public Vector2 GetCurrentResolution()
	{
		return new Vector2(MainRenderTexture.width, MainRenderTexture.height);
	}

    /// <summary>
    /// Adds GameController and PinchZoom to the video widget for recording and configures the pinch
    /// zoom through the avatar manager; state false removes both at once. A null widget is ignored.
    /// </summary>
    private void SetInputControllers(GameObject widget, bool state)
    {
        if (!widget)
            return;

        if (state)
        {
            widget.AddComponent<GameController>();
            widget.AddComponent<PinchZoom>();

            PinchZoom pinchZoom = widget.GetComponent<PinchZoom>();

            BaseAvatarManager.THIS.SetupPinchZoom(pinchZoom, false);
        }
        else
        {
            GameController gameController = widget.GetComponent<GameController>();
            if (gameController)
                DestroyImmediate(gameController);

            PinchZoom pinchZoom = widget.GetComponent<PinchZoom>();
            if (pinchZoom)
                DestroyImmediate(pinchZoom);
        }

    }

    public void SetScreenResolution(int width, int height, bool fullscreen)
    {
    }


    /// <summary>
    /// Reuses the screenshot path to capture the preview shown after recording, then sets
    /// VideoRecording so ProcessVideoTextureCopy also fills VideoRenderTexture. The canvases swap
    /// to the video UI, input controllers go onto the video widget, and both coroutines start by
    /// name so StopVideoRecording can stop them by name.
    /// </summary>
    public void StartVideoRecording()
    {
        OnScreenshotButtonClick(true);

        VideoRecording = true;

        if (VideoTextureCopyOwner != null)
        {
            VideoTextureCopyOwner.enabled = true;

            if (UICamera != null)
            {
                UICamera.gameObject.SetActive(true);
            }
        }


        BeforeVideoRes.x = Screen.width;
        BeforeVideoRes.y = Screen.height;

        SetScreenResolution(VideoWidth, VideoHeight, true);
        VPUtils.Log("StartVideoRecording " + VideoWidth + ", " + VideoHeight, VPUtils.LogType.INFO);

        VideoCanvas.SetActive(true);
        VideoCanvasOverlay.SetActive(true);
        MainCanvas.SetActive(false);

        GameObject NewWidget = VPUtils.FindInChildren(VideoCanvas.transform, "VideoRenderWidget").gameObject;
        SetInputControllers(NewWidget, true);

        StartCoroutine("RecordVideo");
        StartCoroutine("RecBlinkerCoroutine");

        InputEventHandler.THIS.EnterState(InputEventHandler.State.VideoScreen);
    }

    /// <summary>
    /// Acts only while recording: disables the frame copier and UI camera, stops the frame
    /// coroutine, clears StartedToRecord so the next recording makes its native start call again,
    /// restores the main UI and removes the widget's input controllers.
    /// </summary>
    public void StopVideoRecording()
    {
        if (VideoRecording)
        {
            VideoRecording = false;

            if (VideoTextureCopyOwner != null)
            {
                VideoTextureCopyOwner.enabled = false;

                if (UICamera != null)
                {
                    UICamera.gameObject.SetActive(false);
                }
            }

            StopCoroutine("RecordVideo");
            StartedToRecord = false;
            SetScreenResolution((int)BeforeVideoRes.x, (int)BeforeVideoRes.y, true);
            VideoCanvas.SetActive(false);
            VideoCanvasOverlay.SetActive(false);
            MainCanvas.SetActive(true);

            GameObject NewWidget = VPUtils.FindInChildren(VideoCanvas.transform, "VideoRenderWidget").gameObject;
            SetInputControllers(NewWidget, false);

            // Makes the native recording call a second time, pairing with the first call
            // RecordFrame made, with the same crop flag.
            if (!RunWithoutCpp) {
                StartStopVideoRecording(previewCropState);
            }

            StopCoroutine("RecBlinkerCoroutine");
            if (RecBlinker != null)
                RecBlinker.SetActive(false);

            InputEventHandler.THIS.ExitState(InputEventHandler.State.VideoScreen);
        }
    }

    /// <summary>
    /// Toggles recording. Avatar drawing is re-enabled first if the main camera is off, a timed
    /// analytics event brackets the recording, and ads are turned off in both cases.
    /// </summary>
    public void OnVideoButtonClick()
    {
        if (!VideoRecording)
        {
            if (!MainCamera.enabled)
            {
                EnableAvatarDraw(true);
            }

            AnalyticsEvent("Video recording", true);

			StartVideoRecording();
            THIS.ToggleAds(false);
        }
        else
        {
            AnalyticsEvent("Video recording", false);

			StopVideoRecording();
            THIS.ToggleAds(false);
        }
    }

    /// <summary>
    /// Grants the same daily reward as screenshots; native sharing and its analytics run only with
    /// native code, while the panel closes either way.
    /// </summary>
    public void OnShareVideo()
    {
        UICallbacks.THIS.AddReward(RewardsScript.THIS.DailyScreenshotRewardValue, DailyReward.Screenshot);

        if (!RunWithoutCpp)
        {
            ShareVideo();
            AnalyticsEvent("Shared Video");
        }

        ShowScreenShotWindow(false, true);
    }

    /// <summary>
    /// Fetches the recorded video path from native code into a buffer of its length plus one and
    /// plays it full screen only if the file exists.
    /// </summary>
    public void OnVideoPlay()
    {
        if (RunWithoutCpp)
            return;

        int strLen = getVideoStringLength();
        StringBuilder dest = new StringBuilder();
        dest.Length = strLen + 1;
        getVideoString(dest, dest.Length);

        if (System.IO.File.Exists(dest.ToString()))
        {
            THIS.ToggleAds(false);
            Handheld.PlayFullScreenMovie(dest.ToString());
        }
    }

    /// <summary>
    /// Turns ads off, plays the movie, and after two end-of-frame waits turns them off again.
    /// </summary>
    IEnumerator PlayVideo(string Video)
    {
        THIS.ToggleAds(false);
        Handheld.PlayFullScreenMovie(Video);

        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();

        THIS.ToggleAds(false);
        yield break;
    }

    /// <summary>
    /// Going to the background during recording stops it, which also makes the closing native
    /// recording call.
    /// </summary>
    void OnApplicationPause(bool pauseStatus)
    {
        if (VideoRecording)
        {
            if (pauseStatus)
                StopVideoRecording();
        }
    }

    void OnApplicationFocus(bool focusStatus)
    {
    }

    /// <summary>
    /// Replaces MainRenderTexture with an x by y texture with a 24-bit depth buffer, releasing the
    /// old one first, then rebinds the main camera, both render widgets and the background scale to
    /// it.
    /// </summary>
    public void SetNewResolution(int x, int y)
    {
        if (MainRenderTexture != null)
        {
            MainRenderTexture.Release();
            Destroy(MainRenderTexture);
        }

        MainRenderTexture = new RenderTexture(x, y, 24, RenderTextureFormat.ARGB32);

        if (MainCamera != null)
        {
            MainCamera.targetTexture = MainRenderTexture;
        }

        if (MainRenderTargetWidget != null)
        {
            RawImage RI = MainRenderTargetWidget.GetComponent<RawImage>();
            RI.texture = MainRenderTexture;
        }

        if (VideoRenderWidget != null)
        {
            RawImage RI = VideoRenderWidget.GetComponent<RawImage>();
            RI.texture = MainRenderTexture;
        }

        Setup2DBackground();
    }

    /// <summary>
    /// Toggles between the two scaled states: RS_1_4TH goes to RS_1_16TH with the HD keyword and
    /// StablePose off, and any other state goes to RS_1_4TH with them on, so RS_FULL is not reached
    /// from here.
    /// </summary>
    public void OnChangeResButton()
    {
        if (ResolutionState == eResolutionState.RS_1_4TH)
        {
            SetResolutionType(eResolutionState.RS_1_16TH, false);

            AnalyticsEvent("Option HIGH RESOLUTION", "State", "OFF");

            Shader.EnableKeyword("HD_MODE_OFF");
            Shader.DisableKeyword("HD_MODE_ON");
            SetUserOption("StablePose", "Off");
        }
        else
        {
            SetResolutionType(eResolutionState.RS_1_4TH, false);

            AnalyticsEvent("Option HIGH RESOLUTION", "State", "ON");

            Shader.EnableKeyword("HD_MODE_ON");
            Shader.DisableKeyword("HD_MODE_OFF");
            SetUserOption("StablePose", "On");
        }
    }

    /// <summary>
    /// Sizes come from OriginalScreenRes: on a 1080x1920 screen RS_FULL gives 1080x1920, RS_1_4TH
    /// 540x960 and RS_1_16TH 270x480, truncated to ints. The same state is ignored unless
    /// forceUpdate is set.
    /// </summary>
    public void SetResolutionType(eResolutionState NewState, bool forceUpdate = false)
    {
        if (NewState == ResolutionState && !forceUpdate)
            return;

        if (NewState == eResolutionState.RS_FULL)
        {
            ResolutionState = eResolutionState.RS_FULL;
            SetNewResolution((int)OriginalScreenRes.x, (int)OriginalScreenRes.y);
        }
        else if (NewState == eResolutionState.RS_1_4TH)
        {
            ResolutionState = eResolutionState.RS_1_4TH;
            SetNewResolution((int)(OriginalScreenRes.x / 2.0f), (int)(OriginalScreenRes.y / 2.0f));
        }
        else if (NewState == eResolutionState.RS_1_16TH)
        {
            ResolutionState = eResolutionState.RS_1_16TH;
            SetNewResolution((int)(OriginalScreenRes.x / 4.0f), (int)(OriginalScreenRes.y / 4.0f));
        }

        // RS_FULL is applied but not saved, so the next launch starts from the last scaled state.
        if (ResolutionState == eResolutionState.RS_FULL)
            return;

        PlayerPrefs.SetInt("ResolutionState", (int)ResolutionState);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Applies the flag to the avatar's Retargeting component, the Avatar3D on the InputFilter
    /// object and the options checkbox. The components treat any non-zero value as on, while the
    /// checkbox shows on only for exactly 1.
    /// </summary>
    public void EnableRetargeting(int Enable)
    {
        Retargeting AvatarRetargeting = null;
        GameObject FacerigRoot = BaseAvatarManager.THIS.GetAvatarModelRoot();

        if (FacerigRoot != null)
        {
            AvatarRetargeting = FacerigRoot.GetComponent<Retargeting>();
            if (AvatarRetargeting != null)
                AvatarRetargeting.enabled = System.Convert.ToBoolean(Enable);
        }

        Avatar3D avatar3D = (GameObject.Find("InputFilter") != null) ? GameObject.Find("InputFilter").GetComponent<Avatar3D>() : null;
        if (avatar3D != null)
        {
            avatar3D.m_bRetargetingEnabled = System.Convert.ToBoolean(Enable);
        }

        GameObject UIRoot = GameObject.Find("UI");
        if (UIRoot != null)
        {
            Transform retargetOption = VPUtils.FindInChildren(UIRoot.transform, "RetargetingOption");
            if (retargetOption)
            {
                retargetOption.gameObject.GetComponent<CheckBox>().SetButtonState(Enable == 1 ? true : false);
            }
        }
    }

    /// <summary>
    /// Inverts the current Retargeting state and applies it everywhere; nothing happens when the
    /// avatar model root or its Retargeting component is missing.
    /// </summary>
    public void OnChangeRetargetting()
    {
        Retargeting AvatarRetargeting = null;
        GameObject FacerigRoot = BaseAvatarManager.THIS.GetAvatarModelRoot();

        if (FacerigRoot != null)
        {
            AvatarRetargeting = FacerigRoot.GetComponent<Retargeting>();
            if (AvatarRetargeting != null)
                EnableRetargeting(System.Convert.ToInt32(!AvatarRetargeting.enabled));
        }
    }

    /// <summary>
    /// Keeps the Image's height and sets its width to Aspect times it: aspect 0.75 and height 400
    /// give 300x400. Objects without an Image are left as they are.
    /// </summary>
    public void ResizeImageWidget(GameObject Obj, float Aspect)
    {
        Image TheImage = Obj.GetComponent<Image>();
        if (TheImage != null)
        {
            float NewHeight = TheImage.rectTransform.rect.height;

            TheImage.rectTransform.sizeDelta = new Vector2(Aspect * NewHeight, NewHeight);
        }
    }    

    /// <summary>
    /// Switches the 3:4 crop. VideoCanvas is activated briefly so the logo parent's laid-out rect
    /// can be measured; the crop margin from Get3over4Res then sizes the top and bottom masks and
    /// shifts the logo, record button and feed copy. For a 1080x1920 parent the margin is 240.
    /// Calls with the current value return early, so the shifts alternate with each change.
    /// </summary>
    public void SetPreviewCrop(bool value)
    {
        if (previewCropState == value) return;

        previewCropState = value;

        Transform previewTransform = VPUtils.FindInChildren(ScreenshotPanel.transform, "PreviewImage");
        Transform aspectRatioMask = VPUtils.FindInChildren(VideoCanvas.transform, "AspectRatioMask");
        Transform logo = VPUtils.FindInChildren(VideoCanvas.transform, "VideoCanvas_Logo");
        Transform videoButton = VPUtils.FindInChildren(VideoCanvasOverlay.transform, "VideoButtonOn");

        Vector2 screenSize = GetResolution();

        VideoCanvas.SetActive(true);

        RectTransform logoRect = logo.parent.GetComponent<RectTransform>();
        int[] dim = Get3over4Res((int)Math.Floor(logoRect.rect.width), (int)Math.Floor(logoRect.rect.height));
        // Get3over4Res puts the margin in one of its first two slots and 0 in the other, so the
        // larger one is the margin.
        int maskSize = Math.Max(dim[0], dim[1]);

        VideoCanvas.SetActive(false);

        
        if (previewCropState)
        {
            previewTransform.GetComponent<AspectRatioFitter>().aspectRatio = 0.75f;
            aspectRatioMask.gameObject.SetActive(true);

            Transform TopMask = VPUtils.FindInChildren(aspectRatioMask.transform, "TopMask");
            Transform BottomMask = VPUtils.FindInChildren(aspectRatioMask.transform, "BottomMask");
			TopMask.GetComponent<RectTransform>().sizeDelta = new Vector2(1, maskSize);
            BottomMask.GetComponent<RectTransform>().sizeDelta = new Vector2(1, maskSize);
            
            logo.localPosition += new Vector3(0, maskSize, 0);
            videoButton.localPosition += new Vector3(0, maskSize, 0);

			RectTransform rt = UICameraFeed2.GetComponent<RectTransform>();
			rt.localPosition -= new Vector3(0, (float)maskSize, 0);
        }
        else
        {
            // Without crop the preview uses the tracked screen aspect and each element is shifted
            // back by the currently measured margin.
            float ratio = screenSize.x / screenSize.y;
            previewTransform.GetComponent<AspectRatioFitter>().aspectRatio = ratio;
            aspectRatioMask.gameObject.SetActive(false);
            
            logo.localPosition += new Vector3(0, -maskSize, 0);
            videoButton.localPosition += new Vector3(0, -maskSize, 0);

			RectTransform rt = UICameraFeed2.GetComponent<RectTransform>();
			rt.localPosition += new Vector3(0, (float)maskSize, 0);
        }
    }

    public static void EncBytes(byte[] input, byte[] key)
    {
    }

    public static void DecBytes(byte[] input, byte[] key)
    {
    }

	/// <summary>
	/// Each array's full Length is passed to native code, so the output must be allocated by the
	/// caller.
	/// </summary>
	public static void EncBytesAES(byte[] input, byte[] output, byte[] key)
	{
		encryptBytesAES (input, input.Length, output, output.Length, key, key.Length);
	}

	public static void DecBytesAES(byte[] input, byte[] output, byte[] key)
	{
		decryptBytesAES (input, input.Length, output, output.Length, key, key.Length);
	}

    /// <summary>
    /// Waits each frame until ProcessVideoTextureCopy sets TakeScreenshot, then shows the capture:
    /// the 3:4 region copied into screenshotTexture when cropping, or the render texture itself
    /// otherwise. It then shows the panel, sets Play and Share up for screenshot or video, and for
    /// screenshots hides VideoCanvas and the UI camera again.
    /// </summary>
    public IEnumerator ProcessScreenshot(bool isUsedForVideo = false)
    {
        while (TakeScreenshot == false)
        {
            yield return null;
        }

        int srcWidth = ScreenshotRenderTexture.width;
        int srcHeight = ScreenshotRenderTexture.height;

        Transform PreviewImageTransform = VPUtils.FindInChildren(ScreenshotPanel.transform, "PreviewImage");
        if (PreviewImageTransform == null)
            yield break;

        RawImage RI = PreviewImageTransform.gameObject.GetComponent<RawImage>();
        if (RI)
        {
            if (previewCropState)
            {
                int[] destDimensions = Get3over4Res(srcWidth, srcHeight);

                // ReadPixels reads from the active render texture, so the screenshot target is
                // made active and the previous one restored afterwards.
                RenderTexture currentActiveRT = RenderTexture.active;
                RenderTexture.active = ScreenshotRenderTexture;
                // Created once at the crop size of its first use and reused afterwards.
                if (screenshotTexture == null)
                {
                    screenshotTexture = new Texture2D(destDimensions[2], destDimensions[3]);
                }
                screenshotTexture.ReadPixels(new Rect(destDimensions[0], destDimensions[1], destDimensions[2], destDimensions[3]), 0, 0);
                screenshotTexture.Apply();
                RenderTexture.active = currentActiveRT;
                RI.texture = screenshotTexture;
            }
            else
            {
                RI.texture = ScreenshotRenderTexture;
            }
        }

        ScreenshotPanel.SetActive(true);

        if (!isUsedForVideo)
        {
            PreviewImageTransform.parent.gameObject.SetActive(false);
        }
        Transform PlayButtonTransform = VPUtils.FindInChildren(ScreenshotPanel.transform, "PlayButton");
        if (PlayButtonTransform)
        {
            PlayButtonTransform.gameObject.SetActive(isUsedForVideo);
        }

        Transform ShareButtonTransform = VPUtils.FindInChildren(ScreenshotPanel.transform, "SharePanel");
        if (ShareButtonTransform)
        {
            Button ShareButton = ShareButtonTransform.gameObject.GetComponent<Button>();
            // Listeners are cleared first so each opening of the panel leaves exactly one share
            // handler.
            ShareButton.onClick.RemoveAllListeners();
            if (isUsedForVideo)
            {
                ShareButton.onClick.AddListener(() => OnShareVideo());
            }
            else
            {
                ShareButton.onClick.AddListener(() => OnShareScreenshotButtonClick());
            }
        }

        if (!isUsedForVideo)
        {
            VideoCanvas.SetActive(false);
            UICamera.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Copies the cropped or full screenshot into a new ScreenshotTexture, destroying the previous
    /// one, and hands its pixels to native sharing; on a 1080x1920 screen with crop on the copied
    /// rect is (0, 240, 1080, 1440). TakeScreenshot is cleared afterwards.
    /// </summary>
    void CallNativeShareScreenshot()
    {
        VPUtils.Log("CallNativeShareScreenshot", VPUtils.LogType.INFO);
        RenderTexture currentActiveRT = RenderTexture.active;
        RenderTexture.active = ScreenshotRenderTexture;

        int[] cropValues = Get3over4Res(ScreenshotRenderTexture.width, ScreenshotRenderTexture.height);

        int cropX;
        int cropY;
        int cropWidth;
        int cropHeight;

        if (previewCropState)
        {
            cropX = cropValues[0];
            cropY = cropValues[1];
            cropWidth = cropValues[2];
            cropHeight = cropValues[3];
        }
        else
        {
            cropX = 0;
            cropY = 0;
            cropWidth = ScreenshotRenderTexture.width;
            cropHeight = ScreenshotRenderTexture.height;
        }

        if (ScreenshotTexture != null)
            Destroy(ScreenshotTexture);
        ScreenshotTexture = new Texture2D(cropWidth, cropHeight, TextureFormat.ARGB32, false);
        ScreenshotTexture.ReadPixels(new Rect(cropX, cropY, cropWidth, cropHeight), 0, 0);
        ScreenshotTexture.Apply();

        Color32[] pixels = ScreenshotTexture.GetPixels32();

        ShareScreenshot(pixels, cropWidth, cropHeight);


		TakeScreenshot = false;

        RenderTexture.active = currentActiveRT;
    }

    /// <summary>
    /// Shows or hides the panel, resets the video or screenshot interface button depending on
    /// isUsedForVideo, and mirrors the visibility in the input state.
    /// </summary>
    public void ShowScreenShotWindow(bool Show, bool isUsedForVideo = false)
    {
        ScreenshotPanel.SetActive(Show);

        Button ScreenshotButton = VPUtils.FindInChildren(BaseAvatarManager.THIS.InterfaceFacerig.transform, isUsedForVideo ? "VideoButton" : "ScreenshotButton").GetComponent<Button>();
        UICallbacks.SetInterfaceButtonState(ScreenshotButton, false);

        InputEventHandler.THIS.UpdateState(InputEventHandler.State.ScreenshotScreen, Show);
    }

    /// <summary>
    /// Returns {x offset, y offset, width, height} of a centered 3:4 (width:height) region.
    /// Landscape input keeps the height: 1920x1080 gives width 810 and x offset 555. Otherwise the
    /// width is kept: 1080x1920 gives height 1440 and y offset 240, and a square 1000x1000 clamps
    /// the height to 1000 with offset 0.
    /// </summary>
    public int[] Get3over4Res(int srcWidth, int srcHeight)
    {
        int[] values = new int[4];

        int destWidth;
        int destHeight;
        int cropX;
        int cropY;

        if (srcWidth > srcHeight)
        {
            destHeight = srcHeight;
            destWidth = (int)Math.Floor(0.75f * destHeight);
            if (destWidth > srcWidth) destWidth = srcWidth;
            
            cropX = srcWidth - destWidth;

            values[0] = cropX / 2;
            values[1] = 0;
        }
        else
        {
            destWidth = srcWidth;
            destHeight = (int)Math.Floor((4f / 3f) * destWidth);
            if (destHeight > srcHeight) destHeight = srcHeight;
            cropY = srcHeight - destHeight;

            values[0] = 0;
            values[1] = cropY / 2;
        }

        values[2] = destWidth;
        values[3] = destHeight;

        return values;
    }

    /// <summary>
    /// Runs after each frame's rendering for as long as the coroutine lives, recording a frame
    /// whenever VideoRecording is set; StopVideoRecording stops it by name.
    /// </summary>
    public IEnumerator RecordVideo()
    {
        while (true)
        {
            yield return new WaitForEndOfFrame();

            if (VideoRecording)
            {
                RecordFrame();
            }
        }
    }

    /// <summary>
    /// Refreshes the UI feed, counts the frame and makes the native start call on the first frame
    /// of a recording. AppendVideoFrame gets null and zero sizes; VideoRenderTexture's pointer is
    /// the one passed to AppRun on each render.
    /// </summary>
    public void RecordFrame() 
    {
        SetPreviewTextureToUI();
        FrameID++;

        if (!StartedToRecord)
        {
            if (!RunWithoutCpp) {
                StartStopVideoRecording(previewCropState);
            }
            VideoRect = new Rect(0, 0, VideoWidth, VideoHeight);
            StartedToRecord = true;
        }

        if (!RunWithoutCpp)
        {
            AppendVideoFrame(null, 0, 0);
        }
    }

    public void OnShareAppButtonClick()
    {
        ShareApplication();
    }

    public void OnSupportButtonClick()
    {
        GetSupport();
    }

    public void OnRateAppButtonClick()
    {
        RateApplication();
    }

	public void OnVisitWebsiteButtonClick(string url)
	{
		VisitWebsite (url);
	}

    /// <summary>
    /// Nothing is sent when AdsUI is absent, and a request to show ads is also dropped when AdsUI
    /// says ads should not be displayed; hiding goes through whenever native code is available.
    /// </summary>
    public void ToggleAds(bool value)
    {

		if (AdsUI.THIS == null)
		{
			return;
		}

        if (AdsUI.THIS && AdsUI.THIS.ShouldDisplayAds == false && value == true)
            return;

        if (!RunWithoutCpp) {
            toggleAds (value);
        }
    }

    public Camera GetMainCamera()
    {
        return MainCamera;
    }

    public void DeleteAllDldedAvatars()
    {
        deleteAllDldedAvatars();
    }
    public void RetryServicesConnectionSafe()
    {
        retryServicesConnectionSafe();
    }
    /// <summary>
    /// Any native value above 0 counts as connected.
    /// </summary>
    public bool IsConnectedToInternet()
    {
        if (isConnectedToInternet() <= 0)
            return false;

        return true;
    }

    /// <summary>
    /// Static registration on Application.logMessageReceived; each call adds the handler once more.
    /// </summary>
    public static void InitRegisterUnityLogs()
    {
        Application.logMessageReceived += HandleUnityLogs;
    }
    static string lastAnalyticsLog = string.Empty;
    /// <summary>
    /// Forwards only errors and exceptions, as analytics events named after the log type with
    /// message and stack trace under "Log". An entry identical to the last forwarded one is
    /// skipped, so an error repeating every frame is sent once until a different one arrives.
    /// </summary>
    public static void HandleUnityLogs(string log, string stackTrace, LogType type)
    {
        if (!(type == LogType.Exception || type == LogType.Error))
            return;

        string logContents = "Log: " + log + " * StackTrace: " + stackTrace;
        if (!logContents.Equals(lastAnalyticsLog))
        {
            MainScript.AnalyticsEvent(type.ToString(), "Log", logContents);
            lastAnalyticsLog = logContents;
        }
    }



}
