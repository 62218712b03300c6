// Stand-in for Unity's UnityEngine.PlayerPrefs: kept in memory, saved to <persistentDataPath>/PlayerPrefs.txt.
// File format: one entry a line, "<key>\t<type>\t<value>", type i (int) or s (string); in key and value
// backslash, tab, CR and LF are written as \\, \t, \r, \n.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
	public static class PlayerPrefs
	{
		const string FileName = "PlayerPrefs.txt";
		static readonly object Lock = new object();
		static readonly Dictionary<string, KeyValuePair<char, string>> Values = new Dictionary<string, KeyValuePair<char, string>>();

		public static bool HasKey(string key)
		{
			lock (Lock) return Values.ContainsKey(key);
		}

		public static int GetInt(string key) { return GetInt(key, 0); }

		public static int GetInt(string key, int defaultValue)
		{
			KeyValuePair<char, string> entry;
			lock (Lock)
			{
				if (!Values.TryGetValue(key, out entry) || entry.Key != 'i')
					return defaultValue;
			}
			return int.Parse(entry.Value, System.Globalization.CultureInfo.InvariantCulture);
		}

		public static void SetInt(string key, int value)
		{
			lock (Lock) Values[key] = new KeyValuePair<char, string>('i', value.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}

		public static string GetString(string key) { return GetString(key, string.Empty); }

		public static string GetString(string key, string defaultValue)
		{
			KeyValuePair<char, string> entry;
			lock (Lock)
			{
				if (!Values.TryGetValue(key, out entry) || entry.Key != 's')
					return defaultValue;
			}
			return entry.Value;
		}

		public static void SetString(string key, string value)
		{
			lock (Lock) Values[key] = new KeyValuePair<char, string>('s', value ?? string.Empty);
		}

		public static void Save()
		{
			string dir = Application.persistentDataPath;
			// With no persistentDataPath, nothing is written and the values last only until the
			// next Load, while Unity's PlayerPrefs.Save does not depend on that path.
			if (string.IsNullOrEmpty(dir))
				return;
			StringBuilder sb = new StringBuilder();
			lock (Lock)
			{
				foreach (KeyValuePair<string, KeyValuePair<char, string>> pair in Values)
					sb.Append(Escape(pair.Key)).Append('\t').Append(pair.Value.Key).Append('\t').Append(Escape(pair.Value.Value)).Append('\n');
			}
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, FileName), sb.ToString());
		}

		// UnityHost.Reset: forget what is in memory, read what the last Save wrote.
		internal static void Load(string dir)
		{
			lock (Lock)
			{
				Values.Clear();
				string file = Path.Combine(dir, FileName);
				if (!File.Exists(file))
					return;
				foreach (string line in File.ReadAllLines(file))
				{
					string[] parts = line.Split('\t');
					if (parts.Length != 3 || parts[1].Length != 1)
						continue;
					Values[Unescape(parts[0])] = new KeyValuePair<char, string>(parts[1][0], Unescape(parts[2]));
				}
			}
		}

		static string Escape(string s)
		{
			return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
		}

		static string Unescape(string s)
		{
			StringBuilder sb = new StringBuilder(s.Length);
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				if (c == '\\' && i + 1 < s.Length)
				{
					char n = s[++i];
					sb.Append(n == 't' ? '\t' : n == 'r' ? '\r' : n == 'n' ? '\n' : n);
				}
				else
					sb.Append(c);
			}
			return sb.ToString();
		}
	}
}
