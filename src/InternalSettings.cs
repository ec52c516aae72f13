/*
 * Draws and persists the editor's settings panel. OnGUI reads per-user options from UserSettings
 * and the cache folder from ProjectSettings, using Builder's values as defaults. It shows them as
 * toggles, a slider and a folder field, asks for confirmation before two risky options are
 * disabled, and writes every value back on each pass. Changing the cache folder through the browse
 * button stops the running manager, moves in-use cache files with MoveCache, and stores the new
 * project-relative path in both ProjectSettings and PlayerPrefs.
 */
using System;
using System.Collections.Generic;
using System.IO;

using UnityEngine;
using UnityEditor;

namespace ValreVio
{
	/// <summary>
	/// Start loads ProjectSettings and Stop writes it. OnGUI also saves it immediately whenever the
	/// cache folder changes.
	/// </summary>
	public class InternalSettings
	{
		public void Start ()
		{
			ProjectSettings.Load();
		}

		public void Stop ()
		{
			ProjectSettings.Save();
		}

		/// ===================================================================
		/// Cache Folder

		/// <summary>
		/// Move the cached assets that are being used from the source cache
		/// folder to the target folder.
		/// </summary>
		/// <param name="sourceFolder">Location of the current cache folder.</param>
		/// <param name="targetFolder">Location of the new cache folder.</param>
		private bool MoveCache ( string sourceFolder, string targetFolder )
		{
			// make list of hash names of cached assets
			List<VirtualTextureBase> vtlist = AssetsWatcher.FindAssetsOfType<VirtualTextureBase>(".asset");
			// Holds the hash name of every VirtualTextureBase asset found. A cache file counts as
			// in use only when its stripped name matches one of these.
			List<string> hashList = new List<string>();
			foreach (var vt in vtlist) {
				hashList.Add(vt.HashName);
			}

			// make a list of all caches
			string[] files = Directory.GetFiles(sourceFolder, "*.*");
			bool success = true;

			// sourceList collects originals to delete once everything has copied, including .meta
			// files of in-use caches. targetList collects the copy that failed, so it can be
			// removed on failure.
			List<string> sourceList = new List<string>();
			List<string> targetList = new List<string>();
			try {
				for (int i = 0; i < files.Length; i++) {
					string file = Path.GetFileName(files[i]);
					bool isMeta = file.EndsWith(".meta");

					// test if it's a cache asset
					string name = file;
					// Strips ".meta" (5 chars) and then "_sto" (4 chars), so "X_sto.meta",
					// "X_sto", "X.meta" and "X" all reduce to "X" for the lookup.
					if (isMeta) {
						name = name.Substring(0, name.Length - 5);
					}
					if (name.EndsWith("_sto")) {
						name = name.Substring(0, name.Length - 4);
					}
					bool cached = hashList.Contains(name);

					// only move caches in use; their .meta files are removed
					if (cached) {
						string sourceFile = files[i];
						string targetFile = targetFolder + "/" + file;

						// .meta files are never copied. They are only queued for deletion along
						// with the originals.
						if (isMeta) {
							sourceList.Add(sourceFile);
						}
						else if (!File.Exists(targetFile) || EditorUtility.DisplayDialog(
								"ValreVio Message!",
								"File already exists in destination. Do you wish to overwrite it?" + "\n\n" + file + "\n",
								"yes", "no"
								)) {
							// A failed copy stops the loop, and only that target is queued for
							// removal.
							if (FileUtil.CopyWithProgress(sourceFile, targetFile, "Moving cache")) {
								sourceList.Add(sourceFile);
							}
							else {
								targetList.Add(targetFile);
								success = false;
								break;
							}
						}
					}
				}
			}
			catch (Exception) {
				// An exception also counts as failure, so every source file is kept.
				success = false;
			}

			// On success, deleting the originals turns the copies into a move. On failure, only
			// the entries in targetList are deleted.
			foreach (var path in success ? sourceList : targetList) {
				try {
					File.Delete(path);
				}
				catch (Exception) {
					Debug.LogWarning("[ValreVio] Failed to delete file " + path + ". Please delete it manually.");
				}
			}

			// Refreshes the asset database so Unity picks up the files added and removed in both
			// folders.
			AssetDatabase.Refresh();

			return success;
		}

