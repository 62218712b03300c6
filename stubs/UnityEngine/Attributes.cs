// Stand-in for Unity's inspector attributes and the HideFlags and SendMessageOptions enums (engine API, no editor).
namespace UnityEngine
{
	public class HeaderAttribute : System.Attribute
	{
		/// <summary>
		/// Drops the text, which Unity keeps in header.
		/// </summary>
		public HeaderAttribute(string header) { }
	}

	public class HideInInspector : System.Attribute
	{
	}

	public class RangeAttribute : System.Attribute
	{
		public RangeAttribute(float min, float max) { }
	}

	public class SpaceAttribute : System.Attribute
	{
		public SpaceAttribute() { }
		public SpaceAttribute(float height) { }
	}

	public class TooltipAttribute : System.Attribute
	{
		public TooltipAttribute(string tooltip) { }
	}

	public enum HideFlags
	{
		HideAndDontSave = 61
	}

	public enum SendMessageOptions
	{
		RequireReceiver = 0,
		DontRequireReceiver = 1
	}
}
