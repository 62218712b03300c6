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
	[InlineData("avatar05", -30f, 0f, "Unlock for 70 CREDS\n", "-30 CREDS")]
	[InlineData("avatar05", -300f, 0f, "Free\n", "-300 CREDS")]
	[InlineData("avatar05", 25f, 0f, "Unlock for 75 CREDS\n", "-25 % CREDS")]
	[InlineData("avatar05", 100f, 0f, "Free\n", "Free")]
	[InlineData("avatar05", 0f, 40f, "Unlock for 100 CREDS\n", "-40 %")]
	[InlineData("avatar06", -30f, 0f, "Unlock for 100 CREDS\n", null)]
	public void PromoDiscountsLoyaltyPriceAndBadgesItem(string promoProduct, float loyaltyDiscount, float moneyDiscount, string unlockText, string badge)
	{
		string folder = Support.NewDataFolder();
		string promo = Path.Combine(folder, "promo.txt");
		File.WriteAllText(promo, "{\"productId\":\"" + promoProduct + "\",\"loyaltyDiscount\":" + loyaltyDiscount.ToString(CultureInfo.InvariantCulture)
			+ ",\"moneyDiscount\":" + moneyDiscount.ToString(CultureInfo.InvariantCulture)
			+ ",\"startDate\":\"2000-01-01\",\"endDate\":\"2099-12-31\"}\r\n\r\n");
		Support.SetEnv("UNITY_URL_MAP", "https://promo.example/fb/js/promo.php=" + new Uri(promo).AbsoluteUri);
		ShopTests.BootWithCatalogue(folder, ShopTests.Item("avatar05_and", 100));
		ShopTests.OpenShop();

		InAppPurchasesManager.THIS.ShowPreview("avatar05_and");
		Assert.Equal(unlockText, App.Find<Text>("UnlockButtonText").text);
		GameObject promoState = App.Find("FacerigAvatarList/avatar05/PromoState");
		Assert.Equal(badge != null, promoState.activeSelf);
		if (badge != null)
		{
			Assert.Equal(badge, App.Find<Text>("FacerigAvatarList/avatar05/PromoState/PromoText").text);
			Assert.False(App.Find("FacerigAvatarList/avatar05/StateImage").activeSelf);
		}
		Support.NoExceptions();
	}
}
