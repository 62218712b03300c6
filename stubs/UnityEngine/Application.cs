// Stand-in for Unity's Application, SystemLanguage, Screen, SystemInfo, SleepTimeout, Handheld and AndroidJavaClass (player services, no device).
using System;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	public enum SystemLanguage
	{
		Chinese = 6,
		English = 10,
		French = 14,
		German = 15,
		Italian = 21,
		Japanese = 22,
		Russian = 30,
		Spanish = 34
	}

	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		public static event LogCallback logMessageReceived;

		// Set by UnityHost.Reset.
		public static string persistentDataPath { get; internal set; }

		public static int targetFrameRate { get; set; } = -1;

		// English unless the environment variable UNITY_SYSTEM_LANGUAGE names another SystemLanguage value.
		public static SystemLanguage systemLanguage
		{
			get
			{
				string name = Environment.GetEnvironmentVariable("UNITY_SYSTEM_LANGUAGE");
				SystemLanguage language;
				if (!string.IsNullOrEmpty(name) && Enum.TryParse(name.Trim(), true, out language) && Enum.IsDefined(typeof(SystemLanguage), language))
					return language;
				return SystemLanguage.English;
			}
		}

		// The player stops after the frame: sets UnityHost.QuitRequested (the start then calls UnityHost.Quit and ends).
		public static void Quit()
		{
			Console.WriteLine("Application.Quit");
			UnityHost.QuitRequested = true;
		}

		public static void LoadLevelAdditive(string name)
		{
			SceneManager.LoadScene(name, LoadSceneMode.Additive);
		}

		public static bool CanStreamedLevelBeLoaded(string levelName)
		{
			return UnityHost.FindSceneBuilder(levelName) != null;
		}

		internal static void RaiseLog(string condition, string stackTrace, LogType type)
		{
			LogCallback handler = logMessageReceived;
			if (handler != null)
				handler(condition, stackTrace, type);
		}

		internal static void ResetState(string path)
		{
			persistentDataPath = path;
			targetFrameRate = -1;
			logMessageReceived = null;
		}
	}

	public static class Screen
	{
		// Set by UnityHost.SetScreen.
		public static int width { get; internal set; } = 1080;
		public static int height { get; internal set; } = 1920;
		public static float dpi { get; internal set; } = 320f;
		public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
	}

	public static class SleepTimeout
	{
		public const int NeverSleep = -1;
		public const int SystemSetting = -2;
	}

	public static class SystemInfo
	{
		/// <summary>
		/// Always false in this stub; Unity reports whether the graphics device is driven from a
		/// separate render thread.
		/// </summary>
		public static bool graphicsMultiThreaded { get { return false; } }
	}

	public static class Handheld
	{
		/// <summary>
		/// Does nothing in this stub; Unity shows the platform's activity indicator on iOS and
		/// Android.
		/// </summary>
		public static void StartActivityIndicator() { }

		public static void StopActivityIndicator() { }

		/// <summary>
		/// Only prints the path here; Unity plays the movie full screen on mobile players.
		/// </summary>
		public static void PlayFullScreenMovie(string path)
		{
			Console.WriteLine("Handheld.PlayFullScreenMovie " + path);
		}
	}

	// No Java here: a static call is printed as "AndroidJavaClass <class>.<method>(<args>)".
	public class AndroidJavaClass
	{
		readonly string className;

		public AndroidJavaClass(string className) { this.className = className; }

		public void CallStatic(string methodName, params object[] args)
		{
			Console.WriteLine("AndroidJavaClass " + className + "." + methodName + "(" + string.Join(", ", args) + ")");
		}
	}
}
