/*
 * Image effect that hands each rendered frame to MainScript.THIS.ProcessVideoTextureCopy, or
 * copies it straight through with Graphics.Blit when no MainScript exists.
 */
using UnityEngine;

public class VideoTextureCopy : MonoBehaviour
{
    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (MainScript.THIS != null)
        {
            MainScript.THIS.ProcessVideoTextureCopy(source, destination);
        }
        else
        {
            Graphics.Blit(source, destination);
        }
    }
}
