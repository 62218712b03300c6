// Stand-in for Unity's UnityEngine.Resources and TextAsset: assets read from every "Resources" folder under the resources root.
// A path "<dir>/<name>" finds "<Resources>/<dir>/<name>.<ext>": .txt .json .bytes .xml .csv .html .htm .yaml .fnt -> TextAsset,
// .png .jpg .jpeg -> Texture2D or Sprite; GameObject prefabs come from UnityHost.RegisterPrefab.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
	public class TextAsset : Object
	{
		internal static readonly List<TextAsset> Live = new List<TextAsset>();

		readonly byte[] data;
		string decoded;

		public TextAsset(string text)
		{
			decoded = text ?? string.Empty;
			data = Encoding.UTF8.GetBytes(decoded);
			Live.Add(this);
		}

		internal TextAsset(byte[] bytes, string assetName)
		{
			data = bytes;
			name = assetName;
			Live.Add(this);
		}

		public string text
		{
			get
			{
				if (decoded == null)
				{
					int bom = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
					decoded = Encoding.UTF8.GetString(data, bom, data.Length - bom);
				}
				return decoded;
			}
		}

		public byte[] bytes { get { return data; } }
	}

	public static class Resources
	{
		static readonly string[] TextExtensions = { ".txt", ".json", ".bytes", ".xml", ".csv", ".html", ".htm", ".yaml", ".fnt" };
		static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg" };

		static List<string> folders;
		static readonly Dictionary<string, Object> Loaded = new Dictionary<string, Object>();
		internal static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

		public static Object Load(string path) { return Load(path, typeof(Object)); }

		public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }

		public static Object Load(string path, Type systemTypeInstance)
		{
			string key = (path ?? string.Empty).Replace('\\', '/').Trim('/');
			if (key.Length == 0)
				return null;
			Type type = systemTypeInstance ?? typeof(Object);

			if (type.IsAssignableFrom(typeof(GameObject)))
			{
				GameObject prefab = LoadPrefab(key);
				if (prefab != null)
					return prefab;
			}

			foreach (string file in FindFiles(key))
			{
				string ext = Path.GetExtension(file).ToLowerInvariant();
				Type kind = null;
				if (Array.IndexOf(TextExtensions, ext) >= 0)
					kind = typeof(TextAsset);
				else if (Array.IndexOf(ImageExtensions, ext) >= 0)
					kind = type == typeof(Sprite) ? typeof(Sprite) : typeof(Texture2D);
				if (kind == null || !type.IsAssignableFrom(kind))
					continue;
				string cacheKey = kind.Name + "|" + file;
				Object asset;
				if (Loaded.TryGetValue(cacheKey, out asset) && asset != null)
					return asset;
				asset = kind == typeof(TextAsset) ? new TextAsset(File.ReadAllBytes(file), Path.GetFileNameWithoutExtension(file)) : LoadImage(file, kind == typeof(Sprite));
				if (asset != null)
				{
					Loaded[cacheKey] = asset;
					return asset;
				}
			}
			return null;
		}

		// Every live GameObject and component, prefab template, TextAsset and loaded asset of that type.
		public static Object[] FindObjectsOfTypeAll(Type type)
		{
			List<Object> found = new List<Object>();
			HashSet<Object> seen = new HashSet<Object>();
			Action<Object> add = o =>
			{
				if (o != null && type.IsInstanceOfType(o) && seen.Add(o))
					found.Add(o);
			};
			List<GameObject> objects = UnityHost.AllObjects();
			foreach (GameObject prefab in Prefabs.Values)
			{
				if (prefab != null)
					AddHierarchy(prefab.transform, objects);
			}
			foreach (GameObject go in objects)
			{
				if (go == null)
					continue;
				add(go);
				foreach (Component c in go.GetComponents<Component>())
					add(c);
			}
			foreach (TextAsset t in TextAsset.Live)
				add(t);
			foreach (Object o in Loaded.Values)
				add(o);
			Array result = Array.CreateInstance(type, found.Count);
			for (int i = 0; i < found.Count; i++)
				result.SetValue(found[i], i);
			return (Object[])result;
		}

		/// <summary>
		/// Nothing is unloaded here, unlike Unity, where this frees assets that nothing references
		/// any more and returns an AsyncOperation to wait on.
		/// </summary>
		public static void UnloadUnusedAssets()
		{
		}

		static void AddHierarchy(Transform t, List<GameObject> list)
		{
			list.Add(t.gameObject);
			for (int i = 0; i < t.childCount; i++)
				AddHierarchy(t.GetChild(i), list);
		}

		static GameObject LoadPrefab(string key)
		{
			GameObject prefab;
			if (Prefabs.TryGetValue(key, out prefab) && prefab != null)
				return prefab;
			Func<GameObject> build = UnityHost.FindPrefabBuilder(key);
			if (build == null)
				return null;
			bool was = UnityHost.BuildingPrefab;
			UnityHost.BuildingPrefab = true;
			try
			{
				prefab = build();
			}
			finally
			{
				UnityHost.BuildingPrefab = was;
			}
			Prefabs[key] = prefab;
			return prefab;
		}

		/// <summary>
		/// Texture2D.LoadImage here decodes only PNG, unlike Unity, which also reads JPG. A .jpg or
		/// .jpeg file therefore yields null, and Load moves on to the next matching file.
		/// </summary>
		static Object LoadImage(string file, bool sprite)
		{
			Texture2D tex = new Texture2D(2, 2);
			if (!tex.LoadImage(File.ReadAllBytes(file)))
				return null;
			tex.name = Path.GetFileNameWithoutExtension(file);
			if (!sprite)
				return tex;
			Sprite s = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
			s.name = tex.name;
			return s;
		}

		static IEnumerable<string> FindFiles(string key)
		{
			if (folders == null)
			{
				folders = new List<string>();
				string root = UnityHost.ResourcesRoot;
				if (!string.IsNullOrEmpty(root) && Directory.Exists(root))
				{
					if (Path.GetFileName(root.TrimEnd('/', '\\')) == "Resources")
						folders.Add(root);
					folders.AddRange(Directory.EnumerateDirectories(root, "Resources", SearchOption.AllDirectories));
				}
			}
			string name = Path.GetFileName(key);
			foreach (string folder in folders)
			{
				string dir = Path.GetDirectoryName(Path.Combine(folder, key.Replace('/', Path.DirectorySeparatorChar)));
				if (!Directory.Exists(dir))
					continue;
				foreach (string file in Directory.GetFiles(dir, name + ".*"))
				{
					if (Path.GetFileNameWithoutExtension(file) == name && !file.EndsWith(".meta", StringComparison.Ordinal))
						yield return file;
				}
			}
		}

		internal static void ResetState()
		{
			folders = null;
			Loaded.Clear();
			Prefabs.Clear();
			TextAsset.Live.Clear();
		}
	}
}
