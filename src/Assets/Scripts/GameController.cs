/*
 * Turns the avatar model about its vertical axis while the left mouse button is held and fewer
 * than two touches are down. Each frame, the horizontal move since the last frame, times
 * RotationSpeed, becomes a yaw.
 */
using UnityEngine;

public class GameController : MonoBehaviour
{
    public float RotationSpeed = 0.5f;

    private Vector2 Pivot;
    private bool IsMouseDown = false;

    void Update()
    {
        if (Input.touchCount > 1 || !Input.GetMouseButton(0))
        {
            IsMouseDown = false;
            return;
        }

        Vector2 position = Input.mousePosition;
        // The first frame of a press only records Pivot. Without this, the avatar would jump by
        // the distance from where the previous press ended.
        if (IsMouseDown)
        {
            float deltaX = position.x - Pivot.x;
            GameObject avatar = BaseAvatarManager.THIS != null ? BaseAvatarManager.THIS.GetAvatarModelRoot() : null;
            if (avatar != null && deltaX != 0.0f)
            {
                avatar.transform.Rotate(0.0f, -deltaX * RotationSpeed, 0.0f);
            }
        }

        Pivot = position;
        IsMouseDown = true;
    }
}
