// Stand-in for Unity's UnityEngine.Rendering types (CommandBuffer records its commands as text; nothing is executed).
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum BuiltinRenderTextureType { CurrentActive }
    public enum CameraEvent { AfterEverything }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum ShadowCastingMode { Off, On }

    public struct RenderTargetIdentifier
    {
        readonly string m_Description;

        public RenderTargetIdentifier(BuiltinRenderTextureType type)
        {
            m_Description = type.ToString();
        }

        public RenderTargetIdentifier(int nameID)
        {
            m_Description = Shader.IdToName(nameID);
        }

        public RenderTargetIdentifier(Texture tex)
        {
            m_Description = tex == null ? "null" : "texture '" + tex.name + "' " + tex.width + "x" + tex.height;
        }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) { return new RenderTargetIdentifier(type); }
        public static implicit operator RenderTargetIdentifier(int nameID) { return new RenderTargetIdentifier(nameID); }

        public override string ToString()
        {
            return m_Description ?? "none";
        }
    }

    public class CommandBuffer
    {
        public string name = "";

        // Stand-in only: one readable line per recorded command, in order.
        public readonly List<string> Commands = new List<string>();

        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter)
        {
            Commands.Add("GetTemporaryRT " + Shader.IdToName(nameID) + " " + width + "x" + height + " depth " + depthBuffer + " " + filter);
        }

        public void ReleaseTemporaryRT(int nameID)
        {
            Commands.Add("ReleaseTemporaryRT " + Shader.IdToName(nameID));
        }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest)
        {
            Commands.Add("Blit " + source + " -> " + dest);
        }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat)
        {
            string shader = mat == null || mat.shader == null ? "null" : mat.shader.name;
            Commands.Add("Blit " + source + " -> " + dest + " material '" + shader + "'");
        }
    }
}
