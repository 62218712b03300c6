// Stand-in for Unity's UnityEngine.Rendering types (a CommandBuffer is added to a camera; nothing is recorded or executed).
namespace UnityEngine.Rendering
{
    public enum BuiltinRenderTextureType { CurrentActive }
    public enum CameraEvent { AfterEverything }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum ShadowCastingMode { Off, On }

    /// <summary>
    /// The constructors discard their argument, unlike Unity, whose identifier keeps the type, name
    /// ID or texture it names.
    /// </summary>
    public struct RenderTargetIdentifier
    {
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { }
        public RenderTargetIdentifier(int nameID) { }
        public RenderTargetIdentifier(Texture tex) { }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) { return new RenderTargetIdentifier(type); }
        public static implicit operator RenderTargetIdentifier(int nameID) { return new RenderTargetIdentifier(nameID); }
    }

    public class CommandBuffer
    {
        public string name = "";

        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter) { }
        public void ReleaseTemporaryRT(int nameID) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) { }
    }
}
