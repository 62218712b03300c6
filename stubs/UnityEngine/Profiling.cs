// Stand-in for Unity's UnityEngine.Profiling namespace (imported by src; no profiler calls are made).
namespace UnityEngine.Profiling
{
	public static class Profiler
	{
	}
}
