using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class RewardsTests : IDisposable
{
	const int DAY = 24 * 60 * 60;
	const string TimeUrl = "http://www.timeapi.org/utc/now";
	static readonly DateTime Epoch = new DateTime(1970, 1, 1);

	public void Dispose()
	{
		Support.SetEnv("UNITY_URL_MAP", null);
	}

	static long TodayRewardTime()
	{
		return (long)DateTime.Today.AddHours(2.0).Subtract(Epoch).TotalSeconds;
	}

	// Boots with the time server answering serverTime (null: unreachable, the clock is used) and the savegame given.
	static void BootAt(string serverTime, long savedLogin, int dayCount, int points)
	{
		string folder = Support.NewDataFolder();
		string file = Path.Combine(folder, "now.txt");
		if (serverTime != null)
			File.WriteAllText(file, serverTime);
		Support.SetEnv("UNITY_URL_MAP", TimeUrl + "=" + new Uri(file).AbsoluteUri);
		Support.setTimeString(savedLogin.ToString(), (int)DailyReward.Login);
		Support.setTimeString("0", (int)DailyReward.Loyalty);
		Support.setTimeString("0", (int)DailyReward.Screenshot);
		Support.setDayCount(dayCount);
		Support.setLoyaltyPoints(points);
		Support.Boot(folder);
		while (NotificationManager.IsShowingNotification())
			NotificationManager.THIS.NotificationComplete();
	}

	// Daily login: a day after the saved time gives the day's points and moves the day count (wrapping after day 7);
	// the first login adds FirstRewardLogin; within a day nothing is given. Time from the time server, else the clock.
	[Theory]
	[InlineData("first login", 0L, 0, 0, "Day 1: collect 10 CREDS", 160, 1)]
	[InlineData("next day", -DAY - 1L, 3, 200, "Day 4: collect 25 CREDS", 225, 4)]
	[InlineData("day 7 wraps", -DAY - 1L, 6, 0, "Day 7: collect 50 CREDS", 50, 0)]
	[InlineData("same day", -DAY, 3, 200, "Come back tomorrow for your next reward.", 200, 3)]
	[InlineData("clock", -DAY - 60L, 2, 200, "Day 3: collect 20 CREDS", 220, 3)]
	public void DailyLoginByDay(string rule, long savedOffset, int dayCount, int points, string text, int pointsAfter, int dayCountAfter)
	{
		bool server = rule != "clock";
		long now = server ? (long)new DateTime(2030, 1, 10, 12, 0, 0).Subtract(Epoch).TotalSeconds : VPUtils.UnixTimeStampUTC();
		BootAt(server ? "2030-01-10 12:00:00" : null, rule == "first login" ? 0L : now + savedOffset, dayCount, points);

		bool given = pointsAfter != points;
		Assert.Equal(text, App.Find<Text>("DayInfoText").text);
		Assert.Equal(pointsAfter, MainScript.THIS.GetLPs());
		Assert.Equal(dayCountAfter, MainScript.THIS.GetDayCount());
		Assert.Equal(given, App.Find("LoyaltyBarPanel").activeSelf);
		if (given)
			Assert.Equal(TodayRewardTime(), MainScript.THIS.GetSavedTime(DailyReward.Login));
		Support.NoExceptions();
	}

	// After the daily login the loyalty bar fills over fillTime, then gives DailyLoginRewardValue once with a notification;
	// the screenshot reward is given once a day.
	[Fact]
	public void LoyaltyBarFillsThenRewardsAndScreenshotRewardOncePerDay()
	{
		BootAt(null, VPUtils.UnixTimeStampUTC() - DAY - 60, 0, 500);
		RewardsScript rewards = RewardsScript.THIS;
		App.Command("click DailyLoginPanel");
		int points = MainScript.THIS.GetLPs();
		Image bar = App.Find<Image>("LoyaltyBar");

		rewards.fillTime = 100f;
		Support.Frames(1);
		Assert.InRange(bar.fillAmount, 0.001f, 0.01f);
		Assert.True(App.Find("LoyaltyBarPanel").activeSelf);
		Assert.Equal(points, MainScript.THIS.GetLPs());

		rewards.fillTime = 0.001f;
		Support.Frames(2);
		Assert.False(App.Find("LoyaltyBarPanel").activeSelf);
		Assert.Equal(0f, bar.fillAmount);
		Assert.Equal(points + rewards.DailyLoginRewardValue, MainScript.THIS.GetLPs());
		Assert.Equal(TodayRewardTime(), MainScript.THIS.GetSavedTime(DailyReward.Loyalty));
		Assert.Equal("Daily reward: 10 CREDS", App.Find<Text>("NotificationText").text);

		points = MainScript.THIS.GetLPs();
		UICallbacks.THIS.AddReward(rewards.DailyScreenshotRewardValue, DailyReward.Screenshot);
		UICallbacks.THIS.AddReward(rewards.DailyScreenshotRewardValue, DailyReward.Screenshot);
		Assert.Equal(points + rewards.DailyScreenshotRewardValue, MainScript.THIS.GetLPs());
		Support.NoExceptions();
	}

	// Notifications show one at a time in the order queued; the next shows when the popup's animation completes.
	[Fact]
	public void NotificationsShowInQueueOrder()
	{
		BootAt("2030-01-10 12:00:00", 0, 0, 0);
		NotificationManager notifications = NotificationManager.THIS;
		Text text = App.Find<Text>("NotificationText");
		GenericAnimController popup = App.Find<GenericAnimController>("NotificationPopup");
		popup.FadeTime = 0.01f;
		popup.NotificationShowTime = 0f;

		notifications.EnqueueNotification(NotificationManager.NotificationType.Download, "one");
		notifications.EnqueueNotification(NotificationManager.NotificationType.Daily, "two");
		notifications.EnqueueNotification(NotificationManager.NotificationType.Share, "three");
		Assert.Equal("one", text.text);
		Assert.True(popup.gameObject.activeSelf);

		Support.Frames(1);
		Assert.Equal("two", text.text);
		Assert.Equal(NotificationManager.NotificationType.Daily, NotificationManager.GetCurrentNotification().type);
		notifications.NotificationComplete();
		Assert.Equal("three", text.text);
		notifications.NotificationComplete();
		Assert.False(NotificationManager.IsShowingNotification());
		Assert.Null(NotificationManager.GetCurrentNotification());
		Support.NoExceptions();
	}
}
