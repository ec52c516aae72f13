/*
 * Batch-converts material assets in the editor between a set of source shaders and same-named
 * shaders under the "ValreVio/" prefix, and back again. OnGUI edits the settings and starts a run.
 * A run calls CheckDependencies, builds the enabled shader-name set with ResolveFilter, and
 * collects .mat paths under the search folder with GetMaterialPaths. Each path is then loaded,
 * tested and has its shader swapped. Changed materials build up in a save queue that
 * FlushSaveQueue writes out and unloads every 100 materials and once more at the end. OnEnable and
 * OnDisable load and store the same settings in EditorPrefs, so they must use matching keys.
 */
using UnityEngine;
using UnityEditor;
using System.IO;
using System;
using System.Collections.Generic;

namespace ValreVio
{
	/// <summary>
	/// Holds the converter's settings as serialized fields, plus per-run state that is not
	/// serialized: the progress bar, the last drawn step and the converted count.
	/// </summary>
	[System.Serializable]
	public class Converter
	{
		/// <summary>
		/// Shader names accepted when the "Standard" toggle is on. In the forward direction, a name
		/// matches only if "ValreVio/" plus that name also exists as a shader.
		/// </summary>
		static private string[] m_standardShaderFilters =
		{
			"Legacy Shaders/Diffuse", "Legacy Shaders/Specular", "Legacy Shaders/Bumped Diffuse", "Legacy Shaders/Bumped Specular",
			"Legacy Shaders/Parallax Diffuse", "Legacy Shaders/Parallax Specular", "Legacy Shaders/Reflective/Diffuse",
			"Legacy Shaders/Reflective/Specular", "Legacy Shaders/Reflective/Bumped Diffuse", "Legacy Shaders/Reflective/Bumped Specular",
			"Legacy Shaders/Reflective/Parallax Diffuse", "Legacy Shaders/Reflective/Parallax Specular", "Legacy Shaders/Self-Illumin/Diffuse",
			"Legacy Shaders/Self-Illumin/Specular", "Legacy Shaders/Self-Illumin/Bumped Diffuse", "Legacy Shaders/Self-Illumin/Bumped Specular",
			"Legacy Shaders/Self-Illumin/Parallax Diffuse", "Legacy Shaders/Self-Illumin/Parallax Specular", "Legacy Shaders/Transparent/Cutout/Diffuse",
			"Legacy Shaders/Transparent/Cutout/Specular", "Legacy Shaders/Transparent/Cutout/Bumped Diffuse", "Legacy Shaders/Transparent/Cutout/Bumped Specular",
			"Legacy Shaders/Lightmapped/Diffuse", "Legacy Shaders/Lightmapped/Specular", "Legacy Shaders/Lightmapped/Bumped Diffuse",
			"Legacy Shaders/Lightmapped/Bumped Specular", "Legacy Shaders/Tessellation/Bumped Specular (displacement)",
			"Legacy Shaders/Tessellation/Bumped Specular (smooth)", "Standard", "Standard (Specular setup)"
		};

		/// <summary>
		/// Some names appear twice in this list. The duplicates collapse when ResolveFilter merges
		/// the list into a HashSet, so they have no effect.
		/// </summary>
		static private string[] m_alloyShaderFilters3 = 
		{
			"Alloy/Core", "Alloy/Prototyping", "Alloy/Human/Hair/HighQuality OneSided", "Alloy/Human/Hair/HighQuality TwoSided",
			"Alloy/Human/Hair/LowQuality OneSided", "Alloy/Human/Hair/LowQuality TwoSided", "Alloy/Human/Skin (Forward)",
			"Alloy/Human/Skin", "Alloy/Car Paint", "Alloy/Directional Blend", "Alloy/Oriented/Blend", "Alloy/Oriented/Core",
			"Alloy/Transmission/OneSided (Forward)", "Alloy/Transmission/OneSided", "Alloy/Transmission/TwoSided (Forward)",
			"Alloy/Transmission/TwoSided", "Alloy/Weighted Blend", "Alloy/Transition", "Alloy/Unlit", "Alloy/Tessellation/Core",
			"Alloy/Core", "Alloy/Tessellation/Prototyping", "Alloy/Prototyping", "Alloy/Tessellation/Human/Eye",
			"Alloy/Tessellation/Human/Hair/HighQuality OneSided", "Alloy/Tessellation/Human/Hair/HighQuality TwoSided",
			"Alloy/Tessellation/Human/Hair/LowQuality OneSided", "Alloy/Tessellation/Human/Hair/LowQuality TwoSided",
			"Alloy/Tessellation/Human/Skin (Forward)", "Alloy/Tessellation/Human/Skin", "Alloy/Tessellation/Car Paint",
			"Alloy/Tessellation/Directional Blend", "Alloy/Tessellation/Oriented/Blend", "Alloy/Tessellation/Oriented/Core",
			"Alloy/Tessellation/Transmission/OneSided (Forward)", "Alloy/Tessellation/Transmission/OneSided",
			"Alloy/Tessellation/Transmission/TwoSided (Forward)", "Alloy/Tessellation/Transmission/TwoSided", "Alloy/Tessellation/Weighted Blend",
			"Alloy/Tessellation/Transition", "Alloy/Tessellation/Unlit"
		};
			
