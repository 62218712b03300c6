/*
 * Makes room for an ad banner by shifting some UI rects and squeezing others, polling MainScript
 * every UpdateInterval seconds. Update caches the banner and device heights, sets ShouldDisplayAds
 * and calls ToggleAds. ToggleAds applies or reverts the layout only when IsUIMoved differs from
 * the requested state, so offsets are never stacked.
 */
using UnityEngine;
using UnityEngine.UI;

public class AdsUI : MonoBehaviour
{
	public static AdsUI THIS;

	public RectTransform[] ObjectsToMove;
	public RectTransform[] ObjectsToScale;

	public float UpdateInterval = 0.5f;

	private float UpdateTimer;
	[HideInInspector] public bool ShouldDisplayAds;
	[HideInInspector] public bool IsUIMoved;

	public readonly int DeviceVirtualHeight = 2560;

	private int BannerHeight;
	private int DeviceHeight;

	[HideInInspector] public int PixelsToMove;
	[HideInInspector] public float PercentageToMove;

	// Use this for initialization
	void Start ()
	{
		THIS = this;
	}

	public void ToggleAds(bool value= true)
	{
		// Showing is refused until Update has seen a valid banner; hiding is always allowed.
		if (!ShouldDisplayAds && value)
			return;

		if (IsUIMoved == value)
			return;

		MainScript.THIS.ToggleAds(value);

		IsUIMoved			= value;

		if (value)
		{
			// Example: a 160-pixel banner on a 1280-pixel device gives 0.125, so moved rects shift
			// up 320 of the 2560 virtual pixels. Hiding skips this step and reuses the last values
			// to move them back down by the same amount.
			PercentageToMove	= BannerHeight * 1.0f / DeviceHeight;
			PixelsToMove 		= (int)(DeviceVirtualHeight * PercentageToMove) ;
		}

		Vector2 MoveOffset 		= new Vector2(0, PixelsToMove) * (value ? 1 : -1);
		foreach (RectTransform rect in ObjectsToMove)
		{
			if (rect != null)
				rect.anchoredPosition = rect.anchoredPosition + MoveOffset;
		}

		Vector2 ScaleOffset				= new Vector2(0, PercentageToMove) * (value ? 1 : 0);
		// Showing raises the bottom anchor of scaled rects by the banner fraction and lowers their
		// pivot by half of it. Hiding resets the anchors to the full parent and the pivot to the
		// centre.
		Vector2 ScalePivotOffset		= new Vector2(0.5f, 0.5f - ScaleOffset.y * (value ? 0.5f : 0));
		foreach (RectTransform rect in ObjectsToScale)
		{
			if (rect != null)
			{
				rect.anchorMin = ScaleOffset;
				rect.anchorMax = new Vector2(1, 1);
				rect.pivot = ScalePivotOffset;
			}
		}
	}

	public void ForceUIUpdate()
	{
		UpdateTimer = UpdateInterval;
	}

	// Update is called once per frame
	void Update ()
	{
		UpdateTimer = UpdateTimer + Time.deltaTime;
		if (UpdateTimer < UpdateInterval)
			return;
		
		UpdateTimer = 0;

		if (MainScript.THIS.IsSavegameSetup() != 1)
			return;

		int BannerState = MainScript.THIS.GetBannerState();
		int BannerReq = MainScript.THIS.GetBannerRequired();
		BannerHeight = MainScript.THIS.GetBannerHeight();
		DeviceHeight = MainScript.THIS.GetDeviceHeight();

		if (BannerState > 0 && BannerReq > 0 && BannerHeight > 0 && DeviceHeight > 0)
		{
			ShouldDisplayAds = true;
			ToggleAds();
		}
		else
		{
			ShouldDisplayAds = false;
			ToggleAds(false);
		}
	}
}
