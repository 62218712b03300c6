// Stand-in for Unity's UnityEngine.AssetBundle: the bundle bytes are a plain UTF-8 text manifest, not Unity's binary format.
// Manifest: one entry a line; blank lines and lines starting with '#' are skipped; any other line makes the bytes invalid.
//   scene <path>            a scene of the bundle, e.g. "scene Assets/Scenes/Avatars/avatar01.unity" (load it by its file name
//                           through UnityHost.RegisterScene / Application.LoadLevelAdditive)
//   asset <name>[ <text>]   an asset name (GetAllAssetNames gives it in lower case); the optional rest of the line is the
//                           text of a TextAsset returned by LoadAsset<TextAsset>(name) ("\n" and "\\" escapes)
// LoadFromMemory of empty or invalid bytes and LoadFromFile of a missing file log an error and return null.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
	public class AssetBundle : Object
	{
		readonly List<string> scenes = new List<string>();
		readonly List<string> assets = new List<string>();
		readonly Dictionary<string, string> texts = new Dictionary<string, string>();

		AssetBundle()
		{
		}

		public static AssetBundle LoadFromMemory(byte[] binary)
		{
			AssetBundle bundle = Parse(binary);
			if (bundle == null)
			{
				Debug.LogError("Failed to read data for the AssetBundle 'Memory'.");
				return null;
			}
			return bundle;
		}

		public static AssetBundle LoadFromFile(string path)
		{
			if (!File.Exists(path))
			{
				Debug.LogError("Unable to open archive file: " + path);
				return null;
			}
			AssetBundle bundle = Parse(File.ReadAllBytes(path));
			if (bundle == null)
			{
				Debug.LogError("Failed to read data for the AssetBundle '" + Path.GetFileName(path) + "'.");
				return null;
			}
			bundle.name = Path.GetFileName(path);
			return bundle;
		}

		public string[] GetAllScenePaths() { return scenes.ToArray(); }

		public string[] GetAllAssetNames() { return assets.ToArray(); }

		public T LoadAsset<T>(string name) where T : Object
		{
			if (name == null)
				return null;
			string key = name.ToLowerInvariant();
			foreach (string asset in assets)
			{
				string text;
				if ((asset == key || Path.GetFileNameWithoutExtension(asset) == key || Path.GetFileName(asset) == key) && texts.TryGetValue(asset, out text))
				{
					TextAsset result = new TextAsset(text);
					result.name = Path.GetFileNameWithoutExtension(asset);
					return result as T;
				}
			}
			return null;
		}

		public void Unload(bool unloadAllLoadedObjects)
		{
			scenes.Clear();
			assets.Clear();
			texts.Clear();
		}

		static AssetBundle Parse(byte[] binary)
		{
			if (binary == null || binary.Length == 0)
				return null;
			AssetBundle bundle = new AssetBundle();
			foreach (string raw in Encoding.UTF8.GetString(binary).Split('\n'))
			{
				string line = raw.TrimEnd('\r');
				if (line.Trim().Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
					continue;
				if (line.StartsWith("scene ", StringComparison.Ordinal) && line.Length > 6)
				{
					bundle.scenes.Add(line.Substring(6).Trim());
				}
				else if (line.StartsWith("asset ", StringComparison.Ordinal) && line.Trim().Length > 5)
				{
					string rest = line.Substring(6).TrimStart();
					int space = rest.IndexOf(' ');
					string asset = (space < 0 ? rest : rest.Substring(0, space)).ToLowerInvariant();
					bundle.assets.Add(asset);
					if (space >= 0)
						bundle.texts[asset] = Unescape(rest.Substring(space + 1));
				}
				else
					return null;
			}
			return bundle;
		}

		static string Unescape(string s)
		{
			StringBuilder sb = new StringBuilder(s.Length);
			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] == '\\' && i + 1 < s.Length)
				{
					char n = s[++i];
					sb.Append(n == 'n' ? '\n' : n);
				}
				else
					sb.Append(s[i]);
			}
			return sb.ToString();
		}
	}
}
