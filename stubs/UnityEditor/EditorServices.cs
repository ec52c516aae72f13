// Stand-in for Unity's UnityEditor services (EditorPrefs, EditorUtility, EditorApplication, Selection, DragAndDrop, BuildPipeline) (Unity is not on these machines); plain, only the members the project calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEditor.Callbacks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace UnityEditor
{
	public static class EditorPrefs
	{
		/// <summary>
		/// Values live only in memory and are cleared when a project opens, while Unity keeps
		/// EditorPrefs on disk between editor sessions.
		/// </summary>
		internal static Dictionary<string, object> s_values = new Dictionary<string, object>();

		static T Get<T>(string key, T defaultValue)
		{
			object v;
			return s_values.TryGetValue(key, out v) && v is T t ? t : defaultValue;
		}

		public static bool HasKey(string key) { return s_values.ContainsKey(key); }
		public static bool GetBool(string key) { return Get(key, false); }
		public static bool GetBool(string key, bool defaultValue) { return Get(key, defaultValue); }
		public static void SetBool(string key, bool value) { s_values[key] = value; }
		public static int GetInt(string key) { return Get(key, 0); }
		public static int GetInt(string key, int defaultValue) { return Get(key, defaultValue); }
		public static void SetInt(string key, int value) { s_values[key] = value; }
		public static string GetString(string key) { return Get(key, ""); }
		public static string GetString(string key, string defaultValue) { return Get(key, defaultValue); }
		public static void SetString(string key, string value) { s_values[key] = value; }
	}

	public static class EditorUtility
	{
		internal static bool s_cancelRequested;
		internal static Queue<bool> s_dialogAnswers = new Queue<bool>();
		internal static Queue<string> s_folders = new Queue<string>();

		// The host shows no progress bar; it can only ask for the next one to be canceled.
		public static void DisplayProgressBar(string title, string info, float progress) { }
		public static bool DisplayCancelableProgressBar(string title, string info, float progress) { return s_cancelRequested; }
		public static void ClearProgressBar() { s_cancelRequested = false; }

		public static bool DisplayDialog(string title, string message, string ok, string cancel)
		{
			// No dialog appears and nothing waits for a user: the next queued answer is used, or
			// ok when none is queued, and the choice is printed to standard output.
			bool answer = s_dialogAnswers.Count > 0 ? s_dialogAnswers.Dequeue() : true;
			Console.Out.WriteLine("Dialog: " + title + ": " + message + " [" + ok + "/" + cancel + "] -> " + (answer ? ok : cancel));
			return answer;
		}

		public static string OpenFolderPanel(string title, string folder, string defaultName)
		{
			// Title, folder and default name are ignored; with nothing queued it gives the empty
			// string, as Unity does when the panel is canceled.
			return s_folders.Count > 0 ? s_folders.Dequeue() : "";
		}

		public static void UnloadUnusedAssetsImmediate() { }
		public static void FocusProjectWindow() { }

		public static void SetDirty(Object target)
		{
			if (target != null)
				AssetDatabase.s_dirty.Add(target);
		}
	}

	public static class EditorApplication
	{
		public delegate void CallbackFunction();

		public static CallbackFunction update;
		public static CallbackFunction playmodeStateChanged;

		internal static bool s_isPlayingOrWillChangePlaymode;

		public static bool isPlayingOrWillChangePlaymode { get { return s_isPlayingOrWillChangePlaymode; } }
		public static bool isCompiling { get { return false; } }

		// Runs the [MenuItem] method of that path.
		public static bool ExecuteMenuItem(string menuItemPath)
		{
			// Only [MenuItem] methods in the loaded assemblies are searched, so Unity's built-in
			// menu paths give false here.
			MethodInfo item = EditorReflection.MethodsWith<MenuItem>().FirstOrDefault(m => m.GetCustomAttributes<MenuItem>().Any(a => a.menuItem == menuItemPath));
			if (item == null)
				return false;
			EditorReflection.Invoke(item, null, new object[0]);
			return true;
		}
	}

	public enum SelectionMode { Assets = 16 }

	public static class Selection
	{
		public static Object[] objects { get; set; } = new Object[0];

		public static Object activeObject
		{
			get { return objects.Length > 0 ? objects[0] : null; }
			set { objects = value != null ? new Object[] { value } : new Object[0]; }
		}

		public static Object[] GetFiltered(Type type, SelectionMode mode)
		{
			return objects.Where(o => o != null && type.IsInstanceOfType(o) && ((mode & SelectionMode.Assets) == 0 || AssetDatabase.Contains(o))).ToArray();
		}
	}

	public enum DragAndDropVisualMode { None = 0, Copy = 1, Rejected = 32 }

	public static class DragAndDrop
	{
		public static DragAndDropVisualMode visualMode { get; set; }
		public static Object[] objectReferences { get; internal set; } = new Object[0];
		public static void AcceptDrag() { }
	}

	public enum BuildTarget
	{
		StandaloneOSXUniversal = 2, StandaloneOSXIntel = 4, StandaloneWindows = 5, Android = 13,
		StandaloneLinux = 17, StandaloneWindows64 = 19, WebGL = 20, StandaloneLinux64 = 24, StandaloneLinuxUniversal = 25, StandaloneOSXIntel64 = 27
	}

	[Flags]
	public enum BuildOptions { None = 0 }

	public static class BuildPipeline
	{
		// Writes an empty player file, runs the [PostProcessScene] methods once per scene, then the [PostProcessBuild] methods.
		public static string BuildPlayer(string[] levels, string locationPathName, BuildTarget target, BuildOptions options)
		{
			string folder = Path.GetDirectoryName(Path.GetFullPath(locationPathName));
			Directory.CreateDirectory(folder);
			File.WriteAllBytes(locationPathName, new byte[0]);
			string openScene = SceneManager.s_sceneName;
			foreach (string scene in levels)
			{
				SceneManager.s_sceneName = Path.GetFileNameWithoutExtension(scene);
				foreach (MethodInfo m in EditorReflection.MethodsWith<PostProcessSceneAttribute>())
					EditorReflection.Invoke(m, null, new object[0]);
			}
			SceneManager.s_sceneName = openScene;
			foreach (MethodInfo m in EditorReflection.MethodsWith<PostProcessBuildAttribute>())
				EditorReflection.Invoke(m, null, new object[] { target, locationPathName });
			return "";
		}
	}
}
