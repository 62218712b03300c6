/*
 * Polls MainScript for pending notification strings, turns each into a typed message, and shows
 * them one at a time through MainScript.PushNotification, holding later ones in a first-in,
 * first-out queue. The showing flag, current message and queue are static, so every instance
 * shares them, while THIS is set in Start for other scripts to reach. A caller must call
 * NotificationComplete when a shown notification ends: that clears the current one and pushes the
 * next queued message, so without it everything after the first stays queued.
 */
using UnityEngine;
using System.Collections.Generic;

public class NotificationManager : MonoBehaviour {

    /// <summary>
    /// Set in Start, so it is null until this component's Start has run.
    /// </summary>
    public static NotificationManager THIS = null;

    /// <summary>
    /// showingNotification is true exactly while currentNotification holds the message most
    /// recently passed to PushNotification.
    /// </summary>
    private static bool showingNotification = false;
    private static NotificationMessage currentNotification = null;
    private static List<NotificationMessage> notificationQueue = new List<NotificationMessage>();

    /// <summary>
    /// Values start at 1 and are used as one-based positions into notificationSprites, so Download
    /// uses element 0 and Calibration element 4.
    /// </summary>
    public enum NotificationType {
        Download = 1,
        Daily = 2,
        Share = 3,
        Media = 4,
        Calibration = 5
    }

    /// <summary>
    /// Needs an entry for each NotificationType value in use, in enum order.
    /// </summary>
    public Sprite[] notificationSprites;

	void Start () {
        THIS = this;
	}
	
    /// <summary>
    /// Seconds accumulated since the last poll; polling runs once this passes
    /// DownloadUpdateInterval and then resets to zero.
    /// </summary>
    float DownloadUpdateTimer = 0;
    public float DownloadUpdateInterval = 0.2f;
	// Update is called once per frame
	void Update () {
        if (true)
        {
            DownloadUpdateTimer += Time.deltaTime;
            if (DownloadUpdateTimer > DownloadUpdateInterval)
            {
                DownloadUpdateTimer = 0.0f;

                int notificationIndex = 0;
                // Drains every ready notification in one poll, since IsNotificationReady returns a
                // non-negative index while one is waiting.
                while ((notificationIndex = MainScript.THIS.IsNotificationReady()) >= 0)
                {
                    VPUtils.Log("Index for notification polling is " + notificationIndex, VPUtils.LogType.INFO);


                    string notificationString = MainScript.THIS.GetNotificationString(notificationIndex);
                    // Expected form is type and message joined by "$#$", so "3$#$hello" gives type
                    // 3 (Share) and message "hello"; strings that split into any other number of
                    // parts are dropped.
                    string[] args = notificationString.Split(new string[] { "$#$" }, System.StringSplitOptions.None);

                    if (args.Length == 2)
                    {
                        string inType = args[0];
                        string inMsg = args[1];

                        int parsed = -1;
                        try
                        {
                            // A non-numeric type logs the error and leaves parsed at -1, so the
                            // entry is skipped below.
                            parsed = int.Parse(inType);
                        }
                        catch (System.FormatException e)
                        {
                            VPUtils.Log(e.Message, VPUtils.LogType.INFO);
                        }

                        // Zero and negative types are dropped; positive values outside 1 to 5 fall
                        // to the default case and become Download.
                        if (parsed > 0)
                        {
                            NotificationManager.NotificationType newType;
                            switch (parsed)
                            {
                                case (int)NotificationManager.NotificationType.Download:
                                    {
                                        newType = NotificationManager.NotificationType.Download;
                                        break;
                                    }
                                case (int)NotificationManager.NotificationType.Daily:
                                    {
                                        newType = NotificationManager.NotificationType.Daily;
                                        break;
                                    }
                                case (int)NotificationManager.NotificationType.Share:
                                    {
                                        newType = NotificationManager.NotificationType.Share;
                                        break;
                                    }
                                case (int)NotificationManager.NotificationType.Media:
                                    {
                                        newType = NotificationManager.NotificationType.Media;
                                        break;
                                    }
                                case (int)NotificationManager.NotificationType.Calibration:
                                    {
                                        newType = NotificationManager.NotificationType.Calibration;
                                        break;
                                    }
                                default:
                                    {
                                        newType = NotificationManager.NotificationType.Download;
                                        break;
                                    }
                            }

                            EnqueueNotification(newType, inMsg);
                        }
                    }
                }
            }
        }
	}

    public void EnqueueNotification(NotificationMessage msg)
    {
        if (msg != null)
        {
            VPUtils.Log("Enqueued " + msg.message, VPUtils.LogType.INFO);

            // While one is on screen, new messages wait at the end of the queue; otherwise they
            // show immediately.
            if (showingNotification)
            {
                notificationQueue.Add(msg);
            }
            else
            {
                currentNotification = msg;
                showingNotification = true;

                // Converts the one-based enum value to a sprite index, so Media (4) selects
                // notificationSprites[3].
                int realIndex = ((int)currentNotification.type) - 1;
                VPUtils.Log("Getting the " + realIndex + " sprite", VPUtils.LogType.INFO);
                MainScript.THIS.PushNotification(notificationSprites[realIndex], msg.message);
            }
        }
    }

    public void EnqueueNotification(NotificationType type, string desc)
    {
        EnqueueNotification(new NotificationMessage(type, desc));
    }

    /// <summary>
    /// Shows the oldest queued message, if any, the same way EnqueueNotification does; with an
    /// empty queue it only clears the current state.
    /// </summary>
    public void NotificationComplete()
    {
        currentNotification = null;
        showingNotification = false;

        if (notificationQueue.Count > 0)
        {
            currentNotification = notificationQueue[0];
            showingNotification = true;

            notificationQueue.RemoveAt(0);

            int realIndex = ((int)currentNotification.type) - 1;
            VPUtils.Log("Getting the " + realIndex + "  sprite", VPUtils.LogType.INFO);
            MainScript.THIS.PushNotification(notificationSprites[realIndex], currentNotification.message);
        }
    }

    public void AddNotificationFromNative(string param)
    {
        // Splits on whitespace: one word is a localization key, and two words are a key plus a
        // second key whose localized text is passed as its argument; any other count leaves the
        // message null.
        string[] args = param.Split();

        if (args.Length == 0)
            return;

        string notificationString = null;

        if (args.Length == 1)
        {
            notificationString = LocalizationManager.THIS.GetLocalizedString(args[0]);
        }
        else if (args.Length == 2)
        {
            notificationString = LocalizationManager.THIS.GetLocalizedString(args[0], LocalizationManager.THIS.GetLocalizedString(args[1]));
        }

        // Notifications from this path always use the Download sprite.
        EnqueueNotification(new NotificationMessage(NotificationType.Download, notificationString));
    }

    public static NotificationMessage GetCurrentNotification(){
        return currentNotification;
    }

    public static bool IsShowingNotification(){
        return showingNotification;
    }

    /// <summary>
    /// Pairs a type, which chooses the sprite, with the text shown.
    /// </summary>
    public class NotificationMessage {
        public NotificationType type;
        public string message;

        public NotificationMessage()
        {
        }

        public NotificationMessage(NotificationType type, string msg)
        {
            this.type = type;
            this.message = msg;
        }
    }
}
