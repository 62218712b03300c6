/*
 * Zooms the main camera with a two-finger pinch or the mouse wheel. Input becomes a change to
 * fCameraOffset, clamped to -zoomInLimit..zoomOutLimit. ApplyCameraOffset then places the camera
 * on a line through ArtistCamera's position: toward the eye midpoint for negative offsets, toward
 * ArtistCameraFar for positive ones.
 */
using UnityEngine;

public class PinchZoom : MonoBehaviour
{
    public Vector3 bipLEye;
    public Vector3 bipREye;

    // fCameraOffset: 0 at ArtistCamera, down to -zoomInLimit toward the eyes, up to zoomOutLimit toward ArtistCameraFar
    public float zoomInLimit = 0.5f;
    public float zoomOutLimit = 0.75f;
    public float fCameraOffset = 0.0f;

    public GameObject ArtistCamera;
    public GameObject ArtistCameraFar;

    public float PinchSpeed = 0.002f;
    public float ScrollSpeed = 0.05f;

    /// <summary>
    /// -1 marks that no pinch was going on last frame, so the first two-finger frame only records
    /// the distance and does not zoom.
    /// </summary>
    private float PreviousTouchDistance = -1.0f;

    void Update()
    {
        float delta = 0.0f;

        if (Input.touchCount == 2)
        {
            float distance = Vector2.Distance(Input.GetTouch(0).position, Input.GetTouch(1).position);
            if (PreviousTouchDistance >= 0.0f)
                delta = -(distance - PreviousTouchDistance) * PinchSpeed;
            PreviousTouchDistance = distance;
        }
        else
        {
            PreviousTouchDistance = -1.0f;
            delta = -Input.mouseScrollDelta.y * ScrollSpeed;
        }

        if (delta != 0.0f)
        {
            fCameraOffset = Mathf.Clamp(fCameraOffset + delta, -zoomInLimit, zoomOutLimit);
            ApplyCameraOffset();
        }
    }

    void ApplyCameraOffset()
    {
        if (ArtistCamera == null || BaseAvatarManager.THIS == null || BaseAvatarManager.THIS.MainCamera == null)
            return;

        // The position is always derived from ArtistCamera, not from the main camera's current
        // place, so repeated calls do not add up.
        Vector3 nearPosition = ArtistCamera.transform.position;
        Vector3 position;

        if (fCameraOffset < 0.0f)
        {
            Vector3 eyesCenter = (bipLEye + bipREye) * 0.5f;
            // An offset of -0.5 puts the camera halfway from ArtistCamera to the midpoint of
            // bipLEye and bipREye, both taken as world positions.
            position = Vector3.Lerp(nearPosition, eyesCenter, -fCameraOffset);
        }
        else if (ArtistCameraFar != null)
        {
            position = Vector3.Lerp(nearPosition, ArtistCameraFar.transform.position, fCameraOffset);
        }
        else
        {
            Vector3 eyesCenter = (bipLEye + bipREye) * 0.5f;
            // Without a far camera, positive offsets push the camera back along the
            // eyes-to-ArtistCamera line. For example, 0.75 adds three quarters of that line's
            // length.
            position = nearPosition + (nearPosition - eyesCenter) * fCameraOffset;
        }

        BaseAvatarManager.THIS.MainCamera.transform.position = position;
    }
}
