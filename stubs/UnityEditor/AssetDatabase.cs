// Stand-in for Unity's UnityEditor AssetDatabase and importers (Unity is not on these machines); plain, only the members the project calls.
// The project is the current directory; assets are the files and folders under Assets/ (.meta files left out).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
	/// <summary>
	/// This stub has only this one member, while Unity's TextureImporterFormat lists many formats.
	/// </summary>
	public enum TextureImporterFormat { AutomaticCompressed = -1 }

	public class AssetPostprocessor { }

	public class AssetModificationProcessor { }

	public sealed class DefaultAsset : Object { }

	public class AssetImporter : Object
	{
		internal static Dictionary<string, AssetImporter> s_importers = new Dictionary<string, AssetImporter>();

		public string assetPath { get; internal set; }

		public ulong assetTimeStamp
		{
			get { return (ulong)(File.Exists(assetPath) ? File.GetLastWriteTimeUtc(assetPath) : Directory.GetLastWriteTimeUtc(assetPath)).Ticks; }
		}

		public static AssetImporter GetAtPath(string path)
		{
			AssetImporter importer;
			if (path == null || !AssetDatabase.Exists(path))
				return null;
			if (!s_importers.TryGetValue(path, out importer))
			{
				importer = AssetDatabase.IsImage(path) ? new TextureImporter() : new AssetImporter();
				importer.assetPath = path;
				s_importers[path] = importer;
			}
			return importer;
		}
	}

	public sealed class TextureImporter : AssetImporter
	{
		public bool mipmapEnabled { get; set; } = true;
		public int maxTextureSize { get; set; } = 2048;
		public bool isReadable { get; set; }
		public TextureImporterFormat textureFormat { get; set; } = TextureImporterFormat.AutomaticCompressed;
		public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
		public bool linearTexture { get; set; }
	}

	public static class AssetDatabase
	{
		static readonly string[] s_imageExtensions = { ".png", ".jpg", ".jpeg", ".tga", ".bmp", ".tif", ".tiff", ".psd", ".exr", ".hdr", ".gif", ".dds" };

		static Dictionary<string, Object> s_objects = new Dictionary<string, Object>();
		static Dictionary<Object, string> s_paths = new Dictionary<Object, string>(ReferenceEqualityComparer.Instance);
		static Dictionary<string, string> s_guidByPath = new Dictionary<string, string>();
		static Dictionary<string, string> s_pathByGuid = new Dictionary<string, string>();
		static Dictionary<string, DateTime> s_listing = new Dictionary<string, DateTime>();
		static List<KeyValuePair<string, string>> s_moves = new List<KeyValuePair<string, string>>();
		internal static HashSet<Object> s_dirty = new HashSet<Object>(ReferenceEqualityComparer.Instance);

		internal static void ResetAll()
		{
			s_objects.Clear();
			s_paths.Clear();
			s_guidByPath.Clear();
			s_pathByGuid.Clear();
			s_moves.Clear();
			s_dirty.Clear();
			AssetImporter.s_importers.Clear();
			s_listing = List();
		}

		internal static bool IsImage(string path) { return s_imageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()); }
		internal static bool Exists(string path) { return File.Exists(path) || Directory.Exists(path); }

		// The files and folders under Assets/ with their write times.
		static Dictionary<string, DateTime> List()
		{
			Dictionary<string, DateTime> listing = new Dictionary<string, DateTime>();
			if (Directory.Exists("Assets"))
				foreach (string entry in Directory.EnumerateFileSystemEntries("Assets", "*", SearchOption.AllDirectories))
				{
					string path = entry.Replace('\\', '/');
					if (path.EndsWith(".meta") || path.Split('/').Any(p => p.StartsWith(".") || p.EndsWith("~")))
						continue;
					listing[path] = Directory.Exists(path) ? DateTime.MinValue : File.GetLastWriteTimeUtc(path);
				}
			return listing;
		}

		public static string[] GetAllAssetPaths()
		{
			List<string> paths = List().Keys.ToList();
			paths.Sort(StringComparer.Ordinal);
			return paths.ToArray();
		}

		/// <summary>
		/// Unity reads an asset's GUID from its .meta file. This stub ignores .meta files and
		/// hashes the path with MD5 instead, falling back to a random GUID on a clash.
		/// </summary>
		public static string AssetPathToGUID(string path)
		{
			string guid;
			if (s_guidByPath.TryGetValue(path, out guid))
				return guid;
			if (!Exists(path) || !(path == "Assets" || path.StartsWith("Assets/")))
				return "";
			using (MD5 md5 = MD5.Create())
				guid = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(path)).Select(b => b.ToString("x2")));
			while (s_pathByGuid.ContainsKey(guid))
				guid = Guid.NewGuid().ToString("N");
			s_guidByPath[path] = guid;
			s_pathByGuid[guid] = path;
			return guid;
		}

		// A GUID is made from the asset's path when first asked for (so a later run gives the same one), and kept when the file moves.
		public static string GUIDToAssetPath(string guid)
		{
			string path;
			if (guid != null && !s_pathByGuid.ContainsKey(guid))
				foreach (string p in GetAllAssetPaths())
					AssetPathToGUID(p);
			if (guid != null && s_pathByGuid.TryGetValue(guid, out path) && Exists(path))
				return path;
			return "";
		}

		public static string GetAssetPath(Object assetObject)
		{
			string path;
			if (assetObject != null && s_paths.TryGetValue(assetObject, out path))
				return path;
			return "";
		}

		public static bool Contains(Object obj) { return GetAssetPath(obj) != ""; }

		public static Object LoadMainAssetAtPath(string assetPath)
		{
			Object obj;
			if (assetPath == null)
				return null;
			if (s_objects.TryGetValue(assetPath, out obj) && obj != null)
				return obj;
			if (!Exists(assetPath))
				return null;
			obj = Load(assetPath);
			if (obj != null && !s_objects.ContainsKey(assetPath))
				Register(obj, assetPath);
			return obj;
		}

		public static Object LoadAssetAtPath(string assetPath, Type type)
		{
			Object obj = LoadMainAssetAtPath(assetPath);
			return obj != null && type.IsInstanceOfType(obj) ? obj : null;
		}

		public static T LoadAssetAtPath<T>(string assetPath) where T : Object
		{
			return LoadAssetAtPath(assetPath, typeof(T)) as T;
		}

		static void Register(Object obj, string path)
		{
			s_objects[path] = obj;
			s_paths[obj] = path;
			obj.m_persistent = true;
		}

		static Object Load(string path)
		{
			string ext = Path.GetExtension(path).ToLowerInvariant();
			string name = Path.GetFileNameWithoutExtension(path);
			Object obj;
			if (Directory.Exists(path))
				obj = new DefaultAsset();
			else if (IsImage(path))
				obj = new Texture2D();
			else if (ext == ".txt" || ext == ".bytes" || ext == ".json" || ext == ".xml")
				obj = new TextAsset();
			else if (ext == ".shader")
				return Shader.LoadFile(path);
			else
			{
				// Register first, so references back to this asset resolve to it.
				obj = AssetSerializer.Create(path);
				if (obj == null)
					obj = ext == ".mat" ? new Material(Shader.Find("Standard")) : new DefaultAsset();
				obj.name = name;
				Register(obj, path);
				AssetSerializer.Read(obj, path);
				if (obj is ScriptableObject)
					Object.SendMessage(obj, "OnEnable");
				return obj;
			}
			obj.name = name;
			return obj;
		}

		public static void CreateAsset(Object asset, string path)
		{
			asset.name = Path.GetFileNameWithoutExtension(path);
			string old = GetAssetPath(asset);
			if (old != "")
				s_objects.Remove(old);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			Register(asset, path);
			AssetSerializer.Write(asset, path);
			ImportAsset(path);
		}

		public static string GenerateUniqueAssetPath(string path)
		{
			if (!Exists(path) && !s_objects.ContainsKey(path))
				return path;
			string dir = Path.GetDirectoryName(path).Replace('\\', '/'), name = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
			for (int i = 1; ; i++)
			{
				string candidate = (dir.Length > 0 ? dir + "/" : "") + name + " " + i + ext;
				if (!Exists(candidate) && !s_objects.ContainsKey(candidate))
					return candidate;
			}
		}

		/// <summary>
		/// Unity's filter syntax also takes names, labels and combined terms. Here the first two
		/// characters of any filter are dropped and the rest is taken as a type name. Every asset
		/// in the project is loaded to test its type.
		/// </summary>
		public static string[] FindAssets(string filter)
		{
			// The code only asks "t:TypeName": the assets whose type, or a base type, has that name.
			string typeName = filter.Substring(2);
			List<string> guids = new List<string>();
			foreach (string path in GetAllAssetPaths())
			{
				Object obj = LoadMainAssetAtPath(path);
				for (Type t = obj != null ? obj.GetType() : null; t != null; t = t.BaseType)
					if (string.Equals(t.Name, typeName, StringComparison.OrdinalIgnoreCase))
					{
						guids.Add(AssetPathToGUID(path));
						break;
					}
			}
			return guids.ToArray();
		}

		public static bool CopyAsset(string path, string newPath)
		{
			if (!File.Exists(path) || Exists(newPath))
				return false;
			Directory.CreateDirectory(Path.GetDirectoryName(newPath));
			Object source = LoadMainAssetAtPath(path);
			if (source is ScriptableObject || source is Material)
			{
				Object copy = source is Material m ? new Material(m) : ScriptableObject.CreateSilently(source.GetType());
				copy.name = Path.GetFileNameWithoutExtension(newPath);
				Register(copy, newPath);
				AssetSerializer.Write(source, newPath);
				AssetSerializer.Read(copy, newPath);
				if (copy is ScriptableObject)
					Object.SendMessage(copy, "OnEnable");
			}
			else
				File.Copy(path, newPath);
			ImportAsset(newPath);
			return true;
		}

		// Moves a file or folder, keeping its GUID and loaded object; recorded as a move for the next listing.
		// Nothing happens when there is nothing to move or the target is taken.
		internal static void MoveFile(string oldPath, string newPath)
		{
			if (!Exists(oldPath) || Exists(newPath))
				return;
			List<string> entries = new List<string> { oldPath };
			if (Directory.Exists(oldPath))
				entries.AddRange(Directory.EnumerateFileSystemEntries(oldPath, "*", SearchOption.AllDirectories).Select(e => e.Replace('\\', '/')).Where(e => !e.EndsWith(".meta")));
			foreach (string from in entries)
				AssetPathToGUID(from);
			Directory.CreateDirectory(Path.GetDirectoryName(newPath));
			if (Directory.Exists(oldPath))
				Directory.Move(oldPath, newPath);
			else
				File.Move(oldPath, newPath);
			if (File.Exists(oldPath + ".meta"))
				File.Move(oldPath + ".meta", newPath + ".meta");
			foreach (string from in entries)
			{
				string to = newPath + from.Substring(oldPath.Length);
				if (s_listing.ContainsKey(from))
					s_moves.Add(new KeyValuePair<string, string>(from, to));
				string guid = s_guidByPath[from];
				s_guidByPath.Remove(from);
				s_guidByPath[to] = guid;
				s_pathByGuid[guid] = to;
				Object obj;
				if (s_objects.TryGetValue(from, out obj))
				{
					s_objects.Remove(from);
					Register(obj, to);
					obj.name = Path.GetFileNameWithoutExtension(to);
				}
				AssetImporter importer;
				if (AssetImporter.s_importers.TryGetValue(from, out importer))
				{
					AssetImporter.s_importers.Remove(from);
					importer.assetPath = to;
					AssetImporter.s_importers[to] = importer;
				}
			}
		}

		// Reports what was imported, deleted or moved since the last listing to every AssetPostprocessor.
		public static void Refresh()
		{
			Dictionary<string, DateTime> listing = List();
			List<string> moved = s_moves.Select(m => m.Value).Where(listing.ContainsKey).ToList();
			List<string> movedFrom = s_moves.Where(m => listing.ContainsKey(m.Value)).Select(m => m.Key).ToList();
			List<string> imported = new List<string>();
			List<string> deleted = new List<string>();
			foreach (KeyValuePair<string, DateTime> entry in listing)
			{
				DateTime old;
				if (moved.Contains(entry.Key))
					continue;
				if (!s_listing.TryGetValue(entry.Key, out old) || old != entry.Value)
					imported.Add(entry.Key);
			}
			foreach (string path in s_listing.Keys)
				if (!listing.ContainsKey(path) && !movedFrom.Contains(path))
				{
					deleted.Add(path);
					Forget(path);
				}
			imported.Sort(StringComparer.Ordinal);
			deleted.Sort(StringComparer.Ordinal);
			s_listing = listing;
			s_moves.Clear();
			Postprocess(imported, deleted, moved, movedFrom);
		}

		// Imports one asset (a forced import), also when it has not changed.
		public static void ImportAsset(string path)
		{
			List<string> imported = new List<string>(), deleted = new List<string>();
			if (Exists(path))
			{
				s_listing[path] = Directory.Exists(path) ? DateTime.MinValue : File.GetLastWriteTimeUtc(path);
				imported.Add(path);
			}
			else if (s_listing.Remove(path))
			{
				deleted.Add(path);
				Forget(path);
			}
			Postprocess(imported, deleted, new List<string>(), new List<string>());
		}

		static void Forget(string path)
		{
			Object obj;
			if (s_objects.TryGetValue(path, out obj))
			{
				s_objects.Remove(path);
				s_paths.Remove(obj);
				s_dirty.Remove(obj);
				Object.DestroyImmediate(obj);
			}
			AssetImporter.s_importers.Remove(path);
		}

		static void Postprocess(List<string> imported, List<string> deleted, List<string> moved, List<string> movedFrom)
		{
			if (imported.Count + deleted.Count + moved.Count == 0)
				return;
			object[] args = { imported.ToArray(), deleted.ToArray(), moved.ToArray(), movedFrom.ToArray() };
			foreach (System.Reflection.MethodInfo m in EditorReflection.Messages(typeof(AssetPostprocessor), "OnPostprocessAllAssets"))
				EditorReflection.Invoke(m, null, args);
		}

		// Writes the files of the dirty asset objects, after every AssetModificationProcessor had its say.
		public static void SaveAssets()
		{
			foreach (Material changed in s_objects.Values.OfType<Material>().Where(m => m.m_changed))
			{
				changed.m_changed = false;
				s_dirty.Add(changed);
			}
			List<string> paths = s_dirty.Select(GetAssetPath).Where(p => p != "").Distinct().ToList();
			s_dirty.Clear();
			if (paths.Count == 0)
				return;
			string[] toSave = paths.ToArray();
			foreach (System.Reflection.MethodInfo m in EditorReflection.Messages(typeof(AssetModificationProcessor), "OnWillSaveAssets"))
				toSave = EditorReflection.Invoke(m, null, new object[] { toSave }) as string[] ?? toSave;
			foreach (string path in toSave)
			{
				Object obj;
				if (s_objects.TryGetValue(path, out obj) && (obj is ScriptableObject || obj is Material))
				{
					AssetSerializer.Write(obj, path);
					s_listing[path] = File.GetLastWriteTimeUtc(path);
				}
			}
		}

		/// <summary>
		/// Unity extracts the package's assets into the project and, when interactive is true,
		/// shows an import dialog. This stub ignores interactive and imports nothing, only logging
		/// whether the file exists.
		/// </summary>
		public static void ImportPackage(string packagePath, bool interactive)
		{
			if (!File.Exists(packagePath))
				Debug.LogError("Couldn't import package " + packagePath + ": the file does not exist");
			else
				Debug.Log("Imported package " + packagePath);
		}
	}
}
