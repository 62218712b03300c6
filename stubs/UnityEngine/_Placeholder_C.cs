// TEMPORARY placeholder declarations (owner: rendering helper). Delete a line when its type is written for real.
namespace UnityEngine {
public struct BoneWeight{}
public class AnimationClip:Object{} public class Animator:Behaviour{} public class Camera:Behaviour{} public class Cubemap:Texture{} public enum CubemapFace{}
public class Material:Object{} public class Mesh:Object{} public class Renderer:Component{} public class MeshRenderer:Renderer{} public class SkinnedMeshRenderer:Renderer{} public class RenderTexture:Texture{} public class RuntimeAnimatorController:Object{} public class Shader:Object{} public class Sprite:Object{} public class Texture:Object{} public class Texture2D:Texture{}
}
namespace UnityEngine.Rendering {public class Dummy{}}
