/*
 * Batch re-encodes the diffuse (_MainTex) and normal (_BumpMap) textures of materials from one
 * image format to another. It writes each result beside the original with the target format's
 * extension, imports it, and assigns it back to the material. Transcode resets a shared counter,
 * opens a progress bar, and hands OnTranscodeMaterial to TextureCollector.IterateMaterials with a
 * TranscodeInfo carrying the formats. It then closes the bar and saves. The two chosen formats
 * persist in EditorPrefs across OnEnable and OnDisable.
 */
using System;

using UnityEngine;
using UnityEditor;

namespace ValreVio
{
	[Serializable]
	public class Transcoder
	{
		private const uint CleanHeapThreshold = 805306368u; // 768 MiB [mono heap]

		private const uint SaveAssetCountThreshold = 100u; // save assets every N transcoded

		[SerializeField]
		private ImageFormat m_sourceFormat = ImageFormat.DDS;

		[SerializeField]
		private ImageFormat m_targetFormat = ImageFormat.TGA;

		private ProgressBar m_progressBar = new ProgressBar();

		/// <summary>
		/// This counter is shared by Transcode, which resets and reports it, and
		/// OnTranscodeMaterial, which increments it once per texture written.
		/// </summary>
		private int m_transcodedCount = 0;

		public void OnEnable ()
		{
			if (EditorPrefs.HasKey("ValreVio.Tools.SourceFormat")) {
				m_sourceFormat = (ImageFormat)EditorPrefs.GetInt("ValreVio.Tools.SourceFormat");
			}
			if (EditorPrefs.HasKey("ValreVio.Tools.TargetFormat")) {
				m_targetFormat = (ImageFormat)EditorPrefs.GetInt("ValreVio.Tools.TargetFormat");
			}
		}

		public void OnDisable ()
		{
			EditorPrefs.SetInt("ValreVio.Tools.SourceFormat", (int)m_sourceFormat);
			EditorPrefs.SetInt("ValreVio.Tools.TargetFormat", (int)m_targetFormat);
		}

		private void TranscodeAssignImage ( string path, FREE_IMAGE_FORMAT source, FREE_IMAGE_FORMAT target, Material material, string propertyName )
		{
			// copy image data
			string destPath = System.IO.Path.ChangeExtension(path, FreeImageW.GetPrimaryExtensionFromFIF(target));
			FIBITMAP fib = FreeImageW.Load(source, path, FREE_IMAGE_LOAD_FLAGS.DEFAULT);
			FreeImageW.Save(target, fib, destPath, FREE_IMAGE_SAVE_FLAGS.DEFAULT);
			// Unload runs after Save to free the native bitmap that Load allocated.
			FreeImageW.Unload(fib);
			// Importing first is what lets LoadAssetAtPath return the new file as a Texture2D.
			AssetDatabase.ImportAsset(destPath);

			// copy texture properties
			Texture2D destTexture = AssetDatabase.LoadAssetAtPath(destPath, typeof(Texture2D)) as Texture2D;
			material.SetTexture(propertyName, destTexture);
		}