		/// <summary>
		/// Change the location of the cache folder using a GUI dialog.
		/// </summary>
		/// <param name="current">Current cache folder location</param>
		private string BrowseCacheFolder ( string current )
		{
			bool changed = false;

			string currentFolder = Directory.GetCurrentDirectory().Replace(Path.DirectorySeparatorChar, '/');
			string currentCacheFolder = currentFolder + current.Replace(Path.DirectorySeparatorChar, '/');

			string targetCacheFolder = EditorUtility.OpenFolderPanel("Select Cache Folder", currentCacheFolder, "");

			if (!string.IsNullOrEmpty(targetCacheFolder)) {
				targetCacheFolder = targetCacheFolder.Replace(Path.DirectorySeparatorChar, '/');

				// Adding "/" to both sides stops a sibling folder from matching. For example,
				// "/work/Proj2/" does not start with "/work/Proj/".
				if (!(targetCacheFolder + "/").StartsWith(currentFolder + "/")) {
					Debug.LogWarning("[ValreVio] Cache folder change failed. You must select a folder inside the current project \"" + currentFolder.Substring(currentFolder.LastIndexOf('/') + 1) + "\".");
				}
				else if (!Directory.Exists(targetCacheFolder)) {
					Debug.LogWarning("[ValreVio] Cache folder change failed. Invalid folder selected.");
				}
				// Both absolute, so choosing the current folder again moves nothing.
				else if (currentCacheFolder.TrimEnd('/') != targetCacheFolder.TrimEnd('/')) {
					// The manager is stopped so the cache files are not in use while they move. It
					// is restarted afterwards whether or not the move succeeded.
					bool wasStarted = false;
					if (ValreVioManagerBase.Instance != null && ValreVioManagerBase.Instance.Started) {
						ValreVioManagerBase.Instance.InternalStop();
						wasStarted = true;
					}

					if (MoveCache(currentCacheFolder, targetCacheFolder)) {
						// Converts the absolute path to a project-relative one. For example, root
						// "/work/Proj" and target "/work/Proj/Cache" give "/Cache/". Picking the
						// root itself gives "/".
						targetCacheFolder = targetCacheFolder.Substring(currentFolder.Length).Replace(Path.DirectorySeparatorChar, '/') + '/';
						ProjectSettings.SetString("ValreVio.CacheFolder", targetCacheFolder);
						PlayerPrefs.SetString("ValreVio.CacheFolder", targetCacheFolder);
						changed = true;

						Debug.Log("[ValreVio] Cache folder is now located at " + targetCacheFolder);
					}
					else {
						Debug.LogWarning("[ValreVio] Failed moving cache folder. Reverted back to \"" + current + "\".");
					}

					if (wasStarted) {
						ValreVioManagerBase.Instance.InternalStart();
					}
				}
			}

			// The old value is returned if the dialog was cancelled, the folder was rejected, the
			// same folder was picked, or the move failed.
			return changed ? targetCacheFolder : current;
		}

