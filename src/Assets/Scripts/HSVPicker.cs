/*
 * Holds one color both as HSV fields and as an RGB value, kept in step by AssignColor and SetHSV,
 * each of which then calls the single registered callback.
 */
using UnityEngine;
using UnityEngine.Events;

public class HSVPicker : MonoBehaviour
{
    public float Hue = 0.0f;
    public float Saturation = 0.0f;
    public float Value = 1.0f;

    public Color currentColor = Color.white;

    private UnityAction ColorChangedCallback = null;

    public void SetColorChangedCallback(UnityAction callback)
    {
        // Replaces any earlier callback; passing null turns the notification off.
        ColorChangedCallback = callback;
    }

    public void AssignColor(Color color)
    {
        Color.RGBToHSV(color, out Hue, out Saturation, out Value);
        // The stored color is always opaque, whatever alpha came in.
        currentColor = new Color(color.r, color.g, color.b, 1.0f);
        OnColorChanged();
    }

    // Called by the picker's hue slider and saturation/value pad
    public void SetHSV(float hue, float saturation, float value)
    {
        // Inputs are clamped to 0..1, so a hue of 1.2 becomes 1.
        Hue = Mathf.Clamp01(hue);
        Saturation = Mathf.Clamp01(saturation);
        Value = Mathf.Clamp01(value);
        currentColor = Color.HSVToRGB(Hue, Saturation, Value);
        OnColorChanged();
    }

    private void OnColorChanged()
    {
        if (ColorChangedCallback != null)
            ColorChangedCallback();
    }
}
