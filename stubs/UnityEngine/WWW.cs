// Stand-in for Unity's UnityEngine.WWW and WWWForm: file URLs and plain paths are read from disk at once, other URLs are
// fetched with HttpClient in the background. Environment variable UNITY_URL_MAP = "fromPrefix=toPrefix[;fromPrefix=toPrefix...]"
// rewrites a URL starting with fromPrefix (the longest match) to start with toPrefix before fetching.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
	public class WWWForm
	{
		internal readonly List<KeyValuePair<string, string>> Fields = new List<KeyValuePair<string, string>>();

		public void AddField(string fieldName, string value)
		{
			Fields.Add(new KeyValuePair<string, string>(fieldName, value ?? string.Empty));
		}
	}

	public class WWW : CustomYieldInstruction, IDisposable
	{
		static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

		volatile bool done;
		string failure;
		byte[] data;

		public WWW(string url) : this(url, (WWWForm)null)
		{
		}

		public WWW(string url, WWWForm form)
		{
			this.url = url;
			string target = MapUrl(url);
			if (target.StartsWith("file:", StringComparison.OrdinalIgnoreCase) || !target.Contains("://"))
			{
				ReadFile(target);
				return;
			}
			Task.Run(() => Fetch(target, form));
		}

		public string url { get; }

		public bool isDone { get { return done; } }

		/// <summary>
		/// Progress here is only ever 0 or 1, while Unity's WWW reports fractional progress during
		/// a download.
		/// </summary>
		public float progress { get { return done ? 1f : 0f; } }

		public string error { get { return done ? failure : null; } }

		public byte[] bytes { get { return done ? data : null; } }

		public string text
		{
			get
			{
				byte[] b = bytes;
				if (b == null)
					return string.Empty;
				int bom = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
				return Encoding.UTF8.GetString(b, bom, b.Length - bom);
			}
		}

		public override bool keepWaiting { get { return !done; } }

		// Frees the downloaded data.
		public void Dispose()
		{
			// Unity's Dispose also aborts an unfinished request; here a fetch already running is
			// not stopped.
			data = null;
		}

		void ReadFile(string target)
		{
			try
			{
				string path = target.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(target).LocalPath : target;
				data = File.ReadAllBytes(path);
			}
			catch (Exception e)
			{
				data = new byte[0];
				failure = "Couldn't open file " + target + ": " + e.Message;
			}
			done = true;
		}

		void Fetch(string target, WWWForm form)
		{
			try
			{
				HttpResponseMessage response = form == null
					? Client.GetAsync(target).Result
					: Client.PostAsync(target, new FormUrlEncodedContent(form.Fields)).Result;
				data = response.Content.ReadAsByteArrayAsync().Result;
				if (!response.IsSuccessStatusCode)
					failure = (int)response.StatusCode + " " + response.ReasonPhrase;
			}
			catch (Exception e)
			{
				Exception inner = e is AggregateException && e.InnerException != null ? e.InnerException : e;
				data = new byte[0];
				failure = inner.Message;
			}
			done = true;
		}

		static string MapUrl(string url)
		{
			string map = Environment.GetEnvironmentVariable("UNITY_URL_MAP");
			if (string.IsNullOrEmpty(map) || url == null)
				return url ?? string.Empty;
			string from = null, to = null;
			foreach (string pair in map.Split(';'))
			{
				int eq = pair.IndexOf('=');
				if (eq <= 0)
					continue;
				string f = pair.Substring(0, eq).Trim();
				if (url.StartsWith(f, StringComparison.Ordinal) && (from == null || f.Length > from.Length))
				{
					from = f;
					to = pair.Substring(eq + 1).Trim();
				}
			}
			return from == null ? url : to + url.Substring(from.Length);
		}
	}
}
