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
		// The login is saved as 2:00 local time today, expressed as Unix seconds in UTC.
		return (long)DateTime.Today.AddHours(2.0).ToUniversalTime().Subtract(Epoch).TotalSeconds;
	}

	// Boots with the time server answering serverTime (null: unreachable, the clock is used) and the savegame given.
	static void BootAt(string serverTime, long savedLogin, int dayCount, int points)
	{
		string folder = Support.NewDataFolder();
		string file = Path.Combine(folder, "now.txt");
		if (serverTime != null)
			File.WriteAllText(file, serverTime);
		Support.SetEnv("UNITY_URL_MAP", TimeUrl + "=" + new Uri(file).AbsoluteUri);
		// Only the login time varies. The loyalty and screenshot times are reset to 0.
		Support.setTimeString(savedLogin.ToString(), (int)DailyReward.Login);
		Support.setTimeString("0", (int)DailyReward.Loyalty);
		Support.setTimeString("0", (int)DailyReward.Screenshot);
		Support.setDayCount(dayCount);
		Support.setLoyaltyPoints(points);
		Support.Boot(folder);
		// The start's notifications are dismissed so the daily-login panel can be read.
		while (NotificationManager.IsShowingNotification())
			NotificationManager.THIS.NotificationComplete();
	}

	// Daily login a day after the saved time: the day's points, the day count moves (wrapping after day 7);
	// time from the time server, else the clock.
	[Theory]
	[InlineData("day 7 wraps", -DAY - 1L, 6, 0, "Day 7: collect 50 CREDS", 50, 0)]
	[InlineData("clock", -DAY - 60L, 2, 200, "Day 3: collect 20 CREDS", 220, 3)]
	public void DailyLoginByDay(string rule, long savedOffset, int dayCount, int points, string text, int pointsAfter, int dayCountAfter)
	{
		bool server = rule != "clock";
		// With the server, now is a fixed server time. Without it, it is the machine's clock.
		long now = server ? (long)new DateTime(2030, 1, 10, 12, 0, 0).Subtract(Epoch).TotalSeconds : VPUtils.UnixTimeStampUTC();
		BootAt(server ? "2030-01-10 12:00:00" : null, now + savedOffset, dayCount, points);

		Assert.Equal(text, App.Find<Text>("DayInfoText").text);
		Assert.Equal(pointsAfter, MainScript.THIS.GetLPs());
		Assert.Equal(dayCountAfter, MainScript.THIS.GetDayCount());
		Assert.True(App.Find("LoyaltyBarPanel").activeSelf);
		Assert.Equal(TodayRewardTime(), MainScript.THIS.GetSavedTime(DailyReward.Login));
		Support.NoExceptions();
	}
}
