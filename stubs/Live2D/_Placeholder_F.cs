namespace live2d { public class ALive2DModel{} } namespace live2d.framework { public class Dummy{} } public class LAppModel{} public class LAppModelProxy : UnityEngine.MonoBehaviour {}