		/// <summary>
		/// Names are matched exactly, including the space after each slash, so they must stay
		/// identical to the shader names they target.
		/// </summary>
		static private string[] m_uberShaderFilters =
		{
			"UBER - Metallic Setup/ Core", 
			"UBER - Metallic Setup/ Two Layers",
			"UBER - Metallic Setup/Refraction/Two Layers",
			"UBER - Metallic Setup/2 Sided/ Core",
			"UBER - Metallic Setup/ POM Advanced",
			"UBER - Metallic Setup/Refraction/Core",
			"UBER - Metallic Setup/ Core - simple (no normalmap)",

			"UBER - Specular Setup/ Core",
			"UBER - Specular Setup/ Two Layers",
			"UBER - Specular Setup/Refraction/Two Layers",
			"UBER - Specular Setup/2 Sided/ Core",
			"UBER - Specular Setup/ POM Advanced",
			"UBER - Specular Setup/Refraction/Core",
			"UBER - Specular Setup/ Core - simple (no normalmap)",

			"UBER - DynSnow - Specular Setup/ Core", 
			"UBER - DynSnow - Specular Setup/ Two Layers",
			"UBER - DynSnow - Specular Setup/Refraction/Two Layers",
			"UBER - DynSnow - Specular Setup/2 Sided/ Core",
			"UBER - DynSnow - Specular Setup/ POM Advanced",
			"UBER - DynSnow - Specular Setup/Refraction/Core",
			"UBER - DynSnow - Specular Setup/ Core - simple (no normalmap)"

		};

		static private string[] m_luxShaderFilters =
		{
			"Lux/Bumped Specular", "Lux/Bumped Specular Metalness", "Lux/Bumped Specular Materialtest", "Lux/Bumped Diffuse"
		};

		static private string[] m_skyshopShaderFilters =
		{
			"Marmoset/Bumped Diffuse IBL", "Marmoset/Bumped Specular IBL", "Marmoset/Diffuse IBL", "Marmoset/Specular IBL",
			"Marmoset/Self-Illumin/Bumped Diffuse IBL", "Marmoset/Self-Illumin/Bumped Specular IBL", "Marmoset/Self-Illumin/Diffuse IBL",
			"Marmoset/Self-Illumin/Specular IBL", "Marmoset/Occlusion/Bumped Diffuse IBL", "Marmoset/Occlusion/Bumped Specular IBL",
			"Marmoset/Occlusion/Diffuse IBL", "Marmoset/Occlusion/Specular IBL", "Marmoset/Transparent/Cutout/Bumped Diffuse IBL",
			"Marmoset/Transparent/Cutout/Bumped Specular IBL", "Marmoset/Transparent/Cutout/Diffuse IBL", "Marmoset/Transparent/Cutout/Specular IBL",
			"Marmoset/Vertex Color/Bumped Diffuse IBL", "Marmoset/Vertex Color/Bumped Specular IBL", "Marmoset/Vertex Color/Diffuse IBL",
			"Marmoset/Vertex Color/Specular IBL", "Marmoset/Vertex Occlusion/Bumped Diffuse IBL", "Marmoset/Vertex Occlusion/Bumped Specular IBL",
			"Marmoset/Vertex Occlusion/Diffuse IBL", "Marmoset/Vertex Occlusion/Specular IBL", "Marmoset/Vertex Lit/Diffuse IBL",
			"Marmoset/Vertex Lit/Specular IBL", "Marmoset/Vertex Lit/Specular Occ IBL", "Marmoset/Vertex Lit/Specular Vertex Occ IBL"
		};

