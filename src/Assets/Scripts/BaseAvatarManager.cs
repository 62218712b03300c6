/*
 * Keeps the catalogue of selectable avatars (3D, face masks and Live2D) and of backgrounds, and
 * turns it into scrollable menus. It loads the chosen entry as an additively loaded scene, taken
 * from the build, from an asset bundle in Resources, from a downloaded bundle or from a custom
 * Live2D folder. Start parses the list files, builds the menus and restores the saved selections.
 * Then LoadAvatar and LoadBackground go through coroutines that wait a couple of frames before
 * their Finish steps wire cameras, input and lighting to the new scene. Panel movement is done by
 * small tween objects, which Update advances every frame through one shared VPUIAnimationManager.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.Profiling;

/// <summary>
/// Scene-wide manager reached by other scripts through the static THIS, which Start assigns. Its
/// Update drives every queued UI tween and the per-frame camera and background refresh.
/// </summary>
public class BaseAvatarManager : MonoBehaviour
{
	/// <summary>
	/// One catalogue entry. Its kind comes only from the prefix of Name. Root and BundleData are
	/// filled in while the entry is the loaded avatar.
	/// </summary>
	public class Avatar
	{
		public string Name = String.Empty;
		public string FriendlyName = String.Empty;
		/// <summary>
		/// When true, CheckIfAvailable reports RESOURCES for this entry, and
		/// LoadAvatarFromResources reads its bundle out of the Resources folder.
		/// </summary>
		public bool LoadFromResources = false;
		/// <summary>
		/// Passed on as 1 or 0 to MainScript.EnableRetargeting when FinishLoadAvatar sets this
		/// avatar up.
		/// </summary>
		public bool RetargetingState = false;
		/// <summary>
		/// Filled from the fifth field of a list-file line; stays null or empty when that field is
		/// absent.
		/// </summary>
		public string AnimTreeForBlendedNormals = String.Empty;

		/// <summary>
		/// Assigned the scene's AvatarRoot in FinishLoadAvatar. IsCurrentAvatarFacemask returns
		/// false while this is null.
		/// </summary>
		public GameObject Root = null;
		/// <summary>
		/// Bundle that backs the loaded scene. It is kept open while the avatar is shown, and
		/// DestroyPreviousAvatar unloads and clears it.
		/// </summary>
		public AssetBundle BundleData = null;

		public Avatar(string pName, string pFriendlyName)
		{
			Name = pName;
			FriendlyName = pFriendlyName;
			RetargetingState = false;
		}

        public Avatar(string pName, string pFriendlyName, Vector3 pPosition)
        {
            Name = pName;
            FriendlyName = pFriendlyName;
            RetargetingState = false;
        }

        /// <summary>
        /// Used by both list parsers. Every field comes straight from the parsed line or the folder
        /// name.
        /// </summary>
        public Avatar(string pName, string pFriendlyName, bool bLoadFromResources, bool bRetergetingState, string pAnimTreeForBlendedNormals)
		{
			Name = pName;
			FriendlyName = pFriendlyName;
			LoadFromResources = bLoadFromResources;
			RetargetingState = bRetergetingState;
			AnimTreeForBlendedNormals = pAnimTreeForBlendedNormals;
		}

		public string GetFriendlyName()
		{
			return FriendlyName;
		}

		public string GetName()
		{
			return Name;
		}

		/// <summary>
		/// Anything that is neither a face mask nor Live2D counts as 3D, so an unrecognised name
		/// such as "avatar03" falls into this category.
		/// </summary>
		public bool Is3DAvatar()
		{
			return !IsFacemask() && !IsLive2D();
		}

		/// <summary>
		/// Case-sensitive, unlike IsLive2D: "AvatarMask01" would not match here and would be
		/// treated as a 3D avatar.
		/// </summary>
		public bool IsFacemask()
		{
			return Name.StartsWith("avatarmask");
		}

		/// <summary>
		/// The name is lowercased first, so both "avatarlive2D..." and "avatarlive2d..." match.
		/// </summary>
		public bool IsLive2D()
		{
			return Name.ToLower().StartsWith("avatarlive2d");
		}
	}

	/// <summary>
	/// Background entry whose SceneName is both the scene to load additively and the name of the
	/// root child looked up after loading.
	/// </summary>
	public class Background
	{
		/// <summary>
		/// BT_UNKNOWN until FinishLoadBackground inspects the loaded object and settles it as BT_2D
		/// or BT_3D.
		/// </summary>
		public eBackgroundType Type;
		public string SceneName;
		public GameObject Root;

		public Background(eBackgroundType pType, string pScene)
		{
			Type = pType;
            SceneName = pScene;
            Root = null;
        }

        /// <summary>
        /// Used for every line of the background list file, so parsed backgrounds all start with an
        /// unknown type.
        /// </summary>
        public Background(string pScene)
        {
            Type = eBackgroundType.BT_UNKNOWN;
            SceneName = pScene;
            Root = null;
        }

        public string GetName()
		{
			return SceneName;
		}
	}

    /// <summary>
    /// Base of the per-frame tweens. State moves IDLE to RUNNING to FINISHED, and
    /// VPUIAnimationManager calls Run once per frame until FINISHED.
    /// </summary>
    public class UIAnimation
    {
        public enum eState { IDLE, RUNNING, FINISHED };
        public GameObject Target;
        public eState State = eState.IDLE;
        public float TimeToDestination = 1f;
        public float CurrentTime = 0f;
        /// <summary>
        /// Invoked in the frame the animation reaches FINISHED, after the final value has been
        /// written. Callers use it to chain a follow-up animation or to deactivate the widget.
        /// </summary>
        protected Action Callback = null;

        public UIAnimation()
        {

        }

        public virtual void Run()
        {

        }
    }

    /// <summary>
    /// Tweens the RectTransform localPosition of Target from wherever it is when the animation
    /// starts to PositionTarget.
    /// </summary>
    public class UIMoveAnimation : UIAnimation
    {
        public Vector3 PositionTarget;
        public Vector3 InitialPosition;

        public UIMoveAnimation(GameObject pTarget, float pTimeToDestination, Vector2 pPositionTarget, Action pCallback)
        {
            Target = pTarget;
            // The Vector2 is widened to a Vector3 with z = 0, so the tween also moves z from its
            // initial value to 0.
            PositionTarget = pPositionTarget;
            TimeToDestination = pTimeToDestination;
            Callback = pCallback;
        }

        public override void Run()
        {
            if (Target == null)
                return;

            // The start position is captured on the first Run rather than in the constructor. A
            // tween queued from another tween's callback therefore starts where the first one
            // stopped.
            if (State == eState.IDLE)
            {
                RectTransform rect = Target.GetComponent<RectTransform>();
                if (rect != null)
                    InitialPosition = rect.localPosition;

                State = eState.RUNNING;
            }

            if (State == eState.RUNNING)
            {
                RectTransform rect = Target.GetComponent<RectTransform>();

                CurrentTime += Time.deltaTime;
                // Elapsed time is normalized by the duration. With TimeToDestination 0.3 and 0.1 s
                // elapsed this gives 0.333, which VPUtils.DecelerateInterpolator reshapes into an
                // easing factor.
                float normalizedTime = CurrentTime / TimeToDestination;
                float normalizedPosition = VPUtils.DecelerateInterpolator(normalizedTime);

                // Once time reaches or passes the duration, the factor is forced to exactly 1 so
                // the widget lands on the target despite frame-time overshoot.
                if (normalizedTime >= 1)
                {
                    normalizedPosition = 1.0f;
                    State = eState.FINISHED;
                }

                // Linear blend using the eased factor. For example, initial (0,-200), target (0,0)
                // and factor 0.5 give (0,-100).
                Vector3 posDiff = PositionTarget - InitialPosition;
                Vector3 finalPos = InitialPosition + (posDiff * normalizedPosition);
                rect.localPosition = finalPos;

                if(State == eState.FINISHED && Callback != null)
                {
                    Callback();
                }
            }
        }
    }

    /// <summary>
    /// Tweens alpha on the first of RawImage, Image or CanvasGroup found on Target, in that
    /// priority order. The same order is used when reading and writing the value.
    /// </summary>
    public class UIFadeAnimation : UIAnimation
    {
        public float AlphaTarget;
        public float InitialAlpha;

        public UIFadeAnimation(GameObject pTarget, float pTimeToDestination, float pAlphaTarget, Action pCallback)
        {
            Target = pTarget;
            AlphaTarget = pAlphaTarget;
            TimeToDestination = pTimeToDestination;
            Callback = pCallback;
        }

        public override void Run()
        {
            if (Target == null)
                return;

            if (State == eState.IDLE)
            {
                RawImage rimage = Target.GetComponent<RawImage>();
                Image image = Target.GetComponent<Image>();
                CanvasGroup group = Target.GetComponent<CanvasGroup>();

                // If none of the three components is present, InitialAlpha stays 0 and the running
                // phase writes nothing, but the animation still times out and fires its callback.
                if (rimage != null)
                    InitialAlpha = rimage.color.a;
                else if (image != null)
                    InitialAlpha = image.color.a;
                else if (group != null)
                    InitialAlpha = group.alpha;

                State = eState.RUNNING;
            }

            if (State == eState.RUNNING)
            {
                RawImage rimage = Target.GetComponent<RawImage>();
                Image image = Target.GetComponent<Image>();
                CanvasGroup group = Target.GetComponent<CanvasGroup>();

                CurrentTime += Time.deltaTime;
                float normalizedTime = CurrentTime / TimeToDestination;
                float normalizedPosition = VPUtils.DecelerateInterpolator(normalizedTime);

                if (normalizedTime >= 1)
                {
                    normalizedPosition = 1.0f;
                    State = eState.FINISHED;
                }

                // Same easing as the move tween. For example, initial 1, target 0 and factor 0.25
                // give alpha 0.75.
                float alphaDiff = AlphaTarget - InitialAlpha;
                float finalAlpha = InitialAlpha + (alphaDiff * normalizedPosition);

                if(rimage != null)
                    rimage.color = VPUtils.GetColor(rimage.color, finalAlpha);
                else if (image != null)
                    image.color = VPUtils.GetColor(image.color, finalAlpha);
                else if (group != null)
                    group.alpha = finalAlpha;

                if (State == eState.FINISHED && Callback != null)
                {
                    Callback();
                }
            }
        }
    }

    /// <summary>
    /// Holds the active tweens. Update calls Run once per frame, and finished tweens are dropped in
    /// the same pass.
    /// </summary>
    public class VPUIAnimationManager
    {
        public List<UIAnimation> Animations = new List<UIAnimation>();

        public VPUIAnimationManager()
        {

        }

        public void Run()
        {
            // Count is re-read on every iteration, so tweens that a callback adds during this pass
            // are also run in this same frame.
            for (int i = 0; i < Animations.Count; i++)
            {
                UIAnimation anim = Animations[i];
                anim.Run();
                if (anim.State == UIAnimation.eState.FINISHED)
                {
                    // Removing shifts the later entries down by one, so the index steps back to
                    // avoid skipping the next tween.
                    Animations.Remove(anim);
                    --i;
                }
            }
        }

        public void Add(UIAnimation Anim)
        {
            Animations.Add(Anim);
        }

        /// <summary>
        /// Any entry still in the list counts as unfinished, because finished ones are removed in
        /// Run. Callers use this to ignore a toggle while a panel is still moving.
        /// </summary>
        public bool HasUnfinishedAnimations(GameObject GO)
        {
            for (int i=0; i<Animations.Count; i++)
            {
                UIAnimation anim = Animations[i];
                if(anim.Target == GO)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Counts how many avatar loads FinishLoadAvatar has chained while iPhone6sHackEnabled is set.
    /// The load coroutines keep the loading screen up until it reaches 3.
    /// </summary>
    public static int iPhone6sHackCounter = 0;
    public static bool iPhone6sHackEnabled = false;

    /// <summary>
    /// Record searched by FilePath in IsBundleLoaded and DeleteAsset; DeleteAsset unloads the
    /// bundle and drops the record.
    /// </summary>
    private class FRAssetBundle
	{
		public AssetBundle Bundle;
		public string FilePath;
		public string SceneName;
	}

	/// <summary>
	/// JsonUtility target for a Live2D .cfg file. ReadLive2DAvatarConfig adds camera_position to
	/// the ArtistCamera only when it has at least three values.
	/// </summary>
	[System.Serializable]
	public class Live2DConfig
	{
		public float[] camera_position = null;
	}

	/// <summary>
	/// Default passed to the preference reads, so a missing entry can be told apart from a saved
	/// name.
	/// </summary>
	private const string NOT_FOUND = "NotFound";
    /// <summary>
    /// Opaque key under which SecurityUtils stores the name of the last loaded avatar; Start reads
    /// it and LoadAvatarCoroutine writes it.
    /// </summary>
    [HideInInspector]
    public const string LAST_SELECTED_AVATAR = "CCEB8B0DE1DC4067EA2605D243A480AD18C4AC70F2940103295EF4C22D2E20F4E1240C09CB482E3A57C209FDCB0E9B29F7F09AB014CFCFB6585CE2EE6CAA325BAD03D527834DC9887543018E46FF8FDCC412C83AA945635981517E9C5CB2D0BA8F950B20A257D24F44FB87632C43A6C8";
    /// <summary>
    /// Opaque key under which SecurityUtils stores the last loaded background scene name.
    /// </summary>
    [HideInInspector]
    public const string LAST_SELECTED_BACKGROUND = "7576844CC36C990353E34197C1A0578D2BB7D2C3282AB99DFCE56D50592509D2D8475F4E16CA9841F3EAE8C95BED6509F6B1AA2705FB1A55783A74BA7C610E300C3F356D552D3D1E6BE373D9B1386492941D5DD3921BB1964993C07829497C78B0EFAC4B7123F083390873241949CEC4";
    /// <summary>
    /// Prefixed to an asset name to form the PlayerPrefs key of its load count. For example,
    /// "AssetLoadedCount_avatar03" is incremented on every successful load of avatar03.
    /// </summary>
    [HideInInspector]
    public const string ASSET_LOADED_COUNTER_PREFIX = "AssetLoadedCount_";
    /// <summary>
    /// PlayerPrefs key holding the recent menu as space-separated item names, newest first, each
    /// followed by a space.
    /// </summary>
    [HideInInspector]
    public const string RECENTLY_LOADED_ASSETS = "RecentlyLoadedAssets";

    /// <summary>
    /// Filled from BackgroundListTxt in file order; CurrentBackgroundIndex indexes into it.
    /// </summary>
    public List<Background> Backgrounds = new List<Background>();
    private int CurrentBackgroundIndex = 0;
    private Background CurrentBackground = null;
    private Background PreviousBackground = null;
    /// <summary>
    /// Scene object found by the name "BackgroundRoot". While non-null, LoadBackgroundCoroutine
    /// unloads the current background scene before loading the next.
    /// </summary>
    private GameObject BackgroundRoot = null;

    /// <summary>
    /// All avatar kinds share this one list: list-file entries first, then custom Live2D folders
    /// appended by ParseLive2DFolder.
    /// </summary>
    public List<Avatar> Avatars = new List<Avatar>();
    private float BackgroundRotation = 0;
    private int CurrentAvatarIndex = 0;
    private Avatar CurrentAvatar = null;
    /// <summary>
    /// The avatar that was current before the latest load. Analytics, the delete fallback and
    /// menu-item fading read it.
    /// </summary>
    private Avatar PreviousAvatar = null;

    public GameObject MenuItemPrefab;
    public Sprite DownloadIcon;
    public Sprite DownloadingIcon;
    public Sprite LockedIcon;
    public Sprite UnlockedIcon;

    private Vector2 Pivot;
    private bool IsMouseDown;

    private TextAsset[] BasicAvatarsBundleList = null;
    public TextAsset AvatarListTxt = null;
    public TextAsset FacemaskListTxt = null;
    public TextAsset BackgroundListTxt = null;
    public TextAsset Live2DListTxt = null;

    public GameObject InterfaceFacerig = null;
    public GameObject ShopWindow = null;
    public GameObject CategoryWindow = null;
    public GameObject AvatarsWindow = null;
    public GameObject FacemasksWindow = null;
    public GameObject Live2DWindow = null;
    public GameObject RecentWindow = null;
    public GameObject BackgroundsWindow = null;
    public GameObject CategoryMenu = null;
    public GameObject AvatarsMenu = null;
    public GameObject FacemasksMenu = null;
    public GameObject Live2DMenu = null;
    public GameObject RecentMenu = null;
    public GameObject BackgroundsMenu = null;
    Button PreviousSelectedCategory = null;
    public Button AvatarsButton = null;
    public Button ScreenshotButton = null;
    public Button VideoButton = null;
    public Button CalibrateButton = null;
    public Button ShopButton = null;
    public Button BackButton = null;
    public Button ChangeCameraFacingButton = null;

    public GameObject Pivot_MenuShow = null;
    public GameObject Pivot_MenuHide = null;

    public GameObject Pivot_CategoryMenuShow = null;
    public GameObject Pivot_CategoryMenuHide = null;

    public GameObject SelectedAvatarObject = null;
    public GameObject SelectedBackgroundObject = null;
    public GameObject DeleteAssetPopup = null;
	public GameObject OptionsWindow;

	public GameObject Pivot_FullscreenShow = null;
	public GameObject Pivot_FullscreenHide = null;

	public GameObject LoyaltyBarPanel = null;
    public GameObject AvatarUseInfo = null;
    public GameObject LoadingScreen = null;

    public float PanelAnimationTime = 0.3f;
	/// <summary>
	/// Gray level given to available but unselected menu items; the selected item is set to full
	/// white.
	/// </summary>
	public float MenuItemFade = 0.5f;
	/// <summary>
	/// Multiplier that darkens icons and lock badges of assets that cannot be loaded right now.
	/// </summary>
	public float UnavailableAssetFade = 0.4f;
	/// <summary>
	/// Upper bound on recent-menu entries; UpdateRecentWindow destroys the last child once the
	/// count exceeds it.
	/// </summary>
	public int MaximumRecentItems = 10;

	/// <summary>
	/// Shared tween queue. Its Run is called from Update, and every show or hide method here adds
	/// to it.
	/// </summary>
	public VPUIAnimationManager UIAnimationManager = new VPUIAnimationManager();
    private float[] MagneticHeadings = new float[20];
    private float AverageMagneticHeading;

    public Camera MainCamera;
	public InputFilter InputFilterComp;
	public AvatarAnimCompBase AvatarAnimComp;
    /// <summary>
    /// Chooses the decrypting branch of LoadSceneFromBundle for both Resources and downloaded
    /// bundles.
    /// </summary>
    public bool IsBundleEncrypted = false;

    /// <summary>
    /// Resources-relative prefix for built-in bundles. For example, "Avatars/" plus "avatar03"
    /// gives "Avatars/avatar03/avatar03_bundle".
    /// </summary>
    public string BasicAvatarsBundlePath = "Avatars/";
    public string Live2DAssetBundlePath = string.Empty;
    public string Live2DCustomAvatarsPath = string.Empty;
    /// <summary>
    /// Set in Start to persistentDataPath plus Live2DCustomAvatarsPath; it holds one subfolder per
    /// custom Live2D avatar.
    /// </summary>
    [HideInInspector]
    public string Live2DAssetsPath = string.Empty;
    /// <summary>
    /// Scene loaded for every Live2D avatar. DestroyPreviousAvatar unloads this name instead of the
    /// avatar name when the current avatar is Live2D.
    /// </summary>
    public string Live2DSceneName = "Live2DScene";

    private List<FRAssetBundle> LoadedBundles = new List<FRAssetBundle>();

	/// <summary>
	/// Transform the main camera copies its position and rotation from after a load. For face
	/// masks, Update also copies it every frame.
	/// </summary>
	private Transform CameraPivotForAvatar = null;
	private Quaternion InitialCameraRot;
	private Vector3 InitialCameraPos;
	/// <summary>
	/// Set whenever LoadSceneFromBundle runs; OnPostLoadAvatar uses it to run the shader fix once
	/// and then clears it.
	/// </summary>
	private bool LoadedFromBundle = false;

	private Vector3 InitialCameraDirection = new Vector3(0, 0, 0);
	private Vector3 PrevEulerRot;

	private Quaternion BaseRot;
	private Matrix4x4 BaseRotMat;
	private float HeadingVal;
	private int SetInitial;

    /// <summary>
    /// Singleton reference set at the start of Start.
    /// </summary>
    public static BaseAvatarManager THIS = null;

    public Avatar GetCurrentAvatar()
	{
		return CurrentAvatar;
	}

	public Background GetCurrentBackground()
	{
		return CurrentBackground;
	}

	/// <summary>
	/// Checks for a FaceMask component in the loaded hierarchy rather than the name prefix, so it
	/// reports false until FinishLoadAvatar has assigned Root.
	/// </summary>
	public bool IsCurrentAvatarFacemask()
	{
		if (CurrentAvatar == null)
			return false;
		if (CurrentAvatar.Root == null)
			return false;

		FaceMask faceMask = CurrentAvatar.Root.GetComponentInChildren<FaceMask>();

		return faceMask != null;
	}

    /// <summary>
    /// Name-only form of Avatar.IsLive2D for callers that hold just a string, such as menu items,
    /// recent entries and scene unloading.
    /// </summary>
    public static bool IsLive2D(string name)
    {
        return name.ToLower().StartsWith("avatarlive2d");
    }

	// Use this for initialization
	void Start()
	{
        // Startup order matters: lists are parsed before menus are built, and saved selections are
        // resolved before layout. Both assets are then force-loaded.
        THIS = this;

        if (AdsUI.THIS != null)
        {
            AdsUI.THIS.ForceUIUpdate();
        }

        // The custom Live2D folder is created up front so ParseLive2DFolder and CheckIfAvailable
        // can probe it without a missing-directory case.
        Live2DAssetsPath = Application.persistentDataPath + '/' + Live2DCustomAvatarsPath;
        if (!Directory.Exists(Live2DAssetsPath))
        {
            Directory.CreateDirectory(Live2DAssetsPath);
        }

        BasicAvatarsBundleList = Resources.FindObjectsOfTypeAll(typeof(TextAsset)) as TextAsset[];
		ParseAssetsLists();

		GenerateMenuLists(eLoadingType.AVATAR);
		GenerateMenuLists(eLoadingType.BACKGROUND);

		// Optional categories get menus only when their category button is active in the scene,
		// which is the same test ParseAssetsLists uses to decide whether to read their lists.
		if (VPUtils.FindInChildren(CategoryWindow.transform, "Facemasks").gameObject.activeSelf)
			GenerateMenuLists(eLoadingType.FACEMASK);

		if (VPUtils.FindInChildren(CategoryWindow.transform, "Live2D").gameObject.activeSelf)
			GenerateMenuLists(eLoadingType.LIVE2D);

		if (VPUtils.FindInChildren(CategoryWindow.transform, "Recent").gameObject.activeSelf)
			GenerateMenuLists(eLoadingType.RECENT);

        // setup current bg
        String LastSelectedBackground = SecurityUtils.GetPlayerPrefString(LAST_SELECTED_BACKGROUND, NOT_FOUND);
		// A saved background that no longer exists makes GetBackgroundIndex return -1, which is
		// clamped to the first entry.
		if (!LastSelectedBackground.Equals(NOT_FOUND))
		{
			CurrentBackgroundIndex = GetBackgroundIndex(LastSelectedBackground);
			CurrentBackgroundIndex = Math.Max(CurrentBackgroundIndex, 0);
		}
		else
		{
			CurrentBackgroundIndex = 0;
		}

		// Requires at least one background; the list file always yields at least one entry,
		// possibly with an empty name.
		CurrentBackground = Backgrounds[CurrentBackgroundIndex];
		CurrentBackground.Root = BackgroundRoot;

        // setup current avatar
        String LastSelectedAvatar = SecurityUtils.GetPlayerPrefString(LAST_SELECTED_AVATAR, NOT_FOUND);
		// After a major version change the saved avatar is ignored. When offline, downloaded
		// avatars are also deleted through MainScript.
		if (MainScript.MajorVersionChanged)
		{
			LastSelectedAvatar = NOT_FOUND;
            if (!MainScript.THIS.IsConnectedToInternet())
            {
                VPUtils.Log("VRS Updated, but no internet connection, deleting all downloaded avatars which would be incompatible", VPUtils.LogType.INFO);
                MainScript.THIS.DeleteAllDldedAvatars();
            }
        }

		if (!LastSelectedAvatar.Equals(NOT_FOUND))
		{
			CurrentAvatarIndex = GetAvatarIndex(LastSelectedAvatar);

			// The saved avatar is replaced by the first catalogue entry CheckIfAvailable can
			// locate when the name is unknown or its files are gone.
			if (CurrentAvatarIndex < 0 || CheckIfAvailable(LastSelectedAvatar, eLoadingType.AVATAR) == eAssetLocation.NONE)
			{
				// * choose first available avatar
				CurrentAvatarIndex = Avatars.FindIndex(x =>
				{
					return CheckIfAvailable(x.Name, eLoadingType.AVATAR) != eAssetLocation.NONE;
				});
			}
		}
		else
		{
			// * choose first available avatar
			CurrentAvatarIndex = Avatars.FindIndex(x =>
			{
				return CheckIfAvailable(x.Name, eLoadingType.AVATAR) != eAssetLocation.NONE;
			});
		}
		// Requires some avatar to be available: with none, FindIndex yields -1 and this index
		// lookup throws.
		CurrentAvatar = Avatars[CurrentAvatarIndex];

        ScrollRect optionsScroll = VPUtils.FindInChildren(OptionsWindow.transform, "OptionsScroll").GetComponent<ScrollRect>();
        GridLayoutGroup optionsContent = optionsScroll.content.GetComponent<GridLayoutGroup>();
        float viewportHeight = optionsScroll.viewport.GetComponent<RectTransform>().rect.height;
        float itemHeight = optionsContent.GetComponent<RectTransform>().rect.height;
        // Option rows are sized to a quarter of the viewport height, so exactly four rows fill it.
        optionsContent.cellSize = new Vector2(optionsContent.cellSize.x, viewportHeight / 4);

        float screenRatio = (float)Screen.width / (float)Screen.height;
        // Screens within 0.05 of a 3:4 aspect (for example 1536x2048 = 0.75) hide the preview-crop
        // option and switch preview cropping off.
        if(Math.Abs(screenRatio - 3f / 4f) < 0.05)
        {
            Transform previewCropT = VPUtils.FindInChildren(optionsScroll.content, "PreviewCropOption");
            if(previewCropT)
            {
                previewCropT.gameObject.SetActive(false);
                MainScript.THIS.SetPreviewCrop(false);
            }
        }

        int activeOptionsCount = 0;
        foreach (Transform child in optionsScroll.content)
        {
            if (child.gameObject.activeSelf)
                ++activeOptionsCount;
        }

        // Four or fewer active options fit the four-row viewport, so scrolling and the scrollbar
        // are turned off.
        if (activeOptionsCount <= 4)
        {
            optionsScroll.enabled = false;
            optionsScroll.verticalScrollbar.enabled = false;
            optionsScroll.verticalScrollbar.gameObject.SetActive(false);
        }

        OptionsWindow.SetActive(false);

        ScrollRect categoryScroll = CategoryWindow.GetComponent<ScrollRect>();
        int activeCount = 0;
        foreach (Transform child in categoryScroll.content)
        {
            if(child.gameObject.activeSelf)
                ++activeCount;
        }

        // Three or fewer category buttons need no horizontal scrolling. With exactly two, each
        // cell takes half the width left after padding and one gap, e.g. (1000 - 20 - 20 - 10) / 2
        // = 475.
        if(activeCount <= 3)
        {
            categoryScroll.enabled = false;
            if (categoryScroll.horizontalScrollbar)
            {
                categoryScroll.horizontalScrollbar.enabled = false;
                categoryScroll.horizontalScrollbar.gameObject.SetActive(false);
            }

            if(activeCount == 2)
            {
                GridLayoutGroup content = categoryScroll.content.GetComponent<GridLayoutGroup>();

                float itemWidth = (categoryScroll.viewport.rect.width - content.padding.left - content.padding.right - content.spacing.x) / 2;
                content.cellSize = new Vector2(itemWidth, content.cellSize.y);
            }
        }

        // ForceReload is required because CurrentBackground and CurrentAvatar already name these
        // assets, which would otherwise make both coroutines exit as "already loaded".
        LoadBackground(CurrentBackground.GetName(), true);
		LoadAvatar(CurrentAvatar.GetName(), true);

		MainScript.THIS.EnableAvatarDraw(true, true);
    }

	/// <summary>
	/// Builds the on-disk path of a downloaded bundle. For example, "avatar05" gives
	/// persistentDataPath + "/dlc/avatar05/avatar05_bundle.bin".
	/// </summary>
	public string GetPathToBundle(String AvatarName)
	{
        String sdir = "C:\\UserA\\TestDLC\\";
        sdir = Application.persistentDataPath;
        return sdir + "/dlc/" + AvatarName + "/" + AvatarName + "_bundle.bin";
	}

	/// <summary>
	/// Probes locations in a fixed order and returns the first hit: downloaded bundle file, scene
	/// in the build, Resources flag, then a custom Live2D folder. NONE means the asset cannot be
	/// loaded now.
	/// </summary>
	public eAssetLocation CheckIfAvailable(string name, eLoadingType type)
	{
		// A bundle file on disk counts as BUNDLE even if the DLC is not owned; ownership is
		// checked separately by the menu and by LoadAvatarCoroutine.
		String fileFullPath = GetPathToBundle(InAppPurchasesManager.THIS.GetDLCBundleName(name));
		if (FileExists(fileFullPath))
		{
			return eAssetLocation.BUNDLE;
		}
		if (Application.CanStreamedLevelBeLoaded(name))
		{
			return eAssetLocation.SCENE;
		}
		Avatar _avatar = Avatars.Find(x =>
		{
			return x.Name.Equals(name);
		});
		if (_avatar != null && _avatar.LoadFromResources)
			return eAssetLocation.RESOURCES;

		// The model file name is the folder name without its Live2D prefix. For example,
		// "avatarlive2Dfox" is probed as <Live2DAssetsPath>/avatarlive2Dfox/fox.model, then as
		// fox.model.json.
		string Live2DAssetFilePath = Live2DAssetsPath + "/" + name + "/" + name.Replace("avatarlive2D", string.Empty).Replace("avatarlive2d", string.Empty)+ ".model";
		if (FileExists(Live2DAssetFilePath))
			return eAssetLocation.LIVE2DFOLDER;

        if (FileExists(Live2DAssetFilePath + ".json"))
            return eAssetLocation.LIVE2DFOLDER;

        return eAssetLocation.NONE;
	}

	/// <summary>
	/// Builds the menu and re-marks the selection asynchronously; WaitExtraFrames delays the build
	/// by two frames.
	/// </summary>
	public void GenerateMenuLists(eLoadingType type, bool WaitExtraFrames = false)
	{
		StartCoroutine(GenerateMenuListsCoroutine(type, WaitExtraFrames));
	}

	public IEnumerator GenerateMenuListsCoroutine(eLoadingType type, bool WaitExtraFrames = false)
	{
		//* Wait for other objects to be active before generating menu lists, so that they can be centered correctly.
		if (WaitExtraFrames)
		{
			yield return new WaitForEndOfFrame();
			yield return new WaitForEndOfFrame();
		}

		GenerateMenu(type);

		//* Wait for layout cleanup
		yield return new WaitForEndOfFrame();
		yield return new WaitForEndOfFrame();

		// After the layout has settled, the selection marker is re-attached. The delete button is
		// offered only for BUNDLE and LIVE2DFOLDER assets, since these are the deletable ones.
		switch (type)
		{
			case eLoadingType.AVATAR:
			case eLoadingType.FACEMASK:
            case eLoadingType.LIVE2D:
                if (CurrentAvatar != null)
				{
					eAssetLocation location = CheckIfAvailable(CurrentAvatar.GetName(), eLoadingType.AVATAR);
					MarkAvatarAsSelected(CurrentAvatar.GetName(), location == eAssetLocation.BUNDLE || location == eAssetLocation.LIVE2DFOLDER);
				}				
				break;
			case eLoadingType.BACKGROUND:
				if (CurrentBackground != null)
				{
					MarkBackgroundAsSelected(CurrentBackground.GetName());
				}				
				break;
		}
	}

	/// <summary>
	/// Rebuilds one category menu: collect the names, clear the old items, sort, then instantiate
	/// one prefab per name with icon, lock badge and click handler. RECENT is handed to
	/// BuildRecentWindow instead.
	/// </summary>
	public void GenerateMenu(eLoadingType type)
	{
		Transform WindowContent = null;

		string IconsFolderName = null;

		List<string> AssetNames = new List<string>();

		switch (type)
		{
			case eLoadingType.AVATAR:
				{
					if (AvatarsWindow == null)
						return;
					WindowContent = AvatarsWindow.GetComponent<ScrollRect>().content;
                    
					//* Move selection to category window.
					if (SelectedAvatarObject)
					{
						// The marker has to be parked outside the content before the old items are
						// destroyed below, or it would be destroyed with its parent item.
						SelectedAvatarObject.transform.SetParent(CategoryWindow.transform, false);
						SelectedAvatarObject.SetActive(false);
					}

					foreach (Avatar A in Avatars)
					{
						if (A.Is3DAvatar()) AssetNames.Add(A.Name);
					}
					IconsFolderName = "AvatarIcons/ico_";
					break;
				}
			case eLoadingType.FACEMASK:
				{
					if (FacemasksWindow == null)
						return;
					WindowContent = FacemasksWindow.GetComponent<ScrollRect>().content;
                    
					//* Move selection to category window.
					if (SelectedAvatarObject)
					{
						SelectedAvatarObject.transform.SetParent(CategoryWindow.transform, false);
						SelectedAvatarObject.SetActive(false);
					}

					foreach (Avatar A in Avatars)
					{
						if (A.IsFacemask()) AssetNames.Add(A.Name);
					}
					IconsFolderName = "FacemaskIcons/ico_";
					break;
				}
			case eLoadingType.LIVE2D:
				{
					if (Live2DWindow == null)
						return;
					WindowContent = Live2DWindow.GetComponent<ScrollRect>().content;
                    
					//* Move selection to category window.
					if (SelectedAvatarObject)
					{
						SelectedAvatarObject.transform.SetParent(CategoryWindow.transform, false);
						SelectedAvatarObject.SetActive(false);
					}

					foreach (Avatar A in Avatars)
					{
						if (A.IsLive2D()) AssetNames.Add(A.Name);
					}
					IconsFolderName = "AvatarIcons/ico_";
					break;
				}
			case eLoadingType.RECENT:
				{
					BuildRecentWindow();
					return;
				}
			case eLoadingType.BACKGROUND:
				{
					if (BackgroundsWindow == null)
						return;
					WindowContent = BackgroundsWindow.GetComponent<ScrollRect>().content;

					//* Move selection to category window.
					if (SelectedBackgroundObject)
					{
						// The background marker is parked under BackgroundsWindow itself, which
						// MarkBackgroundAsSelected recognises as "not on an item" and so does not
						// fade anything.
						SelectedBackgroundObject.transform.SetParent(BackgroundsWindow.transform, false);
						SelectedBackgroundObject.SetActive(false);
					}

					foreach (Background B in Backgrounds)
					{
						AssetNames.Add(B.GetName());
					}
					IconsFolderName = "BackgroundIcons/ico_";
					break;
				}
		}

		if (WindowContent == null || AssetNames == null)
			return;

		// Destroy takes effect at the end of the frame, which is one reason
		// GenerateMenuListsCoroutine waits frames before re-marking the selection.
		foreach (Transform T in WindowContent)
		{
			Destroy(T.gameObject);
		}

		if (MenuItemPrefab == null)
			return;

        // Location, ownership and load count are computed once per name, so the sort key and the
        // item loop do not repeat file checks.
        Dictionary<string, eAssetLocation> AssetLocations = new Dictionary<string, eAssetLocation>();
        Dictionary<string, int> AssetLoadCount = new Dictionary<string, int>();
		Dictionary<string, bool> AssetOwnership = new Dictionary<string, bool>();
        bool customLive2DsAvailable = InAppPurchasesManager.THIS.AreCustomLive2DAvailable();
        foreach (String AssetName in AssetNames)
		{
            AssetLocations[AssetName] = CheckIfAvailable(AssetName, type);
			// An asset counts as owned if its DLC item is owned, or if it sits in the custom
			// Live2D folder and custom Live2D is available.
			AssetOwnership[AssetName] = InAppPurchasesManager.IsDlcOwned(InAppPurchasesManager.GetDLCItemName(AssetName)) || (AssetLocations[AssetName] == eAssetLocation.LIVE2DFOLDER && customLive2DsAvailable);
            AssetLoadCount[AssetName] = PlayerPrefs.GetInt(ASSET_LOADED_COUNTER_PREFIX + AssetName, 0);
        }
        // Immediately usable assets get key -1 and stay first in list order, because OrderBy is
        // stable. The rest are sorted by load count ascending, e.g. free A, locked B (3 loads),
        // locked C (0 loads) gives A, C, B.
        AssetNames = AssetNames.OrderBy(x => {
            return AssetLocations[x] == eAssetLocation.SCENE || AssetLocations[x] == eAssetLocation.RESOURCES || (AssetLocations[x] == eAssetLocation.BUNDLE && AssetOwnership[x]) || (AssetLocations[x] == eAssetLocation.LIVE2DFOLDER && AssetOwnership[x]) ? -1 : (AssetLoadCount[x] != 0 ? AssetLoadCount[x] : 0);
        }).ToList();

        for (int i = 0; i < AssetNames.Count; ++i)
		{
			String AssetName = AssetNames[i];
			// Blank names, such as those from empty list lines, produce no item.
			if (AssetName.Length <= 0)
			{
				continue;
			}

            GameObject GO = Instantiate(MenuItemPrefab);
			// The item is named after the asset because other code finds menu items by name, for
			// example MarkAvatarAsSelected, UpdateRecentWindow and OnDeleteAsset through the
			// marker's parent.
			GO.name = AssetName;
			GO.transform.SetParent(WindowContent, false);
			RectTransform RTrans = GO.GetComponent<RectTransform>();
			RTrans.localPosition = new Vector3(0, 0, 0);
			RTrans.localRotation = Quaternion.identity;
			Image MainImage = GO.GetComponent<Image>();
			Button MainButton = GO.GetComponent<Button>();
			eAssetLocation loc = AssetLocations[AssetName];
			bool hasOwnership = AssetOwnership[AssetName];
			Sprite ico = null;

            // Custom Live2D icons come from a PNG beside the model on disk; every other icon is a
            // Resources sprite under IconsFolderName.
            if (type == eLoadingType.LIVE2D && loc == eAssetLocation.LIVE2DFOLDER)
            {
                string Live2DAssetFilePath = Live2DAssetsPath + AssetName + "/ico_" + AssetName.Replace("avatarlive2D", string.Empty).Replace("avatarlive2d", string.Empty)+ ".png";
				Texture2D iconTexture = FileManager.LoadTexture(Live2DAssetFilePath);
				if (iconTexture)
					ico = Sprite.Create(iconTexture, new Rect(0, 0, iconTexture.width, iconTexture.height), new Vector2(0.5f, 0.5f));
			}
            else
				ico = Resources.Load<Sprite>(IconsFolderName + AssetName);

            if (ico)
            {
                MainImage.sprite = ico;
            }

            Image PadlockImage = VPUtils.FindInChildren(GO.transform, "StateImage").gameObject.GetComponent<Image>();

			bool isdownloading = InAppPurchasesManager.THIS.IsAvatarDownloading(AssetName);
			// Usable means it can be loaded with no purchase or download: built-in scene or
			// Resources, an owned bundle not being downloaded, or an owned custom Live2D folder.
			if (loc == eAssetLocation.SCENE || loc == eAssetLocation.RESOURCES || (loc == eAssetLocation.BUNDLE && hasOwnership && !isdownloading) || (loc == eAssetLocation.LIVE2DFOLDER && hasOwnership))
			{
                PadlockImage.gameObject.SetActive(false);
				// Usable items start dimmed to MenuItemFade; marking one as selected raises it to
				// full white.
				MainImage.color = new Vector4(MenuItemFade, MenuItemFade, MenuItemFade, 1);

				switch (type)
				{
					case eLoadingType.AVATAR:
					case eLoadingType.FACEMASK:
                    case eLoadingType.LIVE2D:
                        {
                            // The closure captures this item's Button, and UICallbacks identifies
                            // the chosen asset from it.
                            MainButton.onClick.AddListener(() => { UICallbacks.THIS.OnChooseAvatar(MainButton); });
                            break;
                        }
                    case eLoadingType.BACKGROUND:
                        {
                            MainButton.onClick.AddListener(() => { UICallbacks.THIS.OnChooseBackground(MainButton); });
                            break;
                        }
				}
			}
			else
			{
                // set icon darkness
                MainImage.color = VPUtils.GetColor(MainImage.color * UnavailableAssetFade, MainImage.color.a);
				// Unavailable items get a darkened icon and badge. Their name gains a prefix, so
				// lookups by plain asset name no longer find them and the selection marker hides
				// instead.
				PadlockImage.color = new Vector4(UnavailableAssetFade, UnavailableAssetFade, UnavailableAssetFade, 1);

				// Owned but unusable means not yet on disk or still downloading. The badge shows a
				// download or spinning downloading icon, and the click starts the DLC download.
				if (hasOwnership)
				{
					if (isdownloading)
					{
						PadlockImage.sprite = DownloadingIcon;
						PadlockImage.GetComponent<Animation>().enabled = true;
					}
					else
					{
						PadlockImage.sprite = DownloadIcon;
						PadlockImage.GetComponent<Animation>().enabled = false;
                    }

                    //* Mark avatars that can be downloaded
                    GO.name = "downloadable_" + GO.name;
					MainButton.onClick.AddListener(() => { InAppPurchasesManager.DownloadDlcItem(InAppPurchasesManager.GetDLCItemName(AssetName)); });
				}
                else
                {
                    // Not owned: the click is routed to the unavailable-asset handler in
                    // UICallbacks.
                    GO.name = "unavailable_" + GO.name;
                    MainButton.onClick.AddListener(() => { UICallbacks.THIS.OnChooseUnavailableAsset(MainButton); });
                }
			}
        }

        // The add-custom button is appended after the sorted items, so it ends up last in the
        // Live2D menu.
        if (type == eLoadingType.LIVE2D)
        {
            AddCustomLive2DButton();
        }

        if (PromoManager.THIS != null)
        {
            PromoManager.THIS.SetMenuListPromos(type);
        }
    }

    /// <summary>
    /// Creates the extra "custom_live2d" item. It starts the custom download when the feature is
    /// available, and otherwise acts as a locked item.
    /// </summary>
    private void AddCustomLive2DButton()
    {
        GameObject GO = Instantiate(MenuItemPrefab);
        GO.name = "custom_live2d";
        GO.transform.SetParent(Live2DWindow.GetComponent<ScrollRect>().content, false);
        RectTransform RTrans = GO.GetComponent<RectTransform>();
        RTrans.localPosition = new Vector3(0, 0, 0);
        RTrans.localRotation = Quaternion.identity;
        Image MainImage = GO.GetComponent<Image>();
        Button MainButton = GO.GetComponent<Button>();
        Sprite ico = Resources.Load<Sprite>("AvatarIcons/ico_add_custom_live2d");
        if (ico)
        {
            MainImage.sprite = ico;
        }
        Image PadlockImage = VPUtils.FindInChildren(GO.transform, "StateImage").gameObject.GetComponent<Image>();
        if(InAppPurchasesManager.THIS.AreCustomLive2DAvailable())
        {
            MainButton.onClick.AddListener(() => { InAppPurchasesManager.THIS.OnDownloadCustomLive2DAvatar(); });
            PadlockImage.gameObject.SetActive(false);
        }
        else
        {
            GO.name = "unavailable_" + GO.name;
            MainButton.onClick.AddListener(() => { UICallbacks.THIS.OnChooseUnavailableAsset(MainButton); });
            PadlockImage.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// All avatar kinds are appended to the single Avatars list. Custom Live2D folders are merged
    /// after the Live2D list file, and names already present are skipped.
    /// </summary>
    private void ParseAssetsLists()
	{
		ParseAvatarListFile(AvatarListTxt, Avatars);
		if (VPUtils.FindInChildren(CategoryWindow.transform, "Facemasks").gameObject.activeSelf)
			ParseAvatarListFile(FacemaskListTxt, Avatars);
		if (VPUtils.FindInChildren(CategoryWindow.transform, "Live2D").gameObject.activeSelf)
        {
			ParseAvatarListFile(Live2DListTxt, Avatars);
            ParseLive2DFolder(Live2DAssetsPath, Avatars);
        }
		ParseBackgroundListFile(BackgroundListTxt, Backgrounds);
	}

	/// <summary>
	/// Each line reads: name word, "friendly name", true/false, true/false, "anim tree". For
	/// example, avatar03 "Fox" true false "Tree" yields LoadFromResources true and RetargetingState
	/// false. Missing trailing fields keep their defaults.
	/// </summary>
	private void ParseAvatarListFile(TextAsset file, List<Avatar> avatarsList)
	{
		char[] _delim = { '\n' };
		// Lines are split on '\n' only. A trailing '\r' is left in place but matches neither the
		// word nor the quoted-string pattern, so it does not affect parsing.
		string[] _lines = file.text.Split(_delim);
        // create regex for words and strings containing "", true/false are words
        Regex regexp_words = new Regex(@"\b\w+\b");
		// Lazy quoted-string match, so two quoted fields on one line are matched separately rather
		// than as one span.
		Regex regexp_strings = new Regex(@""".*?""");

		foreach (string _line in _lines)
		{
			// Lines starting with '#' or '//' and whitespace-only lines are skipped; an indented
			// comment is not skipped.
			if (_line.StartsWith("#") || _line.StartsWith("//") || _line.Trim().Length == 0)
			{
				continue;
			}

			String Name = null;
			String FriendlyName = null;
			bool LoadFromResources = false;
			bool RetargetingState = false;
			String AnimTreeForBlendedNormals = null;

			int StartIdx = 0;

			// parse avatar name
			var match = regexp_words.Match(_line, StartIdx);
			// The name is the first run of word characters, so a name like "avatar-03" would be
			// read as just "avatar".
			if (match.Success)
			{
				Name = match.Value;
				// Each later field is searched from the end of the previous match. Words inside
				// the quoted friendly name are therefore never taken as the boolean fields.
				StartIdx = match.Index + match.Value.Length;
			}

			// parse friendly name
			match = regexp_strings.Match(_line, StartIdx);
			if (match.Success)
			{
				FriendlyName = match.Value.Substring(1, match.Value.Length - 2); // get rid of quotation marks
				StartIdx = match.Index + match.Value.Length;
			}

            // parse LoadFromResources
            match = regexp_words.Match(_line, StartIdx);
            if (match.Success)
            {
                // Only the exact lowercase word "true" enables the flag; "True" or any other word
                // gives false.
                LoadFromResources = match.Value.Equals("true") ? true : false;
                StartIdx = match.Index + match.Value.Length;
            }

            // parse RetargetingState
            match = regexp_words.Match(_line, StartIdx);
            if (match.Success)
            {
                RetargetingState = match.Value.Equals("true") ? true : false;
                StartIdx = match.Index + match.Value.Length;
            }

            // parse animation tree name which will be forced to use when retargeting is enabled.
            match = regexp_strings.Match(_line, StartIdx);
			if (match.Success)
			{
				AnimTreeForBlendedNormals = match.Value.Substring(1, match.Value.Length - 2); // get rid of quotation marks
				StartIdx = match.Index + match.Value.Length;
			}

			// Name stays null when a line has no word characters at all.
			avatarsList.Add(new Avatar(Name, FriendlyName, LoadFromResources, RetargetingState, AnimTreeForBlendedNormals));
		}
	}

    /// <summary>
    /// Rescans the custom folder into Avatars; duplicate names are skipped, so repeated calls add
    /// only new folders.
    /// </summary>
    public void ParseLive2DFolder()
    {
        ParseLive2DFolder(Live2DAssetsPath, Avatars);
    }

    public void ParseLive2DFolder(string path, List<Avatar> avatarsList)
    {
        if (path == String.Empty || !Directory.Exists(path))
        {
            return;
        }
        // Nothing is added while custom Live2D is unavailable, so such folders stay out of the
        // catalogue.
        if (!InAppPurchasesManager.THIS.AreCustomLive2DAvailable())
        {
            return;
        }
        String[] files = Directory.GetDirectories(path);
        foreach (String file in files)
        {
            string live2DAvatarName = Path.GetFileName(file);
            // The friendly name is the folder name minus its prefix, title-cased with en-US rules.
            // For example, "avatarlive2Dfox" becomes "Fox".
            string live2DFriendlyName = new CultureInfo("en-US").TextInfo.ToTitleCase(live2DAvatarName.Replace("avatarlive2D", string.Empty).Replace("avatarlive2d", string.Empty));

            if (avatarsList.Find(x =>
            {
                return x.Name.Equals(live2DAvatarName);
            }) != null)
            {
                continue;
            }

            // Only subfolders whose name starts with the Live2D prefix (in any case) become
            // avatars.
            if (IsLive2D(live2DAvatarName))
            {
                avatarsList.Add(new Avatar(live2DAvatarName, live2DFriendlyName, false, false, null));
            }
        }
    }

	/// <summary>
	/// Every line becomes a Background, including an empty one after a trailing newline;
	/// GenerateMenu skips empty names.
	/// </summary>
	private void ParseBackgroundListFile(TextAsset file, List<Background> backgroundsList)
	{
		char[] _delim = { '\n' };
		string[] _lines = file.text.Split(_delim);
		Backgrounds.Clear();

		foreach (string _line in _lines)
		{
			backgroundsList.Add(new Background(_line));
		}
	}

	/// <summary>
	/// GameObject.Find sees only active objects, so the loaded avatar scene must contain an active
	/// object named "AvatarRoot".
	/// </summary>
	public GameObject GetAvatarRoot()
	{
		GameObject root = GameObject.Find("AvatarRoot");
		if (root)
		{
			return root;
		}
		return null;
	}

	public GameObject GetBackgroundRoot()
	{
		GameObject root = GameObject.Find("BackgroundRoot");
		if (root)
		{
			return root;
		}
		return null;
	}

	/// <summary>
	/// The model is taken to be the first child of AvatarRoot; null if there is no root or it has
	/// no children.
	/// </summary>
	public GameObject GetAvatarModelRoot()
	{
		GameObject AvatarRoot = GetAvatarRoot();
		GameObject AvatarModelRoot = null;

		if (AvatarRoot != null && AvatarRoot.transform.childCount > 0)
		{
			AvatarModelRoot = AvatarRoot.transform.GetChild(0).gameObject;
		}
		return AvatarModelRoot;
	}

    /// <summary>
    /// The first four buttons only change interactability. Shop, Back and camera-facing are also
    /// shown or hidden.
    /// </summary>
    public void SetInterfaceButtons(bool AvatarsState, bool ScreenshotState, bool VideoState, bool CalibrateState, bool ShopState, bool BackState, bool ChangeCameraFacingState)
    {
        AvatarsButton.interactable = AvatarsState;
        ScreenshotButton.interactable = ScreenshotState;
        VideoButton.interactable = VideoState;
        CalibrateButton.interactable = CalibrateState;
        ShopButton.interactable = ShopState;
        ShopButton.gameObject.SetActive(ShopState);
        BackButton.interactable = BackState;
        BackButton.gameObject.SetActive(BackState);
        ChangeCameraFacingButton.interactable = ChangeCameraFacingState;
        ChangeCameraFacingButton.gameObject.SetActive(ChangeCameraFacingState);
    }

    /// <summary>
    /// MainScreen doubles as "not given": passing it makes the method use the handler's current
    /// state instead. Normal and menu states get the full toolbar, modal screens only Back, and
    /// Calibrate also gets camera facing.
    /// </summary>
    public void UpdateInterfaceButtons(InputEventHandler.State state = InputEventHandler.State.MainScreen)
    {
        InputEventHandler.State currentState = (state != InputEventHandler.State.MainScreen ? state : InputEventHandler.THIS.GetCurrentState());

        switch (currentState)
        {
            case InputEventHandler.State.MainScreen:
                SetInterfaceButtons(true, true, true, true, true, false, false);
            break;

            case InputEventHandler.State.DlcShopMain:
                SetInterfaceButtons(false, false, false, false, false, true, false);
            break;

            case InputEventHandler.State.SettingsScreen:
                SetInterfaceButtons(false, false, false, false, false, true, false);
            break;

            case InputEventHandler.State.AvatarsSelect:
            case InputEventHandler.State.FacemasksSelect:
            case InputEventHandler.State.Live2DSelect:
            case InputEventHandler.State.RecentSelect:
            case InputEventHandler.State.BackgroundsSelect:
                SetInterfaceButtons(true, true, true, true, true, false, false);
            break;

            case InputEventHandler.State.FullscreenSelectMenu:
                SetInterfaceButtons(false, false, false, false, false, true, false);
            break;

            case InputEventHandler.State.DeletePopup:
            case InputEventHandler.State.ExitAppPopup:
            case InputEventHandler.State.DownloadCustomLive2DAvatar:
                SetInterfaceButtons(false, false, false, false, false, true, false);
            break;

            case InputEventHandler.State.Calibrate:
                SetInterfaceButtons(false, false, false, false, false, true, true);
            break;

            case InputEventHandler.State.ScreenshotScreen:
                SetInterfaceButtons(false, false, false, false, false, true, false);
            break;

            case InputEventHandler.State.VideoScreen:
                SetInterfaceButtons(false, false, false, false, false, true, false);
                break;

            default:
            break;
        }
    }

    /// <summary>
    /// Toggles the shop panel and ignores clicks while it is still sliding. Avatar drawing is
    /// toggled only if the options window is not already open underneath.
    /// </summary>
    public void OnOpenDlcShop()
    {
        if (UIAnimationManager.HasUnfinishedAnimations(ShopWindow))
            return;

        bool IsOpen = !ShopWindow.activeSelf;
        bool shouldToggleAvatar = !OptionsWindow.activeSelf;
        ShowHideFullscreenWindow(ShopWindow, IsOpen, shouldToggleAvatar);

        if (IsOpen)
        {
            InAppPurchasesManager.THIS.OpenDlcShop();
            if (InputEventHandler.THIS.GetCurrentState() == InputEventHandler.State.SettingsScreen)
            {
                MainScript.AnalyticsEvent("Opened DLC Shop from Settings");
            }
        }
        else
        {
            InAppPurchasesManager.THIS.CloseDlcShop();
        }

        UICallbacks.SetInterfaceButtonState(ShopButton, IsOpen);
        InputEventHandler.THIS.UpdateState(InputEventHandler.State.DlcShopMain, IsOpen);
    }

	/// <summary>
	/// Ignored while the options window is still animating, so rapid taps cannot queue opposing
	/// slides.
	/// </summary>
	public void ShowOptionsWindow(bool Show)
	{
		if (UIAnimationManager.HasUnfinishedAnimations(OptionsWindow))
			return;
		ShowHideFullscreenWindow(OptionsWindow, Show);
		InputEventHandler.THIS.UpdateState(InputEventHandler.State.SettingsScreen, Show);
	}

	/// <summary>
	/// Resets to the Options tab every time before toggling the window.
	/// </summary>
	public void OnOpenOptionsWindow()
	{
		Transform TabsPanelT = VPUtils.FindInChildren(OptionsWindow.transform, "TabsPanel");
		if (TabsPanelT == null)
			return;
		Transform OptionTabT = VPUtils.FindInChildren(TabsPanelT.transform, "OptionsTab");
		if (OptionTabT)
			OnOptionsTabsPanelClicked(OptionTabT.gameObject);
		ShowOptionsWindow(!OptionsWindow.activeSelf);
	}

	/// <summary>
	/// Only two tabs exist: anything other than OptionsTab is treated as About, both for button
	/// states and for which strip is shown.
	/// </summary>
	public void OnOptionsTabsPanelClicked(GameObject SelectedTab)
	{
		Transform TabsPanelT = VPUtils.FindInChildren(OptionsWindow.transform, "TabsPanel");
		if (TabsPanelT == null)
			return;
		Transform OptionTabT = VPUtils.FindInChildren(TabsPanelT.transform, "OptionsTab");
		Transform AboutTabT = VPUtils.FindInChildren(TabsPanelT.transform, "AboutTab");
		if (OptionTabT == null || AboutTabT == null)
			return;

		UICallbacks.SetButtonState(OptionTabT.gameObject.GetComponent<Button>(), SelectedTab == OptionTabT.gameObject);
		UICallbacks.SetButtonState(AboutTabT.gameObject.GetComponent<Button>(), SelectedTab != OptionTabT.gameObject);

		Transform OptionsStripT = VPUtils.FindInChildren(OptionsWindow.transform, "OptionsStrip");
		Transform AboutStripT = VPUtils.FindInChildren(OptionsWindow.transform, "AboutStrip");

		if (OptionsStripT)
			OptionsStripT.gameObject.SetActive(SelectedTab == OptionTabT.gameObject);
		if (AboutStripT)
			AboutStripT.gameObject.SetActive(SelectedTab != OptionTabT.gameObject);
	}

	/// <summary>
	/// Switches a menu between a one-row horizontally scrolling strip and a full-height 5-column
	/// grid, including its anchors, cell size and the arrow button's rotation.
	/// </summary>
	public void ExpandMenu(GameObject menu, bool expand = true)
	{
		RectTransform menuRT = menu.GetComponent<RectTransform>();
		ScrollRect scrollRect = menu.GetComponentInChildren<ScrollRect>();
		GridLayoutGroup gridLayout = scrollRect.content.GetComponent<GridLayoutGroup>();

		RectTransform fullscreenButtonRT = VPUtils.FindInChildren(menu.transform, "OpenFullscreenMenuButton").GetComponent<RectTransform>();

		if (expand)
		{
			scrollRect.viewport.offsetMin = new Vector2(0, 0);
			scrollRect.viewport.offsetMax = new Vector2(0, 0);
			// Forces layout so the viewport rect reflects the new offsets before its width is used
			// for the cell size.
			Canvas.ForceUpdateCanvases();

			menuRT.anchorMin = new Vector2(0, 0);
			menuRT.anchorMax = new Vector2(1, 1);

			RectTransform menuShowRT = Pivot_MenuShow.GetComponent<RectTransform>();
			menuRT.offsetMin = new Vector2(0, menuShowRT.offsetMin.y);
			menuRT.offsetMax = new Vector2(0, 0);
			menuRT.pivot = new Vector2(menuRT.pivot.x, 0);


			// The expanded panel is placed one full panel height below the hide pivot, so the
			// following slide brings it in from off-screen.
			Vector2 menuHideLoc = GetWidgetPosition(Pivot_MenuHide) + new Vector2(0, -menuRT.rect.height);

			menuRT.localPosition = new Vector3(menuRT.localPosition.x, menuHideLoc.y, menuRT.localPosition.z);

			gridLayout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
			gridLayout.constraintCount = 5;
			// Square cells: the viewport width minus padding and five gaps, divided by five. For
			// example, (1000 - 10 - 10 - 5*5) / 5 = 191.
			float size = (scrollRect.viewport.rect.width - gridLayout.padding.left - gridLayout.padding.right - (gridLayout.constraintCount * gridLayout.spacing.x)) / gridLayout.constraintCount;
			gridLayout.cellSize = new Vector2(size, size);

			fullscreenButtonRT.localRotation = Quaternion.Euler(0, 0, 180);
		}
		else
		{
			RectTransform leftArrowRT = VPUtils.FindInChildren(menu.transform, "LeftArrow").GetComponent<RectTransform>();
			// The arrow's rect height is used as the margin reserved on each side of the viewport
			// for the scroll arrows.
			float leftArrowWidth = leftArrowRT.rect.height;

			scrollRect.viewport.offsetMin = new Vector2(leftArrowWidth, 0);
			scrollRect.viewport.offsetMax = new Vector2(-leftArrowWidth, 0);
			Canvas.ForceUpdateCanvases();

			RectTransform menuShowRT = Pivot_MenuShow.GetComponent<RectTransform>();
			menuRT.anchorMin = menuShowRT.anchorMin;
			menuRT.anchorMax = menuShowRT.anchorMax;
			menuRT.offsetMin = menuShowRT.offsetMin;
			menuRT.offsetMax = menuShowRT.offsetMax;
			menuRT.pivot = menuShowRT.pivot;

			menuRT.localPosition = GetWidgetPosition(Pivot_MenuHide);

			gridLayout.constraint = GridLayoutGroup.Constraint.FixedRowCount;
			gridLayout.constraintCount = 1;
			LayoutElement itemLayout = MenuItemPrefab.GetComponent<LayoutElement>();
			gridLayout.cellSize = new Vector2(itemLayout.preferredWidth, itemLayout.preferredHeight);

			fullscreenButtonRT.localRotation = Quaternion.Euler(0, 0, 0);
		}

		scrollRect.GetComponent<ScrollRectController>().EnableIndicators(!expand);

		scrollRect.horizontal = !expand;
		scrollRect.vertical = expand;

		Transform OpenFullscreenMenuPanelT = VPUtils.FindInChildren(menu.transform, "OpenFullscreenMenuPanel");
		if (OpenFullscreenMenuPanelT)
			OpenFullscreenMenuPanelT.GetComponent<Image>().enabled = expand;

		Canvas.ForceUpdateCanvases();

		// The scroll position is reset to the start and top so the relaid-out grid is not left
		// scrolled part-way.
		scrollRect.horizontalNormalizedPosition = 0;
		scrollRect.verticalNormalizedPosition = 1;
	}

    /// <summary>
    /// Returns the first active menu in a fixed order, or null when none is open.
    /// </summary>
    public GameObject GetCurrentSelectionMenu()
    {
        if (AvatarsMenu.activeSelf)
            return AvatarsMenu;
        if (FacemasksMenu.activeSelf)
            return FacemasksMenu;
        if (Live2DMenu.activeSelf)
            return Live2DMenu;
        if (RecentMenu.activeSelf)
            return RecentMenu;
        if (BackgroundsMenu.activeSelf)
            return BackgroundsMenu;

        return null;
    }

    /// <summary>
    /// Runs in two phases: slide out, relayout with ExpandMenu, then slide to the final spot.
    /// Expanding takes 1x then 2x PanelAnimationTime (0.3 s then 0.6 s at the default), and
    /// collapsing the reverse.
    /// </summary>
    public void OnOpenFullscreenSelectMenu(GameObject menu, bool Show = true)
	{
		if (menu == null)
			return;

		RectTransform menuRT = menu.GetComponent<RectTransform>();
		ScrollRect scrollRect = menu.GetComponentInChildren<ScrollRect>();
		GridLayoutGroup gridLayout = scrollRect.content.GetComponent<GridLayoutGroup>();
		
		// A row-constrained grid means the menu is currently a strip, so this call expands it.
		bool expand = (gridLayout.constraint == GridLayoutGroup.Constraint.FixedRowCount);

		Vector2 menuShowLoc = GetWidgetPosition(Pivot_MenuShow);
		Vector2 menuHideLoc = GetWidgetPosition(Pivot_MenuHide);

		Vector2 menuOriginalLoc = (Vector2)Pivot_MenuShow.GetComponent<RectTransform>().localPosition;
		Vector2 menuVanishLoc = menuHideLoc + new Vector2(0, -menuRT.rect.height);

		Vector2 menuFirstTarget = expand ? menuHideLoc : menuVanishLoc;
		Vector2 menuSecondTarget = expand ? menuOriginalLoc : menuShowLoc;

		float menuFirstTransitionTime = PanelAnimationTime * (expand ? 1: 2);
		float menuSecondTransitionTime = PanelAnimationTime * (expand ? 2 : 1);

		// the second transition disables the avatar rendering again when expanding, so that the menu rendering is not overriden
		MainScript.THIS.EnableAvatarDraw(true);

		// The second slide is queued from the first one's callback, so it starts only after the
		// relayout and from the first slide's end position.
		UIAnimationManager.Add(new UIMoveAnimation(menu, menuFirstTransitionTime, menuFirstTarget, () =>
		{
			ExpandMenu(menu, expand);
			menu.SetActive(Show);

			UIAnimationManager.Add(new UIMoveAnimation(menu, menuSecondTransitionTime, menuSecondTarget, () =>
			{
				if (expand)
				{
					MainScript.THIS.EnableAvatarDraw(false);
				}
				else
				{
					InputEventHandler.THIS.ExitState(InputEventHandler.State.FullscreenSelectMenu);
				}
			}));
		}));

		Transform toggleMenuT = VPUtils.FindInChildren(menu.transform, "OpenFullscreenMenu");
		if (toggleMenuT)
		{
			Button button = toggleMenuT.GetComponent<Button>();
			UICallbacks.SetButtonState(button, !expand);
		}
		// The fullscreen state is entered at once on expand but left only in the final callback on
		// collapse.
		if (expand)
		{
			InputEventHandler.THIS.EnterState(InputEventHandler.State.FullscreenSelectMenu);
		}
	}

	/// <summary>
	/// Each OnOpen* toggles its menu, so calling it for the active menu closes it.
	/// </summary>
	public void CloseCurrentSelectionMenu()
	{
		if (AvatarsMenu.activeSelf)
			OnOpenAvatarsWindow();
		if (FacemasksMenu.activeSelf)
			OnOpenFacemasksWindow();
		if (Live2DMenu.activeSelf)
			OnOpenLive2DWindow();
        if (RecentMenu.activeSelf)
            OnOpenRecentWindow();
        if (BackgroundsMenu.activeSelf)
			OnOpenBackgroundsWindow();
	}

	/// <summary>
	/// Toggles the category bar. It also slides the use-info panel, and either opens the menu
	/// matching the current avatar's kind or closes everything.
	/// </summary>
	public void OnToggleSelectionMenu()
	{
		if (UIAnimationManager.HasUnfinishedAnimations(CategoryMenu))
			return;

		bool State = !CategoryMenu.activeSelf;
		UICallbacks.SetInterfaceButtonState(AvatarsButton, State);

		OpenCategorySelection(State);

		if (!UIAnimationManager.HasUnfinishedAnimations(AvatarUseInfo))
		{
			Vector2 AvatarUseInfoPosition = GetWidgetPosition(AvatarUseInfo);
			float CategoryMenuHeight = CategoryMenu.GetComponent<RectTransform>().rect.height;
			float AvatarSelectHeight = AvatarsMenu.GetComponent<RectTransform>().rect.height;
			// The use-info panel moves up by the combined bar and menu heights when opening and
			// down when closing. For example, 120 + 200 moves it 320 units.
			Vector2 AvatarUseInfoTarget = AvatarUseInfoPosition + new Vector2(0, CategoryMenuHeight + AvatarSelectHeight) * (State ? +1 : -1);
			UIAnimationManager.Add(new UIMoveAnimation(AvatarUseInfo, PanelAnimationTime, AvatarUseInfoTarget, null));
		}

		if (State)
		{
			if (CurrentAvatar == null)
				return;
			if (CurrentAvatar.Is3DAvatar())
			{
				MainScript.AnalyticsEvent("Opened select menu", "Which", "Avatars");
				OnOpenAvatarsWindow();
			}
			else if (CurrentAvatar.IsFacemask())
			{
				MainScript.AnalyticsEvent("Opened select menu", "Which", "Facemasks");
				OnOpenFacemasksWindow();
			}
            else if (CurrentAvatar.IsLive2D())
            {
                MainScript.AnalyticsEvent("Opened select menu", "Which", "Live2D");
                OnOpenLive2DWindow();
            }
        }
		else
		{
			// if we were in expanded mode, return back
            InputEventHandler.State currentState = InputEventHandler.THIS.GetCurrentState();
			// A fullscreen menu is collapsed before closing, so its state is exited through the
			// animation callback.
			if (currentState == InputEventHandler.State.FullscreenSelectMenu)
			{
				OnOpenFullscreenSelectMenu(GetCurrentSelectionMenu());
			}

			CloseCurrentSelectionMenu();
		}
	}

	/// <summary>
	/// Moves the highlight from the previously selected category button to the named one and
	/// remembers it.
	/// </summary>
	public void MarkCategoryAsSelected(string currentCategory)
	{
        Button SelectedCategory = null;
        Transform SelectedCategoryT = VPUtils.FindInChildren(CategoryWindow.transform, currentCategory);
        if (SelectedCategoryT)
        {
            SelectedCategory = SelectedCategoryT.GetComponent<Button>();
        }

		UICallbacks.SetButtonState(PreviousSelectedCategory, false);
		UICallbacks.SetButtonState(SelectedCategory, true);
		PreviousSelectedCategory = SelectedCategory;
	}

	/// <summary>
	/// Pending tweens on the category bar and the active menu are discarded, so a new show or hide
	/// does not fight an older one.
	/// </summary>
	public void OpenCategorySelection(bool Show = true)
	{
		InputEventHandler.State currentState = InputEventHandler.THIS.GetCurrentState();

		if (UIAnimationManager.HasUnfinishedAnimations(CategoryMenu))
		{
			UIAnimationManager.Animations.RemoveAll(x => x.Target == CategoryMenu);
		}
        
		GameObject currentMenu = GetCurrentSelectionMenu();
        if( UIAnimationManager.HasUnfinishedAnimations(currentMenu))
        {
			UIAnimationManager.Animations.RemoveAll(x => x.Target == currentMenu);
		}
		ShowHideWindow(CategoryMenu, Pivot_CategoryMenuShow, Pivot_CategoryMenuHide, Show, PanelAnimationTime);
	}
    
	/// <summary>
	/// Toggles the avatars menu after dropping any in-flight slide. When showing, it centres the
	/// list on the current avatar.
	/// </summary>
	public void OnOpenAvatarsWindow()
	{
		if (UIAnimationManager.HasUnfinishedAnimations(AvatarsMenu))
		{
			UIAnimationManager.Animations.RemoveAll(x => x.Target == AvatarsMenu);
		}

		MarkCategoryAsSelected("Avatars");

		bool Show = !AvatarsMenu.activeSelf;

		InputEventHandler.THIS.UpdateState(InputEventHandler.State.AvatarsSelect, Show);

		ShowHideWindow(AvatarsMenu, Pivot_MenuShow, Pivot_MenuHide, Show, PanelAnimationTime);

		if (CurrentAvatar != null && Show)
			ScrollRectController.CenterMenuListOnObject(AvatarsWindow, CurrentAvatar.GetName());

	}

	/// <summary>
	/// Same toggle flow as OnOpenAvatarsWindow, for face masks.
	/// </summary>
	public void OnOpenFacemasksWindow()
	{
		if (UIAnimationManager.HasUnfinishedAnimations(FacemasksMenu))
		{
			UIAnimationManager.Animations.RemoveAll(x => x.Target == FacemasksMenu);
		}

        MarkCategoryAsSelected("Facemasks");

		bool Show = !FacemasksMenu.activeSelf;

		InputEventHandler.THIS.UpdateState(InputEventHandler.State.FacemasksSelect, Show);

		ShowHideWindow(FacemasksMenu, Pivot_MenuShow, Pivot_MenuHide, Show, PanelAnimationTime);

		if (CurrentAvatar != null && Show)
			ScrollRectController.CenterMenuListOnObject(FacemasksWindow, CurrentAvatar.GetName());
	}

	/// <summary>
	/// Same toggle flow as OnOpenAvatarsWindow, for Live2D avatars.
	/// </summary>
	public void OnOpenLive2DWindow()
	{
		if (UIAnimationManager.HasUnfinishedAnimations(Live2DMenu))
		{
			UIAnimationManager.Animations.RemoveAll(x => x.Target == Live2DMenu);
		}

        MarkCategoryAsSelected("Live2D");

        bool Show = !Live2DMenu.activeSelf;

		InputEventHandler.THIS.UpdateState(InputEventHandler.State.Live2DSelect, Show);

		ShowHideWindow(Live2DMenu, Pivot_MenuShow, Pivot_MenuHide, Show, PanelAnimationTime);

		if (CurrentAvatar != null && Show)
			ScrollRectController.CenterMenuListOnObject(Live2DWindow, CurrentAvatar.GetName());
	}

    /// <summary>
    /// Saved names are replayed from last to first, and each one is moved to the front. For
    /// example, "a b c " ends up ordered a, b, c. PlayerPrefs is left untouched while rebuilding.
    /// </summary>
    public void BuildRecentWindow()
    {
        string[] names = PlayerPrefs.GetString(RECENTLY_LOADED_ASSETS, String.Empty).Split(' ');

        for(int i=names.Length - 1; i>=0; --i)
        {
            UpdateRecentWindow(names[i], false);
        }
    }

    /// <summary>
    /// Moves an asset's item to the top of the recent menu, cloning it from its category menu the
    /// first time, then trims the list and optionally saves it.
    /// </summary>
    public void UpdateRecentWindow(String AvatarName, bool UpdatePlayerPrefs = true)
    {
        ScrollRect RecentWindowScrollRect = RecentWindow.GetComponent<ScrollRect>();

        ScrollRect CurrentWindow = null;
        // The source menu is chosen by name prefix, using the same rules as the Avatar type
        // checks.
        if (AvatarName.StartsWith("avatarmask"))
        {
            CurrentWindow = FacemasksWindow.GetComponent<ScrollRect>();
        }
        else if (IsLive2D(AvatarName))
        {
            CurrentWindow = Live2DWindow.GetComponent<ScrollRect>();
        }
        else
        {
            CurrentWindow = AvatarsWindow.GetComponent<ScrollRect>();
        }

        // An existing entry is moved rather than duplicated.
        Transform ChildT = VPUtils.FindInChildren(RecentWindowScrollRect.content, AvatarName);
        if (ChildT == null)
        {
            ChildT = VPUtils.FindInChildren(CurrentWindow.content, AvatarName);
            if (ChildT == null)
            {
                return;
            }
            GameObject go = Instantiate(ChildT.gameObject);
            // Instantiate appends "(Clone)" to the name. It is stripped so later name lookups and
            // the saved list use the plain asset name.
            go.name = go.name.Remove(go.name.IndexOf("(Clone)"));
            Button button = go.GetComponent<Button>();
            // Listeners added through AddListener are not copied by Instantiate, so the clone
            // needs its own click handler.
            button.onClick.AddListener(() => { UICallbacks.THIS.OnChooseAvatar(button); });
            Image image = go.GetComponent<Image>();
            image.color = new Color(1, 1, 1, 1f);

            ChildT = go.transform;

        }
        ChildT.SetParent(RecentWindowScrollRect.content, false);
        ChildT.SetAsFirstSibling();

        // Only one item is removed, which is enough because each call adds at most one.
        if (RecentWindowScrollRect.content.childCount > MaximumRecentItems)
        {
            Destroy(RecentWindowScrollRect.content.GetChild(RecentWindowScrollRect.content.childCount - 1).gameObject);
        }

        if (!UpdatePlayerPrefs)
            return;

        //save last used
        string all = String.Empty;
        // Item names are saved in child order, each followed by a space, which BuildRecentWindow
        // splits back apart.
        foreach (Transform t in RecentWindowScrollRect.content)
        {
            all += t.name + " ";
        }

        PlayerPrefs.SetString(RECENTLY_LOADED_ASSETS, all);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Toggles the recent menu; unlike the other menus it does not centre on the current avatar.
    /// </summary>
    public void OnOpenRecentWindow()
	{
		if (UIAnimationManager.HasUnfinishedAnimations(RecentMenu))
		{
			UIAnimationManager.Animations.RemoveAll(x => x.Target == RecentMenu);
		}


        MarkCategoryAsSelected("Recent");

        bool Show = !RecentMenu.activeSelf;

		InputEventHandler.THIS.UpdateState(InputEventHandler.State.RecentSelect, Show);

		ShowHideWindow(RecentMenu, Pivot_MenuShow, Pivot_MenuHide, Show, PanelAnimationTime);
	}

    /// <summary>
    /// Same toggle flow as the avatar menus, but centres on the current background.
    /// </summary>
    public void OnOpenBackgroundsWindow()
	{
		if (UIAnimationManager.HasUnfinishedAnimations(BackgroundsMenu))
		{
			UIAnimationManager.Animations.RemoveAll(x => x.Target == BackgroundsMenu);
		}

        MarkCategoryAsSelected("Backgrounds");

        bool Show = !BackgroundsMenu.activeSelf;

		InputEventHandler.THIS.UpdateState(InputEventHandler.State.BackgroundsSelect, Show);

		ShowHideWindow(BackgroundsMenu, Pivot_MenuShow, Pivot_MenuHide, Show, PanelAnimationTime);

		if (CurrentBackground != null && Show)
			ScrollRectController.CenterMenuListOnObject(BackgroundsWindow, CurrentBackground.GetName());
	}

    /// <summary>
    /// Returns the widget's local position; (0,0) for a null object.
    /// </summary>
    public Vector2 GetWidgetPosition(GameObject Obj)
    {
        if (Obj != null)
        {
            RectTransform TopT = Obj.GetComponent<RectTransform>();
            return new Vector2(TopT.localPosition.x, TopT.localPosition.y);
        }
        return new Vector2(0, 0);
    }

    private void SetWidgetPosition(GameObject Widget, Vector2 Pos)
    {
        RectTransform TopT = Widget.GetComponent<RectTransform>();
        if (TopT != null)
        {
            TopT.localPosition = Pos;
        }
    }

	/// <summary>
	/// Showing activates the window, slides it in and then stops avatar drawing behind it. Hiding
	/// restores drawing first, so the avatar is visible as the window leaves, and deactivates the
	/// window at the end.
	/// </summary>
	public void ShowHideFullscreenWindow(GameObject window, bool Show, bool ToggleAvatarDraw = true, float animationDuration = 0.3f)
    {
		if(Show)
        {
			window.SetActive(true);
			Vector2 show = GetWidgetPosition(Pivot_FullscreenShow);
			UIAnimationManager.Add(new UIMoveAnimation(window, animationDuration, show, () =>
			{
				if(ToggleAvatarDraw)
					MainScript.THIS.EnableAvatarDraw(false);
			}));
		}
		else
		{
			if(ToggleAvatarDraw)
				MainScript.THIS.EnableAvatarDraw(true);

			Vector2 hide = GetWidgetPosition(Pivot_FullscreenHide);
			UIAnimationManager.Add(new UIMoveAnimation(window, animationDuration, hide, () =>
			{
				window.SetActive(false);
			}));
		}
    }

	/// <summary>
	/// The window snaps to its start pivot before animating, so every show or hide covers the full
	/// distance whatever position an interrupted tween left.
	/// </summary>
	public void ShowHideWindow(GameObject Window, GameObject Pivot_Show, GameObject Pivot_Hide, bool Show, float animationTime, bool toggleAvatar = false)
    {
        Vector2 ShowScreen = GetWidgetPosition(Pivot_Show);
        Vector2 HideScreen = GetWidgetPosition(Pivot_Hide);

        if (Show)
        {
            SetWidgetPosition(Window, HideScreen);
            Window.SetActive(true);
			UIAnimationManager.Add(new UIMoveAnimation(Window, animationTime, ShowScreen, () =>
			{
				if(toggleAvatar)
					MainScript.THIS.EnableAvatarDraw(false);
			}));
        }
        else
        {
			if(toggleAvatar)
				MainScript.THIS.EnableAvatarDraw(true);
            SetWidgetPosition(Window, ShowScreen);
			UIAnimationManager.Add(new UIMoveAnimation(Window, animationTime, HideScreen, ()=> {
				Window.SetActive(false);
			}));
        }
    }

    public void StartLoadingScreen(bool value = true)
    {
        LoadingScreen.SetActive(value);
        if (value)
        {
            Handheld.StartActivityIndicator();
        }
        else
        {
            Handheld.StopActivityIndicator();
        }
    }

    /// <summary>
    /// Matches either the exact name or an entry whose lowercase form equals the argument.
    /// "avatar03" finds "Avatar03", but "AVATAR03" finds nothing. Returns -1 if there is no match.
    /// </summary>
    public int GetAvatarIndex(String Name)
	{
		for (int i = 0; i < Avatars.Count; ++i)
		{
			Avatar A = Avatars[i];
			String AvatarName = A.GetName();
			String LowerAvatarName = AvatarName.ToLower();

			if (Name.Equals(LowerAvatarName) || A.GetName().Equals(Name))
			{
				return i;
			}
		}

		return -1;
	}

    // Returns the file name of the avatar that its friendly name
    // is included in the FriendlyName parameter.
    //
    public String FindAvatarByFriendlyName(String FriendlyName)
    {
        // Only names containing "Avatar" with a capital A are considered, and the first six
        // characters are cut off. For example, "AvatarFox" becomes "fox" and matches "big fox
        // hat". The first match in list order wins.
        FriendlyName = FriendlyName.ToLower();

        for (int i = 0; i < Avatars.Count; ++i)
        {
            Avatar A = Avatars[i];
            String AvatarName = A.GetName();

            if (AvatarName.Contains("Avatar"))
            {
                String AvatarHalfName = AvatarName.Substring("Avatar".Length);
                AvatarHalfName = AvatarHalfName.ToLower();

                if (FriendlyName.Contains(AvatarHalfName))
                {
                    return AvatarName;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Exact, case-sensitive match; null if absent.
    /// </summary>
    public Avatar GetAvatar(String Name)
	{
		for (int i = 0; i < Avatars.Count; ++i)
		{
			Avatar A = Avatars[i];
			String AvatarName = A.GetName();

			if (Name.Equals(AvatarName))
			{
				return A;
			}
		}

		return null;
	}

	/// <summary>
	/// An expanded fullscreen menu is collapsed before the load starts.
	/// </summary>
	public void LoadAvatar(string AvatarName, bool ForceReload = false)
    {
		InputEventHandler.State currentState = InputEventHandler.THIS.GetCurrentState();
		if (currentState == InputEventHandler.State.FullscreenSelectMenu)
		{
			UICallbacks.THIS.OnOpenFullscreenSelectMenu(null);
		}
        StartCoroutine(LoadAvatarCoroutine(AvatarName, ForceReload));
	}

    /// <summary>
    /// The load flow is: show the loading screen, load by location, wait for the scene to appear,
    /// finish setup, then update the menus and saved stats. Exits early if the name is already
    /// current, unless forced.
    /// </summary>
    public IEnumerator LoadAvatarCoroutine(string AvatarName, bool ForceReload = false)
    {
        // Check if current avatar is already loaded
        if (!ForceReload && CurrentAvatar != null && CurrentAvatar.GetName().Equals(AvatarName))
        {
            yield break;
        }

        // The two frame waits let the loading screen render before the blocking bundle or scene
        // load begins.
        StartLoadingScreen(true);
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();

        eAssetLocation avatarLocation = CheckIfAvailable(AvatarName, eLoadingType.AVATAR);
        if (avatarLocation == eAssetLocation.SCENE)
        {
            LoadAvatarFromScene(AvatarName);
        }
        else if (avatarLocation == eAssetLocation.RESOURCES)
        {
            LoadAvatarFromResources(AvatarName);
        }
        else if (avatarLocation == eAssetLocation.BUNDLE)
        {
            // A bundle on disk is loaded only if its DLC is owned; otherwise the attempt is
            // reported to analytics and the load stops.
            if (InAppPurchasesManager.IsDlcOwned(InAppPurchasesManager.GetDLCItemName(AvatarName)))
            {
                LoadAvatarFromBundle(AvatarName);
            }
            else
            {
                MainScript.AnalyticsEvent("Tried to LoadAvatarFromBundle ", "DlcName", InAppPurchasesManager.GetDLCItemName(AvatarName), " SaveGame ", MainScript.THIS.IsSavegameSetup() + string.Empty, " avatar owned status ", string.Empty + InAppPurchasesManager.IsDlcOwned(InAppPurchasesManager.GetDLCItemName(AvatarName)));
                StartLoadingScreen(false);
                yield break;
            }
        }
        else if ((avatarLocation == eAssetLocation.LIVE2DFOLDER) && InAppPurchasesManager.THIS.AreCustomLive2DAvailable())
        {
            LoadLive2DAvatar(AvatarName);
        }
        else
        {
            VPUtils.Log("Houston we have a problem! - avatar not found " + AvatarName, VPUtils.LogType.INFO);
            StartLoadingScreen(false);
            yield break;
        }

        // Additive scene loads complete on a later frame, so these waits give AvatarRoot time to
        // exist before FinishLoadAvatar looks it up.
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();

        FinishLoadAvatar();
        UpdateRecentWindow(AvatarName);
        MarkAvatarAsSelected(AvatarName, avatarLocation == eAssetLocation.BUNDLE || avatarLocation == eAssetLocation.LIVE2DFOLDER);

        // * Do analytics
        int AvatarCount = PlayerPrefs.GetInt(ASSET_LOADED_COUNTER_PREFIX + AvatarName, 0);
        PlayerPrefs.SetInt(ASSET_LOADED_COUNTER_PREFIX + AvatarName, AvatarCount + 1);
        SecurityUtils.SetPlayerPrefString(LAST_SELECTED_AVATAR, AvatarName);
        checkUsedAllFreeAvatars();


        // While the chained loads from FinishLoadAvatar are running, the loading screen stays up;
        // the pass that brings the counter to 3 removes it.
        if (iPhone6sHackCounter >= 3 || !iPhone6sHackEnabled)
        {
            StartLoadingScreen(false);
        }

        // If the daily login panel is open, avatar drawing is switched off again after the load.
        if(RewardsScript.THIS != null && RewardsScript.THIS.dailyLoginPanel.activeSelf)
        {
            MainScript.THIS.EnableAvatarDraw(false);
        }
    }

	public void LoadAvatarFromScene(String Name)
	{
		int Index = GetAvatarIndex(Name);
		LoadAvatarFromScene(Index);
	}

	/// <summary>
	/// Unloads the old avatar first, because DestroyPreviousAvatar works from CurrentAvatar, which
	/// is reassigned just after.
	/// </summary>
	public void LoadAvatarFromScene(int Index)
	{
		if (Index == -1)
		{
			VPUtils.Log("LoadAvatar failed. Index is -1", VPUtils.LogType.ERROR);
			return;
		}

		DestroyPreviousAvatar();

		CurrentAvatarIndex = Index;
		PreviousAvatar = CurrentAvatar;
		CurrentAvatar = Avatars[CurrentAvatarIndex];
		CurrentAvatar.BundleData = null;

		String Name = CurrentAvatar.GetName();
		Application.LoadLevelAdditive(Name);
	}

	/// <summary>
	/// Loads a built-in bundle from Resources. The index lookup assumes the name exists in Avatars.
	/// </summary>
	public void LoadAvatarFromResources(string AvatarName)
	{
		DestroyPreviousAvatar();

		CurrentAvatarIndex = GetAvatarIndex(AvatarName);
		PreviousAvatar = CurrentAvatar;
		CurrentAvatar = Avatars[CurrentAvatarIndex];

		string FilePath = BasicAvatarsBundlePath + AvatarName + "/" + AvatarName + "_bundle";
		VPUtils.Log("LoadAvatarFromResources " + FilePath, VPUtils.LogType.INFO);
		CurrentAvatar.BundleData = LoadSceneFromBundle(FilePath, true);
	}

	/// <summary>
	/// Clears lights and animated normals, unloads the avatar's scene (the shared Live2D scene for
	/// Live2D avatars), and unloads the backing bundle together with everything loaded from it.
	/// </summary>
	public void DestroyPreviousAvatar()
	{
		if (CurrentAvatar != null)
		{
			// Clear current lights registered in light manager
			if (LightManager.THIS != null)
				LightManager.THIS.Clear();

			if (AnimatedNormals.THIS != null)
				AnimatedNormals.THIS.Clear();

			string previousAvatar = CurrentAvatar.GetName();
			if (IsLive2D(previousAvatar))
			{
				previousAvatar = Live2DSceneName;
			}
			// Any exception from unloading is logged and swallowed, so the bundle cleanup below
			// still runs.
			try
			{
				SceneManager.UnloadScene(previousAvatar);
			}
			catch (Exception e)
			{
				Debug.Log("UnloadScene failed with " + e.Message);
			}

			if (CurrentAvatar.BundleData != null)
			{
				CurrentAvatar.BundleData.Unload(true);
				DestroyImmediate(CurrentAvatar.BundleData);
				CurrentAvatar.BundleData = null;
			}
		}
	}

	/// <summary>
	/// Loads a downloaded DLC bundle from persistent storage after tearing down the current avatar.
	/// </summary>
	public void LoadAvatarFromBundle(string AvatarName)
	{
		DestroyPreviousAvatar();

		CurrentAvatarIndex = GetAvatarIndex(AvatarName);
		PreviousAvatar = CurrentAvatar;
		CurrentAvatar = Avatars[CurrentAvatarIndex];

		string FilePath = GetPathToBundle(InAppPurchasesManager.THIS.GetDLCBundleName(AvatarName));
		
		CurrentAvatar.BundleData = LoadSceneFromBundle(FilePath);
	}

	private FRAssetBundle IsBundleLoaded(string FilePath)
	{
		for (int i = 0; i < LoadedBundles.Count; ++i)
		{
			FRAssetBundle AB = LoadedBundles[i];
			if (AB.FilePath.Equals(FilePath))
			{
				return AB;
			}
		}
		return null;
	}

	/// <summary>
	/// Reads the bundle (from Resources or from disk), decrypts it if configured, opens it, derives
	/// the scene name from its first scene path and loads that scene additively. Returns the open
	/// bundle for the caller to keep.
	/// </summary>
	public AssetBundle LoadSceneFromBundle(string FilePath, bool loadFromResources = false)
	{
		LoadedFromBundle = true;

		// Unpackage bundle
		bool MustLoadScene = false;
		String BundleSceneName = "Unknown";

		AssetBundle Bundle = null;

        if (IsBundleEncrypted)
        {
			byte[] encBytes = null;
			if (loadFromResources)
			{
				VPUtils.Log("LoadSceneFromBundle " + FilePath + " - before Resources.Load", VPUtils.LogType.INFO);

				TextAsset textAsset = Resources.Load<TextAsset>(FilePath);

				VPUtils.Log("LoadSceneFromBundle " + FilePath + " - after Resources.Load", VPUtils.LogType.INFO);

				if (textAsset == null || textAsset.bytes == null)
				{
					VPUtils.Log("LoadSceneFromBundle " + FilePath + " null", VPUtils.LogType.INFO);
					return null;
				}
				encBytes = textAsset.bytes;
				VPUtils.Log("LoadSceneFromBundle encBytes length " + (encBytes==null ? "NULL " : encBytes.Length + String.Empty), VPUtils.LogType.INFO);
			}
			else
            {
                encBytes = File.ReadAllBytes(FilePath);
				VPUtils.Log("LoadSceneFromBundle encBytes length " + (encBytes == null ? "NULL " : encBytes.Length + String.Empty), VPUtils.LogType.INFO);
			}

            // The last byte gives the padding length to drop. For example, 1040 encrypted bytes
            // ending in 16 give a 1024-byte buffer for the decrypted data.
            byte padding = encBytes[encBytes.Length - 1];

            Byte[] decBytes = new Byte[encBytes.Length - padding];
			VPUtils.Log("LoadSceneFromBundle decBytes length " + (decBytes == null ? "NULL " : decBytes.Length + String.Empty), VPUtils.LogType.INFO);

			MainScript.DecBytesAES(encBytes, decBytes, SecurityUtils.GetKeyBytes());
			VPUtils.Log("LoadSceneFromBundle decbytesAES", VPUtils.LogType.INFO);

			VPUtils.Log("LoadSceneFromBundle  - before AB load", VPUtils.LogType.INFO);
			Bundle = AssetBundle.LoadFromMemory(decBytes);
			VPUtils.Log("LoadSceneFromBundle  - after AB load", VPUtils.LogType.INFO);
        }
        else
        {
            if (loadFromResources)
            {
                TextAsset textAsset = Resources.Load<TextAsset>(FilePath);
                if (textAsset != null && textAsset.bytes != null)
                {
                    Bundle = AssetBundle.LoadFromMemory(textAsset.bytes);
                }
            }
            else
            {
                Bundle = AssetBundle.LoadFromFile(FilePath);
            }
		}

		if (Bundle != null)
		{
			string[] LevelNames = Bundle.GetAllAssetNames();

			string[] ScenePaths = Bundle.GetAllScenePaths();

            if (ScenePaths != null && ScenePaths.Length > 0)
			{
				MustLoadScene = true;

				string scenesDirName = "Assets/Scenes/Avatars/";
				// The scene name is the part after "Assets/Scenes/Avatars/" up to the first dot.
				// For example, "Assets/Scenes/Avatars/avatar07.unity" gives "avatar07".
				int scenesDirIndx = ScenePaths[0].IndexOf(scenesDirName);
				string fileName = ScenePaths[0].Substring(scenesDirIndx + scenesDirName.Length);
				int fileNameIndx = fileName.IndexOf(".");
				BundleSceneName = fileName.Substring(0, fileNameIndx);
			}
		}

        // Live2D avatars always use the shared Live2D scene, even when the bundle holds no scene.
        if(CurrentAvatar.IsLive2D())
        {
            BundleSceneName = Live2DSceneName;
            MustLoadScene = true;
        }

		if (MustLoadScene)
		{
			Application.LoadLevelAdditive(BundleSceneName);
		}
		// For Resources bundles, unused assets are released after the bundle has been opened.
		if (loadFromResources)
			Resources.UnloadUnusedAssets();
		return Bundle;
	}

	public bool FileExists(string FilePath)
	{
		if (File.Exists(FilePath))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Walks every descendant (not G itself) and reassigns each material's shader by looking it up
	/// again by name. Shader.Find returns null for a name that is not available.
	/// </summary>
	private void AssetBundleShaderFix(GameObject G)
	{
		// Fix shaders after instantiation
		for (int i = 0; i < G.transform.childCount; ++i)
		{
			GameObject Child = G.transform.GetChild(i).gameObject;
			Material M = VPUtils.GetMaterial(Child);

			if (M != null)
			{
				Shader PrevShader = M.shader;

				Shader NewShader = Shader.Find(M.shader.name);
				M.shader = NewShader;
			}
			AssetBundleShaderFix(Child);
		}
	}

	/// <summary>
	/// Reads a JSON config (from disk, or from the bundle when one is given) and offsets the
	/// ArtistCamera. It does nothing if the root or the text is missing.
	/// </summary>
	void ReadLive2DAvatarConfig(String filename, AssetBundle bundle = null)
	{
		GameObject AvatarRoot = GetAvatarRoot();

		string text = FileManager.LoadString(filename, bundle);

		if (AvatarRoot == null || text == null)
			return;

		Live2DConfig config = JsonUtility.FromJson<Live2DConfig>(text);

		if (config != null && config.camera_position != null && config.camera_position.Length >= 3)
		{
			Transform ArtistCameraT = VPUtils.FindInChildren(AvatarRoot.transform, "ArtistCamera");
			// The offset is added to the existing local position. For example, [0, 0.1, -0.5]
			// raises the camera by 0.1 and moves it 0.5 back along z.
			ArtistCameraT.localPosition += new Vector3(config.camera_position[0], config.camera_position[1], config.camera_position[2]);
		}
	}

	/// <summary>
	/// Every Live2D avatar loads the same scene; the model itself is chosen later in
	/// FinishLoadAvatar by setting the proxy's path.
	/// </summary>
	private void LoadLive2DAvatar(string AvatarName)
	{
		int Index = GetAvatarIndex(AvatarName);
		if (Index == -1)
		{
			VPUtils.Log("LoadAvatar failed. Index is -1", VPUtils.LogType.ERROR);
			return;
		}

		DestroyPreviousAvatar();

		CurrentAvatarIndex = Index;
		PreviousAvatar = CurrentAvatar;
		CurrentAvatar = Avatars[CurrentAvatarIndex];
		CurrentAvatar.BundleData = null;

		String Name = Live2DSceneName;
		Application.LoadLevelAdditive(Name);
	}

    /// <summary>
    /// Waits until the proxy has created its model, then hands the model to the 2D avatar component
    /// and initializes it.
    /// </summary>
    public IEnumerator InitAvatar2DComponent(Avatar2D avatarComponent)
    {
		yield return new WaitForEndOfFrame();

		GameObject AvatarRoot = GetAvatarRoot();
		if (AvatarRoot == null)
			yield break;

		Transform live2DAvatarTransform = VPUtils.FindInChildren(AvatarRoot.transform, "Live2DAvatar");
		if (live2DAvatarTransform == null)
			yield break;

		yield return new WaitUntil(() => live2DAvatarTransform.GetComponent<LAppModelProxy>() != null && live2DAvatarTransform.GetComponent<LAppModelProxy>().GetModel() != null);

		LAppModel model = live2DAvatarTransform.GetComponent<LAppModelProxy>().GetModel();
		avatarComponent.m_pModel = model;
		avatarComponent.InitAvatarComponent();
	}


    /// <summary>
    /// Wires the newly loaded scene into the app: Live2D model path, camera, UI for face masks,
    /// avatar animation component, pinch zoom and resolution. Avatar drawing is restored at the
    /// end, and the native side is notified.
    /// </summary>
    private void FinishLoadAvatar()
	{
		// Get AvatarRoot so will will find relative stuff inside it
		GameObject AvatarRoot = GetAvatarRoot();

		if (AvatarRoot == null)
		{
			VPUtils.Log("AvatarRoot == null ", VPUtils.LogType.ERROR);

			return;
		}

		// Drawing is forced on during setup, and the earlier state is restored near the end of the
		// method.
		bool CameraWasEnabled = MainCamera.enabled;
		MainScript.THIS.EnableAvatarDraw(true, true);

		CurrentAvatar.Root = AvatarRoot;
        Transform live2DAvatarTransform = VPUtils.FindInChildren(AvatarRoot.transform, "Live2DAvatar");
		if (live2DAvatarTransform)
		{
            String Name = CurrentAvatar.GetName();
            eAssetLocation loc = CheckIfAvailable(Name, eLoadingType.LIVE2D);
            String nameWithoutAvatar = Name.Replace("avatarlive2D", string.Empty).Replace("avatarlive2d", string.Empty);
            LAppModelProxy m_proxy = live2DAvatarTransform.GetComponent<LAppModelProxy>();
            // Custom folder models accept either .model or .model.json, and configs either .cfg or
            // .cfg.json.
            if (loc == eAssetLocation.LIVE2DFOLDER)
            {
                m_proxy.path = Live2DAssetsPath + Name + "/" + nameWithoutAvatar + ".model";
                if (!File.Exists(m_proxy.path))
                    m_proxy.path = m_proxy.path + ".json";
                String cfgFilePath = Live2DAssetsPath + Name + "/" + nameWithoutAvatar + ".cfg";
                if (!File.Exists(cfgFilePath))
                    cfgFilePath = cfgFilePath + ".json";
                VPUtils.Log("Loading live2D from LIVE2DFOLDER " + cfgFilePath, VPUtils.LogType.INFO);
                ReadLive2DAvatarConfig(cfgFilePath);
            }
			else
            {
                // Bundle models are addressed inside the bundle as "<name>/<name minus
                // prefix>.model.json".
                m_proxy.path = Name + "/" + nameWithoutAvatar + ".model.json";
                m_proxy.bundle = CurrentAvatar.BundleData;
                VPUtils.Log("Loading live2D from bundle " + Live2DAssetBundlePath + Name + "/" + nameWithoutAvatar + ".cfg.json", VPUtils.LogType.INFO);
                ReadLive2DAvatarConfig(Name + "/" + nameWithoutAvatar + ".cfg.json", CurrentAvatar.BundleData);
            }
            m_proxy.enabled = true;
            m_proxy.InputSurface = MainScript.THIS.MainRenderTargetWidget;
		}

		CameraPivotForAvatar = VPUtils.FindInChildren(AvatarRoot.transform, "ArtistCamera");


		// *** Destroy Artist camera components ***
		if (CameraPivotForAvatar != null)
		{
			Camera artistCam = CameraPivotForAvatar.GetComponent<Camera>();
			if (artistCam == null)
			{
				VPUtils.Log("ERROR!!! CameraPivotForAvatar did not contain Camera component !!!!", VPUtils.LogType.INFO);
			}
			else
			{
				// FOV is scaled by 1 - (0.5625 - aspect). A 1080x1920 screen (0.5625) keeps the
				// artist FOV; 1536x2048 (0.75) multiplies it by 1.1875.
				float canvasRatio = (float)Screen.width / (float)Screen.height;
                float normalized_ratio = 1 - (0.5625f - canvasRatio);
                MainCamera.fieldOfView = artistCam.fieldOfView * normalized_ratio;

				FlareLayer fl = CameraPivotForAvatar.GetComponent<FlareLayer>();
				GUILayer gl = CameraPivotForAvatar.GetComponent<GUILayer>();
				AudioListener al = CameraPivotForAvatar.GetComponent<AudioListener>();

				if (fl != null)
					DestroyImmediate(fl);
				if (gl != null)
					DestroyImmediate(gl);
				if (al != null)
					DestroyImmediate(al);

				// The artist camera and its extra components are removed so only MainCamera
				// renders; the transform stays as the camera pivot.
				DestroyImmediate(artistCam);
			}
		}

		// Without an ArtistCamera, a child named "Camera" serves as the pivot, and the main camera
		// is then turned 180 degrees below.
		if (CameraPivotForAvatar == null)
		{
			CameraPivotForAvatar = VPUtils.FindInChildren(AvatarRoot.transform, "Camera");
		}

		if (MainCamera == null)
		{
			MainCamera = this.gameObject.GetComponent<Camera>();
		}


		Transform ChangeCameraFacingNoFeedT = VPUtils.FindInChildren(MainScript.THIS.UICameraFeed.transform.parent, "ChangeCameraFacingNoFeed");
		Transform ChangeCameraFacingT = VPUtils.FindInChildren(MainScript.THIS.UICameraFeed.transform.parent, "ChangeCameraFacing");

		// Face masks run without the camera-feed widget, calibration or landmarks. The background
		// is hidden, the Backgrounds category is disabled and grayed, and use-info is shown only
		// for masks with a mouth action.
		if (CurrentAvatar != null && CurrentAvatar.IsFacemask())
		{
			MainScript.THIS.SetUseCalibrateUIState(false);
			MainScript.THIS.UICameraFeed.transform.gameObject.SetActive(false);
			if (ChangeCameraFacingNoFeedT)
				ChangeCameraFacingNoFeedT.gameObject.SetActive(true);
			if (ChangeCameraFacingT)
				ChangeCameraFacingT.gameObject.SetActive(false);
			if (!MainScript.RunWithoutCpp)
				MainScript.EnableLandmarks(0);
            GameObject BackgroundRoot = GetBackgroundRoot();
            if (BackgroundRoot)
            {
                // Children are deactivated but the root is reactivated, so GameObject.Find can
                // still locate "BackgroundRoot" later.
                BackgroundRoot.SetActiveRecursively(false);
                BackgroundRoot.SetActive(true);
            }
            Transform BackgroundsT = VPUtils.FindInChildren(CategoryWindow.transform, "Backgrounds");
            if (BackgroundsT)
            {
                BackgroundsT.GetComponent<Button>().interactable = false;
                BackgroundsT.GetComponentInChildren<Text>().color = new Color(0.4f, 0.4f, 0.4f, 1.0f);
            }
			FaceMask faceMask = GetAvatarRoot().GetComponentInChildren<FaceMask>();
			if (faceMask == null || !faceMask.HasMouthSpecialAction())
			{
				AvatarUseInfo.SetActive(false);
			}
			else
            {
                AvatarUseInfo.SetActive(true);
            }

            Transform AvatarUseInfoTextT = VPUtils.FindInChildren(AvatarUseInfo.transform, "AvatarUseInfoText");
            if(AvatarUseInfoTextT)
            {
                Text AvatarUseInfoText = AvatarUseInfoTextT.GetComponent<Text>();
                AvatarUseInfoText.text = LocalizationManager.THIS.GetLocalizedString("txt_facemaskUseInfo");
            }
		}
		else
		{
			// The saved calibrate-UI preference is restored, defaulting to "true".
			String Value = PlayerPrefs.GetString("CalibrateUIState", "true");
			MainScript.THIS.SetUseCalibrateUIState("true".Equals(Value) ? true : false);
			MainScript.THIS.UICameraFeed.transform.gameObject.SetActive(true);
			if (ChangeCameraFacingNoFeedT)
				ChangeCameraFacingNoFeedT.gameObject.SetActive(false);
			if (ChangeCameraFacingT)
				ChangeCameraFacingT.gameObject.SetActive(true);
			// Landmarks are switched on only while the calibration preview panel is closed.
			if (!MainScript.RunWithoutCpp && !MainScript.THIS.CalibratePreviewPanel.activeSelf)
				MainScript.EnableLandmarks(1);
            GameObject BackgroundRoot = GetBackgroundRoot();
            if (BackgroundRoot)
            {
                BackgroundRoot.SetActiveRecursively(true);
            }
            Transform BackgroundsT = VPUtils.FindInChildren(CategoryWindow.transform, "Backgrounds");
            if (BackgroundsT)
            {
                BackgroundsT.GetComponent<Button>().interactable = true;
                BackgroundsT.GetComponentInChildren<Text>().color = new Color(1f, 1f, 1f, 1.0f);
            }
			AvatarUseInfo.SetActive(false);
		}

		if (CurrentAvatar != null)
		{
			MainScript.THIS.EnableRetargeting(CurrentAvatar.RetargetingState ? 1 : 0);
		}

		// Unused assets are released after every avatar except "avatar16".
		if (CurrentAvatar != null && !CurrentAvatar.GetName().Equals("avatar16"))
		{
			UnloadUnusedAssets();
		}

		if (CameraPivotForAvatar != null && MainCamera != null)
		{
			MainCamera.transform.position = CameraPivotForAvatar.position;
			MainCamera.transform.rotation = CameraPivotForAvatar.rotation;

			// * must rotate camera by 180 deg, because beginning from Artis 2.2 the ArtistCamera object is inside the avatar, instead of being outside it . 
			if (!CameraPivotForAvatar.name.Equals("ArtistCamera"))
				MainCamera.transform.Rotate(0, 180, 0);
		}

		if (InputFilterComp == null)
		{
			InputFilterComp = GameObject.Find("InputFilter").GetComponent<InputFilter>();
		}

		// Create AvatarComponent instance
		if (CurrentAvatar.Is3DAvatar())
		{
			// Both animation components live on the "InputFilter" object; face masks get none, so
			// input has no avatar component.
			AvatarAnimComp = GameObject.Find("InputFilter").GetComponent<Avatar3D>();
		}
		else if (CurrentAvatar.IsLive2D())
		{
			AvatarAnimComp = GameObject.Find("InputFilter").GetComponent<Avatar2D>();
		}
		else
		{
			AvatarAnimComp = null;
		}

		InputFilterComp.currentAvatar = AvatarAnimComp;

		// * Init avatar
		if (AvatarAnimComp != null)
		{
			VPUtils.Log("Setting up avatar component with current avatar stuff!", VPUtils.LogType.INFO);
			if (CurrentAvatar.Is3DAvatar())
			{
				((Avatar3D)AvatarAnimComp).bipHead = VPUtils.FindInChildren(AvatarRoot.transform, "BipHead");
				((Avatar3D)AvatarAnimComp).bipLEye = VPUtils.FindInChildren(AvatarRoot.transform, "BipLEye");
				((Avatar3D)AvatarAnimComp).bipREye = VPUtils.FindInChildren(AvatarRoot.transform, "BipREye");
				((Avatar3D)AvatarAnimComp).bipCamera = GameObject.Find("ArtistCamera").transform;
				((Avatar3D)AvatarAnimComp).AvatarRoot = AvatarRoot;
				AvatarAnimComp.InitAvatarComponent();
			}
            else
			{
                // Live2D setup is deferred to a coroutine because the model only exists after the
                // proxy finishes creating it.
                StartCoroutine(InitAvatar2DComponent((Avatar2D)AvatarAnimComp));
            }
		}
		else
		{
			VPUtils.Log("Could not setup avatar3d component with current avatar stuff!", VPUtils.LogType.INFO);
		}

		// Setup components used to process buttons input
		if (InputFilterComp != null)
		{
			VPUtils.Log("Setting up inputfilter with current avatar stuff!", VPUtils.LogType.INFO);
		}
		else
		{
			VPUtils.Log("Could not setup inputfilter with current avatar stuff!", VPUtils.LogType.INFO);
		}

		PinchZoom PZ = MainScript.THIS.MainRenderTargetWidget.GetComponent<PinchZoom>();
		SetupPinchZoom(PZ);

		// Cleanup to save memory
		Transform artistCameraFarT = VPUtils.FindInChildren(AvatarRoot.transform, "ArtistCameraFar");
		// The far artist camera is stripped of its camera components like the main artist camera.
		if (artistCameraFarT != null)
		{
			FlareLayer fl = artistCameraFarT.GetComponent<FlareLayer>();
			GUILayer gl = artistCameraFarT.GetComponent<GUILayer>();
			AudioListener al = artistCameraFarT.GetComponent<AudioListener>();

			if (fl != null)
				DestroyImmediate(fl);
			if (gl != null)
				DestroyImmediate(gl);
			if (al != null)
				DestroyImmediate(al);

			Camera cam = artistCameraFarT.GetComponent<Camera>();
			DestroyImmediate(cam);
		}
        // Live2D always runs at full resolution; other avatars use the saved ResolutionState,
        // which defaults to 0.
        if (CurrentAvatar.IsLive2D())
            MainScript.THIS.SetResolutionType(MainScript.eResolutionState.RS_FULL);
		else
        {
			int KeyValue = PlayerPrefs.GetInt("ResolutionState");
			MainScript.THIS.SetResolutionType((MainScript.eResolutionState)KeyValue);
		}

		OnPostLoadAvatar();

		// Restore the avatar draw state
		MainScript.THIS.EnableAvatarDraw(CameraWasEnabled, CameraWasEnabled);

        // With the flag set, the first finished load chains a load of avatar03 (avatar04 if
        // avatar03 was just loaded), and the second chains avatar01. Only the third pass reaches
        // the native notification, so the sequence ends on avatar01.
        if (iPhone6sHackEnabled)
        {
            if (iPhone6sHackCounter == 0)
            {
                iPhone6sHackCounter++;
                if (CurrentAvatar.Name.Equals("avatar03"))
                {
                    LoadAvatar("avatar04");
                }
                else
                {
                    LoadAvatar("avatar03");
                }
                return;
            }
            else if (iPhone6sHackCounter == 1)
            {
                iPhone6sHackCounter++;
                LoadAvatar("avatar01");
                return;
            }
            else
            {
                iPhone6sHackCounter++;
            }
        }

		// The native layer is notified only when running with the native library.
		if (!MainScript.RunWithoutCpp)
			MainScript.NativeCommand("OnFinishLoadAvatar", String.Empty);
	}

	/// <summary>
	/// Runs the pinch-zoom setup as a coroutine, since Live2D models may not exist yet.
	/// </summary>
	public void SetupPinchZoom(PinchZoom PZ, bool reset = true)
    {
        StartCoroutine(SetupPinchZoomCoroutine(PZ, reset));
    }
    public IEnumerator SetupPinchZoomCoroutine(PinchZoom PZ, bool reset = true)
    {
        // Get AvatarRoot so will will find relative stuff inside it
        GameObject AvatarRoot = GetAvatarRoot();

        // *** Set up pinch zoom component for avatar ***
        if (PZ != null && AvatarRoot != null)
        {
            // 3D avatars use their eye bones as the zoom focus; Live2D avatars use one point at
            // the camera's x and y.
            if (CurrentAvatar != null && CurrentAvatar.Is3DAvatar())
            {
                PZ.bipLEye = VPUtils.FindInChildren(AvatarRoot.transform, "BipLEye").position;
                PZ.bipREye = VPUtils.FindInChildren(AvatarRoot.transform, "BipREye").position;
                PZ.zoomInLimit = 0.5f;
                PZ.zoomOutLimit = 0.75f;
            }
            else if (CurrentAvatar != null && CurrentAvatar.IsLive2D())
            {
                Transform live2DAvatarTransform = VPUtils.FindInChildren(AvatarRoot.transform, "Live2DAvatar");
                if (live2DAvatarTransform == null)
                    yield break;

                yield return new WaitUntil(() => live2DAvatarTransform.GetComponent<LAppModelProxy>().GetModel() != null);

                LAppModel model = live2DAvatarTransform.GetComponent<LAppModelProxy>().GetModel();
                yield return new WaitForEndOfFrame();

                // Element 14 of the model's draw matrix is used as the focus depth.
                float[] modelMatrix = model.GetLive2DModelUnity().getDrawParam().getMatrix();

                Vector3 position = new Vector3(MainCamera.transform.position.x, MainCamera.transform.position.y, modelMatrix[14]);
                PZ.bipLEye = position;
                PZ.bipREye = position;
                PZ.zoomInLimit = 0.5f;
                PZ.zoomOutLimit = 0.75f;
            }
            Transform ArtistCameraTransform = VPUtils.FindInChildren(AvatarRoot.transform, "ArtistCamera");
            Transform ArtistCameraFarTransform = VPUtils.FindInChildren(AvatarRoot.transform, "ArtistCameraFar");
            PZ.ArtistCamera = (ArtistCameraTransform) ? ArtistCameraTransform.gameObject : null;
            PZ.ArtistCameraFar = (ArtistCameraFarTransform) ? ArtistCameraFarTransform.gameObject : null;

            // When PZ is the main widget's own PinchZoom, as FinishLoadAvatar passes, the eye
            // positions are copied onto themselves, and only the offset is reset to 0 when reset
            // is true.
            PinchZoom MainPZ = MainScript.THIS.MainRenderTargetWidget.GetComponent<PinchZoom>();
            if(MainPZ)
            {
                PZ.fCameraOffset = reset ? 0f : MainPZ.fCameraOffset;
                PZ.bipLEye = MainPZ.bipLEye;
                PZ.bipREye = MainPZ.bipREye;
            }
        }
    }

	/// <summary>
	/// Releases unused assets and logs how long the call took.
	/// </summary>
	void UnloadUnusedAssets()
	{
		float start = Time.realtimeSinceStartup;
		Resources.UnloadUnusedAssets();
		float end = Time.realtimeSinceStartup;
		float dif = end - start;
		VPUtils.Log("UnloadUnusedAssets took " + dif, VPUtils.LogType.INFO);


		VPUtils.Log("LoadAvatar ->After Instantiation", VPUtils.LogType.INFO);
	}

	/// <summary>
	/// Runs after every avatar load. It logs a deselect for the previous avatar and a select for
	/// the new one, reinitializes lights, and repairs shaders once for bundle-loaded avatars.
	/// </summary>
	public void OnPostLoadAvatar()
	{
		AnimatedNormals.THIS.OnPostLoadAvatar();
		if (CustomizationManager.THIS != null)
			CustomizationManager.THIS.OnPostLoadAvatar();

		string NewAvatarName = "Unknown";
        if (CurrentAvatar != null)
        {
            NewAvatarName = CurrentAvatar.GetName();
        }

        if (PreviousAvatar != null)
		{
            string PrevAvatarName = PreviousAvatar.GetName();
            MainScript.AnalyticsEvent("Selected Avatar ", false, "AvatarName", PrevAvatarName);
        }

        MainScript.AnalyticsEvent("Selected Avatar ", true, "AvatarName", NewAvatarName);

        if(LightManager.THIS != null)
        {
            LightManager.THIS.Initialize(true);
        }

		// Fix shaders of avatars that are loaded from bundles by looking each shader up again by name.
		if (LoadedFromBundle)
		{
			GameObject AvatarRoot = GetAvatarRoot();
			AssetBundleShaderFix(AvatarRoot);
			LoadedFromBundle = false;
		}
	}

	/// <summary>
	/// The asset to delete is the menu item the selection marker currently sits on. Custom Live2D
	/// assets show their friendly name, others the localized "txt_&lt;name&gt;Name" string. Old
	/// listeners are removed so the buttons do not stack handlers.
	/// </summary>
	public void OnDeleteAsset()
	{
		if (!DeleteAssetPopup)
			return;

        Avatar avatarToDel = GetAvatar(SelectedAvatarObject.transform.parent.name);
        if (avatarToDel == null) return;

		Text Title = VPUtils.FindInChildren(DeleteAssetPopup.transform, "Title").gameObject.GetComponentInChildren<Text>(true);
		Title.text = LocalizationManager.THIS.GetLocalizedString("txt_deleteAvatarTitle");

		Text Description = VPUtils.FindInChildren(DeleteAssetPopup.transform, "Description").gameObject.GetComponent<Text>();
		eAssetLocation loc = CheckIfAvailable(avatarToDel.GetName(), eLoadingType.AVATAR);
		string nameText = loc == eAssetLocation.LIVE2DFOLDER? avatarToDel.GetFriendlyName() : LocalizationManager.THIS.GetLocalizedString("txt_" + avatarToDel.Name + "Name");
		Description.text = LocalizationManager.THIS.GetLocalizedString("txt_deleteAvatarDescription", nameText);

		Button YesButton = VPUtils.FindInChildren(DeleteAssetPopup.transform, "YesButton").gameObject.GetComponent<Button>();
		Button NoButton = VPUtils.FindInChildren(DeleteAssetPopup.transform, "NoButton").gameObject.GetComponent<Button>();

		YesButton.onClick.RemoveAllListeners();
		YesButton.onClick.AddListener(() => { DeleteAsset(true); });
		NoButton.onClick.RemoveAllListeners();
		NoButton.onClick.AddListener(() => { DeleteAsset(false); });

		DeleteAssetPopup.SetActive(true);
        InputEventHandler.THIS.EnterState(InputEventHandler.State.DeletePopup);
	}

	/// <summary>
	/// On confirm, switches away from the deleted avatar, then deletes its files. The location is
	/// captured before LoadAvatar, whose coroutine changes CurrentAvatar only after frame waits, so
	/// CurrentAvatar below still refers to the avatar being deleted.
	/// </summary>
	public void DeleteAsset(bool value)
	{
		if (value && PreviousAvatar != null && CurrentAvatar != null)
		{
			string AvatarName = SelectedAvatarObject.transform.parent.name;

			eLoadingType type = eLoadingType.NONE;
			if (PreviousAvatar.Is3DAvatar())
			{
				type = eLoadingType.AVATAR;
			}
			else if (PreviousAvatar.IsFacemask())
			{
				type = eLoadingType.FACEMASK;
			}
            else if (PreviousAvatar.IsLive2D())
            {
                type = eLoadingType.LIVE2D;
            }

            string AvatarPath = null;

			eAssetLocation CurrentAvatarLoc = CheckIfAvailable(CurrentAvatar.Name, eLoadingType.AVATAR);
			// Falls back to the previous avatar if it differs and is available; otherwise to the
			// first other available 3D avatar.
			if (PreviousAvatar != null && PreviousAvatar != CurrentAvatar && CheckIfAvailable(PreviousAvatar.Name, type) != eAssetLocation.NONE)
			{
				LoadAvatar(PreviousAvatar.Name);
			}
			else
			{
				// * choose first available avatar
				Avatar firstAvail = Avatars.Find(x =>
				{
					return x.Name != AvatarName && x.Is3DAvatar() && CheckIfAvailable(x.Name, eLoadingType.AVATAR) != eAssetLocation.NONE; 
				});
				if (firstAvail != null)
				{
					LoadAvatar(firstAvail.Name);
				}
			}
			if (CurrentAvatarLoc == eAssetLocation.BUNDLE)
			{
				AvatarPath = GetPathToBundle(InAppPurchasesManager.THIS.GetDLCBundleName(AvatarName));

				FRAssetBundle Bundle = LoadedBundles.Find(x =>
				{
					return x.FilePath.Equals(AvatarPath);
				});
				if (Bundle != null)
				{
					Bundle.Bundle.Unload(true);
					LoadedBundles.Remove(Bundle);
				}
			}
			else if (CurrentAvatarLoc == eAssetLocation.LIVE2DFOLDER)
			{
				AvatarPath = Live2DAssetsPath + "/" + AvatarName + "/";
                Avatars.Remove(CurrentAvatar);
			}
			
            if(AvatarPath != null)
            {
                // For a bundle path such as ".../dlc/avatar05/avatar05_bundle.bin" this yields
                // ".../dlc/avatar05". A Live2D path ending in "/" yields the avatar folder itself.
                string dirName = Path.GetDirectoryName(AvatarPath);

                try
                {
                    Directory.Delete(dirName, true);
                }
                catch (UnauthorizedAccessException)
                {
                    VPUtils.ChangeDirectoryPermissions(dirName);
                    Directory.Delete(dirName, true);
                }

                // The menu is rebuilt with extra frames, so it is laid out after the deleted
                // item's files are gone.
                if (CurrentAvatar.Is3DAvatar())
                    GenerateMenuLists(eLoadingType.AVATAR, true);
                else if (CurrentAvatar.IsFacemask())
                    GenerateMenuLists(eLoadingType.FACEMASK, true);
                else if (CurrentAvatar.IsLive2D())
                    GenerateMenuLists(eLoadingType.LIVE2D, true);
            }
		}
		// The popup is closed whether or not the deletion was confirmed.
		DeleteAssetPopup.SetActive(false);
		InputEventHandler.THIS.ExitState(InputEventHandler.State.DeletePopup);
	}

	/// <summary>
	/// Exact, case-sensitive scene-name match; null if absent.
	/// </summary>
	private Background GetBackground(String Name)
	{
		for (int i = 0; i < Backgrounds.Count; ++i)
		{
			Background bg = Backgrounds[i];
			if (bg.GetName().Equals(Name))
			{
				return bg;
			}
		}

		return null;
	}

    /// <summary>
    /// Same matching rule as GetAvatarIndex: an exact match or a lowercase-equal entry; -1 if
    /// absent.
    /// </summary>
    public int GetBackgroundIndex(String Name)
    {
        for (int i = 0; i < Backgrounds.Count; ++i)
        {
            Background bg = Backgrounds[i];
            String BgName = bg.GetName();
            String LowerBgName = BgName.ToLower();

            if (Name.Equals(LowerBgName) || bg.GetName().Equals(Name))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Picks the menu from the name prefix, then marks the item inside it.
    /// </summary>
    public void MarkAvatarAsSelected(string AvatarName, bool canBeDeleted = false)
    {
        if(AvatarName.StartsWith("avatarmask"))
        {
            MarkAvatarAsSelected(AvatarName, FacemasksWindow, canBeDeleted);
        }
        else if (IsLive2D(AvatarName))
        {
            MarkAvatarAsSelected(AvatarName, Live2DWindow, canBeDeleted);
        }
        else
        {
            MarkAvatarAsSelected(AvatarName, AvatarsWindow, canBeDeleted);
        }
    }

    /// <summary>
    /// Moves the marker onto the named item, fades the previously marked item back to MenuItemFade
    /// and lights the new one. The marker is toggled off and on so its enable-time behaviour runs
    /// again on each selection.
    /// </summary>
    public void MarkAvatarAsSelected(string AvatarName, GameObject Window, bool canBeDeleted = false)
    {
		if (!SelectedAvatarObject)
			return;

        Transform WindowContentT = VPUtils.FindInChildren(Window.transform, "Content");
        Transform AvatarUIObjectT = VPUtils.FindInChildren(WindowContentT, AvatarName);
        Transform DeleteAvatarT = VPUtils.FindInChildren(SelectedAvatarObject.transform, "DeleteAvatar");

        if (AvatarUIObjectT)
        {
            // fade the previously selected item
            if (PreviousAvatar != null)
            {
                // A marker parked under CategoryWindow is not on an item, so there is nothing to
                // fade.
                if (SelectedAvatarObject.transform.parent != CategoryWindow.transform)
                {
                    Image previousSelected = SelectedAvatarObject.transform.parent.gameObject.GetComponent<Image>();
                    previousSelected.color = new Vector4(MenuItemFade, MenuItemFade, MenuItemFade, 1);
                }

            }

            SelectedAvatarObject.transform.SetParent(AvatarUIObjectT, false);
            SelectedAvatarObject.SetActive(false);
            SelectedAvatarObject.SetActive(true);

            Image AvatarImage = AvatarUIObjectT.gameObject.GetComponent<Image>();
            AvatarImage.color = new Color(1, 1, 1, 1);

            // The delete button is shown only when the caller says the asset is deletable.
            DeleteAvatarT.gameObject.SetActive(canBeDeleted);
        }
        else
        {
            // No item with this exact name (for example one renamed "downloadable_..." or
            // "unavailable_...") hides the marker.
            SelectedAvatarObject.gameObject.SetActive(false);
        }
    }

	/// <summary>
	/// Background version of item marking; the marker counts as parked when its parent is
	/// BackgroundsWindow.
	/// </summary>
	public void MarkBackgroundAsSelected(string BackgroundName)
	{
		if (!SelectedBackgroundObject)
			return;

		Transform WindowContentT = VPUtils.FindInChildren(BackgroundsWindow.transform, "Content");
		Transform BackgroundUIObjectT = VPUtils.FindInChildren(WindowContentT, BackgroundName);
        if (BackgroundUIObjectT)
        {
            // fade the previously selected item
            if (PreviousBackground != null)
            {
                if (SelectedBackgroundObject.transform.parent != BackgroundsWindow.transform)
                {
                    Image previousSelected = SelectedBackgroundObject.transform.parent.gameObject.GetComponent<Image>();
                    previousSelected.color = new Vector4(MenuItemFade, MenuItemFade, MenuItemFade, 1);
                }
            }

            SelectedBackgroundObject.transform.SetParent(BackgroundUIObjectT, false);
            SelectedBackgroundObject.SetActive(false);
            SelectedBackgroundObject.SetActive(true);

            Image BackgroundImage = BackgroundUIObjectT.gameObject.GetComponent<Image>();
            BackgroundImage.color = new Color(1, 1, 1, 1);
        }
        else
        {
            SelectedBackgroundObject.gameObject.SetActive(false);
        }
	}

    /// <summary>
    /// An expanded fullscreen menu is collapsed before switching backgrounds.
    /// </summary>
    public void LoadBackground(string Name, bool ForceReload = false)
    {
		InputEventHandler.State currentState = InputEventHandler.THIS.GetCurrentState();
		if (currentState == InputEventHandler.State.FullscreenSelectMenu)
			UICallbacks.THIS.OnOpenFullscreenSelectMenu(null);
        StartCoroutine(LoadBackgroundCoroutine(Name, ForceReload));
    }
    /// <summary>
    /// Unloads the current background scene, destroys any leftover root, swaps Current and
    /// Previous, loads the new scene additively and finishes after two frames. Unknown names and
    /// the current name (unless forced) exit early.
    /// </summary>
    public IEnumerator LoadBackgroundCoroutine(string Name, bool ForceReload = false)
    {
		// Check if is current background

		if (!ForceReload && CurrentBackground != null)
        {
            if (CurrentBackground.GetName().Equals(Name))
            {
                yield break;
            }
        }

        Background backgroundToLoad = GetBackground(Name);
        if (backgroundToLoad == null)
        {
            yield break;
        }

        // BackgroundRoot is non-null only after an earlier FinishLoadBackground found a root, so
        // the first load skips the unload.
        if (BackgroundRoot != null)
        {
            // Clear current lights registered in light manager
            if (LightManager.THIS != null)
                LightManager.THIS.Clear();

            String CurrentBackgroundScene = CurrentBackground.GetName();
            SceneManager.UnloadScene(CurrentBackgroundScene);
        }

        // destroy any leftover background root before loading the new scene
        BackgroundRoot = GetBackgroundRoot();
        if (BackgroundRoot != null)
        {
            // Destroyed immediately rather than at frame end, so the new scene's "BackgroundRoot"
            // is the only one GameObject.Find can return.
            DestroyImmediate(BackgroundRoot, true);
        }

        PreviousBackground = CurrentBackground;
        CurrentBackground = backgroundToLoad;

        // load level
        SceneManager.LoadScene(Name, LoadSceneMode.Additive);
        this.StartLoadingScreen(true);
        yield return new WaitForEndOfFrame();
		yield return new WaitForEndOfFrame();

        // finish loading after scene is ready
        FinishLoadBackground();
		MarkBackgroundAsSelected(Name);

		// Do analytics
		int BackgroundCounter = PlayerPrefs.GetInt(ASSET_LOADED_COUNTER_PREFIX + Name, 0);
		PlayerPrefs.SetInt(ASSET_LOADED_COUNTER_PREFIX + Name, BackgroundCounter + 1);

		SecurityUtils.SetPlayerPrefString(LAST_SELECTED_BACKGROUND, Name);

		// Same loading-screen gating as the avatar load.
		if (iPhone6sHackCounter >= 3 || !iPhone6sHackEnabled)
		{
			this.StartLoadingScreen(false);
		}
	}

	/// <summary>
	/// Binds the loaded scene: finds the child named after the scene, settles an unknown type from
	/// its texture, and sets up 2D backgrounds through MainScript. Drawing is restored to its prior
	/// state at the end.
	/// </summary>
	public void FinishLoadBackground()
	{
		BackgroundRoot = GetBackgroundRoot();
		if (!BackgroundRoot)
		{
			return;
		}

        bool CameraWasEnabled = MainCamera.enabled;
        MainScript.THIS.EnableAvatarDraw(true, true);

		// The background scene must contain a child named exactly like the scene under
		// BackgroundRoot.
		GameObject BgRoot = VPUtils.FindInChildren(BackgroundRoot.transform, CurrentBackground.GetName()).gameObject;
		CurrentBackground.Root = BgRoot;
		if (CurrentBackground.Type == eBackgroundType.BT_UNKNOWN)
		{
			MeshRenderer MR = BgRoot.GetComponent<MeshRenderer>();
			// A Cubemap main texture marks a 3D surround background; anything else, including a
			// missing renderer, is treated as 2D.
			if (MR != null && MR.material.mainTexture is Cubemap)
			{
				CurrentBackground.Type = eBackgroundType.BT_3D;
			}
			else
			{
				CurrentBackground.Type = eBackgroundType.BT_2D;
			}
		}
        if (CurrentBackground.Type == eBackgroundType.BT_2D)
        {
            MainScript.THIS.Setup2DBackground(BgRoot);
        }

        // Initialize new lights if necessary
		if (LightManager.THIS != null)
			LightManager.THIS.Initialize(true);

		OnPostLoadBackground();


        MainScript.THIS.EnableAvatarDraw(CameraWasEnabled, CameraWasEnabled);
	}

	/// <summary>
	/// Logs a deselect event for the previous background and a select event for the current one.
	/// </summary>
	public void OnPostLoadBackground()
	{
		if (PreviousBackground != null)
		{
			String PrevBackgroundName = PreviousBackground.GetName();

            MainScript.AnalyticsEvent("Selected Background ", false, "Background", PrevBackgroundName);
		}

        MainScript.AnalyticsEvent("Selected Background ", true, "Background", CurrentBackground.GetName());
	}

	void ApplyRotationAroundAvatar(Transform T, float X, float Y)
	{
		Vector3 AvatarPosition = CurrentAvatar.Root.transform.position;
		T.RotateAround(AvatarPosition, new Vector3(1, 0, 0), X);
		T.RotateAround(AvatarPosition, new Vector3(0, 1, 0), Y);
	}

	public void OnChangeLipsync(bool Enable)
	{
	}

	/// <summary>
	/// Free means loadable from the build or from Resources. It covers every catalogue entry, face
	/// masks and Live2D included.
	/// </summary>
	public List<String> GetFreeAvatars()
	{
		List<String> FreeAvatarsList = new List<string>();
		foreach (Avatar A in Avatars)
		{
			eAssetLocation state = CheckIfAvailable(A.GetName(), eLoadingType.AVATAR);

			if (state == eAssetLocation.RESOURCES || state == eAssetLocation.SCENE)
			{
				FreeAvatarsList.Add(A.GetName());
			}
		}
		return FreeAvatarsList;
	}

    /// <summary>
    /// Unlocks achievement 4 once every free entry has a non-zero load count. With no free entries
    /// at all it unlocks immediately.
    /// </summary>
    public void checkUsedAllFreeAvatars()
	{
		List<String> FreeAvatarsList = GetFreeAvatars();
		foreach (String A in FreeAvatarsList)
		{
            if (PlayerPrefs.GetInt(ASSET_LOADED_COUNTER_PREFIX + A, 0) == 0)
			{
                return;
            }
		}

		MainScript.THIS.UnlockAchievement(4);
	}

	/// <summary>
	/// Logs the bytes in C# initializer form, e.g. {1,2} as "new byte[] { 1, 2, }".
	/// </summary>
	public static void PrintByteArray(byte[] bytes)
	{
		var sb = new StringBuilder("new byte[] { ");
		foreach (var b in bytes)
		{
			sb.Append(b + ", ");
		}
		sb.Append("}");
		VPUtils.Log("XTX UNITY Output Byte " + sb.ToString(), VPUtils.LogType.INFO);
	}

    // Update is called once per frame
    public void Update()
    {
        // Tweens advance first each frame, so their callbacks run before the camera and background
        // refresh.
        UIAnimationManager.Run();

		// For face masks the camera follows the pivot every frame; other avatars copy it only
		// once, in FinishLoadAvatar.
		if (CameraPivotForAvatar != null && CurrentAvatar.IsFacemask() && MainCamera != null)
		{
			MainCamera.transform.position = CameraPivotForAvatar.position;
			MainCamera.transform.rotation = CameraPivotForAvatar.rotation;

			// * must rotate camera by 180 deg, because beginning from Artis 2.2 the ArtistCamera object is inside the avatar, instead of being outside it . 
			if (!CameraPivotForAvatar.name.Equals("ArtistCamera"))
				MainCamera.transform.Rotate(0, 180, 0);
		}

        UpdateCameraBackground();
    }

    /// <summary>
    /// When the background scene is "camera_background", its plane is set up again each frame and
    /// given the next camera-feed texture from MainScript.
    /// </summary>
    private void UpdateCameraBackground()
    {
        BaseAvatarManager.Background currentBg = GetCurrentBackground();
        if (currentBg != null && currentBg.SceneName.Equals("camera_background"))
        {
            if (currentBg.Root == null)
                return;
            GameObject plane = VPUtils.FindInChildren(currentBg.Root.transform, CurrentBackground.GetName()).gameObject;
            if (plane == null)
                return;
            MainScript.THIS.Setup2DBackground(plane);
            Material mat = VPUtils.GetMaterial(plane);
            if(mat != null)
            {
                Texture2D nextLoadToFeedTexture = MainScript.THIS.getNextLoadToFeedTexture();
                mat.SetTexture("_MainTex", nextLoadToFeedTexture);
            }
        }
    }

    /// <summary>
    /// Selects which list and menu an operation targets; NONE is DeleteAsset's default before the
    /// kind is resolved.
    /// </summary>
    public enum eLoadingType
    {
        AVATAR,
        FACEMASK,
        LIVE2D,
        RECENT,
        BACKGROUND,
        NONE
    }

    /// <summary>
    /// Result of CheckIfAvailable, where the first matching location wins; NONE means the asset
    /// cannot be loaded now.
    /// </summary>
    public enum eAssetLocation
    {
        SCENE,
        BUNDLE,
        RESOURCES,
        LIVE2DFOLDER,
        NONE
    }

    /// <summary>
    /// Background rendering kind; BT_UNKNOWN is replaced when FinishLoadBackground inspects the
    /// loaded object.
    /// </summary>
    public enum eBackgroundType
    {
        BT_2D,
        BT_3D,
        BT_CAMERA,
        BT_UNKNOWN
    }
}
