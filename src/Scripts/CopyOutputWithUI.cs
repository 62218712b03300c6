using UnityEngine;
using System;

public class CopyOutputWithUI : MonoBehaviour
{
    public RenderTexture CustomDestination;
    public Action<RenderTexture> CallbackAction = null;

    // Use this for initialization
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        
    }

    /// <summary>
    /// Runs once per rendered frame of this camera. CustomDestination gets its copy before the
    /// screen blit.
    /// </summary>
    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (null != CustomDestination)
        {
            Graphics.Blit(source, CustomDestination); //Can double blit to avoid black blit being last call (black flashes)
        }

        Graphics.Blit(source, destination); //Just copies source to screen

        // Runs after both blits each frame and passes CustomDestination, which may be null.
        if (CallbackAction != null)
        {
            CallbackAction(CustomDestination);
        }   
    }

    void OnPostRender()
    {
    }
}