		/// <summary>
		/// Draw the options for the cache folder.
		/// Allows the user to open a browse dialog and change it.
		/// </summary>
		private Vector2 m_scrollPosition = Vector2.zero;
		public void OnGUI ()
		{
			m_scrollPosition = GUILayout.BeginScrollView(m_scrollPosition);

			// Each user option falls back to Builder's current value when it has not yet been
			// stored.
			bool logBuildTiming = UserSettings.GetBool("ValreVio.LogBuildTiming", Builder.LogBuildTiming);
			bool logRescaleWarning = UserSettings.GetBool("ValreVio.LogRescaleWarning", Builder.LogRescaleWarning);
			bool autoResizeSources = UserSettings.GetBool("ValreVio.AutoResizeSources", Builder.AutoResizeSources);
			bool autoDeploy = UserSettings.GetBool("ValreVio.AutoDeploy", Builder.AutoDeploy);
			bool deployOptimized = UserSettings.GetBool("ValreVio.DeployOptimized", Builder.DeployOptimized);
			bool rebuildBeforeDeploy = UserSettings.GetBool("ValreVio.RebuildBeforeDeploy", Builder.RebuildBeforeDeploy);
			int buildThreadCount = UserSettings.GetInt("ValreVio.BuildThreadCount", Builder.BuildThreadCount);

			string cacheFolder = ProjectSettings.GetString("ValreVio.CacheFolder", Builder.CacheFolder);

			// These snapshots let the checks below react only on the pass where a value actually
			// changed.
			bool previousAutoResizeSources = autoResizeSources;
			bool previousAutoDeploy = autoDeploy;
			string previousCacheFolder = cacheFolder;

			GUILayout.Label("User", EditorStyles.boldLabel);

			GUILayout.BeginHorizontal();
			GUILayout.Space(15);
			GUILayout.BeginVertical();

			{ // [user] Log Build Timing
				GUILayout.BeginHorizontal();
				GUILayout.Label("Log Build Timing", EditorStyles.label, GUILayout.Width(200));
				logBuildTiming = GUILayout.Toggle(logBuildTiming, "");
				GUILayout.EndHorizontal();
			}
			{ // [user] Log Rescale Warning
				GUILayout.BeginHorizontal();
				GUILayout.Label("Log Rescale Warning", EditorStyles.label, GUILayout.Width(200));
				logRescaleWarning = GUILayout.Toggle(logRescaleWarning, "");
				GUILayout.EndHorizontal();
			}
			{ // [user] Auto-resize Source Textures
				GUILayout.BeginHorizontal();
				GUILayout.Label("Auto-resize Source Tex.", EditorStyles.label, GUILayout.Width(200));
				autoResizeSources = GUILayout.Toggle(autoResizeSources, "");
				GUILayout.EndHorizontal();
			}
			{ // [user] Auto Deployment
				GUILayout.BeginHorizontal();
				GUILayout.Label("Auto-deployment (recommended)", EditorStyles.label, GUILayout.Width(200));
				autoDeploy = GUILayout.Toggle(autoDeploy, "");
				GUILayout.EndHorizontal();
			}
			{ // [user] Optimized Deployment
				GUILayout.BeginHorizontal();
				GUILayout.Label("Deploy Optimized (slower)", EditorStyles.label, GUILayout.Width(200));
				deployOptimized = GUILayout.Toggle(deployOptimized, "");
				GUILayout.EndHorizontal();
			}
			{ // [user] Force Rebuild before Deploy
				GUILayout.BeginHorizontal();
				GUILayout.Label("Rebuild Before Deploy", EditorStyles.label, GUILayout.Width(200));
				rebuildBeforeDeploy = GUILayout.Toggle(rebuildBeforeDeploy, "");
				GUILayout.EndHorizontal();
			}
			{ // [user] Build Thread Count
				GUILayout.BeginHorizontal();
				GUILayout.Label("Build Thread Count", EditorStyles.label, GUILayout.Width(200));
				GUILayout.EndHorizontal();

				GUILayout.BeginHorizontal();
				// The slider limits the thread count to between 1 and the machine's processor
				// count.
				buildThreadCount = EditorGUILayout.IntSlider(buildThreadCount, 1, Environment.ProcessorCount);
				GUILayout.EndHorizontal();
			}

			GUILayout.EndVertical();
			GUILayout.EndHorizontal();

			GUILayout.Label("Project", EditorStyles.boldLabel);

			GUILayout.BeginHorizontal();
			GUILayout.Space(15);
			GUILayout.BeginVertical();

			{ // [project] Cache Folder
				GUILayout.Label("Cache Folder", EditorStyles.label, GUILayout.Width(200));

				GUILayout.BeginHorizontal();
				// The return value is discarded, so the field only displays the folder. Typing
				// into it changes nothing.
				EditorGUILayout.TextField(cacheFolder);

				if (GUILayout.Button(new GUIContent("..."), GUILayout.Width(30))) {
					// BrowseCacheFolder has already stored a successful change. The write at the
					// end of this method repeats that store and saves.
					cacheFolder = BrowseCacheFolder(cacheFolder);
				}
				if (GUILayout.Button(new GUIContent("R"), GUILayout.Width(20))) {
					// Resets only the stored path to the default. No cache files are moved.
					cacheFolder = PageFile.DefaultCacheFolder;
				}
				GUILayout.EndHorizontal();
			}

			GUILayout.EndVertical();
			GUILayout.EndHorizontal();

			GUILayout.EndScrollView();

			// The dialog appears only when auto-resize has just been turned off. Declining it
			// turns the option back on before it is stored.
			if (!autoResizeSources && previousAutoResizeSources != autoResizeSources) {
				bool proceed = EditorUtility.DisplayDialog(
					"ValreVio Message!",
					"Disabling auto-resize for source texture assets may result in unnecessarily larger builds. Avoid disabling it unless absolutely necessary.\n\nAre you sure?",
					"Disable", "Do Not Disable"
				);
				if (!proceed) {
					autoResizeSources = true;
				}
			}

			if (!autoDeploy && previousAutoDeploy != autoDeploy) {
				bool proceed = EditorUtility.DisplayDialog(
					"ValreVio Message!",
					"Disabling auto-deployment may result in broken texturing. Avoid disabling it unless you are willing to deploy the Virtual Textures manually.\n\nAre you sure?",
					"Disable", "Do Not Disable"
				);
				if (!proceed) {
					autoDeploy = true;
				}
			}

			// All user settings are written back on every GUI pass, whether or not they changed.
			UserSettings.SetBool("ValreVio.LogBuildTiming", logBuildTiming);
			UserSettings.SetBool("ValreVio.LogRescaleWarning", logRescaleWarning);
			UserSettings.SetBool("ValreVio.AutoResizeSources", autoResizeSources);
			UserSettings.SetBool("ValreVio.AutoDeploy", autoDeploy);
			UserSettings.SetBool("ValreVio.DeployOptimized", deployOptimized);
			UserSettings.SetBool("ValreVio.RebuildBeforeDeploy", rebuildBeforeDeploy);
			UserSettings.SetInt("ValreVio.BuildThreadCount", buildThreadCount);

			// A folder changed by browsing or resetting is stored in both places, and
			// ProjectSettings is saved right away instead of waiting for Stop.
			if (cacheFolder != previousCacheFolder) {
				PlayerPrefs.SetString("ValreVio.CacheFolder", cacheFolder);
				ProjectSettings.SetString("ValreVio.CacheFolder", cacheFolder);
				ProjectSettings.Save();
			}
		}
	}
}