		/// <summary>
		/// Chooses how CheckMaterialFilter combines the two texture tests when both m_baseAssigned
		/// and m_normalAssigned are on. When only one flag is on, it has no effect.
		/// </summary>
		public enum FilterLogic
		{
			AND,
			OR
		}
		/// <summary>
		/// Defaults to OR, which matches the default passed to EditorPrefs.GetInt in OnEnable.
		/// </summary>
		[SerializeField]
		private FilterLogic m_filterOp = Converter.FilterLogic.OR;
		/// <summary>
		/// When true, a material must have a texture in _MainTex to pass CheckMaterialFilter. This
		/// is combined with the normal test as m_filterOp says.
		/// </summary>
		[SerializeField]
		private bool m_baseAssigned = true;
		/// <summary>
		/// When true, a material must have a texture in _BumpMap to pass CheckMaterialFilter.
		/// </summary>
		[SerializeField]
		private bool m_normalAssigned = true;

		/// <summary>
		/// Each of these toggles adds its shader list to the set built by ResolveFilter. The four
		/// third-party toggles also make CheckDependencies offer their support package.
		/// </summary>
		[SerializeField]
		private bool m_standardShaders = true;
		[SerializeField]
		private bool m_alloyShaders3 = true;
		[SerializeField]
		private bool m_uberShaders = true;
		[SerializeField]
		private bool m_luxShaders = true;
		[SerializeField]
		private bool m_skyshopShaders = true;

		/// <summary>
		/// Matched as a plain string prefix of each asset path in GetMaterialPaths. The browse
		/// button in OnGUI sets it to a path relative to the project, such as "Assets/Materials".
		/// </summary>
		[SerializeField]
		private string m_searchFolder = "Assets";

		/// <summary>
		/// Compared with Profiler.usedHeapSize after each material. 805306368 bytes is 768 × 1024 ×
		/// 1024.
		/// </summary>
		private const uint CleanHeapThreshold = 805306368 /*768MB*/;
		/// <summary>
		/// Once the save queue holds this many materials, they are saved and unloaded in one batch,
		/// so memory use stays bounded during a run over many assets.
		/// </summary>
		private const uint SaveAssetCountThreshold = 100;

		[System.NonSerialized]
		private ProgressBar m_progressBar = new ProgressBar();
		/// <summary>
		/// Last progress step drawn, on a scale of 0 to 1000. Both conversions reset it so that
		/// they redraw the bar only when the rounded step moves forward.
		/// </summary>
		[System.NonSerialized]
		private int m_lastStep = 0;

		/// <summary>
		/// Reset at the start of each conversion and used for the summary log at the end.
		/// </summary>
		[System.NonSerialized]
		private int m_convertedCount = 0;

		/// <summary>
		/// Settings are restored from EditorPrefs under the "ValreVio.Tools." keys. The
		/// defaults here must stay in step with the field initializers, and the keys must match the
		/// ones written in OnDisable.
		/// </summary>
		public void OnEnable() 
		{
			m_filterOp = (FilterLogic)EditorPrefs.GetInt( "ValreVio.Tools.FilterOp", (int)FilterLogic.OR );
			m_baseAssigned = EditorPrefs.GetBool( "ValreVio.Tools.BaseAssigned", true );
			m_normalAssigned = EditorPrefs.GetBool( "ValreVio.Tools.NormalAssigned", true );
			m_standardShaders = EditorPrefs.GetBool( "ValreVio.Tools.StandardShaders", true );
			m_alloyShaders3 = EditorPrefs.GetBool( "ValreVio.Tools.AlloyShaders3", true );
			m_uberShaders = EditorPrefs.GetBool( "ValreVio.Tools.UberShaders", true );
			m_luxShaders = EditorPrefs.GetBool( "ValreVio.Tools.LuxShaders", true );
			m_skyshopShaders = EditorPrefs.GetBool( "ValreVio.Tools.SkyshopShaders", true );
			m_searchFolder = EditorPrefs.GetString( "ValreVio.Tools.SearchFolder", "Assets" );
		}

