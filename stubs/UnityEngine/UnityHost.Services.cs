// Stand-in only: the service part of the player host (scene and prefab registries, screen, reset of the services).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	public static partial class UnityHost
	{
		static readonly Dictionary<string, Action> SceneBuilders = new Dictionary<string, Action>();
		static readonly Dictionary<string, Func<GameObject>> PrefabBuilders = new Dictionary<string, Func<GameObject>>();

		internal static string ResourcesRoot { get; private set; }

		// Set by Application.Quit (the app asked to close); false after Reset.
		public static bool QuitRequested { get; internal set; }

		// SceneManager.LoadScene(name, Additive) / Application.LoadLevelAdditive run build; Application.CanStreamedLevelBeLoaded
		// is true for it. A name given as a path ("Assets/Scenes/Avatars/x.unity") is matched by its file name without extension.
		public static void RegisterScene(string name, Action build)
		{
			SceneBuilders[SceneName(name)] = build;
		}

		// Resources.Load(path) returns the GameObject that build returns, built once as a template (BuildingPrefab set meanwhile).
		public static void RegisterPrefab(string resourcesPath, Func<GameObject> build)
		{
			Resources.Prefabs.Remove(ResourceKey(resourcesPath));
			PrefabBuilders[ResourceKey(resourcesPath)] = build;
		}

		public static void SetScreen(int width, int height, float dpi)
		{
			Screen.width = width;
			Screen.height = height;
			Screen.dpi = dpi;
		}

		static partial void ResetServices(string persistentDataPath, string resourcesRoot)
		{
			ResourcesRoot = resourcesRoot;
			QuitRequested = false;
			SceneBuilders.Clear();
			PrefabBuilders.Clear();
			Application.ResetState(persistentDataPath);
			Screen.sleepTimeout = SleepTimeout.SystemSetting;
			Resources.ResetState();
			SceneManager.ResetState();
			PlayerPrefs.Load(persistentDataPath);
		}

		internal static string SceneName(string nameOrPath)
		{
			string name = Path.GetFileName((nameOrPath ?? string.Empty).Replace('\\', '/'));
			return name.EndsWith(".unity", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 6) : name;
		}

		internal static Action FindSceneBuilder(string nameOrPath)
		{
			Action build;
			return SceneBuilders.TryGetValue(SceneName(nameOrPath), out build) ? build : null;
		}

		internal static Func<GameObject> FindPrefabBuilder(string key)
		{
			Func<GameObject> build;
			return PrefabBuilders.TryGetValue(key, out build) ? build : null;
		}

		static string ResourceKey(string path)
		{
			return (path ?? string.Empty).Replace('\\', '/').Trim('/');
		}
	}
}