		/// <summary>
		/// Pass this delegate to the material iterator.
		/// </summary>
		/// <param name="mat">Current material.</param>
		/// <param name="i">Material index.</param>
		/// <param name="count">Number of materials avaliable.</param>
		/// <param name="userData">User data (source and target formats).</param>
		private struct TranscodeInfo { public ImageFormat sourceFormat; public ImageFormat targetFormat;
			public TranscodeInfo ( ImageFormat source, ImageFormat target ) { sourceFormat = source; targetFormat = target;}
		}
		/// <summary>
		/// Called once per material with its index and the total count. It returns false only when
		/// the user cancels the progress bar and true otherwise.
		/// </summary>
		public bool OnTranscodeMaterial ( Material mat, int i, int count, object userData )
		{
			TranscodeInfo info = (TranscodeInfo)userData;

			// test for input source, only transcode what's of the desired input source type
			bool transcoded = false;

			// HasProperty guards against shaders that lack either slot. A missing slot or texture
			// leaves the path empty, so that slot is skipped.
			Texture diffuse = mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
			Texture normalmap = mat.HasProperty("_BumpMap") ? mat.GetTexture("_BumpMap") : null;

			string diffusePath = (diffuse != null) ? AssetDatabase.GetAssetPath(diffuse) : "";
			string normalmapPath = (normalmap != null) ? AssetDatabase.GetAssetPath(normalmap) : "";

			// release resources
			diffuse = null; normalmap = null;

			if (!string.IsNullOrEmpty(diffusePath)) {
				FREE_IMAGE_FORMAT fif;
				AssetMonitor.CheckImageSupport(diffusePath, out fif);
				// Both the comparison and the cast on the next line rely on ImageFormat values
				// sharing their numbers with FREE_IMAGE_FORMAT. Only textures already in the
				// source format are rewritten.
				if ((int)fif == (int)info.sourceFormat) {
					TranscodeAssignImage(diffusePath, fif, (FREE_IMAGE_FORMAT)info.targetFormat, mat, "_MainTex");
					transcoded = true;
					m_transcodedCount++;
				}
			}

			if (!string.IsNullOrEmpty(normalmapPath)) {
				FREE_IMAGE_FORMAT fif;
				AssetMonitor.CheckImageSupport(normalmapPath, out fif);
				if ((int)fif == (int)info.sourceFormat) {
					TranscodeAssignImage(normalmapPath, fif, (FREE_IMAGE_FORMAT)info.targetFormat, mat, "_BumpMap");
					transcoded = true;
					m_transcodedCount++;
				}
			}

			string prog = transcoded ? "Transcoding.....  " : "Skipping.....  ";
			// Progress is reported after the material is handled. For example, index 0 of 4 shows
			// 0.25.
			m_progressBar.Update(prog + mat.name, (float)(i + 1) / count);
			if (m_progressBar.Canceled) {
				return false;
			}

			// unload unused assets every threshold... if they don't start breaking stuff
			if (Profiler.usedHeapSize > CleanHeapThreshold) {
				EditorUtility.UnloadUnusedAssetsImmediate();
			}

			// save assets every N count
			if ((m_transcodedCount % SaveAssetCountThreshold) == 0) {
				AssetDatabase.SaveAssets();
			}

			return true;
		}

		public void Transcode ( ImageFormat sourceFormat, ImageFormat targetFormat )
		{
			m_transcodedCount = 0;
			m_progressBar.Open("ValreVio - Transcoding", "Please wait...", 0f);
			TextureCollector.IterateMaterials(OnTranscodeMaterial, new TranscodeInfo(sourceFormat, targetFormat));
			m_progressBar.Close();
			// The final save covers textures transcoded since the last multiple of 100.
			AssetDatabase.SaveAssets();
			Debug.Log("[ValreVio] Transcoded " + m_transcodedCount + " textures.");
		}

		public void OnGUI ()
		{
			GUILayout.BeginHorizontal();
			GUILayout.Space(10);
			GUILayout.Label("Batch transcode diffuse and normal textures between formats and replace them in their original materials.", EditorStyles.wordWrappedLabel);
			GUILayout.FlexibleSpace();
			GUILayout.Space(10);
			GUILayout.EndHorizontal();

			GUILayout.Space(10);
			EditorGUILayout.BeginHorizontal();
			GUILayout.Space(30);
			EditorGUILayout.BeginVertical();
			m_sourceFormat = (ImageFormat)EditorGUILayout.EnumPopup("Source Format", m_sourceFormat);
			m_targetFormat = (ImageFormat)EditorGUILayout.EnumPopup("Target Format", m_targetFormat);
			EditorGUILayout.EndVertical();
			GUILayout.Space(30);
			EditorGUILayout.EndHorizontal();
			GUILayout.Space(10);

			GUILayout.BeginHorizontal();
			GUILayout.FlexibleSpace();
			GUILayout.BeginVertical();
			if (GUILayout.Button("Transcode", GUILayout.Width(130))) {
				Transcode(m_sourceFormat, m_targetFormat);
			}
			GUILayout.EndVertical();
			GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
			
			GUILayout.Space(10);
		}
	}
}
