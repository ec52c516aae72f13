/*
 * Keeps project-wide string settings in an in-memory dictionary and stores them in a binary file
 * under the project's settings folder. Load checks a leading signature string and then replaces
 * the dictionary with the file's key/value pairs. If the file is missing, Save creates it from the
 * current values; any other failure only logs a warning. The getters read only memory, so Load
 * must run before they reflect the file, and SetString changes persist only after Save.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

//  Settings like this should probably be project-specific. But we can't use EditorPrefs or the PlayerPrefs classes for project settings so we have to roll our own.

namespace ValreVio
{
	public static class ProjectSettings
	{
		/// <summary>
		/// Resolved once, when the class is first used, against the process's current working
		/// directory.
		/// </summary>
		private static string FullPath = Path.GetFullPath("ProjectSettings/AmplifySettings.asset");
		private const string RelativePath = "ProjectSettings/AmplifySettings.asset";

		/// <summary>
		/// Written first by Save and compared by Load; a file that does not start with this exact
		/// string is rejected.
		/// </summary>
		private const string Signature = "{475EFAE0-A8A8-493F-A83A-67E718F595BD}";
		private static Dictionary<string, string> m_strings = new Dictionary<string, string>();

		public static bool HasKey(string key)
		{
			return m_strings.ContainsKey(key);
		}

		public static string GetString(string key)
		{
			string value;
			// A missing key yields null here, while the overload below yields the caller's
			// default.
			return m_strings.TryGetValue(key, out value) ? value : null;
		}

		public static string GetString(string key, string defaultValue)
		{
			string value;
			return m_strings.TryGetValue(key, out value) ? value : defaultValue;
		}

		public static void SetString(string key, string value)
		{
			m_strings[key] = value;
		}

		public static void Load()
		{
			try
			{
				using (var fs = new FileStream(FullPath, FileMode.Open, FileAccess.Read))
				using (var rd = new BinaryReader(fs))
				{
					string sig = rd.ReadString();
					// Thrown before the Clear below, so a file with the wrong signature leaves the
					// in-memory values as they were.
					if (sig != Signature) throw new Exception();

					m_strings.Clear();

					int stringCount = rd.ReadInt32();
					// Negative counts are rejected. Dictionary.Add below throws on a duplicate
					// key, which leaves the pairs read so far in place and logs the warning.
					if (stringCount < 0 || stringCount == Int32.MaxValue) throw new Exception();
					for (int i = 0; i < stringCount; i++)
					{
						string key = rd.ReadString();
						string value = rd.ReadString();
						m_strings.Add(key, value);
					}
					// Reads the two trailing counts so the layout matches what Save writes.
					int intCount = rd.ReadInt32();
					int boolCount = rd.ReadInt32();
				}
			}
			catch (Exception e)
			{
				// Exact type match, so only a missing file leads to Save creating a new file from
				// the current in-memory values.
				if (e.GetType() == typeof(FileNotFoundException))
				{
					Save();
				}
				else
				{
					Debug.LogWarning("[ValreVio] Failed importing \"" + RelativePath + "\". Reverting to default settings.");
				}
			}
		}

		public static void Save()
		{
			try
			{
				// FileMode.Create truncates an existing file, so the whole dictionary is rewritten
				// each time.
				using (var fs = new FileStream(FullPath, FileMode.Create, FileAccess.Write))
				using (var wr = new BinaryWriter(fs))
				{
					wr.Write(Signature);

					wr.Write(m_strings.Count);
					foreach (var kv in m_strings)
					{
						wr.Write(kv.Key);
						wr.Write(kv.Value);
					}

					// Two zero counts complete the layout that Load expects after the string
					// pairs.
					wr.Write(0);
					wr.Write(0);
				}
			}
			catch (Exception)
			{
				Debug.LogWarning("[ValreVio] Failed saving \"" + RelativePath + "\".");
			}
		}
	};
}
