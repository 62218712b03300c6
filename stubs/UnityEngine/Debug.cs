// Stand-in for Unity's UnityEngine.Debug and LogType (console: one line on standard output, no drawing).
using System;

namespace UnityEngine
{
	/// <summary>
	/// Prints each message as one console line and passes it to Application.RaiseLog. This LogType
	/// lacks Unity's Assert value (1), and DrawLine draws nothing, unlike Unity's Scene view lines.
	/// </summary>
	public enum LogType
	{
		Error = 0,
		Warning = 2,
		Log = 3,
		Exception = 4
	}

	public static class Debug
	{
		static readonly object Lock = new object();

		public static void Log(object message) { Write(ToText(message), LogType.Log, string.Empty); }

		public static void LogWarning(object message) { Write(ToText(message), LogType.Warning, string.Empty); }

		public static void LogError(object message) { Write(ToText(message), LogType.Error, new System.Diagnostics.StackTrace(1, true).ToString()); }

		public static void DrawLine(Vector3 start, Vector3 end) { }

		public static void DrawLine(Vector3 start, Vector3 end, Color color) { }

		static string ToText(object message) { return message == null ? "Null" : message.ToString(); }

		static void Write(string condition, LogType type, string stackTrace)
		{
			string line = condition;
			if (type == LogType.Warning)
				line = "Warning: " + condition;
			else if (type == LogType.Error)
				line = "Error: " + condition;
			else if (type == LogType.Exception)
				line = "Error: " + condition + FirstFrame(stackTrace);
			lock (Lock)
			{
				Console.WriteLine(line);
			}
			Application.RaiseLog(condition, stackTrace, type);
		}

		static string FirstFrame(string stackTrace)
		{
			if (string.IsNullOrEmpty(stackTrace))
				return string.Empty;
			int end = stackTrace.IndexOf('\n');
			return " (" + (end < 0 ? stackTrace : stackTrace.Substring(0, end)).Trim() + ")";
		}
	}
}