		/// <summary>
		/// Writes each setting under the same key that OnEnable reads. A renamed key would quietly
		/// bring back the default on the next load.
		/// </summary>
		public void OnDisable()
		{
			EditorPrefs.SetInt( "ValreVio.Tools.FilterOp", (int)m_filterOp );
			EditorPrefs.SetBool( "ValreVio.Tools.BaseAssigned", m_baseAssigned );
			EditorPrefs.SetBool( "ValreVio.Tools.NormalAssigned", m_normalAssigned );
			EditorPrefs.SetBool( "ValreVio.Tools.StandardShaders", m_standardShaders );
			EditorPrefs.SetBool( "ValreVio.Tools.AlloyShaders3", m_alloyShaders3 );
			EditorPrefs.SetBool( "ValreVio.Tools.UberShaders", m_uberShaders );
			EditorPrefs.SetBool( "ValreVio.Tools.LuxShaders", m_luxShaders );
			EditorPrefs.SetBool( "ValreVio.Tools.SkyshopShaders", m_skyshopShaders );
			EditorPrefs.SetString( "ValreVio.Tools.SearchFolder", m_searchFolder );
		}

		/// <summary>
		/// Returns whether the material's texture slots meet the flags. Both out textures are
		/// always set, to null when the property is missing or empty. Example: a material with only
		/// _MainTex set passes when both flags are on with OR, fails with AND, and passes when both
		/// flags are off.
		/// </summary>
		private bool CheckMaterialFilter( Material mat, out Texture diffuse, out Texture normal )
		{
			diffuse = mat.HasProperty( "_MainTex" ) ? mat.GetTexture( "_MainTex" ) : null;
			normal = mat.HasProperty( "_BumpMap" ) ? mat.GetTexture( "_BumpMap" ) : null;
			
			bool diffuseAssigned = diffuse != null;
			bool normalAssigned = normal != null;

			if( m_baseAssigned && m_normalAssigned && m_filterOp == FilterLogic.AND )
				return ( diffuseAssigned && normalAssigned );
			else if( m_baseAssigned && m_normalAssigned && m_filterOp == FilterLogic.OR )
				return ( diffuseAssigned || normalAssigned );
			else if( m_baseAssigned )
				return diffuseAssigned;
			else if( m_normalAssigned )
				return normalAssigned;

			// Reached only when both flags are off, so every material passes the texture test.
			return true;
		}

		/// <summary>
		/// Collects every asset path that ends in ".mat" (case-sensitive) and starts with
		/// m_searchFolder. The list is pre-sized to the full asset count so it never has to grow.
		/// </summary>
		private List<string> GetMaterialPaths()
		{
			string[] allPaths = AssetDatabase.GetAllAssetPaths();
			List<string> pathList = new List<string>( allPaths.Length );
			for( int i = 0; i < allPaths.Length; i++ )
			{
				string path = allPaths[ i ];
				if( string.IsNullOrEmpty( path ) )
					continue;

				// The last four characters are compared one by one to spot the ".mat" extension.
				// For example, "Assets/Rock.mat" ends in '.', 'm', 'a', 't'.
				char c0 = path[ path.Length - 4 ];
				char c1 = path[ path.Length - 3 ];
				char c2 = path[ path.Length - 2 ];
				char c3 = path[ path.Length - 1 ];
				if( c0 == '.' && c1 == 'm' && c2 == 'a' && c3 == 't' && path.StartsWith( m_searchFolder ) )
					pathList.Add( path );
			}
			return pathList;
		}

