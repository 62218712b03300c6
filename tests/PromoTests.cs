/*
 * Writes a one-line promo JSON into a fresh folder and maps the promo URL to it through
 * UNITY_URL_MAP. It then boots the shop with a single item priced at 100 loyalty credits and
 * checks the unlock button text and the item's promo badge. Dispose clears both environment
 * variables, so later tests see neither the map nor the catalogue file.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PromoTests : IDisposable
{
	public void Dispose()
	{
		Support.SetEnv("UNITY_URL_MAP", null);
		Support.SetEnv("FACERIG_DLC_FILE", null);
	}

	// The promo server's answer (PromoURL mapped to a local file) discounts the shop's loyalty price and badges the item.
	[Theory]
	[InlineData(-300f, 0f, "Free\n", "-300 CREDS")]
	[InlineData(25f, 0f, "Unlock for 75 CREDS\n", "-25 % CREDS")]
	[InlineData(100f, 0f, "Free\n", "Free")]
	[InlineData(0f, 40f, "Unlock for 100 CREDS\n", "-40 %")]
	public void PromoDiscountsLoyaltyPriceAndBadgesItem(float loyaltyDiscount, float moneyDiscount, string unlockText, string badge)
	{
		string folder = Support.NewDataFolder();
		string promo = Path.Combine(folder, "promo.txt");
		// Invariant culture keeps the numbers in JSON form. For example, a loyalty discount of 25
		// on 100 gives "Unlock for 75 CREDS", while -300 or 100 give "Free".
		File.WriteAllText(promo, "{\"productId\":\"avatar05\",\"loyaltyDiscount\":" + loyaltyDiscount.ToString(CultureInfo.InvariantCulture)
			+ ",\"moneyDiscount\":" + moneyDiscount.ToString(CultureInfo.InvariantCulture)
			+ ",\"startDate\":\"2000-01-01\",\"endDate\":\"2099-12-31\"}\r\n\r\n");
		Support.SetEnv("UNITY_URL_MAP", "https://promo.example/fb/js/promo.php=" + new Uri(promo).AbsoluteUri);
		// The catalogue id carries the "_and" suffix, but the promo productId and the list child
		// are plain "avatar05".
		ShopTests.BootWithCatalogue(folder, ShopTests.Item("avatar05_and", 100));
		ShopTests.OpenShop();

		InAppPurchasesManager.THIS.ShowPreview("avatar05_and");
		Assert.Equal(unlockText, App.Find<Text>("UnlockButtonText").text);
		Assert.True(App.Find("FacerigAvatarList/avatar05/PromoState").activeSelf);
		Assert.Equal(badge, App.Find<Text>("FacerigAvatarList/avatar05/PromoState/PromoText").text);
		Assert.False(App.Find("FacerigAvatarList/avatar05/StateImage").activeSelf);
		Support.NoExceptions();
	}
}
