/*
 * Plays a timed alpha animation on its own object: either a notification that fades in, holds and
 * fades out, or a screenshot flash that starts opaque and fades out. A Start call resets the
 * clock, sets the first alpha and activates the object. Update then advances the clock each frame
 * and writes alpha through SetAlpha. StopAnim returns to no animation, zero alpha and an inactive
 * object, and NotificationManager is told when a notification has run its full course.
 */
using UnityEngine;
using UnityEngine.UI;

public class GenericAnimController : MonoBehaviour
{
    /// <summary>
    /// NONE makes Update do nothing; only one animation runs at a time, and starting one replaces
    /// the other.
    /// </summary>
    private enum eAnimType { NONE, NOTIFICATION, SCREENSHOT };

    public float FadeTime = 0.3f;
    public float NotificationShowTime = 2.0f;
    public float ScreenshotFlashTime = 0.5f;

    private eAnimType CurrentAnim = eAnimType.NONE;
    /// <summary>
    /// Seconds since the current animation started; each Start call resets it.
    /// </summary>
    private float CurrentTime = 0.0f;

    // Notification: fade in, stay, fade out, then the next queued notification
    public void StartNotificationAnim(bool start)
    {
        // Passing false stops whatever animation is running, not only a notification.
        if (!start)
        {
            StopAnim();
            return;
        }

        CurrentAnim = eAnimType.NOTIFICATION;
        CurrentTime = 0.0f;
        // Alpha is zeroed before activation, so the object never shows a fully opaque frame before
        // the fade-in.
        SetAlpha(0.0f);
        gameObject.SetActive(true);
    }

    // Screenshot: a flash fading out
    public void StartScreenshotAnim(bool start)
    {
        if (!start)
        {
            StopAnim();
            return;
        }

        CurrentAnim = eAnimType.SCREENSHOT;
        CurrentTime = 0.0f;
        SetAlpha(1.0f);
        gameObject.SetActive(true);
    }

    void Update()
    {
        if (CurrentAnim == eAnimType.NONE)
            return;

        CurrentTime += Time.deltaTime;

        if (CurrentAnim == eAnimType.NOTIFICATION)
        {
            // With the defaults 0.3 and 2.0, it fades in from 0 to 0.3 s, stays fully visible
            // until 2.3 s and fades out until 2.6 s; at 0.15 s alpha is the decelerated value of
            // 0.5.
            float totalTime = FadeTime * 2.0f + NotificationShowTime;
            if (CurrentTime < FadeTime)
                SetAlpha(VPUtils.DecelerateInterpolator(CurrentTime / FadeTime));
            else if (CurrentTime < FadeTime + NotificationShowTime)
                SetAlpha(1.0f);
            else if (CurrentTime < totalTime)
                SetAlpha(1.0f - VPUtils.DecelerateInterpolator((CurrentTime - FadeTime - NotificationShowTime) / FadeTime));
            else
            {
                // Stopping before the call means that if NotificationComplete starts another
                // notification on this object, this reset does not undo it.
                StopAnim();
                if (NotificationManager.THIS != null)
                    NotificationManager.THIS.NotificationComplete();
            }
        }
        else if (CurrentAnim == eAnimType.SCREENSHOT)
        {
            // With the default 0.5 s, at 0.25 s alpha is 1 minus the decelerated value of 0.5;
            // from 0.5 s the flash stops.
            if (CurrentTime < ScreenshotFlashTime)
                SetAlpha(1.0f - VPUtils.DecelerateInterpolator(CurrentTime / ScreenshotFlashTime));
            else
                StopAnim();
        }
    }

    private void StopAnim()
    {
        CurrentAnim = eAnimType.NONE;
        SetAlpha(0.0f);
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Looks the components up on every call and writes only the first one found, in the order
    /// CanvasGroup, RawImage, Image; with none of them the call does nothing.
    /// </summary>
    private void SetAlpha(float alpha)
    {
        CanvasGroup group = GetComponent<CanvasGroup>();
        RawImage rimage = GetComponent<RawImage>();
        Image image = GetComponent<Image>();

        if (group != null)
            group.alpha = alpha;
        else if (rimage != null)
            rimage.color = VPUtils.GetColor(rimage.color, alpha);
        else if (image != null)
            image.color = VPUtils.GetColor(image.color, alpha);
    }
}
