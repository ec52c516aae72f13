/*
 * Finds the .mat assets under the asset's material folders, loads each one that passes
 * FilterMaterial with amplifyOnly set, and stores one monitor texture entry per texture layer,
 * keyed by material GUID. A second pass turns each material's layers into a signature and groups
 * materials that share a signature into one TextureCombo. It reuses a previous combo only while
 * its layers still match, and initializes a new one otherwise. Collect runs both passes under one
 * progress bar and commits the staged results only when nothing was canceled.
 */
using UnityEngine;
using UnityEditor;
using System.Collections.Generic;

namespace ValreVio
{
	public sealed class TextureCollector
	{
		/// <summary>
		/// Returning false stops IterateMaterials early; index and count place the material among
		/// all found .mat assets.
		/// </summary>
		public delegate bool OnCollectMaterial( Material material, int index, int count, System.Object userData );

		/// <summary>
		/// Calls the delegate for every material asset of the project until it returns false.
		/// </summary>
		public static void IterateMaterials( OnCollectMaterial onCollect, System.Object userData )
		{
			List<Material> materials = AssetsWatcher.FindAssetsOfType<Material>( ".mat" );
			for ( int i = 0; i < materials.Count; i++ )
			{
				if ( !onCollect( materials[ i ], i, materials.Count, userData ) )
					break;
			}
		}

		public enum FilterObjectType
		{
			Invalid = 0 ,
			Mesh,
			SkinnedMesh,
			Terrain
		}

		/// <summary>
		/// Source of texture entries by asset path; Collect calls its Cleanup before each scan.
		/// </summary>
		private AssetMonitor							m_monitor = null;

		/// <summary>
		/// Committed results of the last Collect; they are null until one runs, then at least
		/// empty.
		/// </summary>
		private Dictionary<string, TextureDesc>			m_postProcessList = null;
		private Dictionary<string, TextureDesc>			m_restoreList = null;
		private TextureCollection						m_collection = null;
		
		/// <summary>
		/// Staging results written by CollectOnce; Collect copies them into the fields above only
		/// when not canceled.
		/// </summary>
		private Dictionary<string, TextureDesc>			m_updatedPostProcessList = null;
		private Dictionary<string, TextureDesc>			m_updatedRestoreList = null;
		private TextureCollection						m_updatedCollection = null;

		private VirtualTextureBase						m_asset = null;

		private HashSet<string>							m_searchPaths = null;

		/// <summary>
		/// Maps material GUID to its AssetMonitor.TextureEntry array, one slot per texture layer,
		/// stored as object.
		/// </summary>
		private Dictionary<string, System.Object>		m_materials = null;

		/// <summary>
		/// Material GUID to the SignatureHash of its combo before CollectOnce; used to give
		/// previous combos their materials back on cancel.
		/// </summary>
		private Dictionary<string, int>					m_previousMats;
		private Dictionary<string, int>					m_currentMats;

		private ProgressBar								m_progressBar = null;

		public Dictionary<string, TextureDesc>		PostProcessList { get { return m_postProcessList; } }
		public Dictionary<string, TextureDesc>		RestoreList { get { return m_restoreList; } }
		public TextureCollection					Collection { get { return m_collection; } }

		/// <summary>
		/// Starts from the asset's current collection; the lists stay null until Collect runs.
		/// </summary>
		public TextureCollector( AssetMonitor monitor, VirtualTextureBase asset )
		{
			m_monitor = monitor;
			m_asset = asset;
			m_collection = asset.Collection;

			m_searchPaths = new HashSet<string>();
			foreach( string folder in asset.m_materialFolders )
				m_searchPaths.Add( folder );
		}

		/// <summary>
		/// Drops lists, collections, monitor and material map; a later Collect would fail on the
		/// null monitor.
		/// </summary>
		public void Destroy()
		{
			m_postProcessList = null;
			m_restoreList = null;
			m_collection = null;

			m_updatedPostProcessList = null;
			m_updatedRestoreList = null;
			m_updatedCollection = null;

			m_monitor = null;

			m_materials = null;
		}