		/// <summary>
		/// Saves all dirty assets first, then unloads each queued material. The order matters: the
		/// shader changes must be on disk before the in-memory materials are dropped. It then
		/// empties the queue and frees assets no longer referenced.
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
		/// Builds the union of the shader-name lists whose toggles are on. With every toggle off
		/// the set is empty, and no material matches in either conversion direction.
		/// </summary>
		private HashSet<string> ResolveFilter()
		{
			HashSet<string> filter = new HashSet<string>();
			if( m_standardShaders )
				filter.UnionWith( m_standardShaderFilters );
			if( m_alloyShaders3 )
				filter.UnionWith( m_alloyShaderFilters3 );
			if( m_uberShaders )
				filter.UnionWith( m_uberShaderFilters );
			if( m_luxShaders )
				filter.UnionWith( m_luxShaderFilters );
			if( m_skyshopShaders )
				filter.UnionWith( m_skyshopShaderFilters );
			return filter;
		}

		/// <summary>
		/// Moves matching materials from their source shader to its "ValreVio/" counterpart. A
		/// material passes only if it loads, its shader name is in the enabled set, and
		/// CheckMaterialFilter accepts it.
		/// </summary>
		public void ConvertUnityToVirtual()
		{
			m_progressBar.Open( "ValreVio - Converting", "Please wait...", 0f );
			m_convertedCount = 0;
			m_lastStep = 0;

			HashSet<string> filter = ResolveFilter();
			List<string> pathList = GetMaterialPaths();
			List<Material> saveQueue = new List<Material>();

			for( int i = 0; i < pathList.Count; i++ )
			{
				bool validated = false;
				Material mat = AssetDatabase.LoadAssetAtPath( pathList[ i ], typeof( Material ) ) as Material;
				Texture diffuse, normal;

				if( mat != null && filter.Contains( mat.shader.name ) && CheckMaterialFilter( mat, out diffuse, out normal ) )
				{
					// The virtual-texturing shader is looked up by prefixing the source shader
					// name. For example, "Standard" becomes "ValreVio/Standard". A missing
					// counterpart only logs a warning and the material is left unchanged.
					string shaderName = "ValreVio/" + mat.shader.name;
					Shader virtualShader = Shader.Find( shaderName );
					if( virtualShader != null )
					{
						// The texture asset paths are kept for the image checks and
						// post-processing. Both are empty when the slot holds no texture.
						string diffusePath = diffuse != null ? AssetDatabase.GetAssetPath( diffuse ) : "";
						string normalPath = normal != null ? AssetDatabase.GetAssetPath( normal ) : "";

						// The local texture references are dropped, since only the paths are used
						// from here on.
						diffuse = null;
						normal = null;

						FREE_IMAGE_FORMAT diffuseFif, normalFif;
						// An empty path counts as supported. For example, a material with no
						// normal map is judged on its diffuse texture alone.
						bool diffuseSupport = !string.IsNullOrEmpty( diffusePath ) ? AssetMonitor.CheckImageSupport( diffusePath, out diffuseFif ) : true;
						bool normalSupport = !string.IsNullOrEmpty( normalPath ) ? AssetMonitor.CheckImageSupport( normalPath, out normalFif ) : true;
						// Textures are post-processed only when both are supported, and before the
						// shader is swapped, so a rejected material keeps its textures and its
						// shader untouched.
						if( diffuseSupport && normalSupport )
						{
							if( !string.IsNullOrEmpty( diffusePath ) )
								InternalEditor.PostProcessSingleTexture( diffusePath );
							if( !string.IsNullOrEmpty( normalPath ) )
								InternalEditor.PostProcessSingleTexture( normalPath );

							mat.shader = virtualShader;

							virtualShader = null;
							validated = true;
							// The changed material is queued rather than saved at once.
							// FlushSaveQueue writes it out in a batch later.
							saveQueue.Add( mat );
							m_convertedCount += 1;
						}
						else
						{
							// Lists only the paths that failed the support check, each followed by
							// a newline.
							string offendingTextures = "";
							offendingTextures += diffuseSupport ? "" : ( diffusePath + "\n" );
							offendingTextures += normalSupport ? "" : ( normalPath + "\n" );
							Debug.LogWarning( "[ValreVio] Ignoring material " + mat.name + " due to the following unsupported textures:\n" + offendingTextures + "Only " + AssetMonitor.GetImageSupportString() + " are supported." );
						}
					}
					else
					{
						Debug.LogWarning( "[ValreVio] Material Converter Tool failed to find shader '" + shaderName + "'." );
					}
				}

				// Progress is rounded to steps of 1/1000, which limits how often the bar is
				// redrawn. With 5000 paths, the first redraw happens at i = 2, because 3 / 5000 ×
				// 1000 = 0.6 rounds to step 1.
				float progress = (float)( i + 1 ) / pathList.Count;
				int currStep = Mathf.RoundToInt( progress * 1000f );
				if( currStep > m_lastStep )
				{
					string step = validated ? "Converting.....  " : "Skipping.....  ";
					m_progressBar.Update( step + i + " of " + pathList.Count + "   " + ( mat != null ? mat.name : "" ), progress );
					// Cancelling leaves the loop before m_lastStep is updated. The final
					// FlushSaveQueue still runs, so materials already converted are saved.
					if( m_progressBar.Canceled )
						break;
					m_lastStep = currStep;
				}

				// Checked after every material, whether or not it was converted, to free memory
				// held by the materials loaded so far.
				if( Profiler.usedHeapSize > CleanHeapThreshold )
					EditorUtility.UnloadUnusedAssetsImmediate();

				// Saves and unloads in batches of SaveAssetCountThreshold. For example, 250
				// conversions flush at 100 and at 200, and the last 50 are flushed after the loop.
				if( saveQueue.Count >= SaveAssetCountThreshold )
					FlushSaveQueue( saveQueue );
			}
			// Saves whatever is left in the queue, including after a cancel.
			FlushSaveQueue( saveQueue );

			m_progressBar.Close();

			if ( m_convertedCount == 0 )
				Debug.Log( "[ValreVio] No materials found to convert.");
			else
				Debug.Log( "[ValreVio] Converted " + m_convertedCount + " materials to Amplify." );
		}

