/*
 * Drives the avatar customization menu. After an avatar loads, OnPostLoadAvatar collects the
 * enabled Customization components on the model, binds up to six of them to existing menu buttons
 * and hides the unused buttons. Selecting a button deselects the previous one, applies the
 * customization shader and default colors once per loaded avatar, and loads the selected
 * customization's last color into the HSV picker, whose callback then recolors it. Pressing and
 * releasing the picker fades the menu widgets to 30% of their captured alpha and back, using
 * alphas snapshotted at selection time.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class CustomizationManager : MonoBehaviour
{
    /// <summary>
    /// Number of button slots expected under CustomizationContentRoot. Children 0 through 5 are
    /// indexed directly, and customizations beyond this count are logged and get no button.
    /// </summary>
    private const int MaxCustomizations = 6;

    public static CustomizationManager THIS;

    public GameObject CustomizationMenu;
    public GameObject CustomizationContentRoot;
    public GameObject CustomizationStrip;
    public GameObject ColorPicker;

    public GameObject Pivot_CustomizationWindow_Show;
    public GameObject Pivot_CustomizationWindow_Hide;

    /// <summary>
    /// Customization whose color the picker edits. It is null when nothing is selected, and
    /// ShowMenu relies on that to pick the first entry.
    /// </summary>
    private Customization CurrentCustomization;
    private GameObject CurrentSelectionLine;
    /// <summary>
    /// Strip child of the selected button, faded to zero alpha on deselect.
    /// </summary>
    private GameObject CurrentSelectionStrip;

    /// <summary>
    /// Maps each menu widget GameObject to the alpha it had when the last customization was
    /// selected. It is rebuilt on every selection, so fades restore those values.
    /// </summary>
    private Hashtable WidgetAlphaTable = new Hashtable();

    private List<Customization> Customizations;
    private Shader CustomizationShader;


    /// <summary>
    /// Reset when an avatar loads, so the first selection afterwards applies the shader and default
    /// colors to every customization.
    /// </summary>
    private bool InitializedDefaultProperties;
    /// <summary>
    /// True only while the picker is being set from code, so unforced color callbacks during that
    /// time are ignored.
    /// </summary>
    private bool InnerCall;

    void Start()
    {
        THIS = this;
        // Looked up by name, so the shader has to be included in the build for Find to return it.
        // A null result only logs an error.
        CustomizationShader = Shader.Find("Custom/FR_Standard_Customization");
        if(CustomizationShader == null)
        {
            VPUtils.Log("Custom/FR_Standard_Customization was not found !!! Include it in always included shaders !!!", VPUtils.LogType.ERROR);
        }
    }

    //---------------------------------------------------
    public void Toggle()
    {
        // Flips the menu based on whether its GameObject is currently active.
        ShowMenu(!CustomizationMenu.activeSelf);
    }

    public void ShowMenu(bool Show)
    {
        if(CustomizationMenu != null)
        {
            BaseAvatarManager.THIS.ShowHideWindow(CustomizationMenu, 
                Pivot_CustomizationWindow_Show, Pivot_CustomizationWindow_Hide, 
                Show, BaseAvatarManager.THIS.PanelAnimationTime, false);
        }

        if(Show)
        {
            if(CurrentCustomization == null && Customizations != null && Customizations.Count > 0)//By default we select first customization for display
            {
                CurrentCustomization = Customizations[0];
                Button mButton = CurrentCustomization.GetButton();
                OnSelectedCustomization(mButton, 0);
            }
        }
    }

    //---------------------------------------------------
    private Customization GetCustomization(int Index)
    {
        // An index at or past the end yields null, and callers then skip the picker setup.
        if (Index < Customizations.Count)
            return Customizations[Index];
        return null;
    }

    public void SetImageAlpha(GameObject G, float Alpha )
    {
        Image mImage = G.GetComponent<Image>();
        if(mImage != null)
        {
            Color col = mImage.color;
            // Keeps RGB and replaces only alpha. Objects without an Image are left untouched.
            Color NewColor = new Color(col.r, col.g, col.b, Alpha);
            mImage.color = NewColor;
        }
    }

    public void OnColorValueChanged(Color32 NewColor, bool Force)
    {
        if (InnerCall && !Force)
            return;

        // Converts 0-255 byte channels to the 0-1 floats Color expects; for example, 128 becomes
        // about 0.502.
        Color col = new Color(NewColor.r / 255f, NewColor.g / 255f, NewColor.b / 255f, NewColor.a / 255f);
        if (CurrentCustomization != null)
        {
            CurrentCustomization.SetNewColor(col);
        }
    }

    public void OnColorPickerClickDown()
    {
        // Dims every recorded widget to 30% of its stored alpha, so a stored 1.0 becomes 0.3.
        SetAllWidgetsAlpha(0.3f, false);
    }

    public void OnColorPickerClickUp()
    {
        // With Revert true, the target alpha is ignored and each widget returns to its stored
        // alpha.
        SetAllWidgetsAlpha(0.3f, true);
    }

    public void DeselectCustomization()
    {
        if (CurrentSelectionStrip != null)
            SetImageAlpha(CurrentSelectionStrip, 0f);
        if (CurrentCustomization != null)
        {
            Button mButton = CurrentCustomization.GetButton();
            if (mButton != null)
            {
                // Makes the button's normal color fully transparent, undoing the 0.8 alpha
                // highlight set on selection.
                Color nextColor = VPUtils.GetColor(mButton.colors.normalColor, 0);
                mButton.colors = VPUtils.NewColors(mButton.colors, nextColor);
            }
        }
        CurrentSelectionStrip = null;
        CurrentCustomization = null;
    }

    private void GetAllWidgetsAlphas(GameObject Root)
    {
        if (Root == null)
            return;

        Image mImage = Root.GetComponent<Image>();
        Text mText = Root.GetComponent<Text>();
        RawImage mRawImage = Root.GetComponent<RawImage>();
        // Only the first matching graphic type per object is recorded, checked in the order Image,
        // Text, RawImage. The same order is used when alphas are written back.
        if(mImage != null)
        {
            float alpha = mImage.color.a;
            // Add throws on a repeated key, which is why the table is cleared before each
            // traversal.
            WidgetAlphaTable.Add(Root, alpha);
        }
        else if(mText != null)
        {
            float alpha = mText.color.a;
            WidgetAlphaTable.Add(Root, alpha);
        }
        else if(mRawImage != null)
        {
            float alpha = mRawImage.color.a;
            WidgetAlphaTable.Add(Root, alpha);
        }

        // Recurses depth-first through all descendants, including inactive ones.
        for (int i = 0; i < Root.transform.childCount; i++)
        {
            GameObject child = Root.transform.GetChild(i).gameObject;
            GetAllWidgetsAlphas(child);

        }
    }

    private void SetAllWidgetsAlpha(float TargetAlpha, bool Revert)
    {
        IDictionaryEnumerator enumerator = WidgetAlphaTable.GetEnumerator();
        bool loop = true;
        // Positions the enumerator on the first entry. The loop then continues for as long as
        // MoveNext reports another one.
        enumerator.MoveNext();
        while(loop)
        {
            if (enumerator.Current == null)
                break;

            var mWidget = (GameObject)enumerator.Key;
            var mAlpha = (float)enumerator.Value;
            // Fading multiplies the snapshot rather than the current alpha, so repeated presses
            // don't compound.
            if (!Revert)
                mAlpha *= TargetAlpha;
            // Widgets destroyed since the snapshot compare equal to null under Unity's overloaded
            // equality and are skipped.
            if (mWidget != null)
            {
                Image mImageWidget = mWidget.GetComponent<Image>();
                Text mTextWidget = mWidget.GetComponent<Text>();
                RawImage mRawImageWidget = mWidget.GetComponent<RawImage>();

                if(mImageWidget != null)
                {
                    mImageWidget.color = VPUtils.GetColor(mImageWidget.color, mAlpha);
                }
                else if(mTextWidget != null)
                {
                    mTextWidget.color = VPUtils.GetColor(mTextWidget.color, mAlpha);
                }
                else if(mRawImageWidget != null)
                {
                    mRawImageWidget.color = VPUtils.GetColor(mRawImageWidget.color, mAlpha);
                }
            }
            loop = enumerator.MoveNext();
        }
    }

    public void OnSelectedCustomization(Button pButton, int Index)//Called via button click event, second parameter is the button identifier
    {
        VPUtils.Log("OnCustomizationSelection " + Index, VPUtils.LogType.INFO);
        // Clears the previous highlight first so only one button appears selected.
        DeselectCustomization();

        //We initialize customizations here once
        if(!InitializedDefaultProperties)
        {
            for(int i = 0; i < Customizations.Count; i++)
            {
                // Runs once per loaded avatar. Every customization gets the shader and starts at
                // its DefaultColor before any last color is read back.
                Customizations[i].ReplaceShader(CustomizationShader);
                Customizations[i].SetNewColor(Customizations[i].DefaultColor);
            }
            InitializedDefaultProperties = true;
        }

        CurrentCustomization = GetCustomization(Index);
        // The snapshot is retaken on each selection so fades use the menu's current alphas.
        WidgetAlphaTable.Clear();
        GetAllWidgetsAlphas(CustomizationMenu);
        if (CurrentCustomization != null)
        {
            Color mNewColor = CurrentCustomization.GetLastColor();
            if (ColorPicker != null)
            {
                HSVPicker mPicker = ColorPicker.GetComponent<HSVPicker>();
                // Set around AssignColor so that any unforced OnColorValueChanged call in that
                // window returns early instead of rewriting the color just loaded.
                InnerCall = true;
                // Color channels are scaled to bytes and alpha is forced opaque; for example, r =
                // 0.5 becomes 127 because 127.5 is truncated.
                mPicker.AssignColor(new Color32((byte)(mNewColor.r * 255), (byte)(mNewColor.g * 255), (byte)(mNewColor.b * 255), 255));
                // The callback reads the picker's current color and routes it through the unforced
                // path.
                mPicker.SetColorChangedCallback(() => OnColorValueChanged(mPicker.currentColor, false));
                InnerCall = false;
            }
        }

        // Highlights the clicked button by setting its normal color alpha to 0.8, then shows its
        // Strip child at the same alpha.
        Color nextColor = VPUtils.GetColor(pButton.colors.normalColor, 0.8f);
        pButton.colors = VPUtils.NewColors(pButton.colors, nextColor);
        Transform mTransform = pButton.transform.FindChild("Strip");
        if (mTransform != null)
        {
            CurrentSelectionStrip = mTransform.gameObject;
            SetImageAlpha(mTransform.gameObject, 0.8f);
        }
    }

    public void OnPostLoadAvatar() //Post-Processing when an avatar is loaded
    {
        if (CustomizationContentRoot == null)
            return;

        DeselectCustomization();
        // Forces the shader and default colors to be reapplied on the next selection for the new
        // model.
        InitializedDefaultProperties = false;

        //Retrieve our main avatar object
        GameObject AvatarObject = BaseAvatarManager.THIS.GetAvatarModelRoot();

        if (AvatarObject != null)
        {
            //Retrieve customization scripts
            Customization[] mCustomizations = AvatarObject.GetComponents<Customization>();
            // Components are read from the avatar root object only, not from its children.
            Customizations = mCustomizations.ToList();

            //Don't include customizations that are disabled
            int i = 0;
            for (i = 0; i < Customizations.Count; i++)
            {
                if (!Customizations[i].enabled)
                {
                    // Decrementing i after RemoveAt re-examines the element that shifted into this
                    // position. For example, with [on, off, off], index 1 is checked twice and
                    // both disabled entries are removed.
                    Customizations.RemoveAt(i);
                    i--;
                }
            }


            if (Customizations.Count > MaxCustomizations)
            {
                VPUtils.Log("Max " + MaxCustomizations + " customizations for now !", VPUtils.LogType.ERROR);
            }

            //Add each customization to menu
            for (i = 0; i < Customizations.Count && i < MaxCustomizations; i++)
            {
                // Binds customization i to the i-th child of the content root, writing its
                // DisplayName into the child named Name and storing the button on the
                // customization.
                Customization mCustomization = Customizations[i];
                if (CustomizationContentRoot == null)
                    return;
                GameObject mButton = CustomizationContentRoot.transform.GetChild(i).gameObject;

                if (mButton != null)
                {
                    mButton.SetActive(true);
                    GameObject mText = mButton.transform.FindChild("Name").gameObject;
                    if (mText != null)
                    {
                        Text mTextComponent = mText.GetComponent<Text>();
                        if (mTextComponent != null)
                        {
                                mTextComponent.text = mCustomization.DisplayName;
                        }
                        Button mButtonComponent = mButton.GetComponent<Button>();
                        mCustomization.SetButton(mButtonComponent);
                    }
                }
            }

            //The Remaining ones, hide them
            for (; i < MaxCustomizations; i++)
            {
                // i carries over from the binding loop, so the slots from the number of bound
                // customizations up to index 5 are deactivated.
                GameObject mButton = CustomizationContentRoot.transform.GetChild(i).gameObject;
                if (mButton == null)
                    continue;
                mButton.SetActive(false);
            }
        }

        // Leaves the menu hidden after rebinding. The next ShowMenu(true) selects the first
        // customization because CurrentCustomization was cleared.
        ShowMenu(false);
    }

    void Update()
    {
    }
}
