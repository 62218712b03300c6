// Stand-in for Unity's UnityEngine.Physics raycasts, RaycastHit, Collider, SphereCollider and LayerMask (sphere colliders only, no simulation).
namespace UnityEngine
{
	public struct RaycastHit
	{
		public Vector3 point { get; internal set; }
		public float distance { get; internal set; }
	}

	public class Collider : Component
	{
		public bool enabled { get; set; } = true;
	}

	public class SphereCollider : Collider
	{
		public Vector3 center { get; set; }
		public float radius { get; set; } = 0.5f;
	}

	public struct LayerMask
	{
		// Unity's built-in layers; -1 for any other name.
		public static int NameToLayer(string layerName)
		{
			switch (layerName)
			{
				case "Default": return 0;
				case "TransparentFX": return 1;
				case "Ignore Raycast": return 2;
				case "Water": return 4;
				case "UI": return 5;
				default: return -1;
			}
		}
	}

	public static class Physics
	{
		// The nearest hit of the ray on an enabled SphereCollider of an active object, within maxDistance.
		// A ray starting inside a sphere does not hit it.
		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
		{
			hitInfo = new RaycastHit();
			bool hit = false;
			Vector3 dir = ray.direction.normalized;
			foreach (GameObject go in UnityHost.AllObjects())
			{
				if (go == null || !go.activeInHierarchy)
					continue;
				foreach (SphereCollider sphere in go.GetComponents<SphereCollider>())
				{
					if (!sphere.enabled)
						continue;
					Vector3 scale = go.transform.lossyScale;
					float r = sphere.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
					Vector3 c = go.transform.TransformPoint(sphere.center);
					Vector3 oc = ray.origin - c;
					float b = Vector3.Dot(oc, dir);
					float cc = Vector3.Dot(oc, oc) - r * r;
					float disc = b * b - cc;
					if (cc <= 0f || disc < 0f)
						continue;
					float t = -b - Mathf.Sqrt(disc);
					if (t < 0f || t > maxDistance || (hit && t >= hitInfo.distance))
						continue;
					Vector3 p = ray.origin + dir * t;
					hitInfo = new RaycastHit { point = p, distance = t };
					hit = true;
				}
			}
			return hit;
		}
	}
}
