// Stand-in for Unity's UnityEngine.SceneManagement (scenes are builders registered with UnityHost.RegisterScene).
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode
	{
		Additive = 1
	}

	public static class SceneManager
	{
		static readonly List<string> Loaded = new List<string>();

		// Runs the scene's builder at once with UnityHost.LoadingScene set, so the objects it creates belong to the scene;
		// their Awake/OnEnable have run on return.
		public static void LoadScene(string sceneName, LoadSceneMode mode)
		{
			System.Action build = UnityHost.FindSceneBuilder(sceneName);
			if (build == null)
			{
				Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
				return;
			}
			string name = UnityHost.SceneName(sceneName);
			Loaded.Add(name);
			string previous = UnityHost.LoadingScene;
			UnityHost.LoadingScene = name;
			try
			{
				build();
			}
			finally
			{
				UnityHost.LoadingScene = previous;
			}
		}

		// Destroys the root objects of the scene with their children; false if no scene of that name is loaded.
		public static bool UnloadScene(string sceneName)
		{
			string name = UnityHost.SceneName(sceneName);
			if (!Loaded.Remove(name))
				return false;
			foreach (GameObject go in UnityHost.AllObjects())
			{
				if (go != null && go.sceneName == name && go.transform.parent == null)
					Object.DestroyImmediate(go);
			}
			return true;
		}

		internal static void ResetState()
		{
			Loaded.Clear();
		}
	}
}
