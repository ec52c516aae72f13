/*
 * Runs the editor-side lifecycle for virtual texture assets and keeps their materials and page
 * files in step with the project. A static constructor calls CheckInstance, which starts a single
 * instance outside play mode; Start wires the builder to a progress bar, starts an asset monitor
 * and hooks OnEditorUpdate. Each editor update repairs duplicate asset indices, keeps the
 * manager's helper textures alive and runs any build that IssueBuildCheck scheduled. BuildCheck
 * collects an asset's textures, runs an incremental build and then rewrites per-material scale,
 * offset and index data in UpdateMaterials. During a player build, OnPostprocessScene validates
 * and registers assets per scene, and OnPostprocessBuild deploys the registered set and then
 * empties the registry.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEditor;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ValreVio
{
	public class InternalEditor
	{
		private const float RepaintDelay = 0.025f; // 40Hz
		/// <summary>
		/// Heap size in bytes above which UpdateMaterials forces an unload of unused assets;
		/// 0x30000000 is 805,306,368 bytes.
		/// </summary>
		private const uint CleanHeapThreshold = 0x30000000; // 0.75 Gb

		/// <summary>
		/// Time of the last forced scene repaint, read and reset by RepaintCheck.
		/// </summary>
		private float m_prevRepaintTime = Time.realtimeSinceStartup;
		/// <summary>
		/// Name of the active scene seen on the last update, so CheckSceneChanged acts once per
		/// switch rather than every frame.
		/// </summary>
		private string m_currentScene = "";

		private Builder m_builder;
		/// <summary>
		/// Number of recent frames DraggingCheck remembers when deciding whether a drag is in
		/// progress.
		/// </summary>
		private const int DragCheckBufferSize = 15;

		private ProgressBar m_progressBar;

		private AssetMonitor m_monitor;

		/// <summary>
		/// Real time at or after which OnEditorUpdate runs the scheduled build; IssueBuildCheck
		/// moves it forward on each new change.
		/// </summary>
		private float m_scheduledBuildTime;
		private bool m_scheduledBuild;
		/// <summary>
		/// Assets waiting for the scheduled build. IssueBuildCheck replaces this set with a merged
		/// one, and OnEditorUpdate clears it after building.
		/// </summary>
		private HashSet<VirtualTextureBase> m_scheduledBuildAssets = new HashSet<VirtualTextureBase>();

		private InternalTools m_tools = new InternalTools();
		private InternalSettings m_settings = new InternalSettings();
		private InternalAbout m_about = new InternalAbout();

		/// <summary>
		/// Current working directory with its separators turned into '/', followed by the Library
		/// cache subfolder, with a trailing slash.
		/// </summary>
		public static string AmplifyCachePath { get { return Directory.GetCurrentDirectory().Replace( Path.DirectorySeparatorChar, '/' ) + "/Library/AmplifyCache/"; } }

		/// <summary>
		/// True from Start until Shutdown, because only those two methods set and clear the
		/// monitor.
		/// </summary>
		public bool Started { get { return m_monitor != null; } }

		private static InternalEditor m_instance;
		/// <summary>
		/// Null while playing, because CheckInstance stops and drops the instance as soon as play
		/// mode is seen.
		/// </summary>
		public static InternalEditor Instance { get { return m_instance; } }

		public Converter Converter { get { return m_tools.Converter; } }
		public InternalTools Tools { get { return m_tools; } }
		public InternalSettings Settings { get { return m_settings; } }
		public InternalAbout About { get { return m_about; } }

		private const uint SaveAssetCountThreshold = 100;
		/// <summary>
		/// Ring buffer indexed by frame count modulo its size, so each slot holds the drag state of
		/// one of the last 15 frames.
		/// </summary>
		private bool[] m_dragCheckBuffer = new bool[DragCheckBufferSize];

		/// <summary>
		/// Assets validated during a player build, keyed by page file path. Filled by
		/// OnPostprocessScene and drained by OnPostprocessBuild.
		/// </summary>
		private static Dictionary<string, VirtualTextureBase> s_projectAssets = new Dictionary<string, VirtualTextureBase>();
		/// <summary>
		/// Scene keys already handled in the current player build, so a scene reported twice is
		/// processed once.
		/// </summary>
		private static HashSet<string> s_processedScenes = new HashSet<string>();

		static InternalEditor()
		{
			CheckInstance();
		}

		/// <summary>
		/// Creates and starts the instance only outside play mode, and stops and discards it inside
		/// play mode. Returns whether an instance exists afterwards, so callers can check the
		/// result before using Instance.
		/// </summary>
		public static bool CheckInstance()
		{
			bool showInEditor = !Application.isPlaying;
			if( m_instance == null && showInEditor )
			{
				m_instance = new InternalEditor();
				m_instance.Start();
			}
			else if( m_instance != null && !showInEditor )
			{
				m_instance.Stop();
				m_instance = null;
			}

			return m_instance != null;
		}

		/// <summary>
		/// Settings start first so that the builder and monitor created next see current values.
		/// The four progress events are wired before any build can run, so builder progress always
		/// reaches the bar.
		/// </summary>
		public void Start()
		{
			m_settings.Start();

			m_builder = new Builder();

			m_progressBar = new ProgressBar();
			m_builder.ProgressBarOpen += m_progressBar.Open;
			m_builder.ProgressBarUpdate += m_progressBar.Update;
			m_builder.ProgressBarPosition += m_progressBar.Position;
			m_builder.ProgressBarClose += m_progressBar.Close;

			// Make sure we finish any background work from before
			Builder.UpdateSettings();
			// The page cache folder the settings name exists from the start, so it can always be listed.
			Directory.CreateDirectory( PageFile.FullEditorTempPath );

			m_monitor = new AssetMonitor();
			m_monitor.Start();

			// Both handlers are removed again in Stop, so a Start followed by a Stop leaves no
			// callbacks behind.
			EditorApplication.update += OnEditorUpdate;
			EditorApplication.playmodeStateChanged += OnEditorReload;
		}

		/// <summary>
		/// Clearing the monitor here is what makes Started false, which keeps the finalizer from
		/// shutting down twice.
		/// </summary>
		private void Shutdown()
		{
			if( m_monitor != null )
			{
				m_monitor.Stop();
				m_monitor.Destroy();
				m_monitor = null;
			}

			m_settings.Stop();
		}

		public void Stop()
		{
			// Unhooks the callbacks before tearing down, so no update can run against a monitor
			// that has already been destroyed.
			EditorApplication.update -= OnEditorUpdate;
			EditorApplication.playmodeStateChanged -= OnEditorReload;

			Shutdown();
			DestroyTextures();
		}

		~InternalEditor()
		{
			if( Started )
				Shutdown();
		}

		/// <summary>
		/// Loads every project asset of the VirtualTexture type through the asset database. An
		/// entry is null when the asset at a GUID does not load as VirtualTextureBase, so callers
		/// skip nulls.
		/// </summary>
		public static VirtualTextureBase[] FindAllAssets()
		{
			string[] GUIDs = AssetDatabase.FindAssets( "t:VirtualTexture" );
			VirtualTextureBase[] virtualAssets = new VirtualTextureBase[ GUIDs.Length ];
			for( int i = 0; i < GUIDs.Length; i++ )
			{
				string assetPath = AssetDatabase.GUIDToAssetPath( GUIDs[ i ] );
				virtualAssets[ i ] = AssetDatabase.LoadAssetAtPath( assetPath, typeof( VirtualTextureBase ) ) as VirtualTextureBase;
			}
			return virtualAssets;
		}

		/// <summary>
		/// Gives the asset the lowest index from 0 to 254 that no other loaded asset uses. For
		/// example, with existing indices {0, 1, 3} it assigns 2. When all are taken it logs an
		/// error and leaves the index as it was.
		/// </summary>
		public static void GenerateUniqueAssetIndex( VirtualTextureBase asset )
		{
			VirtualTextureBase[] virtualAssets = FindAllAssets();
			var existingIndices = new HashSet<int>();
			foreach( VirtualTextureBase virtualAsset in virtualAssets )
			{
				if( virtualAsset != null )
					existingIndices.Add( virtualAsset.AssetIndex );
			}

			int assetIndex = -1;
			for( int i = 0; i < 255; i++ )
			{
				if( !existingIndices.Contains( i ) )
				{
					assetIndex = i;
					break;
				}
			}

			if( assetIndex >= 0 )
				asset.AssetIndex = assetIndex;
			else
				Debug.LogError( "[ValreVio] Reached the maximum number of Virtual Textures per-project (" + 256 + ") supported by ValreVio. Please consult the product manual or contact support." );
		}

		/// <summary>
		/// Looks for another asset with the same HashName. The one whose importer timestamp is not
		/// older counts as the newer one; it loses its material folders, is rebuilt and is reset.
		/// Only the first duplicate found is handled.
		/// </summary>
		public static void EnsureUnique( VirtualTextureBase asset )
		{
			VirtualTextureBase[] virtualAssets = FindAllAssets();
			foreach( VirtualTextureBase virtualAsset in virtualAssets )
			{
				if( virtualAsset != null && asset != virtualAsset &&
					asset.HashName == virtualAsset.HashName )
				{
					AssetImporter assetImporter = AssetImporter.GetAtPath( AssetDatabase.GetAssetPath( asset ) );
					AssetImporter duplicatedAssetImporter = AssetImporter.GetAtPath( AssetDatabase.GetAssetPath( virtualAsset ) );
					// A strict less-than means that on equal timestamps the asset passed in is
					// treated as the newer one and gets reset.
					VirtualTextureBase newerAsset = ( assetImporter.assetTimeStamp < duplicatedAssetImporter.assetTimeStamp ) ? virtualAsset : asset;

					Debug.Log( "[ValreVio] Detected duplicated Virtual Texture " + newerAsset.name + ". Resetting material folders. Please don't point different VirtualTextures to the same materials." );

					newerAsset.m_materialFolders.Clear();
					newerAsset.UpdateProperties();
					newerAsset.RequestRebuild();
					UpdateResetAsset( newerAsset );

					Instance.BuildCheck( newerAsset );
					break;
				}
			}
		}

		/// <summary>
		/// Puts the asset back to default settings: desktop hardware level, the 131072 virtual
		/// size, UV set 0 and no material folders. It then gives it a free index, selects it in the
		/// project window, re-initializes it through UpdateResetAsset and builds it at once.
		/// </summary>
		public static void ResetAsset( VirtualTextureBase asset )
		{
			asset.Initialize();
			asset.HardwareLevel = HardwareLevel.Desktop;
			asset.VirtualSize = VirtualSize.m_131072x131072;
			asset.UVCoordSet = 0;
			asset.m_materialFolders.Clear();
			asset.UpdateProperties();
			asset.RequestRebuild();

			GenerateUniqueAssetIndex( asset );

			EditorUtility.FocusProjectWindow();
			Selection.activeObject = asset;

			UpdateResetAsset( asset );

			Instance.BuildCheck( asset );
		}

		/// <summary>
		/// Re-initializes the asset but keeps its user settings. It snapshots hardware level, size,
		/// UV set, mip filter, material folders and every layout compression, quality and use flag,
		/// calls Initialize, and then writes them back. Afterwards it refreshes properties, assigns
		/// an index, saves, and selects the asset.
		/// </summary>
		public static void UpdateResetAsset( VirtualTextureBase asset )
		{
			// store properties
			HardwareLevel hardwareLevel = asset.HardwareLevel;
			VirtualSize virtualSize = asset.VirtualSize;
			int uvCoordSet = asset.UVCoordSet;
			MipFilter mipFilter = asset.MipFilter;
			// This keeps the list object itself rather than a copy, so it is the same list that is
			// reassigned after Initialize.
			List<string> materialFolders = asset.m_materialFolders;
			CompressionType rgbCompType = asset.m_layoutSettings.rgbCompType;
			CompressionType alphaCompType = asset.m_layoutSettings.alphaCompType;
			CompressionType normalCompType = asset.m_layoutSettings.normalCompType;
			CompressionType occlusionCompType = asset.m_layoutSettings.occlusionCompType;
			CompressionType displacementCompType = asset.m_layoutSettings.displacementCompType;
			int rgbQuality = asset.m_layoutSettings.rgbQuality;
			int alphaQuality = asset.m_layoutSettings.alphaQuality;
			int normalQuality = asset.m_layoutSettings.normalQuality;
			int occlusionQuality = asset.m_layoutSettings.occlusionQuality;
			int displacementQuality = asset.m_layoutSettings.displacementQuality;
			bool useAlpha = asset.m_layoutSettings.useAlpha;
			bool useNormal = asset.m_layoutSettings.useNormal;
			bool useOcclusion = asset.m_layoutSettings.useOcclusion;
			bool useDisplacement = asset.m_layoutSettings.useDisplacement;

			// Anything that Initialize resets and that is not captured above returns to its
			// initialized value.
			asset.Initialize();

			// restore properties
			asset.HardwareLevel = hardwareLevel;
			asset.VirtualSize = virtualSize;
			asset.UVCoordSet = uvCoordSet;
			asset.MipFilter = mipFilter;
			asset.m_materialFolders = materialFolders;
			asset.m_layoutSettings.rgbCompType = rgbCompType;
			asset.m_layoutSettings.alphaCompType = alphaCompType;
			asset.m_layoutSettings.normalCompType = normalCompType;
			asset.m_layoutSettings.occlusionCompType = occlusionCompType;
			asset.m_layoutSettings.displacementCompType = displacementCompType;
			asset.m_layoutSettings.rgbQuality = rgbQuality;
			asset.m_layoutSettings.alphaQuality = alphaQuality;
			asset.m_layoutSettings.normalQuality = normalQuality;
			asset.m_layoutSettings.occlusionQuality = occlusionQuality;
			asset.m_layoutSettings.displacementQuality = displacementQuality;
			asset.m_layoutSettings.useAlpha = useAlpha;
			asset.m_layoutSettings.useNormal = useNormal;
			asset.m_layoutSettings.useOcclusion = useOcclusion;
			asset.m_layoutSettings.useDisplacement = useDisplacement;

			asset.UpdateProperties();

			GenerateUniqueAssetIndex( asset );

			EditorUtility.SetDirty( asset );
			AssetDatabase.SaveAssets();

			EditorUtility.FocusProjectWindow();
			Selection.activeObject = asset;
		}

		/// <summary>
		/// Hooked to play mode state changes, so the editor instance stops before play mode begins.
		/// </summary>
		internal void OnEditorReload()
		{
			if( Started && EditorApplication.isPlayingOrWillChangePlaymode )
				Stop();
		}

		/// <summary>
		/// The empty page table is destroyed only in edit mode. CheckAmplifyManager recreates it on
		/// the next editor update if the manager is still there.
		/// </summary>
		private void DestroyTextures()
		{
			if( ValreVioManagerBase.Instance == null )
				return;

			if( !Application.isPlaying )
			{
				if( ValreVioManagerBase.Instance.m_emptyPageTable != null )
				{
					UnityEngine.Object.DestroyImmediate( ValreVioManagerBase.Instance.m_emptyPageTable );
					ValreVioManagerBase.Instance.m_emptyPageTable = null;
				}
			}
		}

		/// <summary>
		/// Run on each editor update. It lazily creates the manager's 1x1 black, linear,
		/// point-filtered, clamped empty page table, marked DontSave so it is never written to the
		/// scene. It also loads the readme text asset that RepaintCheck later dirties. Finally it
		/// resets an inactive manager once, outside play mode.
		/// </summary>
		private void CheckAmplifyManager()
		{
			if( ValreVioManagerBase.Instance == null )
				return;

			if( ValreVioManagerBase.Instance.m_emptyPageTable == null )
			{
				Texture2D texture = new Texture2D( 1, 1, TextureFormat.ARGB32, false, true );
				texture.name = "AT-PhysTable-Empty";
				texture.hideFlags = HideFlags.DontSave;
				texture.filterMode = FilterMode.Point;
				texture.wrapMode = TextureWrapMode.Clamp;
				texture.SetPixel( 0, 0, Color.black );
				texture.SetPixel( 1, 0, Color.black );
				texture.Apply( false );
				ValreVioManagerBase.Instance.m_emptyPageTable = texture;
			}

			if( ValreVioManagerBase.Instance.m_dummyAsset == null )
			{
				string path = AssetsWatcher.FindAssetEndingWith( "ValreVio/Readme.txt" );
				if( !string.IsNullOrEmpty( path ) )
				{
					ValreVioManagerBase.Instance.m_dummyAsset = AssetDatabase.LoadAssetAtPath( path, typeof( TextAsset ) ) as TextAsset;
				}
				else
				{
					Debug.LogWarning( "[ValreVio] Readme file not found at ValreVio/Readme.txt" );
				}
			}

			// IsReset guards this branch, so an inactive manager is not reset on every update.
			if( !ValreVioManagerBase.Instance.EnabledAndActive && !EditorApplication.isPlayingOrWillChangePlaymode && !ValreVioManagerBase.Instance.IsReset )
				ValreVioManagerBase.Instance.Reset();
		}

		private void CheckSceneChanged()
		{
			if( ValreVioManagerBase.Instance != null )
			{
				// Shader globals are reset only when the manager is not running, so an active
				// manager's parameters survive a scene switch.
				if( m_currentScene != SceneManager.GetActiveScene().name )
				{
					if( !ValreVioManagerBase.Instance.EnabledAndActive )
						ValreVioManagerBase.Instance.ResetGlobalShaderParams();

					m_currentScene = SceneManager.GetActiveScene().name;
				}
			}
		}

		/// <summary>
		/// Exact comparison: any nonzero squared distance counts as a change, so even tiny float
		/// differences cause a write.
		/// </summary>
		private bool ValueChanged( Vector4 a, Vector4 b )
		{
			return ( Vector4.SqrMagnitude( a - b ) > 0f );
		}

		private bool ValueChanged( Vector2 a, Vector2 b )
		{
			return ( Vector2.SqrMagnitude( a - b ) > 0f );
		}

		/// <summary>
		/// Saves first so that queued material edits reach disk before the materials are unloaded.
		/// The queue is then emptied for reuse.
		/// </summary>
		private void FlushSaveQueue( List<Material> saveQueue )
		{
			AssetDatabase.SaveAssets();

			for( int i = 0; i < saveQueue.Count; i++ )
				Resources.UnloadAsset( saveQueue[ i ] );
			saveQueue.Clear();

			EditorUtility.UnloadUnusedAssetsImmediate();
		}

		/// <summary>
		/// Writes each packed texture combo's placement into its materials' _VTInfoBlock and grid
		/// scale. Placement is the inner rect, with the tile border removed, divided by the virtual
		/// size, plus the asset index on x. Only changed materials are saved, in batches. It
		/// returns early on a null asset or when no combo lists any material.
		/// </summary>
		internal void UpdateMaterials( VirtualTextureBase asset )
		{
			if( asset == null )
				return;

			int totalMaterials = 0;
			foreach( TextureCombo current in asset.Collection.m_current )
				totalMaterials += current.m_materials.Count;

			if( totalMaterials == 0 )
				return;

			int currentMaterial = 0;
			int prevPercent = 0;
			List<Material> saveQueue = new List<Material>();

			m_progressBar.Open( "ValreVio - Updating Materials on " + asset.name, "Please wait...", 0 );
			try
			{
				foreach( TextureCombo current in asset.Collection.m_current )
				{
					Rectangle rect = current.m_packedRect;

					// Normalizes texel units to 0..1 of the virtual texture. For example, if
					// (int)VirtualSize were 1024, rect (0, 0, 256, 256) with TileSize 8 and
					// DoubleTileSize 16 gives scale (240/1024, -240/1024) and offset (8/1024,
					// 248/1024), with y negated when the combo is not tiled.
					float xscale = 1.0f / (int)asset.VirtualSize;

					Vector2 scale;
					// Subtracting the doubled tile size removes the border on both sides of the
					// rect, so only the inner area is sampled.
					scale.x = ( rect.width - asset.DoubleTileSize );
					scale.y = ( rect.height - asset.DoubleTileSize );

					Vector2 offset;
					offset.x = ( rect.x + asset.TileSize );
					offset.y = ( rect.y + ( rect.height - asset.TileSize ) );
					if( !current.Tiled )
						offset.y = -offset.y;

					scale.x *= xscale;
					scale.y *= xscale;
					scale.y = -scale.y;

					offset.x *= xscale;
					offset.y *= xscale;

					// calculate grid uv scale
					int gridWidth = current.Layers.Length > 0 ? current.GridWidth : 1;
					int gridHeight = current.Layers.Length > 0 ? current.GridHeight : 1;
					Vector2 gridScale = new Vector2( 1.0f / gridWidth, 1.0f / gridHeight );

					// special scale and offset for terrains
					Vector2 terrainGridScale = Vector2.one;

					// combine vectors and index
					Vector4 vector = new Vector4( scale.x, scale.y, offset.x + asset.AssetIndex, offset.y );
					Vector4 terrainVector = new Vector4( scale.x, scale.y, -( offset.x + asset.AssetIndex ), offset.y );

					saveQueue.Clear();

					foreach( string materialGuid in current.m_materials )
					{
						string matPath = AssetDatabase.GUIDToAssetPath( materialGuid );
						Material material = (Material)AssetDatabase.LoadAssetAtPath( matPath, typeof( Material ) );

						// check wether material is assigned
						bool modified = false;
						if( material != null )
						{
							// update info
							if( material.HasProperty( "_VTInfoBlock" ) )
							{
								// For Terrains the UV Grid Offset/Scale is ignored in order to have the splat map exactly match the terrain
								bool isTerrain = !string.IsNullOrEmpty( material.GetTag( "AmplifyTerrain", true, "" ) );

								Vector4 destVector = ( isTerrain ? terrainVector : vector );
								Vector2 destGridScale = ( isTerrain ? terrainGridScale : gridScale );

								if( ValueChanged( destVector, material.GetVector( "_VTInfoBlock" ) ) )
								{
									material.SetVector( "_VTInfoBlock", destVector );
									modified = true;
								}

								if( current.GridType != UVGridType.None && ValueChanged( destGridScale, material.mainTextureScale ) )
								{
									material.mainTextureScale = destGridScale;
									modified = true;
								}
							}

							// update progress bar
							float percent = ( currentMaterial + 1 ) / (float)totalMaterials;
							int percentInt = Mathf.RoundToInt( percent * 1000f );
							if( percentInt > prevPercent )
							{
								string text = ( modified ) ? "Updating.....  " : "Skipping.....  ";
								m_progressBar.Update( text + currentMaterial + " of " + totalMaterials + "   " + material.name, percent );
								if( m_progressBar.Canceled )
								{
									// On cancel the manager is disabled and pinged, so the user
									// can fix its asset list before enabling it again. The break
									// leaves only this combo's loop; the outer loop checks
									// Canceled below.
									ValreVioManagerBase.Instance.enabled = false;
									EditorGUIUtility.PingObject( ValreVioManagerBase.Instance );
									Debug.LogWarning( "[ValreVio] Update Materials canceled for " + asset.name + ". Please add all the relevant Virtual Textures to the ValreVio Manager before re-enabling it." );
									break;
								}
								prevPercent = percentInt;
							}

							if( modified )
							{
								// enqueue material to be saved when we do a batch of 100 checks
								saveQueue.Add( material );
							}
							else
							{
								// Unchanged materials are unloaded at once to keep memory flat
								// when there are many materials.
								Resources.UnloadAsset( material );
							}

							// If our heap size exceeds 0.75 Gb we run an unload to avoid overflowing into 4 gb.
							if( Profiler.usedHeapSize > CleanHeapThreshold )
							{
								EditorUtility.UnloadUnusedAssetsImmediate();
							}

							// avoid memory spike by batching SaveAssets
							if( saveQueue.Count >= SaveAssetCountThreshold )
								FlushSaveQueue( saveQueue );
						}

						// Counted even for materials that fail to load, so the percentages still
						// reach the total.
						currentMaterial++;
					}

					// check for cancel
					if( m_progressBar.Canceled )
						break;
				}

				// Saves whatever is left in the last partial batch.
				FlushSaveQueue( saveQueue );
			}
			catch( Exception e )
			{
				Debug.LogError( "[ValreVio] Error Updating Materials for: " + asset.name + "\n" + e.Message );
			}
			finally
			{
				if( m_progressBar != null )
					m_progressBar.Close();

				if( asset != null )
				{
					asset.m_savedVirtualSize = asset.VirtualSize;
					asset.m_savedPageTableSize = asset.PageTableSize;
					asset.m_savedPageTableOffset = asset.m_pageTableOffset;

					EditorUtility.SetDirty( asset );
				}

				AssetDatabase.SaveAssets();
				if( saveQueue.Count > 0 )
				{
					for( int i = 0; i < saveQueue.Count; i++ )
						Resources.UnloadAsset( saveQueue[ i ] );
					saveQueue.Clear();
				}
				EditorUtility.UnloadUnusedAssetsImmediate();
			}
		}

		/// <summary>
		/// Returns true when the asset's version matches or is supported, or when the user chooses
		/// Rebuild. In that case the asset is reset, flagged for rebuild and the manager is
		/// enabled. Choosing Cancel disables the manager and returns false.
		/// </summary>
		internal static bool CheckVersion( VirtualTextureBase asset )
		{
			if( !VersionInfo.Matches( asset.Version ) && !VersionInfo.Supports( asset.Version ) )
			{
				if( !EditorUtility.DisplayDialog( "ValreVio Message!", "Asset " + asset.name + " was created using ValreVio " + asset.Version.ToString() + ".\n\nIt is now incompatible with ValreVio " + VersionInfo.StaticToString() + " and needs to be rebuilt.\n", "Rebuild", "Cancel" ) )
				{
					EditorGUIUtility.PingObject( ValreVioManagerBase.Instance );
					ValreVioManagerBase.Instance.enabled = false;
					return false;
				}

				UpdateResetAsset( asset );
				asset.RequestRebuild();
				ValreVioManagerBase.Instance.enabled = true;
			}
			return true;
		}

		/// <summary>
		/// Decides which manager assets need a rebuild after a set of paths changed, then schedules
		/// them. The first pass marks assets that are inconsistent, of the wrong version, dirty or
		/// missing a page file. The second pass adds project assets whose own path is in the list,
		/// or that have a changed .mat file under one of their material folders.
		/// </summary>
		internal void IssueBuildCheck( string[] paths )
		{
			if( ValreVioManagerBase.Instance == null )
				return;

			VirtualTextureBase[] checkAssets = FindAllAssets();
			HashSet<VirtualTextureBase> changedAssets = new HashSet<VirtualTextureBase>();

			foreach( VirtualTextureBase asset in ValreVioManagerBase.Instance.VirtualTextures )
			{
				if( asset != null )
				{
					// CheckVersion can show a dialog, so this check may block for user input.
					if( !asset.CheckConsistency() || !CheckVersion( asset ) || asset.Dirty || !asset.PageFile.IsCreated() )
					{
						changedAssets.Add( asset );
					}
				}
			}

			foreach( VirtualTextureBase asset in checkAssets )
			{
				if( ValreVioManagerBase.Instance.VirtualTextures.Contains( asset ) && asset != null && asset.PageFile != null )
				{
					string assetPath = AssetDatabase.GetAssetPath( asset );
					// The path hash is computed once per asset and compared before the full
					// string, which skips most string comparisons.
					int assetPathHash = assetPath.GetHashCode();

					if( asset.Dirty || !asset.PageFile.IsCreated() )
					{
						changedAssets.Add( asset );
					}
					else
					{
						foreach( string path in paths )
						{
							if( string.IsNullOrEmpty( path ) )
								continue;

							int pathHash = path.GetHashCode();

							if( pathHash == assetPathHash && path == assetPath )
							{
								changedAssets.Add( asset );
								break;
							}
							else
							{
								// Reads the last four characters to test for a ".mat" suffix
								// without allocating a substring.
								char ch0 = path[ path.Length - 4 ];
								char ch1 = path[ path.Length - 3 ];
								char ch2 = path[ path.Length - 2 ];
								char ch3 = path[ path.Length - 1 ];
								if( ch0 == '.' && ch1 == 'm' && ch2 == 'a' && ch3 == 't' )
								{
									bool found = false;
									foreach( var folder in asset.m_materialFolders )
									{
										// Plain prefix test. For example, the folder "Assets/Mats"
										// also matches "Assets/Mats2/x.mat".
										if( path.StartsWith( folder ) )
										{
											changedAssets.Add( asset );
											found = true;
											break;
										}
									}
									if( found )
										break;
								}
							}
						}
					}
				}
			}

			if( changedAssets.Count > 0 )
			{
				// Merges with any pending set and pushes the start 0.25 s ahead, so a burst of
				// imports is collected into one build.
				changedAssets.UnionWith( m_scheduledBuildAssets );
				m_scheduledBuildAssets = changedAssets;
				m_scheduledBuildTime = Time.realtimeSinceStartup + 0.25f;
				m_scheduledBuild = true;
			}
		}

		internal void OnPostprocessAllAssets( string[] importedAssets, string[] deletedAssets, string[] movedAssets, string[] movedFromPaths )
		{
		}

		/// <summary>
		/// Signals the manager only when the Scene or Game view has focus. The flag passed is true
		/// only when the Game view is focused and the screen size is not 640x480.
		/// </summary>
		internal void CheckReferenceView( ValreVioManagerBase manager )
		{
			bool firstResolution = ( Screen.width != 640 || Screen.height != 480 );
			bool sceneViewOpen = false;
			bool gameViewOpen = false;
			if( EditorWindow.focusedWindow != null )
			{
				string windowName = EditorWindow.focusedWindow.GetType().Name;
				sceneViewOpen = ( windowName == "SceneView" );
				gameViewOpen = ( windowName == "GameView" );
			}

			if( sceneViewOpen || gameViewOpen )
				manager.SignalGameViewAsEditorReference( firstResolution && gameViewOpen );
		}

		/// <summary>
		/// Main editor loop. It stops the instance once play mode or script compilation starts,
		/// advances background builder work, and keeps asset indices unique. It then makes sure the
		/// manager's helper textures exist, reacts to scene switches and, while the manager is
		/// active, runs the scheduled build once its time arrives and keeps the scene view
		/// repainting.
		/// </summary>
		private void OnEditorUpdate()
		{
			if( Application.isPlaying )
				return;

			if( Started && ( EditorApplication.isPlayingOrWillChangePlaymode || EditorApplication.isCompiling ) )
			{
				Stop();
				return;
			}

			// Update background work (if any)
			Builder.UpdateSettings();

			if( ValreVioManagerBase.Instance != null )
			{
				// Resolve duplicate AssetIndices and UpdateMaterials between assets

				var allVirtualTexturesCopy = ValreVioManagerBase.Instance.VirtualTextures.Distinct().ToArray();
				var foundIndices = new HashSet<int>();
				foreach( var virtualTexture in allVirtualTexturesCopy )
				{
					if( virtualTexture == null )
						continue;

					// The first asset seen keeps its index; later holders of the same index, and
					// negative ones, get a new index. For example, indices [0, 0, 2] become [0, 1,
					// 2], and then the materials are rewritten to carry the new index.
					if( virtualTexture.AssetIndex < 0 || foundIndices.Contains( virtualTexture.AssetIndex ) )
					{
						GenerateUniqueAssetIndex( virtualTexture );
						UpdateMaterials( virtualTexture );
					}

					foundIndices.Add( virtualTexture.AssetIndex );
				}

				CheckAmplifyManager();
				CheckSceneChanged();

				if( ValreVioManagerBase.Instance.EnabledAndActive )
				{
					// The set is built only after the 0.25 s delay set by IssueBuildCheck has
					// passed. Assets that fail CheckVersion are skipped but still cleared.
					if( m_scheduledBuild && Time.realtimeSinceStartup >= m_scheduledBuildTime )
					{
						foreach( VirtualTextureBase asset in m_scheduledBuildAssets )
						{
							if( CheckVersion( asset ) )
							{
								try
								{
									if( !asset.CheckConsistency() )
										UpdateResetAsset( asset );

									BuildCheck( asset );
								}
								catch( Exception e )
								{
									// A build exception shuts down through the error handler and
									// clears any progress bar left open. The loop then moves on to
									// the remaining assets.
									ErrorHandler.ErrorShutdown( e, true );
									EditorUtility.ClearProgressBar();
								}
							}
						}

						m_scheduledBuildAssets.Clear();
						m_scheduledBuild = false;
					}

					CheckReferenceView( ValreVioManagerBase.Instance );
					RepaintCheck();
				}
				else
				{
					// An inactive manager that is still running is stopped here, so disabling it
					// in the inspector takes effect in the editor.
					if( ValreVioManagerBase.Instance.Started )
						ValreVioManagerBase.Instance.InternalStop();
				}
			}
		}

		/// <summary>
		/// Pushes editor camera properties to the runtime and marks the dummy asset dirty, at most
		/// once every 0.025 s. A negative elapsed time only resets the timestamp.
		/// </summary>
		private void RepaintCheck()
		{
			float timeSinceRepaint = ( Time.realtimeSinceStartup - m_prevRepaintTime );
			if( timeSinceRepaint < 0f )
			{
				// catch cases where real time is reset
				m_prevRepaintTime = Time.realtimeSinceStartup;
				return;
			}

			// throtle repaints to 40Hz
			if( timeSinceRepaint > RepaintDelay )
			{
				SceneView sceneView = null;
				if( SceneView.sceneViews != null && SceneView.sceneViews.Count > 0 )
					sceneView = SceneView.sceneViews[ 0 ] as SceneView;

				if( ValreVioManagerBase.Instance.EditorCameraRuntime != null && ValreVioManagerBase.Instance.EditorRuntime != null && sceneView != null && sceneView.camera != null )
				{
					ValreVioManagerBase.Instance.EditorCameraRuntime.UpdateEditorCameraProperties( sceneView.camera, ValreVioManagerBase.Instance.EditorRuntime );
				}

				// Unity does not repaint the scene view unless some asset changes, so we simply dirty our dummy texture
				EditorUtility.SetDirty( ValreVioManagerBase.Instance.m_dummyAsset );

				m_prevRepaintTime = Time.realtimeSinceStartup;
			}
		}

		/// <summary>
		/// Reports a drag as active when objects are being dragged, any of the last 15 recorded
		/// frames had a drag visual mode, and the first dragged object is a Material stored in the
		/// asset database.
		/// </summary>
		private bool DraggingCheck( VirtualTextureBase asset )
		{
			bool curDrag = DragAndDrop.visualMode != DragAndDropVisualMode.None;
			m_dragCheckBuffer[ Time.frameCount % DragCheckBufferSize ] = curDrag;

			bool dragging = false;

			if( DragAndDrop.objectReferences.Length > 0 )
			{
				for( int i = 0; i < DragCheckBufferSize; i++ )
				{
					if( m_dragCheckBuffer[ i ] )
					{
						dragging = true;
						break;
					}
				}
			}

			if( dragging )
			{
				Material material = DragAndDrop.objectReferences[ 0 ] as Material;
				if( material == null || !AssetDatabase.Contains( material ) )
					dragging = false;
			}

			return dragging;
		}

		/// <summary>
		/// Saves pending assets, collects the asset's textures and rebuilds only if the asset is
		/// dirty or textures were added or removed. The manager is stopped during the build. On
		/// success the asset is finished and its materials updated; on cancel the manager is
		/// disabled if it still lists the asset. The manager is restarted afterwards unless the
		/// build was cancelled for an asset it still holds. The collector is destroyed on every
		/// path.
		/// </summary>
		public void BuildCheck( VirtualTextureBase asset )
		{
			AssetDatabase.SaveAssets();

			TextureCollector collector = new TextureCollector( m_monitor, asset );
			// A failed collection ends the check without touching the manager or the asset.
			if( !collector.Collect() )
			{
				collector.Destroy();
				return;
			}

			if( asset.Dirty || collector.Collection.m_added.Count > 0 || collector.Collection.m_removed.Count > 0 )
			{
				// Stop the ValreVio Manager
				if( ValreVioManagerBase.Instance != null )
					ValreVioManagerBase.Instance.InternalStop();

				// resize
				if( asset.Dirty )
				{
					// Resizing happens before the incremental build, so the build writes into the
					// page file at its new size.
					m_builder.ResizeResetAsset( asset );
					if( ValreVioManagerBase.Instance != null )
						ValreVioManagerBase.Instance.ResetGlobalShaderParams();
				}
				EditorUtility.UnloadUnusedAssetsImmediate();

				// The builder's result is the cancel flag, so true means the build did not finish.
				bool cancelled = m_builder.IncrementalBuild( asset, collector.Collection );

				// different use cases here (rescale or not rescale)
				// Incremental build can (legitmately) be canceled
				// or (failed) with missing textures from build
				if( !cancelled && collector.PostProcessList.Count > 0 && Builder.AutoResizeSources )
				{
					PostProcessTextures( collector.PostProcessList );
				}
				if( !cancelled && collector.RestoreList.Count > 0 && Builder.AutoResizeSources )
				{
					RestoreTextures( collector.RestoreList );
				}

				// Verify if the Asset is still valid in the manager
				bool valid = ValreVioManagerBase.Instance != null && ValreVioManagerBase.Instance.VirtualTextures.Contains( asset );

				if( cancelled )
				{
					if( valid )
						ValreVioManagerBase.Instance.enabled = false;

					EditorGUIUtility.PingObject( ValreVioManagerBase.Instance );
					Debug.LogWarning( "[ValreVio] Build canceled for " + asset.name );
				}
				else
				{
					EditorUtility.SetDirty( asset );
					asset.FinishBuild();
					UpdateMaterials( asset );
				}

				// Start ValreVio Manager if appropriate
				if( ValreVioManagerBase.Instance != null )
				{
					// Equivalent to "not cancelled, or the asset is no longer in the manager". A
					// cancelled build leaves a manager that still holds the asset stopped and
					// disabled.
					if( !cancelled || ( cancelled && !valid ) )
						ValreVioManagerBase.Instance.InternalStart();
				}

				AssetDatabase.SaveAssets();
				EditorUtility.UnloadUnusedAssetsImmediate();
			}

			collector.Destroy();
		}

		/// <summary>
		/// Turns mipmaps on and sets the maximum size to 1024, and reimports only when either value
		/// differs. This avoids a costly import for textures that are already restored.
		/// </summary>
		public static void RestoreSingleTexture( string path )
		{
			TextureImporter textureImporter = AssetImporter.GetAtPath( path ) as TextureImporter;
			if( textureImporter != null )
			{
				// We unset these to be able to get build working. Make sure to re-enable after build
				if( !textureImporter.mipmapEnabled || textureImporter.maxTextureSize != 1024 )
				{
					textureImporter.mipmapEnabled = true;
					textureImporter.maxTextureSize = 1024;
					AssetDatabase.ImportAsset( path );
				}
			}
		}

		/// <summary>
		/// Restores every texture in the list by GUID. The progress bar and cancel are used only
		/// when there is more than one entry, so a single texture can never be cancelled. Returns
		/// whether the user cancelled.
		/// </summary>
		public bool RestoreTextures( Dictionary<string, TextureDesc> textureList )
		{
			bool multiple = ( textureList.Count > 1 );
			if( multiple )
				m_progressBar.Open( "ValreVio - Restoring", "Please wait...", 0 );

			int current = 0;
			int total = textureList.Keys.Count;
			bool cancel = false;
			foreach( var pair in textureList )
			{
				string path = AssetDatabase.GUIDToAssetPath( pair.Value.GUID );
				RestoreSingleTexture( path );
				if( multiple )
				{
					m_progressBar.Update( "Texture.....  " + path, ( current + 1 ) / (float)total, ref cancel );
					if( cancel )
						break;
					current++;
				}
			}
			if( multiple )
				m_progressBar.Close();
			return cancel;
		}

		/// <summary>
		/// Turns off mipmaps and readability, sets the maximum size to 64 and uses automatic
		/// compression, reimporting only if any of these differs. This is the reverse of
		/// RestoreSingleTexture.
		/// </summary>
		public static void PostProcessSingleTexture( string path )
		{
			TextureImporter textureImporter = AssetImporter.GetAtPath( path ) as TextureImporter;
			if( textureImporter != null )
			{
				// We unset these to be able to get build working. Make sure to re-enable after build
				if( textureImporter.mipmapEnabled || textureImporter.isReadable || textureImporter.maxTextureSize != 64 || textureImporter.textureFormat != TextureImporterFormat.AutomaticCompressed )
				{
					textureImporter.mipmapEnabled = false;
					textureImporter.isReadable = false;
					textureImporter.maxTextureSize = 64;
					textureImporter.textureFormat = TextureImporterFormat.AutomaticCompressed;
					AssetDatabase.ImportAsset( path );
				}
			}
		}

		/// <summary>
		/// Same flow as RestoreTextures: the progress bar and cancel are used only for more than
		/// one texture, and the return value is the cancel flag.
		/// </summary>
		public bool PostProcessTextures( Dictionary<string, TextureDesc> textureList )
		{
			bool multiple = ( textureList.Count > 1 );
			if( multiple )
				m_progressBar.Open( "ValreVio - Rescaling", "Please wait...", 0 );

			int current = 0;
			int total = textureList.Keys.Count;
			bool cancel = false;
			foreach( var pair in textureList )
			{
				string path = AssetDatabase.GUIDToAssetPath( pair.Value.GUID );
				PostProcessSingleTexture( path );
				if( multiple )
				{
					m_progressBar.Update( "Texture.....  " + path, ( current + 1 ) / (float)total, ref cancel );
					if( cancel )
						break;
					current++;
				}
			}
			if( multiple )
				m_progressBar.Close();
			return cancel;
		}

		/// <summary>
		/// Removes the editor-only native plugin from a Windows or Mac standalone build, working
		/// from the deploy folder's parent paths. Any file system error is swallowed so that
		/// deployment continues.
		/// </summary>
		private static void RemoveUselessModulesFromBuild( BuildTarget target, string deployLocation )
		{
			try
			{
				// Standalone build can't include editor dll/bundle modules
				if( target == BuildTarget.StandaloneWindows || target == BuildTarget.StandaloneWindows64 )
				{
					string valreVioNativeEditor = Path.GetFullPath( deployLocation + "/../Plugins/ValreVioNativeEditor.dll" );
					if( !string.IsNullOrEmpty( valreVioNativeEditor ) && File.Exists( valreVioNativeEditor ) )
					{
						File.Delete( valreVioNativeEditor );
					}
				}
				else if( target == BuildTarget.StandaloneOSXIntel || target == BuildTarget.StandaloneOSXIntel64 )
				{
					string valreVioNativeEditor = Path.GetFullPath( deployLocation + "/../../Plugins/ValreVioNativeEditor.bundle" );
					if( !string.IsNullOrEmpty( valreVioNativeEditor ) && Directory.Exists( valreVioNativeEditor ) )
					{
						Directory.Delete( valreVioNativeEditor, true );
					}
				}
			}
			catch( Exception )
			{
			}
		}

		/// <summary>
		/// Returns false, with an empty location, for unsupported targets or an empty build path;
		/// unsupported targets also log the list of supported ones. Otherwise it returns true with
		/// the folder that page files go into.
		/// </summary>
		public static bool ValidateDeployment( BuildTarget target, string buildLocation, out string deployLocation )
		{
			deployLocation = "";
			BuildTarget[] platformsWindows = { BuildTarget.StandaloneWindows, BuildTarget.StandaloneWindows64 };
			BuildTarget[] platformsMac = { BuildTarget.StandaloneOSXIntel, BuildTarget.StandaloneOSXIntel64, BuildTarget.StandaloneOSXUniversal };
			BuildTarget[] platformsLinux = { BuildTarget.StandaloneLinux, BuildTarget.StandaloneLinux64, BuildTarget.StandaloneLinuxUniversal };
			BuildTarget[] platformsAndroid = { BuildTarget.Android };
			var allTargets = platformsWindows.Union( platformsMac ).Union( platformsLinux ).Union( platformsAndroid );
			if( !allTargets.Contains( target ) )
			{
				string allTargetsString = "";
				// Builds a comma-separated list, adding ", " only once the string is no longer
				// empty.
				allTargets.ToList().ForEach( x => allTargetsString += ( !string.IsNullOrEmpty( allTargetsString ) ? ", " + x.ToString() : x.ToString() ) );
				Debug.LogWarning( "[ValreVio] Only the following build targets are supported at the moment: " + allTargetsString );
			}
			else if( !string.IsNullOrEmpty( buildLocation ) )
			{
				// On Mac the data lives inside the app bundle. Elsewhere, Out/Game.exe gives
				// Out/Game_Data/ValreVio/.
				if( platformsMac.Contains( target ) )
					deployLocation = buildLocation + "/Contents/Data/ValreVio/";
				else
					deployLocation = Path.GetDirectoryName( buildLocation ) + "/" + Path.GetFileNameWithoutExtension( buildLocation ) + "_Data/ValreVio/";
			}
			return ( !string.IsNullOrEmpty( deployLocation ) );
		}

		/// <summary>
		/// Creates the deploy folder if needed, strips editor-only modules, and writes the asset
		/// under its HashName, using optimized or draft output as the settings choose. Returns the
		/// FileUtil result.
		/// </summary>
		private static bool Deploy( VirtualTextureBase asset, BuildTarget target, string deployLocation )
		{
			// ensure target folder exists
			if( !Directory.Exists( deployLocation ) )
				Directory.CreateDirectory( deployLocation );

			RemoveUselessModulesFromBuild( target, deployLocation );

			if( Builder.DeployOptimized )
				return FileUtil.DeployOptimized( "Deploying.....  " + asset.name, asset, deployLocation + asset.HashName );
			else
				return FileUtil.Deploy( "Deploying.....  " + asset.name, asset, deployLocation + asset.HashName );
		}

		/// <summary>
		/// Called by Unity after a player build. It relies on OnPostprocessScene, which runs per
		/// scene during the build, having already filled s_projectAssets with validated assets.
		/// </summary>
		[UnityEditor.Callbacks.PostProcessBuild]
		public static void OnPostprocessBuild( BuildTarget target, string pathToBuiltProject )
		{
			if( !Builder.AutoDeploy )
				return;

			if( Builder.RebuildBeforeDeploy )
			{
				foreach( VirtualTextureBase virtualAsset in s_projectAssets.Values )
				{
					virtualAsset.RequestRebuild();
					// BuildCheck runs once; a cancelled or failed rebuild leaves the asset dirty
					// rather than asking again.
					if( virtualAsset.Dirty )
						Instance.BuildCheck( virtualAsset );
				}
			}

			// Deployment goes through a list copy of the registry values.
			List<VirtualTextureBase> allProjectAssets = new List<VirtualTextureBase>();
			allProjectAssets.AddRange( s_projectAssets.Values );

			if( !Builder.DeployOptimized )
				Debug.LogWarning( "[ValreVio] Deploying draft Virtual Textures. Please enable 'Deploy Optimized', in Window/ValreVio/Settings, for better results and final deployment. " );

			foreach( VirtualTextureBase virtualAsset in allProjectAssets )
			{
				string deployLocation;
				// The deploy location depends only on the target and build path, so it is the same
				// for every asset. An unsupported target skips all assets, each logging the same
				// warning.
				if( ValidateDeployment( target, pathToBuiltProject, out deployLocation ) )
				{
					if( !Deploy( virtualAsset, target, deployLocation ) )
					{
						Debug.LogWarning( "[ValreVio] Failed to deploy " + virtualAsset.name + " to " + deployLocation );
					}
				}
			}

			// The registry and the processed scenes are emptied after every build so the next build
			// collects its scenes and assets from scratch.
			s_projectAssets.Clear();
			s_processedScenes.Clear();
		}

		/// <summary>
		/// Runs for each scene processed during a player build, but not when entering play mode. It
		/// registers the manager's assets for deployment only if every new asset in the scene
		/// passes validation.
		/// </summary>
		[UnityEditor.Callbacks.PostProcessScene]
		public static void OnPostprocessScene()
		{
			if( !Builder.AutoDeploy )
				return;

			if( EditorApplication.isPlayingOrWillChangePlaymode )
				return;

			if( ValreVioManagerBase.Instance == null )
				return;

			// Key used to detect repeats. When the scene name is empty, the build index is
			// appended, giving for example "_3".
			string sceneKey = SceneManager.GetActiveScene().name;
			if( string.IsNullOrEmpty( sceneKey ) )
				sceneKey = SceneManager.GetActiveScene().name + "_" + SceneManager.GetActiveScene().buildIndex;
			if( s_processedScenes.Contains( sceneKey ) )
			{
				// Allow duplicated scenes in build settings onPostprocess notification.
				// Common when the scene is named the same as the project and Unity adds one of the entries to the build setting.
				return;
			}

			s_processedScenes.Add( sceneKey );

			var assetsToProcess = new List<VirtualTextureBase>();
			foreach( var asset in ValreVioManagerBase.Instance.VirtualTextures )
			{
				// Assets are keyed by page file path, so an asset used by several scenes, or listed
				// twice, is validated and deployed once.
				if( asset != null && !s_projectAssets.ContainsKey( asset.PageFilePath ) && !assetsToProcess.Contains( asset ) )
				{
					assetsToProcess.Add( asset );
				}
			}

			// confirm that all processed assets are OK
			bool allGood = true;
			foreach( VirtualTextureBase asset in assetsToProcess )
			{
				// NOTE: We consider "Dirty" state as erroneous. That is, if an asset is Dirty at build time all is lost!
				if( !asset.CheckConsistency() || !CheckVersion( asset ) || asset.Dirty || !asset.PageFile.IsCreated() )
				{
					Debug.LogError( "[ValreVio] Missing or invalid page file for " + AssetDatabase.GetAssetPath( asset ) );
					allGood = false;
				}
			}

			// One bad asset blocks registration of all of this scene's new assets, so none of them
			// are deployed.
			if( !allGood )
			{
				Debug.LogWarning( "[ValreVio] Build failed. Please fix any errors before issuing a new project build." );
				return;
			}

			// Add validated assets to processed list
			foreach( VirtualTextureBase asset in assetsToProcess )
			{
				// Add does not throw on duplicates here, because assets already registered or
				// repeated were filtered out above.
				s_projectAssets.Add( asset.PageFilePath, asset );
			}
		}

		/// <summary>
		/// Deletes top-level files in the page cache folder whose base name is not the HashName, or
		/// HashName plus "_sto", of a virtual texture asset found under the Assets folder. It loads
		/// every .asset file found by scanning the disk.
		/// </summary>
		public static void CleanupCache()
		{
			// Clean cache
			// Deletes cache files that belong to no Virtual Texture asset

			string[] tempCacheFiles = Directory.GetFiles( PageFile.FullEditorTempPath, "*", SearchOption.TopDirectoryOnly );

			string[] files = Directory.GetFiles( Application.dataPath, "*.asset", SearchOption.AllDirectories );
			var assets = new List<VirtualTextureBase>();
			for( int i = 0; i < files.Length; i++ )
			{
				// NOTE: We are assuming local (Assets) asset paths here for performance reasons. May need another solution if we ever support packages.
				VirtualTextureBase virtualAsset = AssetDatabase.LoadAssetAtPath<VirtualTextureBase>( "Assets" + files[ i ].Substring( Application.dataPath.Length ).Replace( "\\", "/" ) );
				if( virtualAsset != null )
					assets.Add( virtualAsset );
			}

			for( int i = 0; i < tempCacheFiles.Length; i++ )
			{
				string filePath = tempCacheFiles[ i ];
				// Only the extension is dropped, so "h1_sto.cache" gives "h1_sto", which the
				// "_sto" check below matches to the asset with HashName "h1".
				string hashName = Path.GetFileNameWithoutExtension( filePath );
				bool found = false;
				foreach( VirtualTextureBase asset in assets )
				{
					if( hashName == asset.HashName || hashName == asset.HashName + "_sto" )
					{
						found = true;
						break;
					}
				}

				if( !found )
				{
					File.Delete( filePath );
				}
			}

			Debug.Log( "[ValreVio] Cache cleanup finished." );
		}
	}
}
