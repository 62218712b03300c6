// TEMPORARY placeholder declarations (owner: UI helper). Delete a line when its type is written for real.
namespace UnityEngine.UI { public class Button:UnityEngine.Behaviour{} public class Image:UnityEngine.Behaviour{} public class InputField:UnityEngine.Behaviour{} public class RawImage:UnityEngine.Behaviour{} public class ScrollRect:UnityEngine.Behaviour{} public class Text:UnityEngine.Behaviour{} }
namespace UnityEngine.EventSystems {public class Dummy{}} namespace UnityEngine.Events {public class Dummy{}}