		/// <summary>
		/// Reverts "ValreVio/" materials to the shader named by the rest of their shader name.
		/// CheckMaterialFilter is not used here, so the base and normal flags affect only the
		/// forward direction. There is also no image-support check and no warning when a shader is
		/// missing.
		/// </summary>
		public void ConvertVirtualToUnity()
		{
			m_progressBar.Open( "ValreVio - Converting", "Please wait...", 0f );
			m_convertedCount = 0;
			m_lastStep = 0;

			HashSet<string> filter = ResolveFilter();
			List<string> pathList = GetMaterialPaths();
			List<Material> saveQueue = new List<Material>();

			for( int i = 0; i < pathList.Count; i++ )
			{
				bool validated = false;
				Material mat = AssetDatabase.LoadAssetAtPath( pathList[ i ], typeof( Material ) ) as Material;
				// Only materials already on an "ValreVio/" shader are reverted. The
				// stripped name must also be in an enabled filter group and must resolve to an
				// existing shader, otherwise the material is silently skipped.
				if( mat != null && TextureCollector.FilterMaterial( mat, false ) && mat.shader.name.StartsWith( "ValreVio/" ) )
				{
					// Strips the prefix, so for example "ValreVio/Standard" becomes "Standard".
					string shaderName = mat.shader.name.Remove( 0, "ValreVio/".Length );
					if( filter.Contains( shaderName ) )
					{
						Shader unityShader = Shader.Find( shaderName );
						if( unityShader != null )
						{
							var diffuse = mat.HasProperty( "_MainTex" ) ? mat.GetTexture( "_MainTex" ) : null;
							var normal = mat.HasProperty( "_BumpMap" ) ? mat.GetTexture( "_BumpMap" ) : null;
							var diffusePath = diffuse != null ? AssetDatabase.GetAssetPath( diffuse ) : "";
							var normalPath = normal != null ? AssetDatabase.GetAssetPath( normal ) : "";
							diffuse = null;
							normal = null;

							// Each assigned texture is passed to RestoreSingleTexture before the
							// shader swap, in the same order the forward direction uses for
							// PostProcessSingleTexture.
							if( !string.IsNullOrEmpty( diffusePath ) )
								InternalEditor.RestoreSingleTexture( diffusePath );
							if( !string.IsNullOrEmpty( normalPath ) )
								InternalEditor.RestoreSingleTexture( normalPath );

							mat.shader = unityShader;

							unityShader = null;
							validated = true;
							saveQueue.Add( mat );
							m_convertedCount += 1;
						}
					}
				}

				// Progress reporting, cancelling, heap cleanup and batched saving work exactly as
				// in ConvertUnityToVirtual.
				float progress = (float)( i + 1 ) / pathList.Count;
				int currStep = Mathf.RoundToInt( progress * 1000f );
				if( currStep > m_lastStep )
				{
					string step = validated ? "Converting.....  " : "Skipping.....  ";
					m_progressBar.Update( step + i + " of " + pathList.Count + "   " + ( mat != null ? mat.name : "" ), progress );
					if( m_progressBar.Canceled )
						break;
					m_lastStep = currStep;
				}

				if( Profiler.usedHeapSize > CleanHeapThreshold )
					EditorUtility.UnloadUnusedAssetsImmediate();

				if( saveQueue.Count >= SaveAssetCountThreshold )
					FlushSaveQueue( saveQueue );
			}
			FlushSaveQueue( saveQueue );

			m_progressBar.Close();

			if( m_convertedCount == 0 )
				Debug.Log( "[ValreVio] No materials found to convert.");
			else
				Debug.Log( "[ValreVio] Converted " + m_convertedCount + " materials back to Unity." );

		}

