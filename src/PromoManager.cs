/*
 * Fetches a list of promotions from a web endpoint when the component starts, keys them by item
 * name, and uses them to mark store entries, compute discounted loyalty prices and schedule local
 * notifications on Android. Start publishes the instance through THIS and launches
 * GetPromoListCoroutine, which posts the request with retries, then runs ParsePromoList,
 * SetMenuListPromos, the shop rebuild flag and InitGeneralNotifications in that order. The
 * Promotions dictionary is the shared state: ParsePromoList refills it and the lookup and badge
 * methods read it. Until a request succeeds, readers see an empty dictionary and report no
 * promotions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class PromoManager:MonoBehaviour
{
    /// <summary>
    /// One promotion as parsed from a JSON line; field names must match the JSON keys for
    /// JsonUtility to fill them. A negative discount is an absolute amount off, a non-negative one
    /// a percentage, and a moneyDiscount within 0.001 of zero makes the loyalty discount the one
    /// that applies.
    /// </summary>
    public class PromoDetails
    {
        /// <summary>
        /// After parsing, replaced by the name InAppPurchasesManager.GetDLCItemName returns for it,
        /// which is also the dictionary key.
        /// </summary>
        public string productId;
        public float loyaltyDiscount;
        public float moneyDiscount;
        /// <summary>
        /// Start and end are parsed with the invariant culture in InitPushNotifications, so they
        /// must be in a form DateTime.Parse accepts there.
        /// </summary>
        public string startDate;
        public string endDate;
    }

    /// <summary>
    /// Keyed by the mapped product id, so lookups must apply the same GetDLCItemName mapping, as
    /// SetMenuItemPromo and SetMenuListPromos do.
    /// </summary>
    public Dictionary<string, PromoDetails> Promotions = new Dictionary<string, PromoDetails>();

    string PromoURL = "https://promo.example/fb/js/promo.php";

    string username = "PROMO_USERNAME", password = "PROMO_PASSWORD";

    /// <summary>
    /// Extra attempts after the first: 3 allows up to 4 requests, each failed one followed by a
    /// RetryTimeout wait in seconds.
    /// </summary>
    public int NumberOfRetries = 3;
    public float RetryTimeout = 30;
    /// <summary>
    /// Number of generic notifications scheduled, and in InitPushNotifications the divisor used to
    /// spread reminders over a long promotion.
    /// </summary>
    public int NotificationRepeatNumber = 6;
    /// <summary>
    /// Milliseconds between notifications, so 1209600000 is 14 days; also the threshold that
    /// decides how promo reminders are spaced.
    /// </summary>
    public long NotificationMinRepeatInterval = 1209600000;

    /// <summary>
    /// Set in Start, so it is null until Start has run.
    /// </summary>
    public static PromoManager THIS = null;
    void Start()
    {
        THIS = this;
        StartCoroutine(GetPromoListCoroutine());
    }

    IEnumerator GetPromoListCoroutine()
    {
        // Create a WWWForm object. We automatically get its contenttype url-form-encoded. Also, we can automatically make real post requests by appending data.
        WWWForm form = new WWWForm();
        // Offset of local time from UTC right now, sent as fractional hours in the current
        // culture's number format, for example 5.5 for five and a half hours.
        System.TimeSpan tzOffset = System.TimeZone.CurrentTimeZone.GetUtcOffset(System.DateTime.Now);
        form.AddField("username", username);
        form.AddField("password", password);
        form.AddField("utcOffset", tzOffset.TotalHours.ToString());
        form.AddField("QueryPromoJson", "true");

        WWW api = null;
        // Runs at most NumberOfRetries + 1 times; success breaks out at once, otherwise it waits
        // RetryTimeout seconds, also after the final failure.
        for (int i = 0; i < this.NumberOfRetries + 1; i++)
        {
            // Each attempt builds a new request from the same form; yielding it suspends the
            // coroutine until the download completes.
            api = new WWW(this.PromoURL, form);
            yield return api;

            if (string.IsNullOrEmpty(api.error))
            {
                break;
            }

            yield return new WaitForSeconds(this.RetryTimeout);
        }
        // Only the last attempt's result counts; if it failed, nothing is parsed and Promotions
        // keeps its previous contents.
        if (!string.IsNullOrEmpty(api.error))
        {
            yield break;
        }
        // SetMenuListPromos reads Promotions, so parsing has to come first.
        ParsePromoList(api.text);
        // Marks only avatar entries whose names start with unavailable_, since ignoreAvailability
        // is false.
        SetMenuListPromos(BaseAvatarManager.eLoadingType.AVATAR, false);
        InAppPurchasesManager.THIS.RebuildShop = true;
        InitGeneralNotifications(Promotions);
    }

    void ParsePromoList(string list)
    {
        // One JSON object per line. Splitting on both characters leaves an empty entry between
        // each \r\n pair; such entries either parse to null and are skipped or throw and are
        // logged.
        string[] promoLines = list.Split(new char[] { '\n', '\r' });
        // Cleared before filling, so a line that fails to parse drops that promo instead of
        // keeping an older copy.
        this.Promotions.Clear();
        foreach (string promoLine in promoLines)
        {
            try
            {
                PromoDetails promoDetails = JsonUtility.FromJson<PromoDetails>(promoLine);
                if (promoDetails == null)
                {
                    continue;
                }
                promoDetails.productId = InAppPurchasesManager.GetDLCItemName(promoDetails.productId);
                // Dictionary.Add throws on a repeated product id; the catch logs it and the first
                // entry with that id is kept.
                this.Promotions.Add(promoDetails.productId, promoDetails);
            }
            catch (Exception e)
            {
                Debug.Log("Error parsing promo JSON - " + promoLine + " - exception " + e);
            }
        }
    }

    /// <summary>
    /// Schedules NotificationRepeatNumber generic reminders at NotificationMinRepeatInterval steps
    /// counted from the first day of the current month, cycling through the localized messages in
    /// shuffled order.
    /// </summary>
    void InitGeneralNotifications(Dictionary<string, PromoDetails> promoList)
    {
        string title = LocalizationManager.THIS.GetLocalizedString("txt_genericPromoNotificationTitle");
        List<string> messages = new List<string>();

        int genericMessagesCount = 0;
        while (true)
        {
            string id = "txt_genericPromoNotification" + genericMessagesCount;
            // Collects txt_genericPromoNotification0, 1, 2 and so on until a lookup returns its
            // own id, which is how a missing key is detected here; a gap in the numbering ends the
            // list.
            string localizedValue = LocalizationManager.THIS.GetLocalizedString(id);
            if (!localizedValue.Equals(id))
            {
                messages.Add(localizedValue);
                genericMessagesCount++;
            }
            else
            {
                break;
            }
        }

        // With no messages, nothing is cancelled or scheduled.
        if (messages.Count == 0)
        {
            return;
        }

        // Randomize notifications

        System.Random rnd = new System.Random();
        // Shuffles by sorting on a random key drawn for each message.
        messages = messages.OrderBy(x => rnd.Next()).ToList();

        // Program notifications


        DateTime start = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);        
        long intervalMillis = this.NotificationMinRepeatInterval;
        
        // n is the index of the first step after now. Example: at noon on day 20, elapsed is 19.5
        // days; 19.5 / 14 truncates to 1, so n = 2 and the first reminder lands 28 days after the
        // first of the month.
        int n = ((int)(DateTime.Now.Subtract(start).TotalMilliseconds / intervalMillis)) + 1; 
        DateTime current = start.AddMilliseconds(n * intervalMillis);

        List<DateTime> schedule = new List<DateTime>();

        // Slots follow each other by exactly one interval; with the defaults, six reminders 14
        // days apart.
        for (int i = 0; i < this.NotificationRepeatNumber; i++)
        {
            schedule.Add(current);
            current = current.AddMilliseconds(intervalMillis);
        }

        AndroidJavaClass nativeNotificationManager = new AndroidJavaClass("com.obrevan.pushnotifications.PushNotificationManager");
        nativeNotificationManager.CallStatic("CancelLocalNotifications");

        for (int i = 0; i < schedule.Count; i++)
        {
            string scheduleTime = schedule[i].ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            // Messages repeat in order when there are fewer than slots: with 2 messages and 6
            // slots the indexes are 0, 1, 0, 1, 0, 1.
            int messageIndex = i % messages.Count;
            // Every generic reminder gets 0 as its first argument, and the message is passed
            // twice.
            nativeNotificationManager.CallStatic("AddLocalNotification", 0, title, messages[messageIndex], messages[messageIndex], scheduleTime);
        }
    }

    /// <summary>
    /// Builds one title, one message and one reminder schedule per entry in Promotions, then hands
    /// every scheduled time to the native notification class; the second loop pairs schedules with
    /// titles and messages by position.
    /// </summary>
    void InitPushNotifications(Dictionary<string, PromoDetails> promoList)
    {
        List<string> titles = new List<string>(promoList.Count);
        List<string> messages = new List<string>(promoList.Count);

        Dictionary<string, List<System.DateTime>> schedules = new Dictionary<string, List<System.DateTime>>(promoList.Count);

        foreach (KeyValuePair<string, PromoDetails> currentPromo in Promotions)
        {
            PromoDetails promoDetails = currentPromo.Value;
            string itemName = LocalizationManager.THIS.GetLocalizedString("txt_" + InAppPurchasesManager.GetAvatarName(promoDetails.productId) + "Name");
            // A moneyDiscount within 0.001 of zero selects the loyalty discount and the Creds
            // variant of the message key.
            bool usesLoyaltyPoints = Mathf.Abs(promoDetails.moneyDiscount) < 0.001f;
            float priceReduction = usesLoyaltyPoints ? promoDetails.loyaltyDiscount : promoDetails.moneyDiscount;
            // Negative reductions are shown as the raw amount, others as a floored percentage:
            // 37.8 becomes "37 %".
            string priceDropMessage = priceReduction < 0 ? priceReduction.ToString() : Mathf.FloorToInt(priceReduction) + " %";

            DateTime startDate = DateTime.Parse(promoDetails.startDate, System.Globalization.CultureInfo.InvariantCulture);
            DateTime endDate = DateTime.Parse(promoDetails.endDate, System.Globalization.CultureInfo.InvariantCulture);

            titles.Add(LocalizationManager.THIS.GetLocalizedString("txt_promoNotificationTitle", itemName));
            messages.Add(LocalizationManager.THIS.GetLocalizedString("txt_promoNotification" + (usesLoyaltyPoints ? "Creds" : string.Empty), itemName, priceDropMessage, endDate.Date.ToString("yyyy-MM-dd")));

            long promoDurationMillis = (long)endDate.Subtract(startDate).TotalMilliseconds;

            long intervalMillis = 0;
            // Long promos spread NotificationRepeatNumber reminders over their duration but never
            // closer than the minimum interval; short ones use a third of the duration. Example:
            // 60 days / 6 = 10 days, raised to 14; a 7-day promo gets 7/3 days, about 2.33.
            if (promoDurationMillis > this.NotificationMinRepeatInterval)
            {
                intervalMillis = promoDurationMillis / this.NotificationRepeatNumber;
                intervalMillis = intervalMillis > this.NotificationMinRepeatInterval ? intervalMillis : this.NotificationMinRepeatInterval;
            }
            else
            {
                intervalMillis = promoDurationMillis / 3;
            }

            // First slot after now, aligned to the start. If now is before the start, the negative
            // ratio truncates toward zero, so n = 1 and the first reminder is one interval after
            // the start.
            int n = ((int)(DateTime.Now.Subtract(startDate).TotalMilliseconds/intervalMillis)) + 1;
            DateTime current = startDate.AddMilliseconds(n * intervalMillis);

            List<DateTime> currentSchedule = new List<DateTime>();

            // Only slots strictly before endDate are kept; a promo that has already ended gets an
            // empty schedule.
            while (endDate.Subtract(current).TotalMilliseconds > 0)
            {
                currentSchedule.Add(current);
                current = current.AddMilliseconds(intervalMillis);
            }

            // Product ids come from the Promotions keys, so each promo gets its own entry.
            schedules[promoDetails.productId] = currentSchedule;
        }

        AndroidJavaClass nativeNotificationManager = new AndroidJavaClass("com.obrevan.pushnotifications.PushNotificationManager");
        nativeNotificationManager.CallStatic("CancelLocalNotifications");

        int index = 0;
        // index advances once per schedule, so it lines up with titles and messages only while
        // schedules.Values yields entries in the order they were added.
        foreach (List<DateTime> currentSchedule in schedules.Values)
        {
            foreach (DateTime scheduleDate in currentSchedule)
            {
                string scheduleTime = scheduleDate.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);                
                // All reminders of one promo share index as their first argument.
                nativeNotificationManager.CallStatic("AddLocalNotification", index, titles[index], messages[index], messages[index], scheduleTime);
            }
            index++;
        }
    }

    /// <summary>
    /// Returns null for a null or empty id, or when no promo exists for it.
    /// </summary>
    public PromoDetails GetItemPromo(string productId)
    {
        if (string.IsNullOrEmpty(productId))
        {
            return null;
        }
        PromoDetails promo = null;
        Promotions.TryGetValue(productId, out promo);
        return promo;
    }

    /// <summary>
    /// Loyalty price after any promo; items without a promo keep their base loyaltyPrice.
    /// </summary>
    public float GetItemLoyaltyPrice(InAppPurchasesManager.DLCItem item)
    {
        if (item == null || string.IsNullOrEmpty(item.productId))
        {
            return item.loyaltyPrice;
        }

        PromoDetails promo = null;
        if (!Promotions.TryGetValue(item.productId, out promo))
        {
            return item.loyaltyPrice;
        }

        // Negative discounts subtract a fixed amount, floored at 0: 100 with -30 gives 70, with
        // -150 gives 0. Otherwise it is a percentage: 100 with 25 gives 75.
        if (promo.loyaltyDiscount < 0)
        {
            return Mathf.Max(item.loyaltyPrice + promo.loyaltyDiscount, 0);
        }
        return item.loyaltyPrice * (1 - promo.loyaltyDiscount / 100f);
    }

    /// <summary>
    /// Applies promo badges to entries of the scroll list chosen by type. By default only entries
    /// named with the unavailable_ prefix are updated; passing true updates every entry.
    /// </summary>
    public void SetMenuListPromos(BaseAvatarManager.eLoadingType type, bool ignoreAvailability = false)
    {
        Transform content = null;

        switch (type)
        {
            case BaseAvatarManager.eLoadingType.AVATAR: content = BaseAvatarManager.THIS.AvatarsWindow.GetComponent<ScrollRect>().content; break;
            case BaseAvatarManager.eLoadingType.LIVE2D: content = BaseAvatarManager.THIS.Live2DWindow.GetComponent<ScrollRect>().content; break;
            case BaseAvatarManager.eLoadingType.FACEMASK: content = BaseAvatarManager.THIS.FacemasksWindow.GetComponent<ScrollRect>().content; break;
            case BaseAvatarManager.eLoadingType.BACKGROUND: content = BaseAvatarManager.THIS.BackgroundsWindow.GetComponent<ScrollRect>().content; break;
        }
        // Types without a case leave content null and nothing is changed.
        if (content == null)
        {
            return;
        }

        bool available;

        foreach (Transform current in content)
        {
            available = !current.name.StartsWith("unavailable_");
            if (!ignoreAvailability && available)
            {
                continue;
            }
            // The prefix is stripped before mapping so the id matches the Promotions keys.
            string productId = available ? InAppPurchasesManager.GetDLCItemName(current.name) : InAppPurchasesManager.GetDLCItemName(current.name.Replace("unavailable_", string.Empty));
            this.SetMenuItemPromo(current.gameObject, productId);
        }
    }

    /// <summary>
    /// Shows or hides an entry's promo badge; a null productId is derived from the object's name
    /// with the same mapping used for the keys.
    /// </summary>
    public void SetMenuItemPromo(GameObject item, string productId = null)
    {
        if (item == null)
        {
            return;
        }

        if (productId == null)
        {
            productId = InAppPurchasesManager.GetDLCItemName(item.name);
        }

        Transform statusTransform = VPUtils.FindInChildren(item.transform, "StateImage");
        Transform promoState = VPUtils.FindInChildren(item.transform, "PromoState");

        PromoDetails promo = null;
        // No promo: hide the badge and leave StateImage as it is.
        if (!Promotions.TryGetValue(productId, out promo))
        {
            if (promoState != null)
            {
                promoState.gameObject.SetActive(false);
            }
            return;
        }

        Transform messageContainer = VPUtils.FindInChildren(item.transform, "PromoText");

        // Without a PromoText child the method returns before touching StateImage or PromoState.
        if (messageContainer == null)
        {
            return;
        }

        if (statusTransform)
        {
            statusTransform.gameObject.SetActive(false);
        }
        if (promoState != null)
        {
            promoState.gameObject.SetActive(true);
        }

        Text message = messageContainer.GetComponent<Text>();
        // A moneyDiscount within 0.001 of zero means the loyalty discount is shown, with a CREDS
        // suffix.
        bool usesLoyaltyPoints = Mathf.Abs(promo.moneyDiscount) < 0.001f;
        float priceReduction = usesLoyaltyPoints ? promo.loyaltyDiscount : promo.moneyDiscount;

        if (priceReduction < 0)
        {
            // A negative value is a fixed amount, cast toward zero: -50.7 on loyalty points
            // becomes "-50 CREDS".
            message.text = ((int)priceReduction).ToString() + (usesLoyaltyPoints?" CREDS":string.Empty);
        }
        else if (priceReduction >= 99.9f)
        {
            // At 99.9 or above the item is labelled free instead of showing a percentage.
            message.text = LocalizationManager.THIS.GetLocalizedString("txt_freeAvatarPromoTitle");
        }
        else
        {
            // Floored percentage with a leading minus: 33.7 becomes "-33 %".
            message.text = "-" + Mathf.FloorToInt(priceReduction) + " %" + (usesLoyaltyPoints ? " CREDS" : string.Empty);
        }
    }

    /// <summary>
    /// Shows PackPromoState exactly when a promo exists for the pack and hides it otherwise; no
    /// text is set.
    /// </summary>
    public void SetPackPromo(GameObject item, string productId = null)
    {
        if (item == null)
        {
            return;
        }

        if (productId == null)
        {
            productId = InAppPurchasesManager.GetDLCItemName(item.name);
        }

        Transform promoState = VPUtils.FindInChildren(item.transform, "PackPromoState");

        PromoDetails promo = null;
        bool found = Promotions.TryGetValue(productId, out promo);

        if (promoState)
        {
            promoState.gameObject.SetActive(found);
        }    
    }
}
