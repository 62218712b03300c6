// Stand-in for Unity's UnityEngine.JsonUtility: public fields to and from JSON (System.Text.Json).
using System.Text.Json;

namespace UnityEngine
{
	public static class JsonUtility
	{
		/// <summary>
		/// Unlike Unity, public properties are written and read too.
		/// </summary>
		static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

		public static T FromJson<T>(string json)
		{
			if (string.IsNullOrEmpty(json))
				return default(T);
			return JsonSerializer.Deserialize<T>(json, Options);
		}

		public static string ToJson(object obj)
		{
			if (obj == null)
				return string.Empty;
			return JsonSerializer.Serialize(obj, obj.GetType(), Options);
		}
	}
}