		/// <summary>
		/// For each enabled third-party group whose support package
		/// ThirdPartyInstall.CheckDependency reports as absent, asks the user whether to install
		/// it. Because &amp;&amp; short-circuits, the dialog appears only when the toggle is on and
		/// the check fails.
		/// </summary>
		public void CheckDependencies()
		{
			var paths = AssetDatabase.GetAllAssetPaths();
			string pkgName = "";
			if( m_alloyShaders3 && !ThirdPartyInstall.CheckDependency( paths, ThirdPartyInstall.ThirdPartyDependency.Alloy3, out pkgName ) &&
				EditorUtility.DisplayDialog( "ValreVio Installation",
				"The Convert Materials Tool requires the installation of a 'Alloy 3 Physical Shader Framework' support package in order to work correctly.\n\nDo you wish to install ValreVio 2 integration for Alloy 3 ?", "Yes", "No" ) )
			{
				// pkgName comes from the CheckDependency call in the same condition. Passing false
				// imports the package without the interactive import window.
				AssetDatabase.ImportPackage( pkgName, false );
			}

			if( m_uberShaders && !ThirdPartyInstall.CheckDependency( paths, ThirdPartyInstall.ThirdPartyDependency.UBER, out pkgName ) &&
				EditorUtility.DisplayDialog( "ValreVio Installation",
				"The Convert Materials Tool requires the installation of a 'UBER - Standard Shader Ultra' support package in order to work correctly.\n\nDo you wish to install ValreVio 2 integration for UBER ?", "Yes", "No" ) )
			{
				AssetDatabase.ImportPackage( pkgName, false );
			}

			if( m_luxShaders && !ThirdPartyInstall.CheckDependency( paths, ThirdPartyInstall.ThirdPartyDependency.Lux, out pkgName ) &&
				EditorUtility.DisplayDialog( "ValreVio Installation",
				"The Convert Materials Tool requires the installation of a 'Lux - physically based shader framework' support package in order to work correctly.\n\nDo you wish to install ValreVio 2 integration for Lux ?", "Yes", "No" ) )
			{
				AssetDatabase.ImportPackage( pkgName, false );
			}

			if( m_skyshopShaders && !ThirdPartyInstall.CheckDependency( paths, ThirdPartyInstall.ThirdPartyDependency.Skyshop, out pkgName ) &&
				EditorUtility.DisplayDialog( "ValreVio Installation",
				"The Convert Materials Tool requires the installation of a 'Skyshop: Image-Based Lighting Tools && Shaders' support package in order to work correctly.\n\nDo you wish to install ValreVio 2 integration for Skyshop ?", "Yes", "No" ) )
			{
				AssetDatabase.ImportPackage( pkgName, false );
			}

			// Runs every time, even when nothing was imported, so the asset database is refreshed
			// before a conversion starts.
			AssetDatabase.Refresh();
		}