		/// <summary>
		/// Returns true and leaves dict alone when it has the same count and holds every list item
		/// as a key; otherwise it replaces dict with each item mapped to null and returns false.
		/// Example: list [a, b] with dict {a, c} gives {a: null, b: null}.
		/// </summary>
		public bool SameCollection<T>( List<T> list, ref Dictionary<T, System.Object> dict )
		{
			bool foundMaterialsInDict = false;
			if ( dict != null && dict.Count == list.Count )
			{
				foundMaterialsInDict = true;
				for ( int i = 0; i < list.Count; i++ )
				{
					if ( !dict.ContainsKey( list[ i ] ) )
					{
						foundMaterialsInDict = false;
						break;
					}
				}
			}

			if ( !foundMaterialsInDict )
			{
				dict = new Dictionary<T, System.Object>();
				for ( int i = 0; i < list.Count; i++ )
				{
					dict.Add( list[ i ], null );
				}
			}
			return foundMaterialsInDict;
		}

		/// <summary>
		/// Keeps .mat paths that start with a search folder by plain prefix, so Assets/Mat also
		/// matches Assets/Materials/x.mat. A path under both Assets/A and Assets/A/B is added
		/// twice; its GUID is still written once later.
		/// </summary>
		public List<string> FilterMaterials( string[] assets, HashSet<string> searchPaths )
		{
			string[] uniqueSearch = new string[ searchPaths.Count ];
			searchPaths.CopyTo( uniqueSearch );

			int count = assets.Length;
			List<string> results = new List<string>( count );
			for ( int i = 0; i < count; i++ )
			{
				string asset = assets[ i ];
				if ( !string.IsNullOrEmpty( asset ) && asset[ asset.Length - 4 ] == '.' && asset[ asset.Length - 3 ] == 'm' && asset[ asset.Length - 2 ] == 'a' && asset[ asset.Length - 1 ] == 't' )
				{
					foreach ( var folder in searchPaths )
					{
						// A folder longer than the path can't hold it; the other folders are still
						// checked.
						if ( asset.Length < folder.Length )
							continue;

						if ( asset.StartsWith( folder ) )
						{
							results.Add( asset );
						}
					}
				}
			}

			return results;
		}

		/// <summary>
		/// A layer's m_propertyName may hold several names split by ';', as in _MainTex;_BaseMap,
		/// and the first one the material has wins, even if its texture is null or not a Texture2D.
		/// A texture with no monitor entry leaves a null slot.
		/// </summary>
		private AssetMonitor.TextureEntry[] CreateTextureEntries( Material mat )
		{
			AssetMonitor.TextureEntry[] entries = new AssetMonitor.TextureEntry[ m_asset.m_textureLayers.Length ];

			for ( int i = 0; i < m_asset.m_textureLayers.Length; i++ )
			{
				TextureLayer desc = m_asset.m_textureLayers[ i ];
				Texture2D texture = null;

				string[] propertyNames = desc.m_propertyName.Split( ';' );
				for ( int p = 0; p < propertyNames.Length; p++ )
				{
					if ( mat.HasProperty( propertyNames[ p ] ) )
					{
						texture = mat.GetTexture( propertyNames[ p ] ) as Texture2D;
						break;
					}
				}

				string assetPath = AssetDatabase.GetAssetPath( texture );
				AssetMonitor.TextureEntry entry = m_monitor.GetEntry( assetPath );
				if ( entry != null )
					entry.Update();
				entries[ i ] = entry;
			}
			return entries;
		}

