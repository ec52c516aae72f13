/*
 * An asset as the watchers report it: its AssetDatabase path, and its kind, told by a folder on
 * disk or by the file's extension.
 */
using System.Collections.Generic;
using System.IO;

namespace ValreVio
{
	/// <summary>
	/// An asset path paired with a kind that is worked out once, in the constructor, from the disk
	/// and the extension. A path that no longer exists, such as one reported as deleted, is never a
	/// Folder, whatever it named.
	/// </summary>
	public sealed class AssetFileInfo
	{
		/// <summary>
		/// Keys are lower case with the leading dot, as Path.GetExtension gives them after ToLower.
		/// Several extensions share a kind, e.g. ".fbx" and ".obj" both give Model. Watcher tests
		/// Type with a bitwise AND against its own filter.
		/// </summary>
		private static Dictionary<string, UnityAssetType> m_typeByExtension = new Dictionary<string, UnityAssetType>()
		{
			{ ".asset", UnityAssetType.Asset }, { ".unity", UnityAssetType.Scene }, { ".mat", UnityAssetType.Material },
			{ ".shader", UnityAssetType.Shader }, { ".cginc", UnityAssetType.Shader }, { ".cs", UnityAssetType.Script }, { ".js", UnityAssetType.Script },
			{ ".fbx", UnityAssetType.Model }, { ".obj", UnityAssetType.Model }, { ".dae", UnityAssetType.Model }, { ".3ds", UnityAssetType.Model },
			{ ".blend", UnityAssetType.Model }, { ".max", UnityAssetType.Model }, { ".ma", UnityAssetType.Model }, { ".mb", UnityAssetType.Model },
			{ ".txt", UnityAssetType.Text }, { ".json", UnityAssetType.Text }, { ".xml", UnityAssetType.Text }, { ".bytes", UnityAssetType.Text },
			{ ".csv", UnityAssetType.Text }, { ".gif", UnityAssetType.Texture }, { ".iff", UnityAssetType.Texture }, { ".pict", UnityAssetType.Texture },
			{ ".wav", UnityAssetType.Audio }, { ".mp3", UnityAssetType.Audio }, { ".ogg", UnityAssetType.Audio }, { ".aif", UnityAssetType.Audio },
			{ ".aiff", UnityAssetType.Audio }, { ".mp4", UnityAssetType.Video }, { ".mov", UnityAssetType.Video }, { ".avi", UnityAssetType.Video },
			{ ".ogv", UnityAssetType.Video }, { ".cubemap", UnityAssetType.Cubemap }, { ".anim", UnityAssetType.Animation },
			{ ".controller", UnityAssetType.Animation }, { ".flare", UnityAssetType.Flare }, { ".guiskin", UnityAssetType.GUISkin },
			{ ".physicmaterial", UnityAssetType.PhysicMaterial }, { ".ttf", UnityAssetType.Font }, { ".otf", UnityAssetType.Font },
			{ ".fontsettings", UnityAssetType.Font }, { ".prefab", UnityAssetType.Prefab }, { ".rendertexture", UnityAssetType.RenderTexture }
		};

		private string m_fullName;
		private UnityAssetType m_type;

		public string FullName { get { return m_fullName; } }
		public UnityAssetType Type { get { return m_type; } }

		/// <summary>
		/// The checks run in order: folder, then image support, then the table. For
		/// "Assets/Art/rock.FBX" that is not taken as an image, the extension ".FBX" is lowered to
		/// ".fbx" and gives Model. A name with no extension gives "", which matches no key.
		/// </summary>
		public AssetFileInfo( string path )
		{
			// The path is kept exactly as given. Watcher matches it by prefix against folders
			// written with "/" separators.
			m_fullName = path;
			// Images the monitor supports are textures too; an unknown extension gives None.
			if( Directory.Exists( path ) )
				m_type = UnityAssetType.Folder;
			else if( AssetMonitor.CheckImageSupport( path ) )
				m_type = UnityAssetType.Texture;
			else
				m_typeByExtension.TryGetValue( Path.GetExtension( path ).ToLower(), out m_type );
		}
	}
}
