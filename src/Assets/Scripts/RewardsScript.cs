/*
 * Drives the daily login screen: it gets the current time from a web time service or the local
 * clock, then grants login, first-time and loyalty points through MainScript's save data. Start
 * shows the login panel and starts CheckAvailableRewards, which waits for the save game, the
 * request, a timeout or a user tap. HideDailyLogin closes the panel and starts the loyalty bar,
 * which Update fills over fillTime seconds before granting a further reward. elapsedTime is
 * shared: it first times the wait, then, after being reset, the bar fill. Each reward check
 * compares the fetched time with a saved timestamp per reward type.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class RewardsScript : MonoBehaviour {

    #region Singleton
    public static RewardsScript THIS;
    #endregion
      
    #region Publics
    public GameObject loyaltyBarPanel;
    public GameObject loyaltyBar;
    public GameObject dailyLoginPanel;
    public GameObject WaitingSavegamePanel;
    [Space]
    public Sprite unlockedSprite;
    public Sprite lockedSprite;
    [Space]
    public GameObject day;
    public GameObject dayInfo;
    public GameObject locks;
    [Space]
    public int DailyLoginRewardValue = 10;
    public int DailyScreenshotRewardValue = 10;
    public int DailyShareApp = 20;
    public float fillTime = 300.0f;
    public float SaveGameTimeout = 12.0f;
    [Space]
    public int[] RewardsForDays = new int[7];
    public int FirstRewardLogin = 150;
    #endregion

    #region Private Components
    Image loyaltyBarImage;
    Image dayImage;
    Image lockImage;
    Text dayInfoText;
    #endregion

    #region Private Variables
    /// <summary>
    /// Set by HideDailyLogin; ends the coroutine's wait early.
    /// </summary>
    public bool userTapped = false;
    bool isFilling = false;

    bool isLoyaltyRewardAvailable = false;
    int loginPoints;

    float elapsedTime = 0.0f;

    /// <summary>
    /// 86400 seconds.
    /// </summary>
    const int DAY = 24 * 60 * 60; //Day in seconds

    /// <summary>
    /// Unix seconds; -1 until the coroutine sets it.
    /// </summary>
    int currentTime;
    #endregion

    void Awake () {
        THIS = this;
        loyaltyBarImage = loyaltyBar.GetComponent<Image>();
        dayImage = day.GetComponent<Image>();
        dayInfoText = dayInfo.GetComponent<Text>();
        lockImage = locks.GetComponent<Image>();
    }

	void Start () {
        MainScript.THIS.ToggleAds(false);
        dailyLoginPanel.SetActive(true);
        MainScript.THIS.EnableAvatarDraw(false, false);
        InputEventHandler.THIS.EnterState(InputEventHandler.State.LoginScreen);
        MainScript.THIS.StartIntroAnimation();

        currentTime = -1;
        StartCoroutine(CheckAvailableRewards());
    }
    
    IEnumerator CheckAvailableRewards()
    {

        WWW www = new WWW("http://www.timeapi.org/utc/now");
        // elapsedTime grows in Update, so after SaveGameTimeout seconds the wait ends even if the
        // save game or request never completes.
        yield return new WaitUntil(() => (MainScript.THIS.IsSavegameSetup() == 1 && www.isDone) || elapsedTime > SaveGameTimeout || userTapped);

        if (www.isDone && string.IsNullOrEmpty(www.error))
        {
            try
            {
                // parse date
                System.DateTime time = System.DateTime.Parse(www.text, System.Globalization.CultureInfo.InvariantCulture);

                // start of unix time
                System.DateTime unixEpoch = new System.DateTime(1970, 1, 1);

                // get delta time
                currentTime = (int)time.Subtract(unixEpoch).TotalSeconds;

            }
            catch( System.Exception e)
            {
                Debug.Log( e.ToString());
                // Any parse failure falls back to the local clock in the same Unix-seconds form.
                currentTime = VPUtils.UnixTimeStampUTC();
            }
        }
        else
        {
            currentTime = VPUtils.UnixTimeStampUTC();
        }
        www.Dispose();


        if (MainScript.THIS.IsSavegameSetup() == 1)
        {
            WaitingSavegamePanel.SetActive(false);

            // Gives first-time points before the login check so they arrive even when no daily
            // reward is due.
            GivePointsFirstTime();

            if (DailyRewardAvailable(DailyReward.Login))
            {
                int dayCount = MainScript.THIS.GetDayCount();

                dayImage.color = VPUtils.GetColor(dayImage.color, 1.0f);
                dayInfoText.color = VPUtils.GetColor(dayInfoText.color, 1.0f);
                lockImage.sprite = unlockedSprite;

                // Clamped to 0..6 so it always indexes RewardsForDays' seven entries; the shown
                // day is one-based.
                dayCount = System.Math.Min(System.Math.Max(dayCount, 0), 6);
                loginPoints = RewardsForDays[dayCount];

                day.transform.parent.gameObject.SetActive(true);
                dayInfoText.text = LocalizationManager.THIS.GetLocalizedString("txt_rewardAvailable", dayCount + 1, loginPoints);
                // The streak wraps after the seventh day: index 6 stores 0.
                MainScript.THIS.SetDayCount((dayCount + 1) % 7);

                // Claims now, so the later DailyRewardAvailable check in HideDailyLogin fails and
                // nothing is granted twice.
                GetDailyReward(loginPoints, DailyReward.Login);
                loyaltyBarPanel.SetActive(true);
                isLoyaltyRewardAvailable = true;
            }
            else
            {
                day.transform.parent.gameObject.SetActive(true);
                dayInfoText.text = LocalizationManager.THIS.GetLocalizedString("txt_rewardUnavailable");
                lockImage.sprite = lockedSprite;
            }
        }
        else
        {

            // Show error and hide loyalty reward
            Text info = VPUtils.FindInChildren(WaitingSavegamePanel.transform, "DayInfo").gameObject.GetComponent<Text>();
            info.text = LocalizationManager.THIS.GetLocalizedString("txt_servicesProviderErrorRewards",
                LocalizationManager.THIS.GetLocalizedString(InAppPurchasesManager.ProviderTextID));

            loyaltyBarPanel.SetActive(false);
        }

    }
    void Update()
    {
        elapsedTime += Time.deltaTime;

        if (isFilling)
        {
            FillLoyaltyBar();
        }
    }
    #region Private Methods

    /// <summary>
    /// Fill is elapsedTime / fillTime: with 300 s, 150 s gives 0.5.
    /// </summary>
    void FillLoyaltyBar()
    {
        loyaltyBarImage.fillAmount = 1.0f / fillTime * elapsedTime;

        // On completion the bar hides, resets its timer and grants the loyalty reward with a
        // notification.
        if (loyaltyBarImage.fillAmount >= 1.0f)
        {
            loyaltyBarPanel.SetActive(false);
            isFilling = false;
            elapsedTime = 0.0f;
            loyaltyBarImage.fillAmount = 0;
            GetDailyReward(DailyLoginRewardValue, DailyReward.Loyalty);
            NotificationManager.THIS.EnqueueNotification(NotificationManager.NotificationType.Daily,
                LocalizationManager.THIS.GetLocalizedString("txt_dailyNotification", DailyLoginRewardValue));
        }
    }
    #endregion

    #region Public Methods


    /// <summary>
    /// Stores 02:00 today local time, converted to UTC, rather than the claim time, so the next
    /// reward opens 24 hours after that: a claim at 15:00 becomes claimable again just after 02:00
    /// next day.
    /// </summary>
    public void GetDailyReward(int LP, DailyReward rewardType)
    {
        if (MainScript.THIS.IsSavegameSetup() != 1)
        {
            return;
        }

        System.TimeSpan diff;
        System.DateTime tomBegin = System.DateTime.Today.AddHours(2.0f).ToUniversalTime();
        System.DateTime unixEpoch = new System.DateTime(1970, 1, 1);
        diff = tomBegin.Subtract(unixEpoch);

        int unixTime = (int)diff.TotalSeconds;

        MainScript.THIS.SetSavedTime(unixTime, rewardType);

        MainScript.THIS.AddLPs(LP);
    }

    /// <summary>
    /// Due only when currentTime is more than a day past the saved time; while currentTime is -1 it
    /// is not due for any saved time of -86401 or later.
    /// </summary>
    public bool DailyRewardAvailable(DailyReward rewardType)
    {
        if (MainScript.THIS.IsSavegameSetup() != 1)
        {
            return false;
        }

        long savedTime = MainScript.THIS.GetSavedTime(rewardType);

        if (currentTime > savedTime + DAY)
        {
            return true;
        }

        return false;
    }

    public void HideDailyLogin()
    {
        dailyLoginPanel.SetActive(false);

        MainScript.THIS.ToggleAds(true);
        // Releases the coroutine's wait when it is still running.
        userTapped = true;

        GivePointsFirstTime();

        // Grants here only if the coroutine has not already claimed today's reward.
        if (DailyRewardAvailable(DailyReward.Login))
        {
            GetDailyReward(loginPoints, DailyReward.Login);
        }

        // Resetting elapsedTime restarts it as the bar timer.
        if (isLoyaltyRewardAvailable)
        {
            isFilling = true;
            elapsedTime = 0.0f;
        }

        MainScript.THIS.EnableAvatarDraw(true, false);
        BaseAvatarManager.THIS.GenerateMenuLists(BaseAvatarManager.eLoadingType.AVATAR, false);
        InputEventHandler.THIS.ExitState(InputEventHandler.State.LoginScreen);

        if(InputFilter.THIS != null)
        {
            InputFilter.THIS.CalibrateAutoOnFaceTracked();
        }
    }

    /// <summary>
    /// Grants FirstRewardLogin once the save game is ready, provided no login time has been saved
    /// and the balance is below that amount; the balance check keeps a second call from granting
    /// again.
    /// </summary>
    public void GivePointsFirstTime()
    {
        if (MainScript.THIS.IsSavegameSetup() == 1)
        {
            long savedTime = MainScript.THIS.GetSavedTime(DailyReward.Login);

            if (savedTime <= 0 &&
               MainScript.THIS.GetLPs() < FirstRewardLogin)
            {
                MainScript.THIS.AddLPs(FirstRewardLogin);
            }
        }

    }

    #endregion
}