		/// <summary>
		/// True only when the shader is missing or unsupported and the material still carries a
		/// non-empty Amplify tag, with shader fallbacks searched.
		/// </summary>
		public bool CheckBrokenShader( Material mat )
		{
			if ( mat != null )
			{
				if ( mat.shader == null || !mat.shader.isSupported )
				{
					// Check TAG
					string tag = mat.GetTag( "Amplify", true, "" );
					if ( !string.IsNullOrEmpty( tag ) )
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Rejects null materials or shaders and materials not saved as assets; with amplifyOnly, a
		/// material passes only if its shader name starts with ValreVio/ or it has a non-empty
		/// Amplify tag.
		/// </summary>
		public static bool FilterMaterial( Material mat, bool amplifyOnly )
		{
			if ( mat == null || mat.shader == null )
				return false;

			// filter out materials outside asset scope
			if ( !AssetDatabase.Contains( mat ) )
				return false;

			// filter out non amplify materials
			if ( amplifyOnly )
			{
				if ( mat.shader.name.StartsWith( "ValreVio/" ) )
					return true;

				// Check TAG
				string tag = mat.GetTag( "Amplify", true, "" );
				if ( !string.IsNullOrEmpty( tag ) )
				{
					return true;
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// Checks a meshed MeshFilter, then a meshed SkinnedMeshRenderer, then a Terrain, and the
		/// first found decides: mesh cases need a Renderer and terrain needs a materialTemplate,
		/// else the result is Invalid.
		/// </summary>
		public static TextureCollector.FilterObjectType FilterObject( GameObject gameObj )
		{
			MeshFilter meshFilter = gameObj.GetComponent<MeshFilter>();
			if ( meshFilter != null && meshFilter.sharedMesh != null )
			{
				if ( gameObj.GetComponent<Renderer>() != null )
				{
					return TextureCollector.FilterObjectType.Mesh;
				}
				return TextureCollector.FilterObjectType.Invalid;
			}

			SkinnedMeshRenderer skinnedMeshRenderer = gameObj.GetComponent<SkinnedMeshRenderer>();
			if ( skinnedMeshRenderer != null && skinnedMeshRenderer.sharedMesh != null )
			{
				if ( gameObj.GetComponent<Renderer>() != null )
				{
					return TextureCollector.FilterObjectType.SkinnedMesh;
				}
				return TextureCollector.FilterObjectType.Invalid;
			}

			Terrain terrain = gameObj.GetComponent<Terrain>();
			if ( terrain != null )
			{
				if ( terrain.materialTemplate != null )
				{
					return TextureCollector.FilterObjectType.Terrain;
				}
				return TextureCollector.FilterObjectType.Invalid;
			}

			return TextureCollector.FilterObjectType.Invalid;
		}

		/// <summary>
		/// Fills matDict for each path whose material passes FilterMaterial and drives the bar from
		/// 0 to 0.5. Returns false at the first reported cancel; the bar is closed either way.
		/// </summary>
		private bool CollectTextureEntries( Dictionary<string, System.Object> matDict, List<string> matList, bool amplifyOnly, ref bool canceled )
		{
			int currIdx = 0;
			int count = matList.Count;
			float progress = 0.0f;
			int lastStep = 0;
			try
			{
				foreach ( var key in matList )
				{
					if ( !string.IsNullOrEmpty( key ) )
					{
						var mat = AssetDatabase.LoadAssetAtPath( key, typeof( Material ) ) as Material;
						if ( mat != null )
						{
							var guid = AssetDatabase.AssetPathToGUID( key ); // safe way

							if ( mat != null )
							{
								if ( FilterMaterial( mat, amplifyOnly) )
								{
									matDict[ guid ] = CreateTextureEntries( mat );
								}
							}

							// The material is unloaded once its entries are built, so loaded
							// materials don't pile up over the scan.
							Resources.UnloadAsset( mat );
						}
					}

					// update UI
					progress = (float)currIdx / ( count - 1 );
					// Progress is split into 500 steps, and the bar updates only when the step
					// grows. Example: with 1001 paths, index 2 gives 0.002, which is step 1 and
					// the first update; every 50th step also unloads unused assets.
					int step = Mathf.RoundToInt( progress * 500f );
					if ( step > lastStep )
					{
						if ( step % 50 == 0 )
							EditorUtility.UnloadUnusedAssetsImmediate();

						// update progress bar
						m_progressBar.Update( "Checking.....  " + currIdx + " of " + count, progress * 0.5f, ref canceled );
						if ( canceled )
						{
							return false;
						}
						lastStep = step;
					}
					currIdx++;
				}
			}
			finally
			{
				m_progressBar.Close();
			}

			return true;
		}

		/// <summary>
		/// Depth first, adds gameObj and every descendant that FilterObject accepts to destList.
		/// </summary>
		private static void RecursiveAddGameObject( List<GameObject> destList, GameObject gameObj )
		{
			if ( FilterObject( gameObj ) != FilterObjectType.Invalid )
			{
				destList.Add( gameObj );
			}

			for ( int i = 0; i < gameObj.transform.childCount; i++ )
			{
				RecursiveAddGameObject( destList, gameObj.transform.GetChild( i ).gameObject );
			}
		}

		/// <summary>
		/// Returns every loaded GameObject FindObjectsOfType finds, unfiltered; inactive objects
		/// aren't included.
		/// </summary>
		public static List<GameObject> CollectObjects()
		{
			List<GameObject> gameObjs = new List<GameObject>();
			GameObject[] allObjects = Object.FindObjectsOfType( typeof( GameObject ) ) as GameObject[];
			gameObjs.AddRange( allObjects );

			return gameObjs;
		}

		/// <summary>
		/// Clears the staging fields, cleans the monitor, gathers material entries, then groups
		/// them with CollectOnce. Returns false on a cancel in either pass, leaving the committed
		/// lists and collection unchanged. With no folders it only warns and finds nothing.
		/// </summary>
		public bool Collect()
		{
			if ( m_searchPaths.Count == 0 )
			{
				Debug.LogWarning( "[ValreVio] " + m_asset.name + " needs Material Search Folder(s) containing compatible materials, otherwise it will remain empty." );
			}

			m_updatedPostProcessList = null;
			m_updatedRestoreList = null;
			m_updatedCollection = null;

			m_monitor.Cleanup();

			m_progressBar = new ProgressBar();
			m_progressBar.Open( "ValreVio - Updating " + m_asset.name, "Please wait...", 0.0f );

			// collect all assets paths
			string[] assetPaths = AssetDatabase.GetAllAssetPaths();

			// collect materials from them
			List<string> filterMatPaths = FilterMaterials( assetPaths, m_searchPaths );

			// Lists committed by an earlier Collect stay until this one completes.
			m_postProcessList = m_postProcessList ?? new Dictionary<string, TextureDesc>();
			m_restoreList = m_restoreList ?? new Dictionary<string, TextureDesc>();

			m_materials = new Dictionary<string, System.Object>();

			bool canceled = false;

			if ( CollectTextureEntries( m_materials, filterMatPaths, true, ref canceled ) )
			{
				EditorUtility.UnloadUnusedAssetsImmediate();
				CollectOnce( m_asset, ref canceled );
			}

			// restore
			m_progressBar.Close();

			if ( !canceled )
			{
				// all steps complete
				m_postProcessList = m_updatedPostProcessList;
				m_restoreList = m_updatedRestoreList;
				m_collection = m_updatedCollection;
			}
			return !canceled;
		}

		// helper method to use just one iteration step
		private bool CollectOnce( VirtualTextureBase asset, ref bool canceled )
		{
			// Drives the bar from 0.5 to 1. Each material looks for a combo by signature, first
			// among previous combos, then among combos already chosen in this pass, and gets a new
			// combo when none fits.
			int currIdx = 0;
			int count = m_materials.Count;
			float progress = 0.0f;
			int lastStep = 0;

			var collection = asset.Collection;
			var layers = asset.m_textureLayers;
			var layerCount = layers.Length;

			var sourceCombos = collection.m_current;

			// combos to restore
			m_updatedPostProcessList = new Dictionary<string, TextureDesc>();
			m_updatedRestoreList = new Dictionary<string, TextureDesc>();

			// material signatures
			m_previousMats = new Dictionary<string, int>();
			m_currentMats = new Dictionary<string, int>();

			Dictionary<string, TextureCombo> currCombos = new Dictionary<string, TextureCombo>();

			// get all materials in the scope
			Dictionary<string, TextureDesc> allTextures = new Dictionary<string, TextureDesc>();

			// collect previous materials
			foreach ( var previous in sourceCombos )
			{
				foreach ( var mat in previous.m_materials )
				{
					// Remembers which previous combo each material sat in, by hash, so the lists
					// can be rebuilt on cancel.
					m_previousMats[ mat ] = previous.SignatureHash;
				}
				// Previous combos lose their material lists here. Reused combos are then refilled
				// below with only the materials still mapping to them; a cancel gives the lists back.
				previous.m_materials.Clear();
			}

			// compare material signatures
			foreach ( var item in m_materials )
			{
				string guid = item.Key;
				AssetMonitor.TextureEntry[] entries = item.Value as AssetMonitor.TextureEntry[];

				TextureCombo combo = null;
				TextureDesc[] desc = new TextureDesc[ layerCount ];
				for ( int l = 0; l < layerCount; l++ )
				{
					AssetMonitor.TextureEntry entry = entries[ l ];
					TextureDesc d;
					if ( entry != null )
					{
						d = new TextureDesc( entry.GUID, entry.CRC, entry.WrapMode, entry.Linear,
											entry.GridType, entry.GridWidth, entry.GridHeight, entry.MetaType, entry.Sources );
					}
					else
					{
						d = new TextureDesc();
					}
					desc[ l ] = d;

					// always track all textures in the scope
					if ( !allTextures.ContainsKey( d.GUID ) )
					{
						allTextures.Add( d.GUID, d );
					}
				}
				string signature = TextureCombo.MakeSignature( desc );

				// let's not create strings here neither
				int signatureHash = signature.GetHashCode();

				// optimization step 01 - lookup combo from current
				foreach ( var current in sourceCombos )
				{
					// fastest mismatch is hashcode of the signatures
					if ( current.SignatureHash == signatureHash && current.Signature == signature )
					{
						// we have a match restore it
						combo = current;
						break;
					}
				}

				// optimization step 02 - lookup combo from new results
				TextureCombo newCombo;
				currCombos.TryGetValue( signature, out newCombo );
				// A combo registered in currCombos, the previous one or the one rebuilt for an
				// earlier material, is shared by later materials with the same signature.
				if ( newCombo != null )
				{
					combo = newCombo;
				}
				else if ( newCombo == null && combo != null )
				{
					// add back to new list
					currCombos.Add( signature, combo );
				}

				// With no combo for this signature, either previous or from this pass, every layer
				// texture goes to the post-process list, keeping the first desc per GUID.
				if ( combo == null )
				{
					// collect post process only entries (there is no matching material for these entries anymore, on the other hand they may be needed for 2 other list below)
					foreach ( TextureDesc found in desc )
					{
						if ( !m_updatedPostProcessList.ContainsKey( found.GUID ) )
						{
							m_updatedPostProcessList.Add( found.GUID, found );
						}
					}
				}
				else
				{
					// A signature match alone isn't trusted: the combo is reused only if its layer
					// count matches and every layer's CRC, wrap mode and linear flag match this
					// material's. On a mismatch it leaves currCombos and is rebuilt below.
					bool actuallyValid = ( combo.Layers.Length == layerCount );
					// check actual validity
					if ( actuallyValid )
					{
						for ( int l = 0; l < layerCount; l++ )
						{
							if ( ( combo.Layers[ l ].CRC != desc[ l ].CRC )
								|| ( ( combo.Layers[ l ].WrapMode != desc[ l ].WrapMode ) )
								|| ( combo.Layers[ l ].Linear != desc[ l ].Linear ) )
							{
								actuallyValid = false;
								break;
							}
						}
					}
					if ( !actuallyValid )
					{
						// remove it from cache
						if ( currCombos.ContainsKey( signature ) )
						{
							currCombos.Remove( signature );
						}

						// discard it otherwise stats are wrong
						combo = null;
					}
				}

				bool skip = false;
				if ( combo == null )
				{
					// Initialize gets loaders for image headers and paths plus a rescale logger;
					// on failure the material joins no combo, and the combo isn't registered.
					combo = new TextureCombo( desc );
					if ( !combo.Initialize( asset, Builder.LoadImageHeader, AssetDatabase.GUIDToAssetPath, Builder.LogRescaleWarning ) )
					{
						Debug.LogWarning( "[ValreVio] Skipping material due to one or more invalid textures assigned." );
						skip = true;
					}
					else
						currCombos.Add( signature, combo );
				}

				if ( !skip )
					combo.m_materials.Add( guid );

				progress = (float)currIdx / ( count - 1 );
				int step = Mathf.RoundToInt( progress * 500f );
				if ( step > lastStep )
				{
					if ( step % 50 == 0 )
						EditorUtility.UnloadUnusedAssetsImmediate();

					// update progress bar
					m_progressBar.Update( "Collecting.....  " + currIdx + " of " + count, 0.5f + progress * 0.5f, ref canceled );
					if ( canceled )
					{
						// On cancel, each previous combo gets back every material whose recorded
						// hash equals its own; Collect then leaves the partial m_updated fields
						// uncommitted.
						foreach ( var previous in sourceCombos )
						{
							previous.m_materials.Clear();
							foreach ( var mat in m_previousMats )
							{
								if ( mat.Value == previous.SignatureHash )
									previous.m_materials.Add( mat.Key );
							}
						}
						return false;
					}
					lastStep = step;
				}
				currIdx++;
			}

			// The new collection starts from the previous combos and is updated with this pass's
			// combos. Textures of its removed combos go to the restore list only if no scanned
			// material still uses their GUID.
			m_updatedCollection = new TextureCollection( collection.m_current );
			m_updatedCollection.Update( currCombos );

			// collect restore list
			foreach ( TextureCombo combo in m_updatedCollection.m_removed )
			{
				for ( int l = 0; l < combo.Layers.Length; l++ )
				{
					TextureDesc found = combo.Layers[ l ];
					if ( !allTextures.ContainsKey( found.GUID ) )
					{
						if ( !m_updatedRestoreList.ContainsKey( found.GUID ) )
						{
							m_updatedRestoreList.Add( found.GUID, found );
						}
					}
				}
			}

			// track newly mapped materials
			foreach ( TextureCombo combo in m_updatedCollection.m_current )
			{
				foreach ( var guid in combo.m_materials )
				{
					m_currentMats[ guid ] = combo.SignatureHash;
				}
			}

			return true;
		}

	}
}