		/// <summary>
		/// Draws the shader-group toggles, the search-folder field with its browse button, and the
		/// two conversion buttons. Each button runs CheckDependencies before its conversion, inside
		/// the same GUI event.
		/// </summary>
		public void OnGUI()
		{
			GUILayout.BeginHorizontal();
			GUILayout.Space( 10 );
			GUILayout.Label( "Batch convert materials to Amplify or back to Unity. ", EditorStyles.wordWrappedLabel );
			GUILayout.FlexibleSpace();
			GUILayout.Space( 10 );
			GUILayout.EndHorizontal();
			GUILayout.Space( 10 );

			GUILayout.BeginHorizontal();
			GUILayout.FlexibleSpace();
			// Toggle results are written straight back to the fields. They are read at the next
			// conversion and stored by OnDisable.
			m_standardShaders = GUILayout.Toggle( m_standardShaders, "Standard",GUILayout.Width(70));
			m_alloyShaders3 = GUILayout.Toggle( m_alloyShaders3, "Alloy", GUILayout.Width( 55 ));
			m_uberShaders = GUILayout.Toggle( m_uberShaders, "UBER", GUILayout.Width( 50 ));
			m_luxShaders = GUILayout.Toggle( m_luxShaders, "Lux", GUILayout.Width( 40 ));
			m_skyshopShaders = GUILayout.Toggle( m_skyshopShaders, "Skyshop", GUILayout.Width( 68 ));
			GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
			GUILayout.Space( 10 );
			GUILayout.BeginHorizontal();
			GUILayout.Space( 50 );
			GUILayout.Label( "Search Folder", GUILayout.Width(90) );
			m_searchFolder = GUILayout.TextField( m_searchFolder, GUILayout.MinWidth(110));
			if( GUILayout.Button( "..", CustomUIStyles.BrowseStyle, GUILayout.Width( 18 ), GUILayout.ExpandWidth( false ), GUILayout.Height( 16 )))
			{
				// Gets the project root by cutting the last path segment from the data path. For
				// example, "/work/Proj/Assets" becomes "/work/Proj".
				string projPath = Application.dataPath.Substring( 0, Application.dataPath.LastIndexOfAny( new char[] { '\\', '/' } ) );
				string path = EditorUtility.OpenFolderPanel( "ValreVio - Select Material Search Folder", "Assets", "" );
				// A folder outside the project, or a cancelled panel that returns an empty string,
				// fails this test and leaves m_searchFolder unchanged.
				if( path.StartsWith( projPath ) )
				{
					// Also removes the separator after the root. For example,
					// "/work/Proj/Assets/Mats" becomes "Assets/Mats", which is the form
					// GetMaterialPaths compares against.
					path = path.Remove( 0, projPath.Length + 1 );
					// The relative path is checked against the process's current directory before
					// it is accepted.
					if( Directory.Exists( path ) )
						m_searchFolder = path;
					else
						Debug.LogError( "[ValreVio] Error changing Material Search Folder to " + path );
				}
			}
			GUILayout.Space( 50 );
			GUILayout.EndHorizontal();
			GUILayout.Space( 10 );

			GUILayout.BeginHorizontal();
			GUILayout.FlexibleSpace();
			GUILayout.BeginVertical();
			// Runs the forward conversion synchronously. The progress bar's Canceled flag is the
			// only way to stop it early.
			if( GUILayout.Button( "Unity to Virtual", GUILayout.Width( 130 ) ) )
			{
				CheckDependencies();
				ConvertUnityToVirtual();
			}
			if( GUILayout.Button( "Virtual to Unity", GUILayout.Width( 130 ) ) )
			{
				CheckDependencies();
				ConvertVirtualToUnity();
			}
			GUILayout.EndVertical();
			GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
			GUILayout.Space( 10 );
			GUILayout.BeginHorizontal();
			GUILayout.FlexibleSpace();
			GUILayout.Label( "* Please note that you'll need to update/rebuild the virtual textures after the conversion is finished", EditorStyles.wordWrappedMiniLabel, GUILayout.Width(300) );
			GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
			GUILayout.Space( 10 );
		}
	}
}
