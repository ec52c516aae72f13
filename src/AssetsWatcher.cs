/*
 * Sorts the editor's post-import notifications into created, modified, renamed, moved and deleted
 * sets and passes them to every registered Watcher. A snapshot of all asset paths tells new
 * imports from re-imports and serves the lookup helpers. It is taken when the editor loads the
 * class and refreshed after each notification. Watch overloads add watchers to a shared static
 * list, and Unwatch removes them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEditor;

namespace ValreVio
{
	[InitializeOnLoad]
	public sealed class AssetsWatcher : AssetPostprocessor
	{
		private static string[] allAssets = null;
		private static List<Watcher> watchers = new List<Watcher>();

		static AssetsWatcher()
		{
			// InitializeOnLoad runs this static constructor when the editor loads scripts, so the
			// first batch of imports already has a baseline.
			allAssets = AssetDatabase.GetAllAssetPaths();
		}

		static void OnPostprocessAllAssets( string[] importedAssets, string[] deletedAssets, string[] movedAssets, string[] movedFromPaths )
		{
			// Notify internal editor class about asset post process
			if( InternalEditor.Instance != null )
			{
				InternalEditor.Instance.OnPostprocessAllAssets( importedAssets, deletedAssets, movedAssets, movedFromPaths );
			}

			// Find new assets
			string[] newAssets = importedAssets.Except( allAssets ).ToArray();

			// Find modified and renamed assets
			string[] modifiedAssets = importedAssets.Except( newAssets ).ToArray();

			Dictionary<string, string> moveMaps = new Dictionary<string, string>();

			// Create moved dictionary
			for( int i = 0; i < movedAssets.Length; i++ )
			{
				// movedAssets and movedFromPaths are parallel arrays, so each new path maps to its
				// old one.
				moveMaps.Add( movedAssets[ i ], movedFromPaths[ i ] );
			}

			// A move within the same directory is a rename; the remaining moves, found by
			// subtracting the renames, are true moves.
			var renamedMaps = moveMaps
				.Where( m => Path.GetDirectoryName( m.Key ) == Path.GetDirectoryName( m.Value ) )
				.ToDictionary( p => p.Key, p => p.Value );

			// Find moved assets
			var movedMaps = moveMaps
				.Except( renamedMaps )
				.ToDictionary( p => p.Key, p => p.Value );

			// Used by watchers
			foreach( Watcher watcher in watchers )
			{
				// Each watcher gets all five sets in this fixed order, even empty ones; the
				// snapshot is refreshed only after every watcher is notified.
				watcher.Created( newAssets );
				watcher.Modified( modifiedAssets );
				watcher.Renamed( renamedMaps );
				watcher.Moved( movedMaps );
				watcher.Deleted( deletedAssets );
			}

			// Update
			allAssets = AssetDatabase.GetAllAssetPaths();
		}

		public static string FindAssetEndingWith( string ending )
		{
			// Searches the snapshot, not the live database, and returns null when nothing matches.
			return allAssets.FirstOrDefault( s => s.EndsWith( ending ) );
		}

		public static List<T> FindAssetsOfType<T>( string extension ) where T : class
		{
			string[] paths = System.Array.FindAll( allAssets, s => s.EndsWith( extension ) );

			List<T> list = new List<T>();
			for( int i = 0; i < paths.Length; i++ )
			{
				// Paths that can't be loaded as T are skipped.
				T asset = AssetDatabase.LoadAssetAtPath( paths[ i ], typeof( T ) ) as T;
				if( asset != null )
				{
					list.Add( asset );
				}
			}

			return list;
		}

		// Start watching all valid assets under the "Assets" directory
		public static Watcher Watch()
		{
			return Watch( "", UnityAssetType.None, true );
		}

		// Start watching all valid assets under the specified directory
		public static Watcher Watch( string path )
		{
			return Watch( path, UnityAssetType.None, false );
		}

		// Start watching all valid assets under the specified directory, with an option to follow subdirectories
		public static Watcher Watch( string path, bool useSubdirectories )
		{
			return Watch( path, UnityAssetType.None, useSubdirectories );
		}

		// Start watching all assets of the specified asset type under the specified directory
		public static Watcher Watch( string path, UnityAssetType assetType )
		{
			Watcher watcher = new Watcher( path, assetType, false );
			watchers.Add( watcher );
			return watcher;
		}

		// Start watching all assets of the specified asset type
		public static Watcher Watch( UnityAssetType assetType )
		{
			return Watch( "", assetType, true );
		}

		// Start watching all assets of the specified asset type under the specified directory, with an option to follow subdirectories
		public static Watcher Watch( string path, UnityAssetType assetType, bool useSubdirectories )
		{
			Watcher watcher = new Watcher( path, assetType, useSubdirectories );
			watchers.Add( watcher );
			return watcher;
		}

		// Stop watching and remove the watcher
		public static void Unwatch( Watcher watcher )
		{
			watchers.Remove( watcher );
		}
	}
}
