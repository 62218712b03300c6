// Stand-in for Unity's inspector attributes and the HideFlags and SendMessageOptions enums (engine API, no editor).
namespace UnityEngine
{
	public class HeaderAttribute : System.Attribute
	{
		public readonly string header;
		public HeaderAttribute(string header) { this.header = header; }
	}

	public class HideInInspector : System.Attribute
	{
	}

	public class RangeAttribute : System.Attribute
	{
		public readonly float min;
		public readonly float max;
		public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
	}

	public class SpaceAttribute : System.Attribute
	{
		public readonly float height;
		public SpaceAttribute() { height = 8f; }
		public SpaceAttribute(float height) { this.height = height; }
	}

	public class TooltipAttribute : System.Attribute
	{
		public readonly string tooltip;
		public TooltipAttribute(string tooltip) { this.tooltip = tooltip; }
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
