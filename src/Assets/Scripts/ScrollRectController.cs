/*
 * Shows or hides scroll arrows placed beside a ScrollRect and centres scroll lists on a child
 * found by ID. InitComponents locates the ScrollRect and the four arrows among the parent's
 * children; EnableIndicators runs it lazily, while UpdateIndicators relies on it having run. The
 * static centring methods work on any ScrollRect and set its normalized position from the target's
 * place among its siblings.
 */
using UnityEngine;
using UnityEngine.UI;

public class ScrollRectController : MonoBehaviour
{
	ScrollRect scrollRect;

	Transform LeftArrowTransform;
	Transform RightArrowTransform;
	Transform TopArrowTransform;
	Transform BottomArrowTransform;

	/// <summary>
	/// Lets arrows show on an axis even when the ScrollRect disallows movement on that axis.
	/// </summary>
	public bool IgnoreAllowedMovementType;

    #region MonoBehaviour Methods

    void Start () {
		InitComponents ();
	}

    #endregion

    #region Public Methods

    /// <summary>
    /// Arrows are searched under the parent, not this object; a missing arrow stays null and is
    /// skipped.
    /// </summary>
    public void InitComponents() {
		scrollRect = GetComponent<ScrollRect> ();
		LeftArrowTransform = VPUtils.FindInChildren (transform.parent, "LeftArrow");
		RightArrowTransform = VPUtils.FindInChildren (transform.parent, "RightArrow");
		TopArrowTransform = VPUtils.FindInChildren (transform.parent, "TopArrow");
		BottomArrowTransform = VPUtils.FindInChildren (transform.parent, "BottomArrow");
	}

	public void EnableIndicators(bool state)
	{
		if (!scrollRect)
			InitComponents ();
		
		// Off whenever state is false; otherwise on when the axis scrolls or the flag is set.
		bool IsHorizontalVisible = ((scrollRect.horizontal==true) || IgnoreAllowedMovementType) && state;

		if(LeftArrowTransform)
			LeftArrowTransform.gameObject.SetActive( IsHorizontalVisible);
		if (RightArrowTransform)
			RightArrowTransform.gameObject.SetActive(IsHorizontalVisible);



		bool IsVerticalVisible = ((scrollRect.vertical==true) || IgnoreAllowedMovementType) && state;
		
		if (TopArrowTransform)
			TopArrowTransform.gameObject.SetActive(IsVerticalVisible);
		if (BottomArrowTransform)
			BottomArrowTransform.gameObject.SetActive(IsVerticalVisible);
	}

    public void UpdateIndicators()
    {
        // Horizontal
        if (scrollRect.horizontal || IgnoreAllowedMovementType)
        {
            if (LeftArrowTransform && RightArrowTransform)
            {
                bool left = false;
                bool right = false;

                // Arrows appear only when content overflows the viewport, and hide within 0.001 or
                // 0.002 of the matching edge.
                if (scrollRect.viewport.rect.width < scrollRect.content.rect.width)
                {
                    left = scrollRect.horizontalNormalizedPosition >= 0.001f;
                    right = scrollRect.horizontalNormalizedPosition <= 0.998f;
                }

                // Toggles only on change, avoiding redundant SetActive calls.
                if (LeftArrowTransform.gameObject.activeSelf != left)
                    LeftArrowTransform.gameObject.SetActive(left);
                if (RightArrowTransform.gameObject.activeSelf != right)
                    RightArrowTransform.gameObject.SetActive(right);

            }
        }

        // Vertical
        if (scrollRect.vertical || IgnoreAllowedMovementType)
        {
            if (TopArrowTransform && BottomArrowTransform)
            {
                bool top = false;
                bool bottom = false;

                if (scrollRect.viewport.rect.height < scrollRect.content.rect.height)
                {
                    // Vertical normalized position is 1 at the top, so the bottom arrow shows
                    // until it nears 0 and the top arrow until it nears 1.
                    bottom = scrollRect.verticalNormalizedPosition >= 0.001f;
                    top = scrollRect.verticalNormalizedPosition <= 0.998f;
                }

                if (TopArrowTransform.gameObject.activeSelf != top)
                    TopArrowTransform.gameObject.SetActive(top);
                if (BottomArrowTransform.gameObject.activeSelf != bottom)
                    BottomArrowTransform.gameObject.SetActive(bottom);
            }
        }
    }

    /// <summary>
    /// Center menu on a transform component with the passed ObjectName!!!
    /// Notice that the parameter ObjectName is NOT the object's Inspector "Name", but the object's assigned ID !!!
    /// </summary>
    /// <param name="scrollRectGameObject">The scrollable menu object</param>
    /// <param name="ObjectName">The ID of the object to center to, that exists in the scrollRectGameObject's content list of objects.</param>
    /// <param name="centerHorizontal">True to enable horizontal centering</param>
    /// <param name="centerVertical">True to enable vertical centering</param>
    public static void CenterMenuListOnObject( GameObject scrollRectGameObject, string ObjectName,
		bool centerHorizontal = true, bool centerVertical = false )
	{
		ScrollRect scrollRect = scrollRectGameObject.GetComponent<ScrollRect> ();
		CenterMenuListOnObject (scrollRect, ObjectName, centerHorizontal, centerVertical);
	}

	public static void CenterMenuListOnObject( ScrollRect scrollRect, string ObjectName,
							bool centerHorizontal = true, bool centerVertical = false )
	{
		if (!scrollRect)
			return;

		// Refreshes layout so the content and item rects used below are current.
		Canvas.ForceUpdateCanvases ();

		Transform targetObject = VPUtils.FindInChildren (scrollRect.content, ObjectName);

		if (centerHorizontal) {
			if (!targetObject) //Couldn't find the object, scroll to its top.
			{
				scrollRect.horizontalNormalizedPosition = 0; 
			} else {
				// Maps the sibling index to a position and nudges it by one item's share of the
				// content toward the nearer end: with 10 children, index 7 and item width 0.1 of
				// the content, 0.7 becomes 0.8; index 2 gives 0.1.
				scrollRect.horizontalNormalizedPosition = (float)targetObject.GetSiblingIndex () / (float)scrollRect.content.childCount;
				float step = targetObject.GetComponent<RectTransform> ().rect.width / scrollRect.content.rect.width;
				scrollRect.horizontalNormalizedPosition = Mathf.Clamp01 (scrollRect.horizontalNormalizedPosition + step * ((scrollRect.horizontalNormalizedPosition > 0.5f) ? 1 : -1));
			}
		}

		if (centerVertical)
		{
			if (!targetObject)
			{
				// A missing target scrolls to the top, where vertical position is 1.
				scrollRect.verticalNormalizedPosition = 1;
			} else {
				// Inverted because vertical position 1 is the top: index 2 of 10 gives 0.8 before
				// the nudge.
				scrollRect.verticalNormalizedPosition = 1f - (float)targetObject.GetSiblingIndex () / (float)scrollRect.content.childCount;
				float step = targetObject.GetComponent<RectTransform> ().rect.height / scrollRect.content.rect.height;
				scrollRect.verticalNormalizedPosition = Mathf.Clamp01 (scrollRect.verticalNormalizedPosition + step * ((scrollRect.verticalNormalizedPosition > 0.5f) ? 1 : -1));
			}
		}

		Canvas.ForceUpdateCanvases ();

	}

    #endregion
}
