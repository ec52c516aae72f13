/*
 * One subscription to AssetsWatcher. It passes on to its events only the assets under its folder
 * (directly, or in subfolders too when asked) of its asset type; None takes any type.
 */
using System.Collections.Generic;

namespace ValreVio
{
	public sealed class Watcher
	{
		public delegate void AssetEvent( AssetFileInfo asset );
		public delegate void AssetMoveEvent( AssetFileInfo assetBefore, AssetFileInfo assetAfter );

		public event AssetEvent OnCreated;
		public event AssetEvent OnDeleted;
		public event AssetEvent OnModified;
		public event AssetMoveEvent OnRenamed;
		public event AssetMoveEvent OnMoved;

		private string m_path;
		private UnityAssetType m_assetType;
		private bool m_useSubdirectories;

		// The path is an AssetDatabase folder, e.g. "Assets/Textures"; an empty path means "Assets".
		public Watcher( string path, UnityAssetType assetType, bool useSubdirectories )
		{
			m_path = string.IsNullOrEmpty( path ) ? "Assets" : path.TrimEnd( '/' );
			m_assetType = assetType;
			m_useSubdirectories = useSubdirectories;
		}

		private bool Matches( AssetFileInfo asset )
		{
			string path = asset.FullName;
			if( !path.StartsWith( m_path + "/" ) )
				return false;
			if( !m_useSubdirectories && path.IndexOf( '/', m_path.Length + 1 ) >= 0 )
				return false;
			return m_assetType == UnityAssetType.None || ( asset.Type & m_assetType ) != 0;
		}

		private void Notify( string[] paths, AssetEvent handler )
		{
			foreach( string path in paths )
			{
				AssetFileInfo asset = new AssetFileInfo( path );
				if( handler != null && Matches( asset ) )
					handler( asset );
			}
		}

		// The maps go from the new path to the old one. A move counts when either end is watched.
		private void Notify( Dictionary<string, string> paths, AssetMoveEvent handler )
		{
			foreach( KeyValuePair<string, string> pair in paths )
			{
				AssetFileInfo before = new AssetFileInfo( pair.Value );
				AssetFileInfo after = new AssetFileInfo( pair.Key );
				if( handler != null && ( Matches( before ) || Matches( after ) ) )
					handler( before, after );
			}
		}

		public void Created( string[] paths ) { Notify( paths, OnCreated ); }
		public void Modified( string[] paths ) { Notify( paths, OnModified ); }
		public void Deleted( string[] paths ) { Notify( paths, OnDeleted ); }
		public void Renamed( Dictionary<string, string> paths ) { Notify( paths, OnRenamed ); }
		public void Moved( Dictionary<string, string> paths ) { Notify( paths, OnMoved ); }
	}
}
