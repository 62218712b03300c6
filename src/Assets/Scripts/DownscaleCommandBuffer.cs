/*
 * Adds a command buffer to a camera that runs after all of its rendering. The buffer copies the
 * current target into a temporary screen-size texture, then blits it repeatedly through a
 * downscale material, halving each time down to 1x1. The final pixel ends up in OutputRT.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class DownscaleCommandBuffer : MonoBehaviour
{
    public RenderTexture OutputRT;
    private static Material m_Material;

    public void AddCommandBuffer(Camera cam, int FaceIndex)
    {
        //Create A RenderTexture with 1x1 size, this will be our target texture
        if (OutputRT == null)
        {
            // A 1x1 point-filtered target is created on the first call and reused by later calls.
            OutputRT = new RenderTexture(1, 1, 0, RenderTextureFormat.ARGB32);
            OutputRT.filterMode = FilterMode.Point;
        }

        //----------------------------------
        if (!m_Material)
        {
            var shader = Shader.Find("Custom/FR_Downscale2x2");
            m_Material = new Material(shader);
            // The material is static, so all instances share it. HideAndDontSave keeps it out of
            // the hierarchy and prevents it from being unloaded with scenes.
            m_Material.hideFlags = HideFlags.HideAndDontSave;
        }

        CommandBuffer mCB = new CommandBuffer();
        mCB.name = "Downscale texture to 1x1";
        int source = Shader.PropertyToID("_ScreenCopyTexture");
        // A width and height of -1 give a temporary texture at the camera's pixel size.
        mCB.GetTemporaryRT(source, -1, -1, 0, FilterMode.Bilinear);
        mCB.Blit(BuiltinRenderTextureType.CurrentActive, source);

        // Nine halvings starting from 256 give widths 256, 128, 64, 32, 16, 8, 4, 2 and 1, so the
        // last slot is 1x1.
        int numSlots = 9;
        int size = 256;
        int width = size;
        int height = size;

        int[] tempRTids = new int[numSlots];
        int[] tempRTWidths = new int[numSlots];
        int dstWidth = width;
        int dstHeight = height;
        for (int i = 0; i < numSlots; ++i)
        {
            // FaceIndex in the name keeps buffers added for different faces from sharing temporary
            // IDs.
            tempRTids[i] = Shader.PropertyToID("_Temp" + i + " Face" + FaceIndex);
            tempRTWidths[i] = dstWidth;
            mCB.GetTemporaryRT(tempRTids[i], dstWidth, dstHeight, 0, FilterMode.Bilinear);
            if (i == 0)
            {
                mCB.Blit(source, tempRTids[i], m_Material);
            }
            else
            {
                mCB.Blit(tempRTids[i - 1], tempRTids[i], m_Material);
            }
            dstWidth /= 2;
            dstHeight /= 2;
        }

        //---------------------------------
        RenderTargetIdentifier lastRT = new RenderTargetIdentifier(OutputRT);
        // The source is released only after the first level has been produced from it.
        mCB.ReleaseTemporaryRT(source);
        mCB.Blit(tempRTids[numSlots - 1], lastRT);

        for (int i = 0; i < numSlots; ++i)
        {
            mCB.ReleaseTemporaryRT(tempRTids[i]);
        }

        cam.
            AddCommandBuffer(CameraEvent.AfterEverything, mCB);
    }
}
