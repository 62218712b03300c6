using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;
using Xunit;

// The engine stand-in is one static world: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Support
{
	[DllImport("libc", CharSet = CharSet.Ansi)] static extern int setenv(string name, string value, int overwrite);
	[DllImport("libc", CharSet = CharSet.Ansi)] static extern int unsetenv(string name);
	[DllImport("FaceRig")] public static extern void FaceRigTest_SetDlcBought(string id, int bought);
	// The signed-in player's savegame lives in the native stand-in: set before the start reads it.
	[DllImport("FaceRig")] public static extern void setTimeString(string str, int rewardType);
	[DllImport("FaceRig")] public static extern void setDayCount(int count);
	[DllImport("FaceRig")] public static extern void setLoyaltyPoints(int number);

	// A setting seen by .NET and by the native stand-in (which reads it with getenv).
	public static void SetEnv(string name, string value)
	{
		Environment.SetEnvironmentVariable(name, value);
		// Environment.SetEnvironmentVariable alone does not reach the native environment on Unix,
		// so the libc call mirrors it there; null removes the variable on both sides.
		if (value == null) unsetenv(name); else setenv(name, value, 1);
	}

	public static string NewDataFolder()
	{
		// A new GUID folder for each call keeps tests from sharing saved data.
		string dir = Path.Combine(Path.GetTempPath(), "facerig-tests", Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	static readonly Dictionary<FieldInfo, object> s_StaticsAtStart = new Dictionary<FieldInfo, object>();

	/// <summary>
	/// This runs on first use of Support, before any Boot, so the values kept are the ones the type
	/// initializers set.
	/// </summary>
	static Support()
	{
		foreach (Type type in typeof(MainScript).Assembly.GetTypes())
		{
			// Static fields of an open generic type cannot be read.
			if (type.IsGenericTypeDefinition)
				continue;
			foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
			{
				// Constants have no storage and readonly statics cannot be set, so both are left
				// out.
				if (!field.IsLiteral && !field.IsInitOnly)
					s_StaticsAtStart[field] = field.GetValue(null);
			}
		}
	}

	// The app's static fields as a new process has them (a second start in one test process sees no leftovers).
	static void ResetAppStatics()
	{
		foreach (KeyValuePair<FieldInfo, object> entry in s_StaticsAtStart)
		{
			entry.Key.SetValue(null, entry.Value);
			// The snapshot holds the same list object the app has filled since, so restoring the
			// field alone would keep the old entries.
			if (entry.Value is IList list && !list.IsFixedSize)
				list.Clear();
		}
	}

	// The program as the start joins it: main scene, registered scenes, first frames.
	public static string Boot(string dataFolder = null)
	{
		dataFolder = dataFolder ?? NewDataFolder();
		ResetAppStatics();
		App.Boot(dataFolder);
		return dataFolder;
	}

	// The start, the daily-login panel dismissed and the first-use intro tapped away.
	public static string StartApp(string dataFolder = null)
	{
		dataFolder = Boot(dataFolder);
		App.Command("click HideDailyLogin");
		App.Command("tap");
		return dataFolder;
	}

	public static void Frames(int n) { App.Command("frames " + n); }

	// Tracker frames replayed from a new file (one frame a line, the last one holds).
	public static void Track(params string[] frames)
	{
		string file = Path.Combine(NewDataFolder(), "tracker.txt");
		File.WriteAllLines(file, frames);
		SetEnv("FACERIG_TRACKER_FILE", file);
	}

	// The lines the program printed while it ran.
	public static string[] Output(Action run)
	{
		TextWriter console = Console.Out;
		StringWriter output = new StringWriter();
		// Restored in finally so a throwing run does not leave later output captured.
		Console.SetOut(output);
		try
		{
			run();
		}
		finally
		{
			Console.SetOut(console);
		}
		// Output ending in a newline gives a last empty entry.
		return output.ToString().Split('\n');
	}

	public static string[] Items(string window)
	{
		return App.Find(window + "/Viewport/Content").transform.Cast<Transform>().Select(t => t.name).ToArray();
	}

	public static void Near(Vector3 expected, Vector3 actual, string name = "")
	{
		Assert.True((expected - actual).magnitude < 1e-4f, name + " expected " + expected + " got " + actual);
	}

	public static void NoExceptions()
	{
		Assert.True(UnityHost.Exceptions.Count == 0, string.Join("\n", UnityHost.Exceptions));
	}
}
