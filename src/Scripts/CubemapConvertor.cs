using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

/// <summary>
/// Bakes SourceCubeMaps into the TargetCubeMaps at the same index, one face per rendered frame.
/// Both lists need the same order, and TargetCubeMaps must be at least as long.
/// </summary>
public class CubemapConvertor : MonoBehaviour
{

    public List<Cubemap> SourceCubeMaps;
    public List<Cubemap> TargetCubeMaps;

    private RenderTexture MainRenderTexture = null;
    Texture2D StagingTexture = null;
    Texture2D CubeFace = null;

    RawImage RI = null;

    CubemapFace currentFace = CubemapFace.PositiveX;
    public int CurrentCubemap = 0;

    CopyOutputWithUI CopyOutputWithUIComp;

    int Frames = 0;

    // Use this for initialization
    void Start()
    {       
        TextureFormat EnvironmentTextureProcessingFormat = TextureFormat.ARGB32;

        Cubemap ActiveSourceCubeMap = SourceCubeMaps[CurrentCubemap];
        Cubemap ActiveTargetCubeMap = TargetCubeMaps[CurrentCubemap];

        //Setup a rendertexture parralel to the cubemap's mipmap0 info
        MainRenderTexture = new RenderTexture(ActiveTargetCubeMap.width, ActiveTargetCubeMap.height, 32, RenderTextureFormat.ARGB32);

        //Setup empty texture2d to store rendertexture pixel colors
        StagingTexture = new Texture2D(ActiveTargetCubeMap.width, ActiveTargetCubeMap.height, EnvironmentTextureProcessingFormat, true);

        GameObject RawImageGO = GameObject.Find("RawImage");

        // If the RawImage, the camera or the CopyOutputWithUI component is missing, ProcessFrame
        // is never hooked and nothing is converted.
        if (RawImageGO == null)
        {
            return;
        }

        RI = RawImageGO.GetComponent<RawImage>();

        if (RI == null)
        {
            return;
        }

        CubeFace = new Texture2D(ActiveSourceCubeMap.width, ActiveSourceCubeMap.height, TextureFormat.RGBAFloat, true);
        CubeFace.SetPixels(ActiveSourceCubeMap.GetPixels(currentFace));
        CubeFace.Apply();

        RI.texture = CubeFace;

        GameObject go = GameObject.Find("Main Camera");
        Camera cam = go.GetComponent<Camera>();

        if (cam == null)
        {
            return;
        }

        //Output from the camera unity uses internally as "screen" (separate to backbuffer, even in desktop case)
        CopyOutputWithUIComp = go.GetComponent<CopyOutputWithUI>();

        if (CopyOutputWithUIComp != null)
        {
            CopyOutputWithUIComp.CustomDestination = MainRenderTexture;
            // From here ProcessFrame runs after each camera render, so conversion is paced by
            // frames. For example, two cubemaps need 12 frames.
            CopyOutputWithUIComp.CallbackAction = ProcessFrame;            
        }
    }

    // Update is called once per frame
    void Update()
    {
        Frames++;
    }

    /// <summary>
    /// Copy main render texture into matching cubemap face - once all faces have been copied, move to next cubemap
    /// </summary>
    /// <param name="CurrentFrame"></param>
    void ProcessFrame(RenderTexture CurrentFrame)
    {       
        //Render out a pixel buffer for the cubemap        
        RenderTexture.active = CurrentFrame;

        //Read the pixel buffer into a texture2d
        StagingTexture.ReadPixels(new Rect(0, 0, CurrentFrame.width, CurrentFrame.height), 0, 0);
        StagingTexture.Apply();

        Cubemap ActiveSourceCubeMap = SourceCubeMaps[CurrentCubemap];
        Cubemap ActiveTargetCubeMap = TargetCubeMaps[CurrentCubemap];

        //Then copy out the staging texture's pixel colors into cubemap for baked cubemap 
        ActiveTargetCubeMap.SetPixels(StagingTexture.GetPixels(), currentFace);
        ActiveTargetCubeMap.Apply();

        //End read from render texture
        RenderTexture.active = null;

        // Faces advance in enum order, PositiveX through NegativeZ. After the last face of the
        // last cubemap, currentFace stays on NegativeZ, and later frames keep rewriting that face.
        if (currentFace < CubemapFace.NegativeZ)
        {
            currentFace++; //Increment to next face to process
        }
        else
        {
            //If done all faces - start on next cubemap if possible
            if (CurrentCubemap < SourceCubeMaps.Count-1)
            {
                CurrentCubemap++;

                ActiveSourceCubeMap = SourceCubeMaps[CurrentCubemap];
                ActiveTargetCubeMap = TargetCubeMaps[CurrentCubemap];

                //Start from PositiveX face again
                currentFace = CubemapFace.PositiveX;

                //Setup a rendertexture parralel to the cubemap's mipmap0 info
                MainRenderTexture.Release();
                MainRenderTexture = new RenderTexture(ActiveTargetCubeMap.width, ActiveTargetCubeMap.height, 32, RenderTextureFormat.ARGB32);

                //Setup empty texture2d to store rendertexture pixel colors
                Destroy(StagingTexture);
                StagingTexture = new Texture2D(ActiveTargetCubeMap.width, ActiveTargetCubeMap.height, TextureFormat.ARGB32, true);

                Destroy(CubeFace);
                CubeFace = new Texture2D(ActiveSourceCubeMap.width, ActiveSourceCubeMap.height, TextureFormat.RGBAFloat, true);

                // The new render texture is used from the next frame's blit, since this callback
                // runs after the current blit.
                CopyOutputWithUIComp.CustomDestination = MainRenderTexture;
            }
        }

        //Update the displayed image to visually update as cubemaps render
        CubeFace.SetPixels(ActiveSourceCubeMap.GetPixels(currentFace));
        CubeFace.Apply();

        RI.texture = CubeFace;
    }
}
