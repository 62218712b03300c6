/*
 * Runs the in-app avatar store. It calls a native plugin to buy, download, remove and check
 * ownership of DLC products, and it builds the shop screens from the product JSON strings that
 * MainScript provides. BuildDlcShopList turns those strings into DLCItem objects through
 * BuildDlcList, fills the loyalty, pack and avatar lists, and records owned ids so that IsDlcOwned
 * can still answer while the save game is not ready. Update polls for purchase results: a money
 * purchase sets IsPurchasePending until the native result arrives, and then UpdateShop rebuilds
 * the list and refreshes only the items whose data changed. Custom Live2D avatars are fetched from
 * a user URL by a coroutine and unpacked by ZipTask on a worker thread into the Live2D assets
 * folder.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Ionic.Zip;

public class InAppPurchasesManager : MonoBehaviour
{
    /// <summary>
    /// The numeric values are what PurchaseDlcItem passes to the native plugin as currencyType.
    /// </summary>
    public enum eCurrencyType
    {
        MONEY = 1,
        LOYALTY_POINTS = 2,
        NONE = 3,
    };

    /// <summary>
    /// The numbers match the int returned by GetPurchaseResult, which Update casts straight to this
    /// enum. UpdateShop treats PROCESSING as keep polling and every other value as finished.
    /// </summary>
    public enum ePurchaseType
    {
        PROCESSING  =   0,
        AVATAR      =   1,
        LOYALTY     =   2,
        FAIL        =  -1
    };

    /// <summary>
    /// CurrentShopPage holds one of these values, and ShowPreviewPanel reads it to know which page
    /// panel to hide behind the preview.
    /// </summary>
    public enum eShopPage
    {
        LPDEALS = 0, // Loyalty Points Deals Page
        AVATARS = 1, // Buy Avatars Page
        AVATARPACKS = 2, // Buy Avatar Packs Page
        PREVIEWREDIRECT = 3,
        NONE = -1,
    };

    /// <summary>
    /// Base name of the custom Live2D unlock. GetDLCItemName lowercases it and appends
    /// DLCItemSuffix to form the product id that IsCustomLive2D and the ownership checks compare
    /// against.
    /// </summary>
    public const string customLive2DPackID = "custom_live2d";
    /// <summary>
    /// Preference key given to SecurityUtils for the space-separated list of owned product ids that
    /// SaveLastKnownAvatarList stores.
    /// </summary>
    private const string LAST_KNOWN_AVATAR_LIST = "ABDFDC4578C1A4C795EC8B5CB7CE53701A53280F3E0AEE7E092DC45276EFA221CE7BEDDDCA05D2843949CC480D27F7B9CEE8058375868D17D7108D2A077D09543B2E4D0741F63524F4BF1E8CFFF845E42F3EB89F45FE51CBC90DCD3E49CBBA452FD79F4DABA08DF59F4B11C03FB6FE94";
    /// <summary>
    /// Preference key given to SecurityUtils for the flag that UnlockCustomLive2D writes as "owned"
    /// and AreCustomLive2DAvailable reads back when no save game is set up.
    /// </summary>
    private const string CUSTOM_LIVE2D_DLC_STATUS = "932B2A551D8E263D11EBF2D22F803DF28E40FD8FAD822048174ECEE618F184C3B0B001B5CB4FF97FF73A90187327EF879CA7DA6D113E801E653AB3A2F474A625195E24CCDFB3EC6C824A87330636F64186EAE853D9D1ADEFBDD76EE7FEDF7CB5AAF0555196BB79E60FA838B7D119228430D0CCD4FFA383ACC4431C14DFDD7F2F";

    /// <summary>
    /// Set in Start. The static DownloadDlcItem dereferences it, so that method must not run before
    /// this component has started.
    /// </summary>
    public static InAppPurchasesManager THIS;

    /// <summary>
    /// When false, the shop keeps the Live2D avatar grid and logo hidden, and RedirectToDlcItemBuy
    /// previews the pack containing a Live2D avatar instead of the avatar itself.
    /// </summary>
    public bool ShowLive2DAvatarsIndividually;
    public GameObject DlcWindow;
    public GameObject PacksPanel;
    public GameObject AvatarsPanel;
    public GameObject SelectedDlc;
    public GameObject LoyaltyPanel;
    public GameObject PreviewPanel;
    public GameObject PopupPanel;
    public GameObject LoyaltyInfoPanel;
    public GameObject ErrorPanel;
    public GameObject TabsPanel;
    public GameObject AvatarsTabsPanel;
    public GameObject PackItemButtonPrefab;
    public GameObject LoyaltyPackPrefab;
    public GameObject AvatarMenuItemPrefab;
    public Sprite LockedIcon;
    public Sprite UnlockedIcon;
    public Sprite DownloadingIcon;
    public Sprite[] PacksIcons;
    /// <summary>
    /// Set by RedirectToDlcItemBuy. When the preview closes, ShowPreviewPanel uses it to route a
    /// back-button press to the shop instead of leaving, then clears it.
    /// </summary>
    private bool WasRedirectedToDLCPreview;
    /// <summary>
    /// Accumulates frame time in Update. Each time it passes DownloadUpdateInterval it resets and
    /// CheckDownloads polls the native queue.
    /// </summary>
    private float DownloadUpdateTimer;
    /// <summary>
    /// Set by a money purchase and cleared when UpdateShop handles any result other than
    /// PROCESSING. Update polls GetPurchaseResult only while it is true.
    /// </summary>
    private bool IsPurchasePending;
    private float PurchaseUpdateTimer;
    public GameObject FacerigAvatarList;
    public GameObject Live2DAvatarList;
    public GameObject PackContentWindow;
    public GameObject RedeemCodeObject;
    public GameObject RestorePurchasesObject;
    public GameObject DownloadCustomLive2DPanel;
    public GameObject DownloadCustomLive2DTutorialPanel;
    /// <summary>
    /// Owned product ids mirrored to preferences and shared by every instance.
    /// InitLastKnownAvatarList builds it lazily, each full shop rebuild refills it, and IsDlcOwned
    /// consults it when the save game is not ready.
    /// </summary>
    private static List<string> LastKnownAvatarList;
    /// <summary>
    /// Lets only one custom download run at a time. The coroutine clears it on its error exits and
    /// again at its end.
    /// </summary>
    private bool isDownloadingCustomLive2D;

    /// <summary>
    /// Entry points of the native plugin. The static wrappers below skip them when
    /// MainScript.RunWithoutCpp is set.
    /// </summary>
    [DllImport("FaceRig", EntryPoint = "PurchaseDlc")]
    private static extern void PurchaseDlc(string productID, int currencyType);

    [DllImport("FaceRig", EntryPoint = "GetPurchaseResult")]
    private static extern int GetPurchaseResult();

    [DllImport("FaceRig", EntryPoint = "DownloadDlc")]
    private static extern void DownloadDlc(string productID);

    [DllImport("FaceRig", EntryPoint = "RemoveDlc")]
    private static extern void RemoveDlc(string productId);

    [DllImport("FaceRig", EntryPoint = "IsDlcBought")]
    private static extern bool IsDlcBought(string productId);

    [DllImport("FaceRig", EntryPoint = "RedeemCode")]
    public static extern void RedeemCode(string code);

    [DllImport("FaceRig", EntryPoint = "areDlcQueueUpdatesAvailable")]
    private static extern int areDlcQueueUpdatesAvailable();

    [DllImport("FaceRig", EntryPoint = "RestorePurchases")]
    public static extern void RestorePurchases();

    [HideInInspector]
    public eShopPage CurrentShopPage = eShopPage.NONE;
    /// <summary>
    /// Current snapshot of the valid products in display order: loyalty packs, packs, 3D avatars,
    /// then 2D avatars. ShowPreview and RedirectToDlcItemBuy look items up here by productId, and
    /// BuildDlcShopList and UpdateShop compare each new list against it.
    /// </summary>
    private List<DLCItem> DlcList = new List<DLCItem>();
    /// <summary>
    /// Product ids that SetItemAsDownloading has marked as downloading. IsAvatarDownloading checks
    /// this list to decide on the downloading icon.
    /// </summary>
    private List<string> PendingDlcQueue = new List<string>();
    /// <summary>
    /// Makes BuildDlcShopList recreate the UI even when the product list is unchanged. It is also
    /// set whenever the list differs, and cleared only after a full rebuild.
    /// </summary>
    public bool RebuildShop = true;
    public bool UseLocalizationForItems = true;
    public float PurchasedItemFade = 0.5f;
    public float DownloadUpdateInterval = 0.2f;
    public float PurchaseUpdateInterval = 0.2f;
    /// <summary>
    /// Loyalty-point packs from the latest BuildDlcList call, sorted by rewardPoints.
    /// BuildDlcShopList reads it afterwards to place the deals.
    /// </summary>
    private List<DLCItem> loyaltyList = new List<DLCItem>();
    /// <summary>
    /// Product ids bought in this session that have not yet been reported as downloading. While an
    /// id is listed here, the avatar preview offers Download instead of Open.
    /// </summary>
    private List<string> dldItems = new List<string>();

    /// <summary>
    /// Appended to a lowercased avatar name to form its product id, and cut off by GetAvatarName to
    /// recover the name.
    /// </summary>
    [HideInInspector]
    public static string DLCItemSuffix = "_and";
    /// <summary>
    /// Localization key whose text is inserted into the services-provider messages that ErrorCheck
    /// shows.
    /// </summary>
    [HideInInspector]
    public static string ProviderTextID = "txt_androidProvider";

    /// <summary>
    /// Lowercases the id before it reaches the plugin, so native code receives ids in one case
    /// whatever the caller passed.
    /// </summary>
    public static void PurchaseDlcItem(string productID, int currencyType)
    {
        if (MainScript.RunWithoutCpp)
        {
            return;
        }
        productID = productID.ToLower();
        PurchaseDlc(productID, currencyType);
    }

    /// <summary>
    /// Without the native library it returns 0, which the ePurchaseType cast in Update reads as
    /// PROCESSING.
    /// </summary>
    public static int getPurchaseResult()
    {
        if (MainScript.RunWithoutCpp)
        {
            return 0;
        }
        return GetPurchaseResult();
    }

    /// <summary>
    /// ErrorCheck returns true when something is wrong, so the native download starts only when it
    /// returns false. On error, UICallbacks.OnOpenDlcShop is called instead.
    /// </summary>
    public static void DownloadDlcItem(string productID)
    {
        if (MainScript.RunWithoutCpp)
        {
            return;
        }
        if (!THIS.ErrorCheck())
        {
            DownloadDlc(productID.ToLower());
        }
        else
        {
            UICallbacks.THIS.OnOpenDlcShop();
        }
    }

    public static void RemoveDlcItem(string productID)
    {
        if (MainScript.RunWithoutCpp)
        {
            return;
        }
        RemoveDlc(productID);
    }

    /// <summary>
    /// Splitting with an empty separator array splits on whitespace, which matches the single
    /// spaces SaveLastKnownAvatarList joins with. When nothing is saved, the list starts empty.
    /// </summary>
    public static void InitLastKnownAvatarList()
    {
        string savedList = SecurityUtils.GetPlayerPrefString(LAST_KNOWN_AVATAR_LIST, null);
        LastKnownAvatarList = new List<string>();
        if (savedList != null)
        {
            LastKnownAvatarList.AddRange(savedList.Split(new char[0]));
        }
    }

    /// <summary>
    /// Joins the ids with single spaces, the format that InitLastKnownAvatarList parses back.
    /// </summary>
    public static void SaveLastKnownAvatarList()
    {
        SecurityUtils.SetPlayerPrefString(LAST_KNOWN_AVATAR_LIST, string.Join(" ", LastKnownAvatarList.ToArray()));
    }

    /// <summary>
    /// When the save game is ready (IsSavegameSetup returns 1), ownership comes from the native
    /// IsDlcBought. Otherwise it falls back to the owned ids recorded at the last shop build,
    /// loading them from preferences on first use. Without the native library it returns false.
    /// </summary>
    public static bool IsDlcOwned(string productId)
    {
        if (MainScript.RunWithoutCpp)
        {
            return false;
        }
        productId = productId.ToLower();
        if (MainScript.THIS.IsSavegameSetup() == 1)
        {
            return IsDlcBought(productId);
        }
        if (LastKnownAvatarList == null)
        {
            InitLastKnownAvatarList();
        }
        return LastKnownAvatarList.Contains(productId);
    }

    /// <summary>
    /// Sends the text from the field to the native redeem call unchanged.
    /// </summary>
    public void RedeemDlcCode(InputField field)
    {
        if (MainScript.RunWithoutCpp)
        {
            return;
        }
        RedeemCode(field.text);
    }

    /// <summary>
    /// Returns 1 when the native download queue has changes for CheckDownloads to apply, and 0
    /// without the native library.
    /// </summary>
    private int AreDlcQueueUpdatesAvailable()
    {
        if (MainScript.RunWithoutCpp)
        {
            return 0;
        }
        return areDlcQueueUpdatesAvailable();
    }

    /// <summary>
    /// Runs once: publishes THIS, hides the shop window, sizes the avatar grids, picks the
    /// description font for the screen shape and syncs the custom Live2D flag.
    /// </summary>
    private void Start()
    {
        THIS = this;
        if (DlcWindow != null)
        {
            DlcWindow.SetActive(false);
        }

        GridLayoutGroup facerigGrid = FacerigAvatarList.GetComponent<GridLayoutGroup>();
        // With a fixed column count, makes square cells that fill the parent's width. For example,
        // width 1000, padding 20 and 20, 4 columns and spacing 10 give (1000 - 20 - 20 - 40) / 4 =
        // 230.
        if (facerigGrid.constraint == GridLayoutGroup.Constraint.FixedColumnCount)
        {
            float size = (FacerigAvatarList.transform.parent.GetComponent<RectTransform>().rect.width - facerigGrid.padding.left - facerigGrid.padding.right - facerigGrid.constraintCount * facerigGrid.spacing.x) / facerigGrid.constraintCount;
            facerigGrid.cellSize = new Vector2(size, size);
        }

        GridLayoutGroup live2DGrid = Live2DAvatarList.GetComponent<GridLayoutGroup>();
        if (live2DGrid.constraint == GridLayoutGroup.Constraint.FixedColumnCount)
        {
            float size = (Live2DAvatarList.transform.parent.GetComponent<RectTransform>().rect.width - live2DGrid.padding.left - live2DGrid.padding.right - live2DGrid.constraintCount * live2DGrid.spacing.x) / live2DGrid.constraintCount;
            live2DGrid.cellSize = new Vector2(size, size);
        }

        // Forces the layout to recompute now, so the new cell sizes apply before anything reads
        // rect sizes.
        Canvas.ForceUpdateCanvases();

        Transform descriptionScroll = VPUtils.FindInChildren(PreviewPanel.transform, "DescriptionScroll");
        if (descriptionScroll)
        {
            ScrollRectController scrollController = descriptionScroll.GetComponent<ScrollRectController>();
            scrollController.EnableIndicators(true);
            Text description = VPUtils.FindInChildren(descriptionScroll, "Description").GetComponent<Text>();
            // A screen whose width/height is within 0.005 of 0.75 gets font size 33, and any other
            // shape gets 50. For example, 1536x2048 gives 0.75 and size 33, while 1080x1920 gives
            // 0.5625 and size 50.
            description.fontSize = Mathf.Abs((float)Screen.width / (float)Screen.height - 0.75f) < 0.005f ? 33 : 50;
        }

        // Restore is always hidden and code redemption always shown, whatever the platform state.
        RestorePurchasesObject.SetActive(false);
        RedeemCodeObject.SetActive(true);
        UpdateCustomLive2DStatus();
    }

    public static string GetAvatarName(DLCItem item)
    {
        return GetAvatarName(item.productId);
    }

    /// <summary>
    /// Cuts the product id at the first DLCItemSuffix, so "avatarhero_and" gives "avatarhero". If
    /// the suffix is missing or sits at index 0, the whole id is returned unchanged.
    /// </summary>
    public static string GetAvatarName(string productId)
    {
        int suffixIndex = productId.IndexOf(DLCItemSuffix);
        if (suffixIndex <= 0)
        {
            suffixIndex = productId.Length;
        }
        return productId.Substring(0, suffixIndex);
    }

    /// <summary>
    /// Inverse of GetAvatarName for lowercase names: "AvatarHero" becomes "avatarhero_and".
    /// </summary>
    public static string GetDLCItemName(string AvatarName)
    {
        return AvatarName.ToLower() + DLCItemSuffix;
    }

    public string GetDLCBundleName(string AvatarName)
    {
        return AvatarName.ToLower() + DLCItemSuffix;
    }

    /// <summary>
    /// Always localizes, using the key txt_&lt;avatar name&gt;Name whatever UseLocalizationForItems
    /// says.
    /// </summary>
    public string GetDLCItemTitle(string productId)
    {
        return LocalizationManager.THIS.GetLocalizedString("txt_" + GetAvatarName(productId) + "Name");
    }

    public string GetDLCItemDescription(string productId)
    {
        return LocalizationManager.THIS.GetLocalizedString("txt_" + GetAvatarName(productId) + "Description");
    }

    /// <summary>
    /// With UseLocalizationForItems off, it falls back to the store title as cleaned by
    /// BuildDlcList.
    /// </summary>
    public string GetDLCItemTitle(DLCItem item)
    {
        if (UseLocalizationForItems)
        {
            return LocalizationManager.THIS.GetLocalizedString("txt_" + GetAvatarName(item.productId) + "Name");
        }
        return item.title;
    }

    public string GetDLCItemDescription(DLCItem item)
    {
        if (UseLocalizationForItems)
        {
            return LocalizationManager.THIS.GetLocalizedString("txt_" + GetAvatarName(item.productId) + "Description");
        }
        return item.description;
    }

    /// <summary>
    /// Reads every product JSON string from MainScript and drops items that fail to parse or are
    /// incomplete. It sorts the rest into buckets, applies promo loyalty prices and sorts each
    /// bucket. The buckets are joined in the order loyalty packs, packs, 3D avatars, Live2D
    /// avatars. As a side effect it also refills the loyaltyList field.
    /// </summary>
    private List<DLCItem> BuildDlcList()
    {
        List<DLCItem> result = new List<DLCItem>();
        loyaltyList.Clear();
        List<DLCItem> packs = new List<DLCItem>();
        List<DLCItem> avatars3D = new List<DLCItem>();
        List<DLCItem> avatars2D = new List<DLCItem>();

        int dlcCount = MainScript.THIS.GetDlcCount();
        for (int index = 0; index < dlcCount; index++)
        {
            string json = MainScript.THIS.GetDlcString(index);
            DLCItem item = null;
            // JsonUtility maps JSON keys onto DLCItem fields by name. A parse failure is logged
            // and that item is skipped.
            try
            {
                item = JsonUtility.FromJson<DLCItem>(json);
            }
            catch (Exception e)
            {
                VPUtils.Log("Error parsing JSON string - " + json + " - exception " + e, VPUtils.LogType.INFO);
            }
            if (item == null)
            {
                continue;
            }
            // IsValid requires the string fields that later code dereferences, such as title and
            // description in the Replace calls just below.
            if (!item.IsValid())
            {
                VPUtils.Log("Invalid item - " + item, VPUtils.LogType.INFO);
                continue;
            }
            if (!UseLocalizationForItems)
            {
                item.title = item.title.Replace(" (FaceRig)", string.Empty);
                item.description = Regex.Replace(item.description, "<.*?>", string.Empty);
            }
            // Bucket order matters. An item with rewardPoints is a loyalty pack even if it also
            // lists unlocked DLCs, and the custom Live2D unlock is grouped with packs. Everything
            // else is split by the avatarlive2d prefix.
            if (item.IsLoyaltyPack())
            {
                loyaltyList.Add(item);
            }
            else if (item.IsAvatarPack() || item.IsCustomLive2D())
            {
                packs.Add(item);
            }
            else if (item.Is3D())
            {
                avatars3D.Add(item);
            }
            else
            {
                avatars2D.Add(item);
            }
        }

        UpdateItemPrice(packs);
        UpdateItemPrice(avatars3D);
        UpdateItemPrice(avatars2D);
        UpdateItemPrice(loyaltyList);

        // Not-owned items come first, then items in ascending loyalty price (see
        // OwnedStateCompare). Loyalty packs go by ascending rewardPoints, e.g. 500, 1200, 3000.
        packs.Sort((x, y) => x.OwnedStateCompare(y));
        avatars3D.Sort((x, y) => x.OwnedStateCompare(y));
        avatars2D.Sort((x, y) => x.OwnedStateCompare(y));
        loyaltyList.Sort((x, y) => x.rewardPoints - y.rewardPoints);

        result.AddRange(loyaltyList);
        result.AddRange(packs);
        result.AddRange(avatars3D);
        result.AddRange(avatars2D);
        return result;
    }

    /// <summary>
    /// Replaces each item's loyaltyPrice with the price PromoManager reports, converted with an int
    /// cast. Without a PromoManager, the JSON value stays.
    /// </summary>
    private void UpdateItemPrice(List<DLCItem> items)
    {
        if (PromoManager.THIS == null)
        {
            return;
        }
        foreach (DLCItem item in items)
        {
            item.loyaltyPrice = (int)PromoManager.THIS.GetItemLoyaltyPrice(item);
        }
    }

    /// <summary>
    /// When the save game is ready, it asks for ownership of the custom pack directly. Otherwise it
    /// relies on the stored flag, which only UnlockCustomLive2D writes.
    /// </summary>
    public bool AreCustomLive2DAvailable()
    {
        if (MainScript.THIS.IsSavegameSetup() == 1)
        {
            return IsDlcOwned(GetDLCItemName(customLive2DPackID));
        }
        string status = SecurityUtils.GetPlayerPrefString(CUSTOM_LIVE2D_DLC_STATUS, null);
        return status != null && status.Equals("owned");
    }

    /// <summary>
    /// When the save game is ready, both checks ask the same question, so nothing happens. The
    /// unlock runs only when the stored flag is missing and IsDlcOwned finds the pack in the last
    /// known owned list.
    /// </summary>
    private void UpdateCustomLive2DStatus()
    {
        if (!AreCustomLive2DAvailable() && IsDlcOwned(GetDLCItemName(customLive2DPackID)))
        {
            UnlockCustomLive2D();
        }
    }

    /// <summary>
    /// Persists the flag first, so AreCustomLive2DAvailable stays true without a save game, then
    /// refreshes the Live2D menu.
    /// </summary>
    private void UnlockCustomLive2D()
    {
        SecurityUtils.SetPlayerPrefString(CUSTOM_LIVE2D_DLC_STATUS, "owned");
        UpdateCustomLive2DAvatars();
    }

    /// <summary>
    /// Rescans the Live2D assets folder and regenerates the Live2D avatar menu, so newly unpacked
    /// avatars appear.
    /// </summary>
    private void UpdateCustomLive2DAvatars()
    {
        BaseAvatarManager.THIS.ParseLive2DFolder();
        BaseAvatarManager.THIS.GenerateMenu(BaseAvatarManager.eLoadingType.LIVE2D);
    }

    /// <summary>
    /// Toggles the tutorial panel. Avatar drawing is switched off while the panel is shown and back
    /// on when it hides, and the input state follows.
    /// </summary>
    public void OnCustomLive2DTutorial()
    {
        if (!DownloadCustomLive2DTutorialPanel)
        {
            return;
        }
        bool show = !DownloadCustomLive2DTutorialPanel.activeSelf;
        DownloadCustomLive2DTutorialPanel.SetActive(show);
        MainScript.THIS.EnableAvatarDraw(!show, false);
        if (show)
        {
            ScrollRectController scrollController = DownloadCustomLive2DTutorialPanel.GetComponent<ScrollRectController>();
            if (scrollController)
            {
                scrollController.EnableIndicators(true);
                scrollController.UpdateIndicators();
            }
        }
        InputEventHandler.THIS.UpdateState(InputEventHandler.State.DownloadCustomLive2DAvatarTutorial, show);
    }

    /// <summary>
    /// Toggles the download panel and sets or clears the matching input state.
    /// </summary>
    public void OnDownloadCustomLive2DAvatar()
    {
        if (!DownloadCustomLive2DPanel)
        {
            return;
        }
        bool show = !DownloadCustomLive2DPanel.activeSelf;
        DownloadCustomLive2DPanel.SetActive(show);
        InputEventHandler.THIS.UpdateState(InputEventHandler.State.DownloadCustomLive2DAvatar, show);
    }

    public void DownloadCustomLive2DAvatar(InputField field)
    {
        DownloadCustomLive2DAvatar(field.text);
    }

    /// <summary>
    /// Ignored unless the custom pack is owned and no download is running. The coroutine is started
    /// by name so that StopCoroutine with the same name can find it.
    /// </summary>
    public void DownloadCustomLive2DAvatar(string url)
    {
        if (!AreCustomLive2DAvailable() || isDownloadingCustomLive2D)
        {
            return;
        }
        StopCoroutine("DownloadCustomLive2DAvatarCoroutine");
        StartCoroutine("DownloadCustomLive2DAvatarCoroutine", url);
    }

    /// <summary>
    /// Turns share links into direct-download links. For a Drive file link, the id is the text
    /// after "file/d/" up to the next '/' or the end, so ".../file/d/ABC/view" yields ABC. For an
    /// "open?id=" link, the id runs up to the next '&amp;'. A Dropbox share link has dl=0 changed
    /// to dl=1, and any other URL is returned unchanged.
    /// </summary>
    private string ParseURL(string url)
    {
        Regex driveFileRegex = new Regex(".*google.com/file/d/");
        Match match = driveFileRegex.Match(url);
        if (match.Success)
        {
            // The pattern begins with .*, so the match starts at index 0 and its length is the
            // index where the id begins.
            int end = url.IndexOf('/', match.Value.Length);
            int length = 0;
            if (end < 0)
            {
                length = url.Length - match.Value.Length;
            }
            else
            {
                length = end - match.Value.Length;
            }
            return "https://drive.google.com/uc?export=download&id=" + url.Substring(match.Value.Length, length);
        }

        Regex driveOpenRegex = new Regex(".*google.com/open\\?.*id=");
        match = driveOpenRegex.Match(url);
        if (match.Success)
        {
            int end = url.IndexOf('&', match.Value.Length);
            int length = 0;
            if (end < 0)
            {
                length = url.Length - match.Value.Length;
            }
            else
            {
                length = end - match.Value.Length;
            }
            return "https://drive.google.com/uc?export=download&id=" + url.Substring(match.Value.Length, length);
        }

        Regex dropboxRegex = new Regex(".*dropbox.com/s/.*?dl=");
        match = dropboxRegex.Match(url);
        if (match.Success)
        {
            return url.Replace("dl=0", "dl=1");
        }
        return url;
    }

    /// <summary>
    /// Downloads the archive while showing progress every frame, then unpacks it on a worker thread
    /// and refreshes the Live2D menu. The progress text is floor(progress*100), so 0.437 shows "43
    /// %".
    /// </summary>
    private IEnumerator DownloadCustomLive2DAvatarCoroutine(string url)
    {
        url = ParseURL(url);
        isDownloadingCustomLive2D = true;
        WWW www = new WWW(url);

        Text progressText = VPUtils.FindInChildren(DownloadCustomLive2DPanel.transform, "ProgressText").GetComponent<Text>();
        Slider progressBar = VPUtils.FindInChildren(DownloadCustomLive2DPanel.transform, "ProgressBar").GetComponent<Slider>();
        Text zipTaskText = VPUtils.FindInChildren(DownloadCustomLive2DPanel.transform, "ZipTaskStatus").GetComponent<Text>();

        progressText.gameObject.SetActive(true);
        progressBar.gameObject.SetActive(true);
        zipTaskText.gameObject.SetActive(false);

        do
        {
            progressText.text = Mathf.FloorToInt(www.progress * 100f) + " %";
            progressBar.value = www.progress;
            yield return new WaitForEndOfFrame();
        }
        while (!www.isDone);

        progressText.gameObject.SetActive(false);
        progressBar.gameObject.SetActive(false);
        zipTaskText.gameObject.SetActive(true);

        // A transport error or a missing body ends the task and shows the request's error text in
        // the zip status label.
        if (!string.IsNullOrEmpty(www.error) || www.bytes == null)
        {
            zipTaskText.text = www.error;
            isDownloadingCustomLive2D = false;
            www.Dispose();
            yield break;
        }

        zipTaskText.text = LocalizationManager.THIS.GetLocalizedString("txt_unzippingArchive");
        // The request is disposed only after its bytes have been handed to ZipTask.
        ZipTask zipTask = new ZipTask(www.bytes, BaseAvatarManager.THIS.Live2DAssetsPath);
        www.Dispose();
        // Unzipping runs off the main thread so the UI keeps updating. WaitUntil checks every
        // frame until the thread ends, after which zipTask.error holds the outcome.
        Thread thread = new Thread(zipTask.Unzip);
        thread.Start();
        yield return new WaitUntil(() => !thread.IsAlive);

        if (!string.IsNullOrEmpty(zipTask.error))
        {
            zipTaskText.text = zipTask.error;
            isDownloadingCustomLive2D = false;
            yield break;
        }

        // On success, the menu is rescanned before the done text and the download notification
        // appear.
        UpdateCustomLive2DAvatars();
        zipTaskText.text = LocalizationManager.THIS.GetLocalizedString("txt_jobDone");
        NotificationManager.THIS.EnqueueNotification(NotificationManager.NotificationType.Download, LocalizationManager.THIS.GetLocalizedString("txt_downloadCompletedNotification", "Custom Live2D Avatar"));
        isDownloadingCustomLive2D = false;
    }

    /// <summary>
    /// Returns true when the shop cannot be used: the inventory or save-game status is not 1, the
    /// app is outdated, or there is no connection. In that case it shows ErrorPanel, asks
    /// MainScript to retry services and picks one message by priority: no internet, unknown server
    /// version (0), update required, then the save-game state. Otherwise it hides the panel and
    /// returns false.
    /// </summary>
    private bool ErrorCheck()
    {
        int savegameStatus = MainScript.THIS.IsSavegameSetup();
        bool isConnected = MainScript.THIS.IsConnectedToInternet();
        if (MainScript.THIS.GetInventoryStatus() != 1 || savegameStatus != 1 || !MainScript.THIS.isAppUpToDate() || !isConnected)
        {
            VPUtils.Log("VRS entering error check, with inv status " + MainScript.THIS.GetInventoryStatus() + " and save status " + savegameStatus, VPUtils.LogType.INFO);
            ErrorPanel.SetActive(true);
            Text errorText = VPUtils.FindInChildren(ErrorPanel.transform, "ErrorText").gameObject.GetComponent<Text>();
            MainScript.THIS.RetryServicesConnectionSafe();
            if (!isConnected)
            {
                errorText.text = LocalizationManager.THIS.GetLocalizedString("txt_noInternetError");
            }
            else if (MainScript.THIS.GetServerVersion() == 0)
            {
                errorText.text = LocalizationManager.THIS.GetLocalizedString("txt_applicationVersionError");
            }
            else if (!MainScript.THIS.isAppUpToDate())
            {
                errorText.text = LocalizationManager.THIS.GetLocalizedString("txt_updateApplicationRequest");
            }
            else
            {
                // Save-game codes: 0 means still loading, -1 a provider error, -2 no internet. Any
                // other value, or a failing inventory status on its own, leaves the previous text
                // in place.
                switch (savegameStatus)
                {
                    case 0:
                        errorText.text = LocalizationManager.THIS.GetLocalizedString("txt_servicesProviderLoading", LocalizationManager.THIS.GetLocalizedString(ProviderTextID));
                        break;
                    case -1:
                        errorText.text = LocalizationManager.THIS.GetLocalizedString("txt_servicesProviderError", LocalizationManager.THIS.GetLocalizedString(ProviderTextID));
                        break;
                    case -2:
                        errorText.text = LocalizationManager.THIS.GetLocalizedString("txt_noInternetError");
                        break;
                }
            }
            return true;
        }
        ErrorPanel.SetActive(false);
        return false;
    }

    /// <summary>
    /// Shows a localized error in the shop window and opens that window as its host.
    /// </summary>
    public void ShowError(string errorID)
    {
        Text errorText = VPUtils.FindInChildren(ErrorPanel.transform, "ErrorText").gameObject.GetComponent<Text>();
        errorText.text = LocalizationManager.THIS.GetLocalizedString(errorID);
        ErrorPanel.SetActive(true);
        // If the window's show or hide animation is still running, only the error panel changes,
        // and the window and input state are left alone.
        if (BaseAvatarManager.THIS.UIAnimationManager.HasUnfinishedAnimations(DlcWindow))
        {
            return;
        }
        BaseAvatarManager.THIS.ShowHideFullscreenWindow(DlcWindow, true, true, 0.3f);
        InputEventHandler.THIS.UpdateState(InputEventHandler.State.DlcShopMain, true);
    }

    // Called from native
    public void StopVideoFromNative(string Param)
    {
        // Stops the video, steps back one screen, then reports that storage is full through
        // ShowError.
        UICallbacks.THIS.OnVideoButtonClick(false);
        UICallbacks.THIS.OnBackButtonClick();
        ShowError("txt_nostorageleft");
    }

    /// <summary>
    /// Restarting the coroutine by name keeps at most one BuildDlcShopList running.
    /// </summary>
    public void OpenDlcShop()
    {
        StopCoroutine("BuildDlcShopList");
        StartCoroutine("BuildDlcShopList");
    }

    /// <summary>
    /// Builds or refreshes the shop UI over several frames. It selects a tab, refreshes the points
    /// label and rebuilds the product list. Only if the list changed or RebuildShop is set does it
    /// clear and recreate every entry, yielding to keep frames short.
    /// </summary>
    public IEnumerator BuildDlcShopList()
    {
        if (ErrorCheck())
        {
            yield break;
        }

        // Keeps the loyalty tab if it was open. Otherwise the avatars side is selected, which
        // OnTabsPanelClicked resolves to the single-avatars sub-tab.
        if (LoyaltyPanel.activeSelf)
        {
            GameObject LoyaltyPacks = VPUtils.FindInChildren(TabsPanel.transform, "LoyaltyPacks").gameObject;
            OnTabsPanelClicked(LoyaltyPacks);
        }
        else
        {
            GameObject AvatarPacks = VPUtils.FindInChildren(TabsPanel.transform, "AvatarPacks").gameObject;
            OnTabsPanelClicked(AvatarPacks);
        }

        InitLoyaltyInfoPanel();

        List<DLCItem> NewDLCList = BuildDlcList();
        // A change in count forces a rebuild. Equal counts are compared item by item with
        // DLCItem.Equals, which compares the full JSON, so a change in price or ownership also
        // triggers one.
        RebuildShop = NewDLCList.Count != DlcList.Count || RebuildShop;
        if (!RebuildShop && NewDLCList.Count == DlcList.Count)
        {
            for (int i = 0; i < NewDLCList.Count; i++)
            {
                if (!NewDLCList[i].Equals(DlcList[i]))
                {
                    RebuildShop = true;
                    break;
                }
            }
        }
        DlcList = NewDLCList;

        if (NewDLCList == null || DlcList == null || !RebuildShop)
        {
            yield break;
        }

        // Yields before and after clearing so the deferred Destroy calls on old entries take
        // effect before new ones are added.
        yield return null;
        UpdateCustomLive2DStatus();
        CleanDlcShopList();
        yield return null;

        Stopwatch watch = Stopwatch.StartNew();
        // Time budget compared with the stopwatch's elapsed milliseconds. When it is exceeded, the
        // loop yields a frame and restarts the stopwatch.
        float interval = 0.3f / Application.targetFrameRate;

        if (LastKnownAvatarList == null)
        {
            LastKnownAvatarList = new List<string>();
        }
        // The owned-id list is rebuilt from scratch from the fresh product data.
        LastKnownAvatarList.Clear();

        Transform Live2DLogo = VPUtils.FindInChildren(AvatarsPanel.transform, "Live2DLogo");
        Live2DLogo.gameObject.SetActive(false);

        // Packs and the custom Live2D unlock go to the packs page, and other non-loyalty items go
        // to an avatar grid. Owned items from that second group, including the custom unlock, are
        // recorded as last known owned ids. Avatar packs are not recorded.
        foreach (DLCItem dlcItem in DlcList)
        {
            if (dlcItem.IsAvatarPack())
            {
                AddPackToList(dlcItem);
            }
            else if (!dlcItem.IsLoyaltyPack())
            {
                if (dlcItem.IsCustomLive2D())
                {
                    AddPackToList(dlcItem);
                }
                else
                {
                    AddAvatarToList(dlcItem);
                }
                if (!"notOwned".Equals(dlcItem.ownership))
                {
                    LastKnownAvatarList.Add(dlcItem.productId);
                }
            }

            if (watch.ElapsedMilliseconds > interval)
            {
                watch.Reset();
                watch.Start();
                yield return null;
            }
        }

        // The Live2D section appears only when ShowLive2DAvatarsIndividually is on and at least
        // one Live2D avatar was added.
        bool live2D = ShowLive2DAvatarsIndividually && Live2DAvatarList.transform.childCount > 0;
        Live2DLogo.gameObject.SetActive(live2D);
        Live2DAvatarList.gameObject.SetActive(live2D);

        SaveLastKnownAvatarList();

        // Deals are spread over the icon set by position, with index = floor(i / count * icons).
        // With 5 deals and 3 icons, deals 0 to 4 get icons 0, 0, 1, 1, 2, so deals with fewer
        // reward points get earlier icons.
        int groupCount = PacksIcons.Length;
        for (int i = 0; i < loyaltyList.Count; i++)
        {
            int index = Mathf.FloorToInt(i * 1f / loyaltyList.Count * groupCount);
            AddLoyaltyDealToList(loyaltyList[i], index);
            if (watch.ElapsedMilliseconds > interval)
            {
                watch.Reset();
                watch.Start();
                yield return null;
            }
        }

        // Cleared only after a full rebuild. If the coroutine is stopped midway, the flag stays
        // set and the next opening rebuilds everything.
        RebuildShop = false;
    }

    /// <summary>
    /// Shows the player's loyalty points only when the save game is ready, and blanks the label
    /// otherwise.
    /// </summary>
    private void InitLoyaltyInfoPanel()
    {
        Text pointsText = VPUtils.FindInChildren(LoyaltyInfoPanel.transform, "LoyaltyPointsText").gameObject.GetComponent<Text>();
        if (MainScript.THIS.IsSavegameSetup() == 1)
        {
            int points = MainScript.THIS.GetLPs();
            pointsText.text = LocalizationManager.THIS.GetLocalizedString("txt_loyaltyPointsInfo", points);
        }
        else
        {
            pointsText.text = string.Empty;
        }
    }

    /// <summary>
    /// Creates a pack button named after the product id, which is how UpdateShop finds it later.
    /// Owned packs get a background faded by PurchasedItemFade and the unlocked icon; the others
    /// get the locked icon.
    /// </summary>
    private void AddPackToList(DLCItem item)
    {
        GameObject packButton = Instantiate(PackItemButtonPrefab);
        packButton.name = item.productId;
        // SetParent keeps the world transform here, so local position, rotation and scale are
        // reset afterwards.
        packButton.transform.SetParent(PackContentWindow.transform);
        packButton.transform.localPosition = new Vector3(0f, 0f, 0f);
        packButton.transform.localRotation = Quaternion.identity;
        packButton.transform.localScale = Vector3.one;

        GameObject packTitle = VPUtils.FindInChildren(packButton.transform, "PackTitle").gameObject;
        packTitle.GetComponent<Text>().text = GetDLCItemTitle(item);

        if (!item.ownership.Equals("notOwned"))
        {
            Image background = packButton.GetComponent<Image>();
            background.color = VPUtils.GetColor(background.color, PurchasedItemFade);
            VPUtils.FindInChildren(packButton.transform, "PackImage").GetComponent<Image>().sprite = UnlockedIcon;
        }
        else
        {
            VPUtils.FindInChildren(packButton.transform, "PackImage").GetComponent<Image>().sprite = LockedIcon;
        }

        Button previewButton = VPUtils.FindInChildren(packButton.transform, "PackPreviewButton").gameObject.GetComponent<Button>();
        // Only the id is captured, so a click looks the item up in whatever DlcList holds at that
        // time.
        previewButton.onClick.AddListener(() => ShowPreview(item.productId));

        if (PromoManager.THIS)
        {
            PromoManager.THIS.SetPackPromo(packButton, item.productId);
        }
    }

    /// <summary>
    /// Creates a grid entry named after the avatar (the product id without its suffix) and places
    /// it in the Live2D or 3D grid according to the id prefix. Its icon is loaded from Resources at
    /// AvatarIcons/ico_&lt;name&gt; when that sprite exists.
    /// </summary>
    private void AddAvatarToList(DLCItem item)
    {
        GameObject menuItem = Instantiate(AvatarMenuItemPrefab);
        string avatarName = GetAvatarName(item);
        menuItem.name = avatarName;
        if (item.IsLive2D())
        {
            menuItem.transform.SetParent(Live2DAvatarList.transform, false);
        }
        else
        {
            menuItem.transform.SetParent(FacerigAvatarList.transform, false);
        }

        RectTransform rectTransform = menuItem.GetComponent<RectTransform>();
        rectTransform.localPosition = new Vector3(0f, 0f, 0f);
        rectTransform.localRotation = Quaternion.identity;

        Image image = menuItem.GetComponent<Image>();
        Button button = menuItem.GetComponent<Button>();
        Sprite icon = Resources.Load<Sprite>("AvatarIcons/ico_" + menuItem.name);
        if (icon)
        {
            image.sprite = icon;
        }
        button.onClick.AddListener(() => ShowPreview(item.productId));

        Image stateImage = VPUtils.FindInChildren(menuItem.transform, "StateImage").gameObject.GetComponent<Image>();
        // Owned and downloading shows the animated downloading icon, owned and idle hides the
        // state icon, and not owned shows the lock.
        if (!item.ownership.Equals("notOwned"))
        {
            if (IsAvatarDownloading(avatarName))
            {
                stateImage.sprite = DownloadingIcon;
                stateImage.gameObject.SetActive(true);
                Animation animation = stateImage.GetComponent<Animation>();
                animation.enabled = true;
                animation.Play();
            }
            else
            {
                stateImage.sprite = UnlockedIcon;
                stateImage.gameObject.SetActive(false);
            }
        }
        else
        {
            stateImage.sprite = LockedIcon;
            stateImage.gameObject.SetActive(true);
        }

        if (PromoManager.THIS)
        {
            PromoManager.THIS.SetMenuItemPromo(menuItem, item.productId);
        }
    }

    /// <summary>
    /// Fills one loyalty deal: a title with the name and reward points, a buy button priced in
    /// money, and an icon taken from PacksIcons at index starCount.
    /// </summary>
    private void AddLoyaltyDealToList(DLCItem item, int starCount)
    {
        GameObject content = VPUtils.FindInChildren(LoyaltyPanel.transform, "Content").gameObject;
        GameObject loyaltyPack = Instantiate(LoyaltyPackPrefab);
        loyaltyPack.name = item.productId;
        loyaltyPack.transform.SetParent(content.transform);
        loyaltyPack.transform.localPosition = new Vector3(0f, 0f, 0f);
        loyaltyPack.transform.localRotation = Quaternion.identity;
        loyaltyPack.transform.localScale = Vector3.one;

        Text title = VPUtils.FindInChildren(loyaltyPack.transform, "Title").gameObject.GetComponent<Text>();
        title.text = LocalizationManager.THIS.GetLocalizedString("txt_loyaltyPackTitle", GetDLCItemTitle(item), item.rewardPoints);

        GameObject buyButton = VPUtils.FindInChildren(loyaltyPack.transform, "BuyButton").gameObject;
        buyButton.GetComponent<Button>().onClick.AddListener(() => DlcItemSelected(item, eCurrencyType.MONEY));

        Text buyText = VPUtils.FindInChildren(buyButton.transform, "Text").gameObject.GetComponent<Text>();
        buyText.text = item.price;

        Image packImage = VPUtils.FindInChildren(loyaltyPack.transform, "Image").gameObject.GetComponent<Image>();
        if (PacksIcons[starCount])
        {
            packImage.sprite = PacksIcons[starCount];
        }
        packImage.SetNativeSize();
    }

    /// <summary>
    /// Moves the selection marker under the avatar-list entry with the matching avatar name, or
    /// hides the marker when no entry matches.
    /// </summary>
    private void MarkDlcAsSelected(DLCItem item)
    {
        if (!SelectedDlc || item == null)
        {
            return;
        }
        ScrollRect avatarList = VPUtils.FindInChildren(AvatarsPanel.transform, "AvatarList").gameObject.GetComponent<ScrollRect>();
        Transform avatarItem = VPUtils.FindInChildren(avatarList.content, GetAvatarName(item.productId));
        if (avatarItem)
        {
            SelectedDlc.transform.SetParent(avatarItem, false);
            // Turning the marker off and on again makes its enable logic run anew under the new
            // parent.
            SelectedDlc.SetActive(false);
            SelectedDlc.SetActive(true);
            Image image = avatarItem.gameObject.GetComponent<Image>();
            image.color = Color.white;
        }
        else
        {
            SelectedDlc.SetActive(false);
        }
    }

    /// <summary>
    /// Opens the preview for a single avatar; the custom Live2D unlock also counts as an avatar
    /// here. The image comes from the grid entry if one exists, and otherwise from Resources.
    /// </summary>
    private void ShowAvatarPreview(DLCItem item)
    {
        if (item == null || !item.IsAvatar())
        {
            return;
        }

        MainScript.AnalyticsEvent("Opened Avatar Preview ", new string[] { "ProductID", item.productId, " Ownership", item.ownership });

        ScrollRect avatarList = VPUtils.FindInChildren(AvatarsPanel.transform, "AvatarList").GetComponent<ScrollRect>();
        Transform avatarItem = VPUtils.FindInChildren(avatarList.content, GetAvatarName(item.productId));
        Image previewImage = VPUtils.FindInChildren(PreviewPanel.transform, "PreviewAvatarPanel").GetComponent<Image>();
        previewImage.gameObject.SetActive(true);
        Transform content = VPUtils.FindInChildren(PreviewPanel.transform, "Content");
        content.gameObject.SetActive(false);
        ScrollRect previewScroll = VPUtils.FindInChildren(PreviewPanel.transform, "PreviewScroll").gameObject.GetComponent<ScrollRect>();
        previewScroll.verticalScrollbar.gameObject.SetActive(false);

        if (avatarItem == null)
        {
            Sprite icon = Resources.Load<Sprite>("AvatarIcons/ico_" + GetAvatarName(item.productId));
            if (icon)
            {
                previewImage.sprite = icon;
            }
        }
        else
        {
            previewImage.sprite = avatarItem.GetComponent<Image>().sprite;
        }

        // SetPreviewInfo starts a coroutine whose first part runs immediately and hides the Open
        // button. The Open button setup below must therefore come after this call, or it would be
        // hidden again.
        SetPreviewInfo(item);
        MarkDlcAsSelected(item);

        if (!item.ownership.Equals("notOwned") && !item.IsCustomLive2D())
        {
            Button openButton = VPUtils.FindInChildren(PreviewPanel.transform, "OpenButton").gameObject.GetComponent<Button>();
            Text openButtonText = VPUtils.FindInChildren(PreviewPanel.transform, "OpenButtonText").gameObject.GetComponent<Text>();
            openButton.onClick.RemoveAllListeners();
            string avatarName = GetAvatarName(item.productId);
            // Open is offered only when the avatar is not downloading, was not bought in this
            // session, and BaseAvatarManager finds it in some asset location. Otherwise the button
            // starts a download.
            if (!IsAvatarDownloading(avatarName) && !dldItems.Contains(item.productId) && BaseAvatarManager.THIS.CheckIfAvailable(avatarName, BaseAvatarManager.eLoadingType.AVATAR) != BaseAvatarManager.eAssetLocation.NONE)
            {
                openButtonText.text = LocalizationManager.THIS.GetLocalizedString("txt_open");
                openButton.onClick.AddListener(() =>
                {
                    ShowPreviewPanel(false, false);
                    BaseAvatarManager.THIS.OnOpenDlcShop();
                    DlcWindow.SetActive(false);
                    if (InputEventHandler.THIS.GetCurrentState() == InputEventHandler.State.SettingsScreen)
                    {
                        BaseAvatarManager.THIS.OnOpenOptionsWindow();
                        BaseAvatarManager.THIS.OptionsWindow.SetActive(false);
                    }
                    BaseAvatarManager.THIS.LoadAvatar(GetAvatarName(item.productId), false);
                });
            }
            else
            {
                openButtonText.text = LocalizationManager.THIS.GetLocalizedString("txt_download");
                openButton.onClick.AddListener(() =>
                {
                    ShowPreviewPanel(false, false);
                    DownloadDlcItem(item.productId);
                });
            }
            openButton.gameObject.SetActive(true);
        }

        // The layout is forced before scrolling to the top so the position applies to the final
        // content size.
        Canvas.ForceUpdateCanvases();
        previewScroll.verticalNormalizedPosition = 1f;
        ShowPreviewPanel(true, false);
    }

    /// <summary>
    /// Shows a pack's avatars as a grid with one icon per unlocked product id, using cells sized
    /// the same way as the shop grids.
    /// </summary>
    public void ShowPackPreview(DLCItem item)
    {
        if (item == null || !item.IsAvatarPack())
        {
            return;
        }

        ShowPreviewPanel(true, false);
        MainScript.AnalyticsEvent("Opened Pack Preview ", new string[] { "ProductID", item.productId, " Ownership", item.ownership });

        ScrollRect previewScroll = VPUtils.FindInChildren(PreviewPanel.transform, "PreviewScroll").gameObject.GetComponent<ScrollRect>();
        GridLayoutGroup grid = previewScroll.content.GetComponent<GridLayoutGroup>();
        if (grid.constraint == GridLayoutGroup.Constraint.FixedColumnCount)
        {
            Rect parentRect = previewScroll.content.transform.parent.GetComponent<RectTransform>().rect;
            float size = (parentRect.width - grid.padding.left - grid.padding.right - grid.constraintCount * grid.spacing.x) / grid.constraintCount;
            grid.cellSize = new Vector2(size, size);
        }

        GameObject previewAvatarPanel = VPUtils.FindInChildren(PreviewPanel.transform, "PreviewAvatarPanel").gameObject;
        previewAvatarPanel.gameObject.SetActive(false);
        previewScroll.content.gameObject.SetActive(true);
        previewScroll.verticalScrollbar.gameObject.SetActive(true);

        foreach (Transform child in previewScroll.content)
        {
            Destroy(child.gameObject);
        }

        int uiLayer = LayerMask.NameToLayer("UI");
        foreach (string unlockedDlc in item.unlockedDlcs)
        {
            string avatarName = GetAvatarName(unlockedDlc);
            // Only an empty unlocked id produces an empty name. An id that starts with the suffix
            // keeps its full text.
            if (avatarName.Length == 0)
            {
                continue;
            }
            GameObject avatarIcon = new GameObject(avatarName);
            avatarIcon.layer = uiLayer;
            avatarIcon.transform.SetParent(previewScroll.content, false);
            avatarIcon.AddComponent<RectTransform>();
            RectTransform rectTransform = avatarIcon.GetComponent<RectTransform>();
            rectTransform.localPosition = new Vector3(0f, 0f, 0f);
            rectTransform.localRotation = Quaternion.identity;
            avatarIcon.AddComponent<Image>();
            Image image = avatarIcon.GetComponent<Image>();
            Sprite icon = Resources.Load<Sprite>("AvatarIcons/ico_" + avatarName);
            if (icon)
            {
                image.sprite = icon;
            }
        }

        Canvas.ForceUpdateCanvases();
        previewScroll.verticalNormalizedPosition = 1f;
        SetPreviewInfo(item);
    }

    private void SetPreviewInfo(DLCItem item)
    {
        // The fill runs as a coroutine so the description scroll can be reset in a later frame,
        // after layout.
        StartCoroutine(SetPreviewInfoCoroutine(item));
    }

    private IEnumerator SetPreviewInfoCoroutine(DLCItem item)
    {
        Text Title = VPUtils.FindInChildren(PreviewPanel.transform, "Title").GetComponent<Text>();
        Title.text = GetDLCItemTitle(item);
        Text Description = VPUtils.FindInChildren(PreviewPanel.transform, "Description").GetComponent<Text>();
        Description.text = GetDLCItemDescription(item);

        Text BuyButtonText = VPUtils.FindInChildren(PreviewPanel.transform, "BuyButtonText").GetComponent<Text>();
        BuyButtonText.text = LocalizationManager.THIS.GetLocalizedString("txt_buy", item.price);
        Text UnlockButtonText = VPUtils.FindInChildren(PreviewPanel.transform, "UnlockButtonText").GetComponent<Text>();
        // A loyalty price of 0 shows the free label instead of a points price.
        UnlockButtonText.text = item.loyaltyPrice > 0 ? LocalizationManager.THIS.GetLocalizedString("txt_unlock", item.loyaltyPrice) : LocalizationManager.THIS.GetLocalizedString("txt_freeAvatarPromoTitle");
        BuyButtonText.text += "\n";
        UnlockButtonText.text += "\n";

        Image LockState = VPUtils.FindInChildren(PreviewPanel.transform, "LockState").GetComponent<Image>();
        LockState.sprite = item.ownership.Equals("notOwned") ? LockedIcon : UnlockedIcon;

        Button BuyButton = VPUtils.FindInChildren(PreviewPanel.transform, "BuyButton").GetComponent<Button>();
        BuyButton.onClick.RemoveAllListeners();
        BuyButton.onClick.AddListener(() => DlcItemSelected(item, eCurrencyType.MONEY));

        Button UnlockButton = VPUtils.FindInChildren(PreviewPanel.transform, "UnlockButton").GetComponent<Button>();
        UnlockButton.onClick.RemoveAllListeners();
        UnlockButton.onClick.AddListener(() => DlcItemSelected(item, eCurrencyType.LOYALTY_POINTS));

        Button OpenButton = VPUtils.FindInChildren(PreviewPanel.transform, "OpenButton").gameObject.GetComponent<Button>();
        OpenButton.gameObject.SetActive(false);
        UnlockButton.gameObject.SetActive(false);
        BuyButton.gameObject.SetActive(false);

        // For items not owned, Unlock needs a points sale and a positive price, and Buy needs a
        // cash sale and a non-free item. A free item (points sale at price 0) instead gets an Open
        // button that claims it through the loyalty-points confirmation. Owned items get none of
        // these three buttons here.
        if (item.ownership.Equals("notOwned"))
        {
            UnlockButton.gameObject.SetActive(item.soldWithLP.Contains("y") && item.loyaltyPrice > 0);
            BuyButton.gameObject.SetActive(item.IsFree() ? false : item.soldWithCash.Contains("y"));
            if (item.IsFree())
            {
                Text OpenButtonText = VPUtils.FindInChildren(PreviewPanel.transform, "OpenButtonText").gameObject.GetComponent<Text>();
                OpenButtonText.text = LocalizationManager.THIS.GetLocalizedString("txt_freeAvatarPromoTitle");
                OpenButton.gameObject.SetActive(true);
                OpenButton.onClick.RemoveAllListeners();
                OpenButton.onClick.AddListener(() => DlcItemSelected(item, eCurrencyType.LOYALTY_POINTS));
            }
        }

        // Waiting one frame lets the new text lay out before the description scroll returns to the
        // top and its indicators update.
        yield return new WaitForEndOfFrame();

        Canvas.ForceUpdateCanvases();
        ScrollRect DescriptionScrollRect = VPUtils.FindInChildren(PreviewPanel.transform, "DescriptionScroll").GetComponent<ScrollRect>();
        DescriptionScrollRect.verticalNormalizedPosition = 1f;
        Canvas.ForceUpdateCanvases();
        DescriptionScrollRect.GetComponent<ScrollRectController>().UpdateIndicators();
    }

    public void ShowPreview(string productId)
    {
        // An unknown id yields null, which ShowPreview ignores.
        DLCItem item = DlcList.Find(x => x.productId.Equals(productId));
        ShowPreview(item);
    }

    public void ShowPreview(DLCItem item)
    {
        if (item == null)
        {
            return;
        }
        if (item.IsAvatarPack())
        {
            ShowPackPreview(item);
        }
        else
        {
            ShowAvatarPreview(item);
        }
    }

    /// <summary>
    /// Shows or hides the preview and does the opposite to the current page panel; the LPDEALS page
    /// is left untouched.
    /// </summary>
    public void ShowPreviewPanel(bool Show = true, bool IsBackButtonEvent = false)
    {
        PreviewPanel.SetActive(Show);
        if (CurrentShopPage == eShopPage.AVATARPACKS)
        {
            PacksPanel.SetActive(!Show);
        }
        else if (CurrentShopPage == eShopPage.AVATARS)
        {
            AvatarsPanel.SetActive(!Show);
        }
        InputEventHandler.THIS.UpdateState(InputEventHandler.State.DlcShopPreview, Show);
        // After a redirect, closing with back returns to the shop. Any close clears the redirect
        // flag.
        if (WasRedirectedToDLCPreview && !Show)
        {
            if (IsBackButtonEvent)
            {
                UICallbacks.THIS.OnOpenDlcShop();
            }
            WasRedirectedToDLCPreview = false;
        }
    }

    /// <summary>
    /// Stops any build, then exits input states one at a time until the shop main or main screen
    /// state is current.
    /// </summary>
    public void CloseDlcShop()
    {
        StopCoroutine("BuildDlcShopList");
        InputEventHandler.State state = InputEventHandler.THIS.GetCurrentState();
        while (state != InputEventHandler.State.DlcShopMain && state != InputEventHandler.State.MainScreen)
        {
            InputEventHandler.THIS.ExitState(state);
            state = InputEventHandler.THIS.GetCurrentState();
        }
    }

    /// <summary>
    /// The selection marker is moved back under AvatarsPanel first, because destroying the avatar
    /// entries would otherwise destroy it with them.
    /// </summary>
    public void CleanDlcShopList()
    {
        if (SelectedDlc)
        {
            SelectedDlc.transform.SetParent(AvatarsPanel.transform, false);
            SelectedDlc.SetActive(false);
        }
        foreach (Transform child in PackContentWindow.transform)
        {
            Destroy(child.gameObject);
        }
        foreach (Transform child in FacerigAvatarList.transform)
        {
            Destroy(child.gameObject);
        }
        foreach (Transform child in Live2DAvatarList.transform)
        {
            Destroy(child.gameObject);
        }
        Transform loyaltyContent = VPUtils.FindInChildren(LoyaltyPanel.transform, "Content");
        foreach (Transform child in loyaltyContent)
        {
            Destroy(child.gameObject);
        }
    }

    /// <summary>
    /// Stops here if the item is owned ("Owned" in the JSON or per the native check) or the save
    /// game is not ready. Money purchases go straight to DlcItemBuy. Loyalty purchases first show a
    /// confirmation, or a notice with only OK when the points are short.
    /// </summary>
    public void DlcItemSelected(DLCItem item, eCurrencyType currencyType)
    {
        if (item.ownership == "Owned")
        {
            return;
        }
        if (MainScript.THIS.IsSavegameSetup() != 1 || IsDlcBought(item.productId))
        {
            return;
        }
        if (currencyType == eCurrencyType.MONEY)
        {
            DlcItemBuy(item, currencyType);
            return;
        }

        Button yesButton = VPUtils.FindInChildren(PopupPanel.transform, "YesButton").gameObject.GetComponent<Button>();
        yesButton.onClick.RemoveAllListeners();
        yesButton.onClick.AddListener(() =>
        {
            ShowQuestionPopup(false);
            DlcItemBuy(item, currencyType);
        });

        Button noButton = VPUtils.FindInChildren(PopupPanel.transform, "NoButton").gameObject.GetComponent<Button>();
        noButton.onClick.RemoveAllListeners();
        noButton.onClick.AddListener(() => ShowQuestionPopup(false));

        Button okButton = VPUtils.FindInChildren(PopupPanel.transform, "OkButton").gameObject.GetComponent<Button>();
        okButton.onClick.RemoveAllListeners();
        okButton.onClick.AddListener(() => ShowQuestionPopup(false));

        Text description = VPUtils.FindInChildren(PopupPanel.transform, "Description").gameObject.GetComponent<Text>();
        // Points suffice when LPs >= price. With 300 points and a price of 300 the confirmation
        // appears; with 299 the notice appears.
        bool canAfford = currencyType == eCurrencyType.LOYALTY_POINTS && !(MainScript.THIS.GetLPs() < item.loyaltyPrice);
        description.text = !canAfford
            ? LocalizationManager.THIS.GetLocalizedString("txt_notEnoughCREDS", item.loyaltyPrice, GetDLCItemTitle(item))
            : LocalizationManager.THIS.GetLocalizedString("txt_confirmUnlockDescription", GetDLCItemTitle(item), item.loyaltyPrice > 0 ? item.loyaltyPrice.ToString() : LocalizationManager.THIS.GetLocalizedString("txt_freeAvatarPromoTitle"));

        yesButton.gameObject.SetActive(canAfford);
        noButton.gameObject.SetActive(canAfford);
        okButton.gameObject.SetActive(!canAfford);
        ShowQuestionPopup(true);
    }

    public void ShowQuestionPopup(bool Show = true)
    {
        PopupPanel.SetActive(Show);
        InputEventHandler.THIS.UpdateState(InputEventHandler.State.DlcShopPopup, Show);
    }

    /// <summary>
    /// Records the id as bought this session, then starts the purchase. A money purchase waits for
    /// the native result that Update polls. A points purchase is checked, spent locally and
    /// followed by an immediate shop refresh. The popup is closed in every case.
    /// </summary>
    public void DlcItemBuy(DLCItem item, eCurrencyType currencyType)
    {
        if (item != null && MainScript.THIS.IsSavegameSetup() == 1)
        {
            if (!dldItems.Contains(item.productId))
            {
                dldItems.Add(item.productId);
            }
            switch (currencyType)
            {
                case eCurrencyType.MONEY:
                    PurchaseDlcItem(item.productId, (int)currencyType);
                    IsPurchasePending = true;
                    break;
                case eCurrencyType.LOYALTY_POINTS:
                    {
                        int price = item.loyaltyPrice;
                        // Points are checked again at buy time. When they are short, nothing is
                        // bought and only the popup closes.
                        if (MainScript.THIS.GetLPs() < price)
                        {
                            break;
                        }
                        PurchaseDlcItem(item.productId, (int)currencyType);
                        MainScript.THIS.AddLPs(-price);
                        UpdateShop(ePurchaseType.LOYALTY);
                        UpdateShop(ePurchaseType.AVATAR);
                        break;
                    }
                case eCurrencyType.NONE:
                    break;
            }
        }
        ShowQuestionPopup(false);
    }

    /// <summary>
    /// Opens the shop directly at an avatar's preview by invoking the tab buttons' click handlers
    /// as a click would. It also marks the redirect so that back returns to the shop.
    /// </summary>
    public void RedirectToDlcItemBuy(string AvatarName, bool isPack = false)
    {
        VPUtils.FindInChildren(DlcWindow.transform, "AvatarPacks").GetComponent<Button>().onClick.Invoke();
        if (isPack)
        {
            VPUtils.FindInChildren(DlcWindow.transform, "AvatarDeals").GetComponent<Button>().onClick.Invoke();
        }
        else
        {
            VPUtils.FindInChildren(DlcWindow.transform, "Avatars").GetComponent<Button>().onClick.Invoke();
        }
        WasRedirectedToDLCPreview = true;
        UICallbacks.THIS.OnOpenDlcShop();

        // Hidden Live2D avatars are reached through the pack whose unlocked list contains their
        // product id. If no pack matches, ShowPreview(null) does nothing.
        if (BaseAvatarManager.IsLive2D(AvatarName) && !ShowLive2DAvatarsIndividually)
        {
            string dlcItemName = GetDLCItemName(AvatarName).ToLower();
            DLCItem pack = DlcList.Find(x => x.unlockedDlcs != null && x.unlockedDlcs.Contains(dlcItemName));
            ShowPreview(pack);
            return;
        }
        ShowPreview(GetDLCItemName(AvatarName));
    }

    /// <summary>
    /// Switches between the loyalty page and the avatars side, updating the tab button states and
    /// CurrentShopPage and logging an analytics event. Any open preview is closed first.
    /// </summary>
    public void OnTabsPanelClicked(GameObject SelectedTab)
    {
        if (PreviewPanel.activeSelf)
        {
            ShowPreviewPanel(false, false);
        }
        Transform tabsPanel = VPUtils.FindInChildren(DlcWindow.transform, "TabsPanel");
        if (tabsPanel == null)
        {
            return;
        }
        Transform loyaltyTab = VPUtils.FindInChildren(tabsPanel, "LoyaltyPacks");
        Transform avatarPacksTab = VPUtils.FindInChildren(tabsPanel, "AvatarPacks");
        Transform avatarsTabs = VPUtils.FindInChildren(DlcWindow.transform, "AvatarsTabs");
        if (loyaltyTab == null || avatarPacksTab == null)
        {
            return;
        }

        if (SelectedTab == loyaltyTab.gameObject)
        {
            UICallbacks.SetButtonState(loyaltyTab.gameObject.GetComponent<Button>(), true);
            UICallbacks.SetButtonState(avatarPacksTab.gameObject.GetComponent<Button>(), false);
            CurrentShopPage = eShopPage.LPDEALS;
            avatarsTabs.gameObject.SetActive(false);
            AvatarsPanel.SetActive(false);
            PacksPanel.SetActive(false);
            LoyaltyPanel.SetActive(true);
            MainScript.AnalyticsEvent("Entered Loyalty Points Page", new string[0]);
        }
        else
        {
            UICallbacks.SetButtonState(loyaltyTab.gameObject.GetComponent<Button>(), false);
            UICallbacks.SetButtonState(avatarPacksTab.gameObject.GetComponent<Button>(), true);
            avatarsTabs.gameObject.SetActive(true);
            LoyaltyPanel.SetActive(false);
            MainScript.AnalyticsEvent("Entered BUY Avatars Page", new string[0]);
            // Found by its hierarchy path; it makes the single-avatars page the default sub-tab.
            GameObject avatarsTab = GameObject.Find("AvatarPacksBuyUnlock/AvatarsTabs/Avatars");
            OnAvatarsTabsPanelClicked(avatarsTab);
        }
    }

    /// <summary>
    /// Chooses between the single-avatars page and the avatar-packs page, setting CurrentShopPage,
    /// which ShowPreviewPanel later reads.
    /// </summary>
    public void OnAvatarsTabsPanelClicked(GameObject SelectedTab)
    {
        if (PreviewPanel.activeSelf)
        {
            ShowPreviewPanel(false, false);
        }
        Transform avatarsTabs = VPUtils.FindInChildren(DlcWindow.transform, "AvatarsTabs");
        if (avatarsTabs == null)
        {
            return;
        }
        Transform avatarsTab = VPUtils.FindInChildren(avatarsTabs.transform, "Avatars");
        Transform avatarDealsTab = VPUtils.FindInChildren(avatarsTabs.transform, "AvatarDeals");
        if (avatarsTab == null || avatarDealsTab == null)
        {
            return;
        }

        if (SelectedTab == avatarsTab.gameObject)
        {
            UICallbacks.SetButtonState(avatarsTab.gameObject.GetComponent<Button>(), true);
            UICallbacks.SetButtonState(avatarDealsTab.gameObject.GetComponent<Button>(), false);
            CurrentShopPage = eShopPage.AVATARS;
            AvatarsPanel.SetActive(true);
            PacksPanel.SetActive(false);
            MainScript.AnalyticsEvent("Entered Single Avatars Page", new string[0]);
        }
        else
        {
            UICallbacks.SetButtonState(avatarsTab.gameObject.GetComponent<Button>(), false);
            UICallbacks.SetButtonState(avatarDealsTab.gameObject.GetComponent<Button>(), true);
            CurrentShopPage = eShopPage.AVATARPACKS;
            AvatarsPanel.SetActive(false);
            PacksPanel.SetActive(true);
            MainScript.AnalyticsEvent("Entered Avatars Pack Page", new string[0]);
        }
    }

    private void CheckDownloads()
    {
        // Runs from Update at the download interval. When the native queue reports changes, the 3D
        // and Live2D menus are regenerated, and the shop refreshes only if its window is open.
        if (AreDlcQueueUpdatesAvailable() == 1)
        {
            BaseAvatarManager.THIS.GenerateMenuLists(BaseAvatarManager.eLoadingType.AVATAR, false);
            BaseAvatarManager.THIS.GenerateMenuLists(BaseAvatarManager.eLoadingType.LIVE2D, false);
            if ( DlcWindow.activeSelf ) {
                UpdateShop(ePurchaseType.AVATAR);
            }
        }
    }

    /// <summary>
    /// Applies a purchase result. PROCESSING returns early, so IsPurchasePending stays set and
    /// polling continues; every other value, including unknown ones, ends polling. AVATAR rebuilds
    /// the list and updates only the entries that changed.
    /// </summary>
    private void UpdateShop(ePurchaseType type)
    {
        switch (type)
        {
            case ePurchaseType.PROCESSING:
                return;
            case ePurchaseType.FAIL:
                break;
            case ePurchaseType.LOYALTY:
                InitLoyaltyInfoPanel();
                break;
            case ePurchaseType.AVATAR:
                {
                    List<DLCItem> newList = BuildDlcList();
                    // Except relies on DLCItem's Equals and GetHashCode, so an item counts as
                    // changed when any field differs. The old list object is captured as the
                    // argument, so reassigning DlcList below does not affect the comparison when
                    // the sequence is enumerated.
                    IEnumerable<DLCItem> changedItems = newList.Except(DlcList);
                    DlcList = newList;
                    BaseAvatarManager.eLoadingType loadingType = BaseAvatarManager.eLoadingType.NONE;

                    foreach (DLCItem item in changedItems)
                    {
                        if (item.IsAvatarPack() || item.IsCustomLive2D())
                        {
                            Transform packItem = VPUtils.FindInChildren(PackContentWindow.transform, item.productId);
                            if (packItem && !item.ownership.Equals("notOwned"))
                            {
                                Image background = packItem.GetComponent<Image>();
                                background.color = VPUtils.GetColor(background.color, PurchasedItemFade);
                                VPUtils.FindInChildren(packItem.transform, "PackImage").GetComponent<Image>().sprite = UnlockedIcon;
                            }
                        }
                        else
                        {
                            Transform avatarItem = VPUtils.FindInChildren(AvatarsPanel.transform, GetAvatarName(item));
                            if (avatarItem && !item.ownership.Equals("notOwned"))
                            {
                                Image stateImage = VPUtils.FindInChildren(avatarItem, "StateImage").GetComponent<Image>();
                                if (stateImage.sprite != DownloadingIcon)
                                {
                                    stateImage.gameObject.SetActive(false);
                                }
                            }
                            // The menu regenerated afterwards follows the type of the last changed
                            // avatar. With no changed avatars, loadingType stays NONE.
                            if (item.Is3D() && !item.IsCustomLive2D())
                            {
                                loadingType = BaseAvatarManager.eLoadingType.AVATAR;
                            }
                            else
                            {
                                loadingType = BaseAvatarManager.eLoadingType.LIVE2D;
                            }
                        }
                    }

                    BaseAvatarManager.THIS.GenerateMenu(loadingType);

                    // An open avatar preview is redrawn from the fresh data. The product id is
                    // rebuilt from the preview sprite's name by dropping its first four
                    // characters, the ico_ prefix of loaded icon names. An open pack preview is
                    // closed instead.
                    if (PreviewPanel.activeSelf)
                    {
                        Transform previewAvatarPanel = VPUtils.FindInChildren(PreviewPanel.transform, "PreviewAvatarPanel");
                        if (previewAvatarPanel != null && previewAvatarPanel.gameObject.activeSelf)
                        {
                            string spriteName = previewAvatarPanel.GetComponent<Image>().sprite.name;
                            string productId = GetDLCItemName(spriteName.Substring(4, spriteName.Length - 4));
                            DLCItem previewItem = DlcList.Find(x => x.productId.Equals(productId));
                            ShowAvatarPreview(previewItem);
                        }
                        else
                        {
                            ShowPreviewPanel(false, false);
                        }
                    }

                    UpdateCustomLive2DStatus();
                    break;
                }
        }
        IsPurchasePending = false;
    }

    public void SetItemAsDownloading2(string param)
    {
        // Expects "<productId> <flag>" separated by whitespace. Anything other than exactly two
        // parts is ignored, and the flag counts as true when its text contains "true".
        string[] parts = param.Split(new char[0]);
        if (parts.Length != 2)
        {
            return;
        }
        string productId = parts[0];
        bool value = parts[1].Contains("true");
        SetItemAsDownloading(productId, value);
    }

    /// <summary>
    /// Marks an item as downloading or finished in both the main avatar menu and the shop, then
    /// updates PendingDlcQueue. Starting a download also removes the id from the
    /// bought-this-session list, so Open can be offered later.
    /// </summary>
    public void SetItemAsDownloading(string productId, bool value = true)
    {
        string avatarName = GetAvatarName(productId);
        bool is3D = !BaseAvatarManager.IsLive2D(productId);

        Transform menuItem = null;
        // 3D menu entries carry an "unavailable_" or "downloadable_" prefix, while Live2D entries
        // use the bare avatar name.
        if (is3D)
        {
            menuItem = VPUtils.FindInChildren(BaseAvatarManager.THIS.AvatarsWindow.GetComponent<ScrollRect>().content, "unavailable_" + avatarName);
            if (menuItem == null)
            {
                menuItem = VPUtils.FindInChildren(BaseAvatarManager.THIS.AvatarsWindow.GetComponent<ScrollRect>().content, "downloadable_" + avatarName);
            }
        }
        else
        {
            menuItem = VPUtils.FindInChildren(BaseAvatarManager.THIS.Live2DWindow.GetComponent<ScrollRect>().content, avatarName);
        }

        if (menuItem)
        {
            Transform stateTransform = VPUtils.FindInChildren(menuItem, "StateImage");
            Image stateImage = stateTransform.GetComponent<Image>();
            Animation animation = stateTransform.GetComponent<Animation>();
            if (value)
            {
                stateImage.sprite = DownloadingIcon;
                animation.enabled = true;
                animation.Play();
            }
            else
            {
                stateImage.gameObject.SetActive(false);
                animation.enabled = false;
            }
        }

        Transform shopItem = null;
        if (is3D)
        {
            shopItem = VPUtils.FindInChildren(FacerigAvatarList.transform, avatarName);
        }
        else
        {
            shopItem = VPUtils.FindInChildren(Live2DAvatarList.transform, avatarName);
        }

        if (shopItem)
        {
            Transform stateTransform = VPUtils.FindInChildren(shopItem, "StateImage");
            Image stateImage = stateTransform.GetComponent<Image>();
            Animation animation = stateTransform.GetComponent<Animation>();
            if (value)
            {
                stateImage.sprite = DownloadingIcon;
                animation.enabled = true;
                animation.Play();
            }
            else
            {
                stateImage.gameObject.SetActive(false);
                animation.enabled = false;
            }
        }

        if (value)
        {
            PendingDlcQueue.Add(productId);
            dldItems.Remove(productId);
        }
        else
        {
            PendingDlcQueue.Remove(productId);
        }
    }

    public bool IsAvatarDownloading(string avatarName)
    {
        // Rebuilds the id as lowercase name plus suffix, so ids are found only if they were stored
        // in that form.
        return PendingDlcQueue.Contains(GetDLCItemName(avatarName));
    }

    private void Update()
    {
        // Download polling runs every interval. Purchase polling runs only while a purchase is
        // pending, and casts the native int to ePurchaseType.
        DownloadUpdateTimer += Time.deltaTime;
        if (DownloadUpdateTimer > DownloadUpdateInterval)
        {
            DownloadUpdateTimer = 0.0f;
            CheckDownloads();
        }

        if (IsPurchasePending)
        {
            PurchaseUpdateTimer += Time.deltaTime;
            if (PurchaseUpdateTimer > PurchaseUpdateInterval)
            {
                PurchaseUpdateTimer = 0.0f;
                ePurchaseType res = (ePurchaseType)getPurchaseResult();
                UpdateShop(res);
            }
        }
    }

    /// <summary>
    /// One store product as delivered in JSON. JsonUtility fills the public fields by name,
    /// ownership is compared against the string "notOwned", and sale flags such as soldWithCash are
    /// tested for a "y".
    /// </summary>
    [Serializable]
    public class DLCItem
    {
        public string productId;
        public string type;
        public string price;
        public long price_amount_micros;
        public string price_currency_code;
        public string title;
        public string description;
        public string ownership;
        public int loyaltyPrice;
        public string soldWithCash;
        public string soldWithLP;
        public string downloadable;
        public int rewardPoints;
        public string[] unlockedDlcs;

        public override string ToString()
        {
            // Serializes every field, and Equals relies on this text for value comparison.
            return JsonUtility.ToJson(this);
        }

        public bool IsAvatar()
        {
            // Anything that is neither a pack nor a loyalty pack, which includes the custom Live2D
            // unlock.
            return !IsAvatarPack() && !IsLoyaltyPack();
        }

        public bool IsAvatarPack()
        {
            return unlockedDlcs != null && unlockedDlcs.Length > 0;
        }

        public bool IsLoyaltyPack()
        {
            return rewardPoints > 0;
        }

        public bool IsCustomLive2D()
        {
            return productId.Equals(GetDLCItemName(customLive2DPackID));
        }

        public override bool Equals(object obj)
        {
            DLCItem other = obj as DLCItem;
            if (other == null)
            {
                return false;
            }
            // Two items are equal only when their JSON text matches exactly, so any field change,
            // or a different order of unlockedDlcs, makes them differ.
            return ToString().Equals(other.ToString());
        }

        public override int GetHashCode()
        {
            // Combines the fields in a fixed order with multiply-by-397 and XOR. Items equal by
            // Equals have the same field values and therefore the same hash, as Except needs.
            int hash = 0;
            hash = hash * 397 ^ (productId == null ? 0 : productId.GetHashCode());
            hash = hash * 397 ^ (type == null ? 0 : type.GetHashCode());
            hash = hash * 397 ^ price.GetHashCode();
            hash = hash * 397 ^ price_amount_micros.GetHashCode();
            hash = hash * 397 ^ (price_currency_code == null ? 0 : price_currency_code.GetHashCode());
            hash = hash * 397 ^ (title == null ? 0 : title.GetHashCode());
            hash = hash * 397 ^ (description == null ? 0 : description.GetHashCode());
            hash = hash * 397 ^ (ownership == null ? 0 : ownership.GetHashCode());
            hash = hash * 397 ^ loyaltyPrice.GetHashCode();
            hash = hash * 397 ^ (soldWithCash == null ? 0 : soldWithCash.GetHashCode());
            hash = hash * 397 ^ (soldWithLP == null ? 0 : soldWithLP.GetHashCode());
            hash = hash * 397 ^ (downloadable == null ? 0 : downloadable.GetHashCode());
            hash = hash * 397 ^ rewardPoints.GetHashCode();
            if (unlockedDlcs != null)
            {
                foreach (string dlc in unlockedDlcs)
                {
                    hash = hash * 397 ^ dlc.GetHashCode();
                }
            }
            return hash;
        }

        public bool IsValid()
        {
            // unlockedDlcs and the numeric fields are not required.
            return productId != null && type != null && price != null && price_currency_code != null && title != null && description != null && ownership != null && soldWithCash != null && soldWithLP != null && downloadable != null;
        }

        public bool Is3D()
        {
            // Decided by the avatarlive2d prefix, ignoring case. The custom Live2D unlock lacks
            // this prefix and so counts as 3D.
            return !productId.ToLower().StartsWith("avatarlive2d");
        }

        public bool IsLive2D()
        {
            return productId.ToLower().StartsWith("avatarlive2d");
        }

        public bool IsFree()
        {
            // Free means sold for points at a loyalty price of 0, after any promo price set by
            // UpdateItemPrice.
            return soldWithLP.Contains("y") && loyaltyPrice == 0;
        }

        public int OwnedStateCompare(DLCItem item)
        {
            // Orders not-owned items before owned ones, then by loyalty price: notOwned 50,
            // notOwned 300, owned 100.
            bool owned = !ownership.Equals("notOwned");
            bool otherOwned = !item.ownership.Equals("notOwned");
            if (!owned && otherOwned)
            {
                return -1;
            }
            if (owned && !otherOwned)
            {
                return 1;
            }
            return loyaltyPrice.CompareTo(item.loyaltyPrice);
        }

        public int TypeCompare(DLCItem item)
        {
            // Non-Live2D items come before Live2D ones, then items are ordered by title.
            bool live2D = IsLive2D();
            bool otherLive2D = item.IsLive2D();
            if (!live2D && otherLive2D)
            {
                return -1;
            }
            if (live2D && !otherLive2D)
            {
                return 1;
            }
            return title.CompareTo(item.title);
        }
    }

    /// <summary>
    /// Unpacks a downloaded archive into the Live2D assets path on a worker thread and reports
    /// failure through error, which the coroutine reads once the thread ends.
    /// </summary>
    private class ZipTask
    {
        public byte[] InputBytes;
        public string OutputPath;
        public string error;

        public ZipTask(byte[] inputBytes, string outputPath)
        {
            InputBytes = inputBytes;
            OutputPath = outputPath;
        }

        private bool IsRootDirectory(ZipEntry entry)
        {
            // True for a directory entry whose name has exactly one '/', such as "hero/".
            return entry.IsDirectory && entry.FileName.Count(x => x == '/') == 1;
        }

        private static bool IsInsideFolder(string basePath, string entryName)
        {
            // Resolves both paths to full form and checks that the entry stays under the base.
            // With base "/data/l2d", "hero/a.png" passes, while "../x.png" resolves outside and
            // fails. An empty base means the current directory.
            string root = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string target = Path.GetFullPath(Path.Combine(root, entryName));
            return target.StartsWith(root, StringComparison.Ordinal);
        }

        /// <summary>
        /// Accepts two layouts. If a top-level .model or .model.json file exists, everything goes
        /// into avatarlive2d plus that file's name up to its first dot, so "hero.model.json" goes
        /// into "avatarlive2dhero". Otherwise each top-level folder is extracted and, unless it is
        /// already Live2D-named, renamed to avatarlive2d plus its name.
        /// </summary>
        public void Unzip()
        {
            MemoryStream stream = new MemoryStream(InputBytes);
            try
            {
                error = null;
                ZipFile zip = null;
                try
                {
                    zip = ZipFile.Read(stream, new ReadOptions { StatusMessageWriter = Console.Out });
                }
                catch (ZipException e)
                {
                    VPUtils.Log(e.ToString(), VPUtils.LogType.INFO);
                    error = e.ToString();
                }
                // A read failure ends here with error set to "Invalid Zip", replacing the
                // exception text set above.
                if (zip == null)
                {
                    error = "Invalid Zip";
                    return;
                }

                List<string> rootFolders = new List<string>();
                ZipEntry modelEntry = null;
                foreach (ZipEntry entry in zip.Entries)
                {
                    int slashIndex = entry.FileName.IndexOf('/');
                    if (slashIndex == -1)
                    {
                        // Finding a root model file stops the scan and discards the folders
                        // gathered so far.
                        if (entry.FileName.EndsWith(".model") || entry.FileName.EndsWith(".model.json"))
                        {
                            modelEntry = entry;
                            rootFolders.Clear();
                            break;
                        }
                    }
                    else
                    {
                        string folder = entry.FileName.Substring(0, slashIndex);
                        if (!string.IsNullOrEmpty(folder) && !rootFolders.Contains(folder))
                        {
                            rootFolders.Add(folder);
                        }
                    }
                }

                if (modelEntry == null)
                {
                    // If any entry would land outside OutputPath, the whole archive is rejected
                    // before anything is written.
                    if (zip.Entries.Any(x => !IsInsideFolder(OutputPath, x.FileName)))
                    {
                        error = "Invalid Zip";
                        return;
                    }
                    // Existing targets are removed first so old files do not mix with new ones. On
                    // an access error, permissions are changed and the delete is retried; other
                    // failures record error, but extraction still goes ahead.
                    foreach (string folder in rootFolders)
                    {
                        string targetPath = OutputPath + "/avatarlive2d" + folder;
                        if (Directory.Exists(targetPath))
                        {
                            try
                            {
                                Directory.Delete(targetPath, true);
                            }
                            catch (UnauthorizedAccessException)
                            {
                                VPUtils.ChangeDirectoryPermissions(targetPath);
                                Directory.Delete(targetPath, true);
                            }
                            catch (Exception e)
                            {
                                VPUtils.Log(e.ToString(), VPUtils.LogType.INFO);
                                error = e.ToString();
                            }
                        }
                    }

                    // Existing files are overwritten without prompting.
                    zip.ExtractAll(OutputPath, ExtractExistingFileAction.OverwriteSilently);

                    foreach (string folder in rootFolders)
                    {
                        if (!BaseAvatarManager.IsLive2D(folder))
                        {
                            try
                            {
                                string sourcePath = OutputPath + "/" + folder;
                                string targetPath = OutputPath + "/avatarlive2d" + folder;
                                VPUtils.ChangeDirectoryPermissions(sourcePath);
                                Directory.Move(sourcePath, targetPath);
                            }
                            catch (Exception e)
                            {
                                VPUtils.Log(e.ToString(), VPUtils.LogType.INFO);
                                error = e.ToString();
                            }
                        }
                    }
                }
                else
                {
                    // The folder name is cut at the first '.' of the model file name.
                    string targetPath = OutputPath + "/avatarlive2d" + modelEntry.FileName.Substring(0, modelEntry.FileName.IndexOf('.'));
                    // The target folder must stay inside OutputPath, and every entry must stay
                    // inside the target, or the archive is rejected.
                    if (!IsInsideFolder(OutputPath, targetPath.Substring(OutputPath.Length + 1)) || zip.Entries.Any(x => !IsInsideFolder(targetPath, x.FileName)))
                    {
                        error = "Invalid Zip";
                        return;
                    }
                    if (Directory.Exists(targetPath))
                    {
                        try
                        {
                            Directory.Delete(targetPath, true);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            VPUtils.ChangeDirectoryPermissions(targetPath);
                            Directory.Delete(targetPath, true);
                        }
                        catch (Exception e)
                        {
                            VPUtils.Log(e.ToString(), VPUtils.LogType.INFO);
                            error = e.ToString();
                        }
                    }
                    Directory.CreateDirectory(targetPath);
                    zip.ExtractAll(targetPath, ExtractExistingFileAction.OverwriteSilently);
                    VPUtils.ChangeDirectoryPermissions(targetPath);
                }
            }
            catch (Exception e)
            {
                // Any other failure is logged, and its text becomes the reported error.
                VPUtils.Log("Unzip failed - " + e.ToString(), VPUtils.LogType.INFO);
                error = e.ToString();
            }
        }
    }
}
