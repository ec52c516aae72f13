/*
 * Keeps a table of texture entries for image assets, keyed by path and built on demand, backed by
 * an AssetMonitorCache that holds each file's GUID, checksum and write time. Start must run first:
 * it prepares the cache, creates the tables and subscribes to a watcher whose create, delete,
 * modify and move events update the cache and queue stale entries. GetEntry builds an entry from cached
 * data, or from the file itself, and counts each lookup. Cleanup then drops entries not looked up
 * since the previous Cleanup, together with those queued by events. Building an entry also derives
 * its tile grid layout and channel sources from its path and neighbouring assets.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEditor;

namespace ValreVio
{
	// The purpose of this class is to monitor assets on the asset database
	public sealed class AssetMonitor
	{
		/// <summary>
		/// Subscription made in Start; Stop hands it back to AssetsWatcher.
		/// </summary>
		private Watcher m_watcher;
		private AssetMonitorCache m_cache;
		/// <summary>
		/// Live entries keyed by asset path. AddEntry, RemoveEntry and Cleanup lock on this
		/// dictionary before changing or scanning it.
		/// </summary>
		private Dictionary<string, Entry> m_dictByPath;
		/// <summary>
		/// Paths already reported as unsupported, so each warning is logged once; only the keys are
		/// used.
		/// </summary>
		private Dictionary<string, object> m_skippedByPath;
		/// <summary>
		/// Entries queued by asset events, removed at the next Cleanup rather than at once.
		/// </summary>
		private List<Entry> m_cleanupList;

		// Gets human-readable list of supported formats
		public static string GetImageSupportString()
		{
			return "BMP, EXR, HDR, JPG, PNG, PSD, TGA, TIFF";
		}

		// Overload with a output for when it's needed outside, like for the importer to request loading
		public static bool CheckImageSupport( string path, out FREE_IMAGE_FORMAT fif )
		{
			// The out value is set even when the result is false, so callers always get the
			// detected format.
			fif = FreeImageW.GetFIFFromFilename( path );
			return fif == FREE_IMAGE_FORMAT.FIF_BMP ||
			       fif == FREE_IMAGE_FORMAT.FIF_EXR ||
			       fif == FREE_IMAGE_FORMAT.FIF_HDR ||
			       fif == FREE_IMAGE_FORMAT.FIF_JPEG ||
			       fif == FREE_IMAGE_FORMAT.FIF_PNG ||
			       fif == FREE_IMAGE_FORMAT.FIF_PSD ||
			       fif == FREE_IMAGE_FORMAT.FIF_TARGA ||
			       fif == FREE_IMAGE_FORMAT.FIF_TIFF ||
			       fif == FREE_IMAGE_FORMAT.FIF_J2K ||
			       fif == FREE_IMAGE_FORMAT.FIF_JP2 ||
			       fif == FREE_IMAGE_FORMAT.FIF_WEBP ||
			       fif == FREE_IMAGE_FORMAT.FIF_JXR;
		}

		// Simplified version, just bool result
		public static bool CheckImageSupport( string path )
		{
			// The extension is upper-cased before comparing, so "rock.Png" matches ".PNG"; a path
			// with no extension gives an empty string and is rejected.
			string ext = Path.GetExtension( path ).ToUpper();
			return ext == ".BMP" ||
			       ext == ".EXR" ||
			       ext == ".HDR" ||
			       ext == ".JPG" ||
			       ext == ".JIF" ||
			       ext == ".JPEG" ||
			       ext == ".JPE" ||
			       ext == ".PNG" ||
			       ext == ".PSD" ||
			       ext == ".TGA" ||
			       ext == ".TARGA" ||
			       ext == ".TIF" ||
			       ext == ".TIFF" ||
			       ext == ".J2K" ||
			       ext == ".J2C" ||
			       ext == ".JP2" ||
			       ext == ".WEBP" ||
			       ext == ".JXR" ||
			       ext == ".HDP" ||
			       ext == ".WDP";
		}

		public void Start()
		{
			// The cache loads, reconciles and saves itself here, possibly behind a progress bar,
			// so it is ready before any event or GetEntry call reaches it.
			m_cache = new AssetMonitorCache();
			m_cache.Start();
			m_dictByPath = new Dictionary<string, Entry>();
			m_skippedByPath = new Dictionary<string, object>();
			m_cleanupList = new List<Entry>();

			// Renames and moves are both routed to AssetMoved.
			m_watcher = AssetsWatcher.Watch();
			m_watcher.OnCreated += AssetCreated;
			m_watcher.OnDeleted += AssetDeleted;
			m_watcher.OnModified += AssetModified;
			m_watcher.OnRenamed += AssetMoved;
			m_watcher.OnMoved += AssetMoved;
		}

		public void Stop()
		{
			// The cache is saved after the watcher is removed, so the file reflects the last event
			// delivered.
			AssetsWatcher.Unwatch( m_watcher );
			m_cache.Stop();
		}

		public void Destroy()
		{
			// After this the entry table and cleanup queue are gone, so no other member may be
			// called until Start runs again.
			m_dictByPath = null;
			m_cleanupList = null;
		}

		private void TryRemove( string path )
		{
			// Only existing entries are queued. The same entry may be queued twice, which Cleanup
			// tolerates because removing an absent key does nothing.
			Entry entry;
			if( !string.IsNullOrEmpty( path ) && m_dictByPath.TryGetValue( path, out entry ) )
			{
				m_cleanupList.Add( entry );
			}
		}

		public void AssetCreated( AssetFileInfo asset )
		{
			// Creation only hashes the file into the cache; the entry itself is built lazily by
			// GetEntry.
			if( CheckImageSupport( asset.FullName ) )
			{
				m_cache.Add( asset.FullName );
			}
		}

		public void AssetDeleted( AssetFileInfo asset )
		{
			if( CheckImageSupport( asset.FullName ) )
			{
				// Attempt removed deleted asset at cache
				m_cache.Remove( asset.FullName );

				// Remove entry that references the deleted asset
				TryRemove( asset.FullName );
			}
		}

		public void AssetModified( AssetFileInfo asset )
		{
			if( CheckImageSupport( asset.FullName ) )
			{
				// Re-reads GUID, checksum and timestamp and queues the old entry, so that after
				// the next Cleanup GetEntry rebuilds it with fresh grid and source data.
				m_cache.Change( asset.FullName );
				TryRemove( asset.FullName );
			}
		}

		public void AssetMoved( AssetFileInfo assetBefore, AssetFileInfo assetAfter )
		{
			if( CheckImageSupport( assetAfter.FullName ) )
			{
				// The cache entry follows the file to its new path, and the entry under the old
				// path is queued like a modified one.
				m_cache.Move( assetBefore.FullName, assetAfter.FullName );
				TryRemove( assetBefore.FullName );
			}
		}

		private void AddEntry( Entry entry )
		{
			lock( m_dictByPath )
			{
				// Dictionary.Add throws if the path is already present; GetEntry calls this only
				// after a failed lookup.
				m_dictByPath.Add( entry.Path, entry );
			}
		}

		private void RemoveEntry( Entry entry )
		{
			lock( m_dictByPath )
			{
				m_dictByPath.Remove( entry.Path );
			}
		}

		public void Cleanup()
		{
			// Entries are gathered first because the dictionary can't be changed while it is being
			// enumerated.
			List<Entry> removalList = new List<Entry>();
			lock( m_dictByPath )
			{
				foreach( Entry entry in m_dictByPath.Values )
				{
					// Counter holds the GetEntry calls since the last Cleanup. An entry fetched
					// twice has counter 2, so it is kept and reset to 0; if it is not fetched
					// again before the next Cleanup, it is removed.
					if( entry.Counter == 0 )
					{
						removalList.Add( entry );
					}
					else
					{
						entry.ResetCounter();
					}
				}
			}

			foreach( Entry entry in removalList )
			{
				RemoveEntry( entry );
			}
			lock( m_cleanupList )
			{
				foreach( Entry entry in m_cleanupList )
				{
					// A queued entry already dropped by the counter pass is removed again
					// harmlessly.
					RemoveEntry( entry );
				}
				m_cleanupList.Clear();
			}
		}

		public TextureEntry GetEntry( string path )
		{
			Entry entry = null;

			// Lookup on entries dict
			if( !m_dictByPath.TryGetValue( path, out entry ) )
			{
				// Unsupported paths are never added to the table, so every call for one repeats
				// this check and returns null.
				if( !CheckImageSupport( path ) )
				{
					// The warning is logged once per path; an empty path returns null without a
					// warning.
					if( !m_skippedByPath.ContainsKey( path ) && !string.IsNullOrEmpty( path ) )
					{
						Debug.LogWarning( "[ValreVio] Skipping texture " + path + " due to unsupported format. Only " + GetImageSupportString() + " are supported." );
						m_skippedByPath.Add( path, null );
					}
					return null;
				}

				// Cached GUID and checksum avoid rehashing. A path missing from the cache falls
				// back to the constructor that reads the asset directly.
				AssetMonitorCache.Entry cacheEntry = m_cache.Fetch( path );
				if( cacheEntry != null )
				{
					entry = new TextureEntry( cacheEntry.Path, cacheEntry.GUID, cacheEntry.CRC );
				}
				else
				{
					Debug.LogWarning( "[ValreVio] AssetMonitor was fed an unknown path \"" + path + "\". Using fallback." );
					entry = new TextureEntry( path );
				}

				AddEntry( entry );
			}

			// Touch marks the entry as used, so the next Cleanup keeps it.
			entry.Touch();
			return entry as TextureEntry;
		}

		/// <summary>
		/// Detects a tiled texture set from the five or seven characters before the extension. It
		/// then scans all project asset paths sharing the name prefix for the largest tile indices.
		/// Outputs default to None and 1x1 and change only when more than one tile is found in
		/// either direction. It assumes at least seven characters precede the last dot. When tiles
		/// is non-null, it receives the matching names without directory or extension.
		/// </summary>
		public static void TryExtractTextureGridInfo( string path, out UVGridType type, out int width, out int height, List<string> tiles )
		{
			type = UVGridType.None;
			width = height = 1;

			// For "rock_u0_v0.png", shortSuffix is "u0_v0" and longSuffix is "k_u0_v0"; for
			// "rock_u00_v00.png", longSuffix is "u00_v00".
			string shortSuffix = path.Substring( path.LastIndexOf( '.' ) - 5, 5 );
			string longSuffix = path.Substring( path.LastIndexOf( '.' ) - 7, 7 );
			// UDIM
			bool udim = ( shortSuffix == ".1001" || shortSuffix == "_1001" );
			// OpenGL
			bool openGL = ( shortSuffix == "u1_v1" );
			// OpenGL 0 indexed
			bool openGL0 = ( longSuffix == "u01_v01" );
			// DirectX
			bool directX = ( shortSuffix == "u0_v0" );
			// DirectX 0 indexed
			bool directX0 = ( longSuffix == "u00_v00" );
			// TopLeft
			bool topLeft = ( shortSuffix == "x0_y0" );
			// TopLeft 0 indexed
			bool topLeft0 = ( longSuffix == "x00_y00" );

			// Zero-padded forms strip the seven-character suffix when building the prefix; the
			// others strip five.
			string tileSuffix = ( openGL0 || directX0 || topLeft0 ) ? longSuffix : shortSuffix;
			bool anyOpenGL = ( openGL || openGL0 );
			bool anyDirectX = ( directX || directX0 );
			bool anyTopLeft = ( topLeft || topLeft0 );

			if( udim || anyOpenGL || anyDirectX || anyTopLeft )
			{
				string extension = Path.GetExtension( path );
				// For "Assets/T/rock_1001.png", removing "_1001" and ".png" leaves the prefix
				// "Assets/T/rock", which every tile of the set must start with.
				string prefix = path.Remove( path.Length - ( tileSuffix.Length + extension.Length ) );

				string[] allAssets = AssetDatabase.GetAllAssetPaths();

				SortedDictionary<string, string> textureList = ( tiles != null ) ? new SortedDictionary<string, string>() : null;

				int maxTile = 1;
				int columns = 1;
				int rows = 1;
				for( int i = 0; i < allAssets.Length; i++ )
				{
					// Any asset path starting with the prefix is tried; only those whose rest is a
					// suffix that parses count toward the grid.
					if( allAssets[ i ].StartsWith( prefix ) )
					{
						string tileName = Path.GetFileNameWithoutExtension( allAssets[ i ] );
						tileName = tileName.Remove( 0, tileName.LastIndexOf( '/' ) + 1 );
						// What follows the prefix, without extension, must be the tile suffix alone:
						// "_1002" or "u2_v1", not "wall_1001" of another set or "/a" in a folder.
						string rest = Path.ChangeExtension( allAssets[ i ].Substring( prefix.Length ), null );

						if( udim )
						{
							// UDIM has a repeating 1 to 9 pattern on the last decimal slot
							// Please see http://download.autodesk.com/us/maya/2009help/files/index.htm
							int u;
							// The suffix's four digits must form a number from 1001 to 1999. The
							// tile index (number minus 1000) drives the row count, and its last
							// digit, with 0 read as ten, drives the column count. For example,
							// tiles 1001, 1002 and 1012 give maxTile 12 and last digits up to 2, so
							// the grid is 2 wide and (12-1)/10+1 = 2 high; tiles 1001 to
							// 1010 make one row.
							if( rest.Length == 5 && int.TryParse( rest.Substring( 1 ), out u ) && u >= 1001 && u <= 1999 )
							{
								u -= 1000;
								maxTile = Mathf.Max( maxTile, u );
								if( int.TryParse( tileName.Substring( tileName.Length - 1, 1 ), out u ) )
								{
									columns = ( u == 0 ) ? 10 : Mathf.Max( columns, u );
								}

								if( textureList != null )
								{
									textureList.Add( tileName, tileName );
								}
							}
						}
						else if( anyOpenGL || anyDirectX || anyTopLeft )
						{
							string regexPattern = "";
							if( anyOpenGL || anyDirectX )
							{
								regexPattern = "^u([0-9]+)_v([0-9]+)$";
							}
							else if( anyTopLeft )
							{
								regexPattern = "^x([0-9]+)_y([0-9]+)$";
							}

							Match match = Regex.Match( rest, regexPattern );
							if( match.Success )
							{
								int u;
								if( int.TryParse( match.Groups[ 1 ].Value, out u ) )
								{
									// The first number counts columns and the second rows. DirectX
									// and TopLeft numbers start at zero, so one is added to turn
									// the largest index into a count: rock_u0_v0 to rock_u2_v1
									// give a grid 3 wide and 2 high. OpenGL numbers are used as
									// they are.
									u += ( ( anyDirectX || anyTopLeft ) ? 1 : 0 );
									columns = Mathf.Max( columns, u );
								}

								if( int.TryParse( match.Groups[ 2 ].Value, out u ) )
								{
									u += ( ( anyDirectX || anyTopLeft ) ? 1 : 0 );
									rows = Mathf.Max( rows, u );
								}

								if( textureList != null )
								{
									textureList.Add( tileName, tileName );
								}
							}
						}
					}
				}

				// Only the largest indices matter, so gaps in a set do not shrink the grid.
				int mapHeight = udim ? ( ( maxTile - 1 ) / 10 + 1 ) : rows;
				int mapWidth = columns;

				// A single tile leaves the outputs at None and 1x1.
				if( mapWidth > 1 || mapHeight > 1 )
				{
					height = mapHeight;
					width = mapWidth;
					if( udim )
					{
						type = UVGridType.UDIM;
					}
					else if( openGL )
					{
						type = UVGridType.OpenGL;
					}
					else if( openGL0 )
					{
						type = UVGridType.OpenGL0;
					}
					else if( directX )
					{
						type = UVGridType.DirectX;
					}
					else if( directX0 )
					{
						type = UVGridType.DirectX0;
					}
					else if( topLeft )
					{
						type = UVGridType.TopLeft;
					}
					else if( topLeft0 )
					{
						type = UVGridType.TopLeft0;
					}

					if( tiles != null )
					{
						//Polish up our textureList
						foreach( KeyValuePair<string, string> texture in textureList )
						{
							// Names come out in string order, not grid order: rock_u10_v1 sorts
							// before rock_u2_v1.
							tiles.Add( texture.Value );
						}
					}
				}
			}
		}

		// Alloy Material Map support
		public static void TryExtractMetaInfo( string path, out TextureMetaType metaType, out TextureSource[] sources )
		{
			// Default
			metaType = TextureMetaType.None;
			// Outputs keep these defaults unless the path has the marker, a matching .asset exists
			// and its data is valid.
			sources = new TextureSource[ 0 ];
			// Alloy Material Map
			if( path.Contains( "_AlloyPM" ) )
			{
				// The settings asset is looked up in the same directory, with the texture's base
				// name and the .asset extension.
				string assetPath = Path.Combine( Path.GetDirectoryName( path ), Path.GetFileNameWithoutExtension( path ) ) + ".asset";
				if( File.Exists( assetPath ) )
				{
					Object asset = AssetDatabase.LoadMainAssetAtPath( assetPath );

					// The three fields are read by reflection by name, so the asset type needs
					// public fields ChannelValues, TexturesGUID and SelectedModes.
					Vector4 channelValues = (Vector4)asset.GetType().GetField( "ChannelValues" ).GetValue( asset );
					IEnumerable<string> texturesGUID = asset.GetType().GetField( "TexturesGUID" ).GetValue( asset ) as IEnumerable<string>;
					IEnumerable<int> modes = asset.GetType().GetField( "SelectedModes" ).GetValue( asset ) as IEnumerable<int>;

					// Exactly four GUIDs and four modes are required, one per channel; otherwise
					// an error is logged and the defaults stay.
					if( texturesGUID.Count() != modes.Count() || texturesGUID.Count() != 4 || modes.Count() != 4 )
					{
						Debug.LogError( "[ValreVio] Found invalid Alloy Material Map information on asset " + assetPath + ". Please report this issue to technical support." );
						return;
					}

					string[] arrTexturesGUID = texturesGUID.ToArray();
					int[] arrModes = modes.ToArray();

					metaType = TextureMetaType.AlloyMaterialMap;
					sources = new TextureSource[ 4 ];
					for( int i = 0; i < 4; i++ )
					{
						// Modes below 4 take a constant from the matching ChannelValues component.
						// Other modes use the texture resolved from the GUID, which is kept even
						// when its format is unsupported.
						if( arrModes[ i ] < 4 )
						{
							sources[ i ] = new TextureSource( channelValues[ i ] );
						}
						else
						{
							string textureName = AssetDatabase.GUIDToAssetPath( arrTexturesGUID[ i ] );
							if( !CheckImageSupport( textureName ) )
							{
								Debug.LogWarning( "[ValreVio] Texture " + textureName + ", part of AlloyPM " + path + ", seems to have an unsupported format. Only " + GetImageSupportString() + " are supported. Please replace it with a supported format." );
							}
							sources[ i ] = new TextureSource( textureName );
						}
					}
				}
			}
		}

		// Entry
		public class Entry
		{
			protected string m_path = "";
			protected string m_guid = "";
			protected long m_crc;
			/// <summary>
			/// GetEntry lookups since the last Cleanup; zero at Cleanup means the entry is dropped.
			/// </summary>
			protected int m_counter;

			public string Path { get { return m_path; } }
			public string GUID { get { return m_guid; } }
			public long CRC { get { return m_crc; } }
			public int Counter { get { return m_counter; } }

			public void Touch() { m_counter++; }
			public void ResetCounter() { m_counter = 0; }

			public Entry( string path, string guid, long crc )
			{
				m_path = path;
				m_guid = guid;
				m_crc = crc;
				m_counter = 0;
			}

			/// <summary>
			/// Used for paths missing from the cache: GUID and checksum are computed from the asset
			/// itself, which reads the whole file.
			/// </summary>
			public Entry( string path )
			{
				m_path = path;
				m_guid = AssetDatabase.AssetPathToGUID( path );
				m_crc = FileUtil.CRC32( path );
				m_counter = 0;
			}

			public virtual void Update() { }
		}

		// Texture entry
		public class TextureEntry : Entry
		{
			protected TextureMetaType m_metaType;
			protected TextureSource[] m_sources = new TextureSource[ 0 ];
			UVGridType m_gridType;
			int m_gridWidth = 1;
			int m_gridHeight = 1;
			bool m_linear;
			TextureWrapMode m_wrapMode;

			public TextureMetaType MetaType { get { return m_metaType; } }
			public TextureSource[] Sources { get { return m_sources; } }
			public UVGridType GridType { get { return m_gridType; } }
			public int GridWidth { get { return m_gridWidth; } }
			public int GridHeight { get { return m_gridHeight; } }
			public bool Linear { get { return m_linear; } }
			public TextureWrapMode WrapMode { get { return m_wrapMode; } }

			public TextureEntry( string path, string guid, long crc ) : base( path, guid, crc )
			{
				// Grid and channel data are derived once, at construction; no tile list is
				// requested.
				AssetMonitor.TryExtractTextureGridInfo( path, out m_gridType, out m_gridWidth, out m_gridHeight, null );
				AssetMonitor.TryExtractMetaInfo( path, out m_metaType, out m_sources );
			}

			public TextureEntry( string path ) : base( path )
			{
				AssetMonitor.TryExtractTextureGridInfo( path, out m_gridType, out m_gridWidth, out m_gridHeight, null );
				AssetMonitor.TryExtractMetaInfo( path, out m_metaType, out m_sources );
			}

			public override void Update()
			{
				base.Update();

				// refresh texture grid
				if( m_gridType != UVGridType.None )
				{
					// Only an entry already detected as a grid is rescanned, so its size follows
					// added or removed tiles, but a plain texture never becomes a grid here.
					AssetMonitor.TryExtractTextureGridInfo( m_path, out m_gridType, out m_gridWidth, out m_gridHeight, null );
				}

				// refresh texture import info
				TextureImporter importer = AssetImporter.GetAtPath( m_path ) as TextureImporter;
				// Import settings are read only in Update, so Linear and WrapMode keep their
				// defaults until it runs; the path must have a texture importer.
				m_linear = importer.linearTexture;
				// A negative importer wrap mode is reported as Repeat.
				if( importer.wrapMode < 0 )
				{
					m_wrapMode = TextureWrapMode.Repeat;
				}
				else
				{
					m_wrapMode = importer.wrapMode;
				}
			}
		}
	}
}
