// Stand-in for Unity's UnityEngine runtime services (Debug, Application, Time, Screen, PlayerPrefs, Resources, Profiler, SceneManager) (Unity is not on these machines); plain, only the members the project calls.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
	public static class Debug
	{
		public static void Log(object message) { Console.Out.WriteLine("Log: " + message); }
		public static void LogWarning(object message) { Console.Out.WriteLine("Warning: " + message); }
		public static void LogError(object message) { Console.Out.WriteLine("Error: " + message); }
		public static void LogException(Exception exception) { Console.Out.WriteLine("Error: " + exception); }
	}

	public static class Application
	{
		internal static bool s_isPlaying;

		public static bool isPlaying { get { return s_isPlaying; } }
		public static string dataPath { get { return Directory.GetCurrentDirectory().Replace('\\', '/') + "/Assets"; } }
		public static string unityVersion { get { return "5.6.0f3"; } }
	}

	public static class Time
	{
		internal static float s_realtime;
		internal static int s_frameCount;

		public static float realtimeSinceStartup { get { return s_realtime; } }
		public static int frameCount { get { return s_frameCount; } }
	}

	public static class Screen
	{
		/// <summary>
		/// A fixed 1024 x 768 here; Unity gives the size of the current screen or game view.
		/// </summary>
		public static int width { get { return 1024; } }
		public static int height { get { return 768; } }
	}

	public static class PlayerPrefs
	{
		internal static Dictionary<string, string> s_values = new Dictionary<string, string>();

		public static string GetString(string key, string defaultValue)
		{
			string v;
			return s_values.TryGetValue(key, out v) ? v : defaultValue;
		}
		public static void SetString(string key, string value) { s_values[key] = value; }
	}

	public static class Resources
	{
		/// <summary>
		/// Does nothing here; Unity frees the asset's memory until it is loaded again.
		/// </summary>
		public static void UnloadAsset(Object assetToUnload) { }
	}

	public static class Profiler
	{
		public static uint usedHeapSize { get { return (uint)Math.Min(GC.GetTotalMemory(false), uint.MaxValue); } }
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class SerializeField : Attribute { }

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ExecuteInEditMode : Attribute { }
}

namespace UnityEngine.SceneManagement
{
	public struct Scene
	{
		public string name { get { return SceneManager.s_sceneName; } }
		public int buildIndex { get { return 0; } }
	}

	public static class SceneManager
	{
		internal static string s_sceneName = "Untitled";

		public static Scene GetActiveScene() { return new Scene(); }
	}
}
