/*
 * Keeps the scene's ambient light and the avatar and background materials in step with the first
 * enabled AmbientLight found. Awake saves the RenderSettings ambient as the default. Initialize
 * collects the lights once unless forced, then sets the global ambient to the light's diffuse
 * times its intensity, or to the default. It then pushes diffuse, specular and cube maps into each
 * material under the avatar and background roots that has the matching shader property. Clear
 * restores the default and lets the next Initialize search again.
 */
using System.Collections.Generic;
using UnityEngine;

public class LightManager : MonoBehaviour
{
    /// <summary>
    /// The instance whose Awake ran last; other scripts reach the manager through it.
    /// </summary>
    public static LightManager THIS = null;

    private List<AmbientLight> Lights = new List<AmbientLight>();
    private Color DefaultAmbientLight;
    private bool Initialized = false;

    void Awake()
    {
        THIS = this;
        // Captured in Awake, before any Initialize overwrites it, so Clear can restore the scene's
        // own value.
        DefaultAmbientLight = RenderSettings.ambientLight;
    }

    // Forget the lights of the scene being unloaded
    public void Clear()
    {
        Lights.Clear();
        RenderSettings.ambientLight = DefaultAmbientLight;
        Initialized = false;
    }

    // Register the AmbientLight of the loaded scenes and apply it (without one, the default ambient) to the ambient and to the materials
    public void Initialize(bool force)
    {
        if (Initialized && !force)
            return;

        Lights.Clear();
        foreach (AmbientLight light in FindObjectsOfType<AmbientLight>())
        {
            if (light.enabled)
                Lights.Add(light);
        }
        Initialized = true;

        // When several lights are enabled, only the first in the list is used.
        AmbientLight ambient = Lights.Count > 0 ? Lights[0] : null;
        Color diffuse = ambient != null ? ambient.Diffuse * ambient.DiffuseIntensity : DefaultAmbientLight;
        RenderSettings.ambientLight = diffuse;

        if (BaseAvatarManager.THIS == null)
            return;

        ApplyToMaterials(BaseAvatarManager.THIS.GetAvatarRoot(), ambient, diffuse);
        ApplyToMaterials(BaseAvatarManager.THIS.GetBackgroundRoot(), ambient, diffuse);
    }

    private void ApplyToMaterials(GameObject root, AmbientLight ambient, Color diffuse)
    {
        if (root == null)
            return;

        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>())
        {
            // Reading renderer.materials gives this renderer its own material instances, so the
            // changes stay off shared material assets.
            foreach (Material material in renderer.materials)
            {
                if (material.HasProperty("_AmbientDiffuse"))
                    material.SetColor("_AmbientDiffuse", diffuse);
                // Without an AmbientLight only the diffuse colour (the default ambient) is
                // written; specular and cube maps keep whatever values they had.
                if (ambient == null)
                    continue;
                if (material.HasProperty("_AmbientSpecular"))
                    material.SetColor("_AmbientSpecular", ambient.Specular);
                if (ambient.BlurryCube != null && material.HasProperty("_BlurryCube"))
                    material.SetTexture("_BlurryCube", ambient.BlurryCube);
                if (ambient.SharpCube != null && material.HasProperty("_SharpCube"))
                    material.SetTexture("_SharpCube", ambient.SharpCube);
            }
        }
    }
}
