// TEMPORARY placeholder declarations (owner: core helper). Delete a line when its type is written for real.
namespace UnityEngine {
public class Object{} public class Component:Object{} public class Behaviour:Component{} public class MonoBehaviour:Behaviour{}
public class GameObject:Object{} public class Transform:Component{} public class RectTransform:Transform{}
public class AssetBundle:Object{} public class TextAsset:Object{}
public class HeaderAttribute:System.Attribute{public HeaderAttribute(string s){}} public class HideInInspector:System.Attribute{} public class RangeAttribute:System.Attribute{public RangeAttribute(float a,float b){}} public class SpaceAttribute:System.Attribute{public SpaceAttribute(){} public SpaceAttribute(float f){}} public class TooltipAttribute:System.Attribute{public TooltipAttribute(string s){}}
public enum LogType{}
}
namespace UnityEngine.SceneManagement {public class Dummy{}}
namespace UnityEngine.Profiling {public class Dummy{}}
