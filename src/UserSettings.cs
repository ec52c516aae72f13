/*
 * Stores per-user settings through EditorPrefs, which keeps them per machine user rather than in
 * the project. It mirrors ProjectSettings' string interface and adds bool and int accessors. Every
 * call reads or writes straight through, with no caching.
 */
using UnityEditor;

namespace ValreVio
{
	public static class UserSettings
	{
		public static bool HasKey(string key) { return EditorPrefs.HasKey(key); }

		/// <summary>
		/// Unlike ProjectSettings.GetString, a missing key does not yield null here; EditorPrefs
		/// returns its own default instead.
		/// </summary>
		public static string GetString(string key) { return EditorPrefs.GetString(key); }
		public static string GetString(string key, string defaultValue) { return EditorPrefs.GetString(key, defaultValue); }
		public static void SetString(string key, string value) { EditorPrefs.SetString(key, value); }

		public static bool GetBool(string key) { return EditorPrefs.GetBool(key); }
		public static bool GetBool(string key, bool defaultValue) { return EditorPrefs.GetBool(key, defaultValue); }
		public static void SetBool(string key, bool value) { EditorPrefs.SetBool(key, value); }

		public static int GetInt(string key) { return EditorPrefs.GetInt(key); }
		public static int GetInt(string key, int defaultValue) { return EditorPrefs.GetInt(key, defaultValue); }
		public static void SetInt(string key, int value) { EditorPrefs.SetInt(key, value); }
	}
}
