/*
 * Recolours and retextures the materials of a list of target objects for one customization slot.
 * Type picks the colour property: _MainColor, else _Color, for most types, and _SecondaryColor for
 * CT_MASK_2. ReplaceShader swaps each target's first material to a customization shader and fills
 * the diffuse, mask and type properties of its materials. SetNewColor then writes colours into
 * those materials and remembers the last one. GetDefaultColor reads the starting colour back from
 * the materials for hair and returns DefaultColor for other types.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

public class Customization : MonoBehaviour
{
    public enum CustomizationType
    {
        CT_HAIR = 0,
        CT_EYES = 1,
        CT_MASK_1 = 2,
        CT_MASK_2 = 3
    }

    public CustomizationType Type = CustomizationType.CT_HAIR;

    public string DisplayName = "Unknown";

    public Color DefaultColor;

    public Texture Customization_Diffuse;
    public Texture Customization_Mask;

    public List<GameObject> Targets;

    /// <summary>
    /// Diffuse texture of a target's first material before customization. With several targets, it
    /// holds the value from the last one captured.
    /// </summary>
    Texture Original_Diffuse;

    /// <summary>
    /// Last colour passed to SetNewColor(Color), or DefaultColor after Start.
    /// </summary>
    Color LastColor;

    /// <summary>
    /// Button linked to this slot through SetButton; this class only stores and returns it.
    /// </summary>
    Button AssociatedButton = null;

	// Use this for initialization
	void Start()
    {
        LastColor = DefaultColor;
	}

    public Color GetLastColor()
    {
        return LastColor;
    }

    public void SetButton( Button pButton )
    {
        AssociatedButton = pButton;
    }

    public Button GetButton()
    {
        return AssociatedButton;
    }

    /// <summary>
    /// Non-hair types return DefaultColor. Hair returns the first _MainColor or _Color found,
    /// scanning the targets in order and each target's materials in order. _MainColor takes
    /// precedence only within a single material.
    /// </summary>
    public Color GetDefaultColor()
    {
        if ( Type != CustomizationType.CT_HAIR ) { return DefaultColor;  }

        for (int i = 0; i < Targets.Count; i++)
        {
            GameObject target = Targets[i];

            if ( target != null )
            {
                Material[] materialArray = VPUtils.GetMaterials(target);

                if (materialArray != null)
                {
                    for (int j = 0; j < materialArray.Length; j++ )
                    {
                        Material material = materialArray[j];
                        if (Type != CustomizationType.CT_MASK_2)
                        {
                            if (material.HasProperty("_MainColor"))
                            {
                                return material.GetColor("_MainColor");
                            }
                            else if (material.HasProperty("_Color"))
                            {
                                return material.GetColor("_Color");
                            }
                        }
                        else
                        {
                            if (material.HasProperty("_SecondaryColor"))
                            {
                                return material.GetColor("_SecondaryColor");
                            }                            
                        }                                            
                    }
                }
            }
        }

        // Opaque white is returned when no target or material exposes a colour property.
        return new Color(1f, 1f, 1f, 1f);
    }

    /// <summary>
    /// Each material gets the colour in one property: _MainColor if present, else _Color, or
    /// _SecondaryColor for CT_MASK_2. Materials lacking that property are left as they are, and a
    /// null target is ignored.
    /// </summary>
    public void SetNewColor(GameObject Target, Color NewColor)
    {
        if (Target != null)
        {
            Material[] materialArray = VPUtils.GetMaterials(Target);

            if (materialArray != null)
            {
                for (int j = 0; j < materialArray.Length; j++)
                {
                    Material material = materialArray[j];
                    if (Type != CustomizationType.CT_MASK_2)
                    {
                        if (material.HasProperty("_MainColor"))
                        {
                            material.SetColor("_MainColor", NewColor);
                        }
                        else if (material.HasProperty("_Color"))
                        {
                            material.SetColor("_Color", NewColor);
                        }
                    }
                    else
                    {
                        if (material.HasProperty("_SecondaryColor"))
                        {
                            material.SetColor("_SecondaryColor", NewColor);
                        }
                    }
                }
            }
        }
    }

    public void SetNewColor(Color NewColor)
    {
        // Recorded before applying, so GetLastColor reports it even when Targets is empty.
        LastColor = NewColor;

        for ( int i = 0; i < Targets.Count; i++ )
        {
            SetNewColor( Targets[i], NewColor );
        }
    }

    /// <summary>
    /// Hair slots are left unchanged; every other type converts each non-null target.
    /// </summary>
    public void ReplaceShader( Shader CustomizationShader)
    {
        if (Type != CustomizationType.CT_HAIR )
        {
            //Replaces the default shader with the one that supports customization
            for (int i = 0; i < Targets.Count; i++)
            {
                GameObject target = Targets[i];
                if ( target == null )
                    continue;

                Material[] materialArray = VPUtils.GetMaterials(target);
                Material material = materialArray[0];

                // If the first material already uses this shader, Original_Diffuse is left as it
                // was. A repeated call therefore does not record the texture this method wrote
                // earlier as the original.
                bool UpdateOriginalTexture = true;
                if (material.shader == CustomizationShader)
                {
                    UpdateOriginalTexture = false; //Shader was already set, so dont re-apply texture
                }

                material.shader = CustomizationShader;

                if (material.HasProperty("_MainTex"))
                {
                    if (UpdateOriginalTexture)
                    {
                        Original_Diffuse = material.GetTexture("_MainTex");
                    }

                    material.SetTexture("_MainTex", this.Customization_Diffuse);
                }

                if (material.HasProperty("_ColorizationMask"))
                {
                    material.SetTexture("_ColorizationMask", this.Customization_Mask);
                }

                // Written as 0 for CT_EYES and 1 for other types, but it becomes 1 only when the
                // first material has _CustomizationType. Otherwise the additional materials below
                // receive 0.
                int customizationType = 0;

                if (material.HasProperty("_CustomizationType"))
                {
                    //0 - EYES, 1 - EVERYTHING ELSE
                    if (Type != CustomizationType.CT_EYES)
                    {
                        customizationType = 1;
                    }

                    material.SetInt("_CustomizationType", customizationType);
                }

                //Additional materials need texture+mask+customization type to be set as well
                for (int j = 1; j < materialArray.Length; j++)
                {
                    // Materials after the first keep their own shader. They only receive the same
                    // textures and type value where they expose those properties.
                    Material material_specular = materialArray[j];

                    if (material_specular.HasProperty("_MainTex"))
                    {
                        material_specular.SetTexture("_MainTex", this.Customization_Diffuse);
                    }

                    if (material_specular.HasProperty("_ColorizationMask"))
                    {
                        material_specular.SetTexture("_ColorizationMask", this.Customization_Mask);
                    }

                    if (material_specular.HasProperty("_CustomizationType"))
                    {
                        material_specular.SetInt("_CustomizationType", customizationType);
                    }

                }
            }
        }
    }

    // Update is called once per frame
    void Update()
    {

    }
}
