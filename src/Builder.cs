/*
 * Drives a virtual texture build. IncrementalBuild asks the asset's packer to place the
 * collection, doubling the virtual size up to a cap set by the hardware level until everything
 * fits. NativeGeneratePages then uses the Pack methods to serialize the asset, its planes and the
 * current, removed and added combos to JSON. It starts the native page builder and polls it,
 * feeding the caller's progress delegates, and FinalizeBuild records size and usage statistics on
 * the asset. Build options live in static fields shared by all instances and are refreshed from
 * UserSettings and ProjectSettings by UpdateSettings, which the constructor calls.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using UnityEngine;
using UnityEditor;
using MiniJSON;

namespace ValreVio
{
	public sealed class Builder
	{
		public delegate void ProgressBarOpenEvent(string title, string info, float initialProgress, bool cancelable);
		/// <summary>
		/// The handler sets canceled to true to ask for cancellation; the next poll passes that
		/// request on to the native builder.
		/// </summary>
		public delegate void ProgressBarUpdateEvent(string info, float progress, ref bool canceled);
		public delegate float ProgressBarPositionEvent();
		public delegate void ProgressBarCloseEvent();

		/// <summary>
		/// NativeGeneratePages calls these delegates directly, so they must be assigned before a
		/// build.
		/// </summary>
		public ProgressBarOpenEvent ProgressBarOpen;
		public ProgressBarUpdateEvent ProgressBarUpdate;
		public ProgressBarPositionEvent ProgressBarPosition;
		public ProgressBarCloseEvent ProgressBarClose;

		/// <summary>
		/// Static, so it is shared by all instances: InitializeBuild sets it and FinalizeBuild
		/// measures from it.
		/// </summary>
		private static DateTime m_startTime;

		private static bool m_logBuildTiming = false;
		public static bool LogBuildTiming { get { return m_logBuildTiming; } }

		private static bool m_logRescaleWarning = true;
		public static bool LogRescaleWarning { get { return m_logRescaleWarning; } }

		private static bool m_autoResizeTextures = true;
		public static bool AutoResizeSources { get { return m_autoResizeTextures; } }

		private static bool m_autoDeploy = true;
		public static bool AutoDeploy { get { return m_autoDeploy; } }

		private static bool m_deployOptimized = false;
		public static bool DeployOptimized { get { return m_deployOptimized; } }

		private static bool m_rebuildBeforeDeploy = false;
		public static bool RebuildBeforeDeploy { get { return m_rebuildBeforeDeploy; } }

		private static int m_buildThreadCount = Environment.ProcessorCount;
		public static int BuildThreadCount { get { return m_buildThreadCount; } }

		private static string m_cacheFolder = PageFile.DefaultCacheFolder;
		public static string CacheFolder { get { return m_cacheFolder; } }

		/// <summary>
		/// The defaults here match the field initializers, so unset preferences leave behavior
		/// unchanged.
		/// </summary>
		public static void UpdateSettings()
		{
			m_logBuildTiming = UserSettings.GetBool("ValreVio.LogBuildTiming", false);
			m_logRescaleWarning = UserSettings.GetBool("ValreVio.LogRescaleWarning", true);
			m_autoResizeTextures = UserSettings.GetBool("ValreVio.AutoResizeSources", true);
			m_autoDeploy = UserSettings.GetBool("ValreVio.AutoDeploy", true);
			m_deployOptimized = UserSettings.GetBool("ValreVio.DeployOptimized", false);
			m_rebuildBeforeDeploy = UserSettings.GetBool("ValreVio.RebuildBeforeDeploy", false);
			m_buildThreadCount = UserSettings.GetInt("ValreVio.BuildThreadCount", Environment.ProcessorCount);
			// ProjectSettings holds the file's value only after its Load has run; until then the
			// default is used.
			m_cacheFolder = ProjectSettings.GetString("ValreVio.CacheFolder", PageFile.DefaultCacheFolder);
			// Copies the cache folder into PlayerPrefs, which, unlike EditorPrefs, is also
			// readable outside the editor.
			PlayerPrefs.SetString("ValreVio.CacheFolder", m_cacheFolder);
		}

		public Builder()
		{
			UpdateSettings();
		}

		public void InitializeBuild()
		{
			m_startTime = DateTime.Now;
		}

		public void FinalizeBuild(VirtualTextureBase asset, bool canceled, Exception exception, NativeEditor.BuildStateDesc state)
		{
			// A canceled or failed build leaves the asset's earlier statistics untouched.
			if (canceled || exception != null) return;

			var timing = DateTime.Now - m_startTime;

			// A right shift by 10 turns bytes into whole kilobytes: for example, 1,572,864 bytes
			// gives 1536 KB.
			asset.m_compressedSizeKB = (int)(state.compressedSize >> 10);
			// The uncompressed size is block count times block size in bytes: for example, 1000
			// blocks of 65,536 bytes is 65,536,000 bytes, which gives 64,000 KB.
			asset.m_uncompressedSizeKB = (int)((state.blockCount * asset.PageBlockSize) >> 10);
			asset.m_areaUsePercentage = asset.ComputeAreaUsePercentage();
			asset.m_borderWastePercentage = asset.ComputeBorderWastePercentage();

			// Logs only when pages were produced and timing logs are enabled by the user setting.
			if (state.pageCount > 0 && Builder.LogBuildTiming)
			{
				string text = "[ValreVio] Incremental build took ";
				if (timing.Hours > 0) text += string.Format("{0} hr ", timing.Hours);
				if (timing.Minutes > 0) text += string.Format("{0} min ", timing.Minutes);

				// A zero seconds component prints as 1, so a 0.4 s build is logged as "1 sec".
				// Days are not included.
				int seconds = (timing.Seconds > 0) ? timing.Seconds : 1;
				text += string.Format("{0} sec ", seconds);

				Debug.Log(text);
			}
		}

		public bool IncrementalBuild(VirtualTextureBase asset, TextureCollection collection)
		{
			// The level checks run in ascending order, so the highest matching level wins: for
			// example, High gives 512 × 1024 = 524,288 per side.
			int maxSize = 128 * 1024;
			if (asset.HardwareLevel >= HardwareLevel.Standard) maxSize = 256 * 1024;
			if (asset.HardwareLevel >= HardwareLevel.High) maxSize = 512 * 1024;
			if (asset.HardwareLevel >= HardwareLevel.UltraHigh) maxSize = 2048 * 1024;

			bool userCanceled = false;
			// Set after the asset grows, so that the new size is logged once, when a pack finally
			// succeeds.
			bool expanded = false;
			bool packed = false;

			while (!packed)
			{
				// Pack
				if (asset.Packer.Pack(collection))
				{
					if (expanded)
					{
						Debug.Log("[ValreVio] Expanding Virtual Texture to " + (int)asset.VirtualSize + " x " + (int)asset.VirtualSize);
						expanded = false;
					}

					if (!userCanceled)
					{
						InitializeBuild();

						var build = new NativeEditor.BuildStateDesc();
						build.userCanceled = 0;

						Exception exception = null;
						// Returns true when the user canceled or when the native builder failed to
						// start.
						userCanceled = NativeGeneratePages(asset, collection, ref exception, ref build);

						if (!userCanceled)
						{
							// The collection is stored on the asset only after a complete build,
							// so a canceled build keeps the earlier one.
							asset.Collection = collection;
						}

						FinalizeBuild(asset, userCanceled, exception, build);
					}

					// The loop ends after the first successful pack, whether or not the build was
					// canceled.
					packed = true;
				}
				else
				{
					// Can't pack
					int newSize = (int)asset.VirtualSize << 1;
					// Each failed pack doubles the side length. At a level capped at 131,072,
					// growing from 131,072 would need 262,144, so this throws. Any growth from
					// earlier passes is kept on the asset.
					if (newSize > maxSize)
					{
						throw new Exception("The working set doesn't fit within the maximum virtual size for this Hardware Level (" +
							asset.HardwareLevel + " : " + maxSize + " x " + maxSize + "). Please increase the Hardware Level on your Virtual "
							+ "Texture settings or split your data across several Virtual Textures.");
					}

					// The enum's underlying value is the side length in texels, which is also how
					// it is read back with (int).
					asset.VirtualSize = (VirtualSize)newSize;
					// Recreating the page file drops every page built before, so the whole working
					// set must be rebuilt at the new size.
					ResizeResetAsset(asset);
					expanded = true;
					packed = false;

					// Reset collection
					if (collection.m_current.Count > 0)
					{
						// Every current combo is queued as added, and pending removals are
						// dropped, because the fresh page file holds none of them.
						collection.m_added.Clear();
						collection.m_added.AddRange(collection.m_current);
						collection.m_removed.Clear();
					}
				}
			}

			return userCanceled;
		}

		/// <summary>
		/// Reads only the image header through FreeImage, with the format chosen from the file
		/// name. It returns size and bit depth without decoding pixels and throws if the header
		/// cannot be read.
		/// </summary>
		public static void LoadImageHeader(string path, out int width, out int height, out int bpp)
		{
			var bmiHeader = new BITMAPINFOHEADER();

			var format = FreeImageW.GetFIFFromFilename(path);
			var result = FreeImageW.LoadHeader(ref bmiHeader, format, path, FREE_IMAGE_LOAD_FLAGS.DEFAULT);
			if (!result) throw new Exception("Failed retrieving header from image: " + path);

			width = bmiHeader.biWidth;
			height = bmiHeader.biHeight;
			bpp = bmiHeader.biBitCount;
		}
			
		public void ResizeResetAsset(VirtualTextureBase asset)
		{
			// Runs first so that the packer reset and the new page file see the properties derived
			// from the new VirtualSize.
			asset.UpdateProperties();
			asset.Packer.Reset(asset);
			asset.CreatePageFile();
		}

		// HACK: C# vs C++ marshalling of some basic types is kind of broken in Mono. So we do this to ensure compatibility.
		// IL2CPP doesn't seem to have the limitations that Mono does.
		private float[] ColorToFloatArray(Color c)
		{
			// Passes color components in r, g, b, a order as a plain float array.
			return new float[] { c.r, c.g, c.b, c.a };
		}

		public Dictionary<string, object> PackAsset(VirtualTextureBase asset)
		{
			// The width and height fields both come from the square VirtualSize and PageTableSize.
			// The optional layer flags use the same conditions that PackTextureComboArray uses to
			// consume combo layers, so the flags and the sent paths agree.
			return new Dictionary<string, object> 
			{
				{"tempPath", PageFile.FullEditorTempPath},
				{"name", asset.name},
				{"pageFilePath", asset.PageFile.GetFullPath()},
				{"pageFileHeaderLength", asset.PageFile.HeaderLength},
				{"signature", asset.Signature},
				{"globalWidth", (int)asset.VirtualSize},
				{"globalHeight", (int)asset.VirtualSize},
				{"tileSize", asset.TileSize},
				{"borderSize", asset.BorderSize},
				{"pageSize", asset.PageSize},
				{"pageTableWidth", asset.PageTableSize},
				{"pageTableHeight", asset.PageTableSize},
				{"totalPageCount", asset.PageFile.TotalPageCount},
				{"mipCount", asset.MipCount},
				{"mipFilter", (int)asset.MipFilter},
				{"pageBlockSize", asset.PageBlockSize},
				{"channelCount", asset.ChannelCount},
				{"halfTileSize", asset.HalfTileSize},
				{"pageChannelLength", asset.PageChannelLength},
				{"buildThreadCount", m_buildThreadCount},
				{"useAlpha", asset.m_layoutSettings.useAlpha},
				{"useNormal", asset.m_layoutSettings.useNormal},
				{"useOcclusion", asset.CanUseOcclusion && asset.m_layoutSettings.useOcclusion},
				{"useDisplacement", asset.CanUseDisplacement && asset.m_layoutSettings.useDisplacement },
				{"useSpecular", asset.CanUseSpecular && asset.m_layoutSettings.useSpecular},
				{"diffuseDefaultValue", ColorToFloatArray(asset.m_layoutSettings.defaultDiffuseValue)},
				{"normalDefaultValue", ColorToFloatArray(asset.m_layoutSettings.defaultNormalValue)},
				{"occlusionDefaultValue", ColorToFloatArray(asset.m_layoutSettings.defaultOcclusionValue)},
				{"displacementDefaultValue", ColorToFloatArray(asset.m_layoutSettings.defaultDisplacementValue)},
				{"specularDefaultValue", ColorToFloatArray(asset.m_layoutSettings.defaultSpecularValue)},
			};
		}

		public Dictionary<string, object>[] PackPlaneArray(VirtualTextureBase asset, NativeRuntime.PlaneDesc[] planes)
		{
			// Builds one dictionary per plane, in the same order as the input array.
			var outList = new Dictionary<string, object>[planes.Length];

			for (int i = 0; i < planes.Length; i++)
			{
				var dict = new Dictionary<string, object>();
				dict["numChannels"] = planes[i].numChannels;
				dict["compType"] = planes[i].compType;
				dict["compQuality"] = planes[i].compQuality;
				outList[i] = dict;
			}

			return outList;
		}

		public Dictionary<string, object>[] PackTextureComboArrayShort(VirtualTextureBase asset, List<TextureCombo> list)
		{
			// Current and removed combos are sent in this form, with only their tile bounds;
			// source paths go only with added combos.
			var outList = new Dictionary<string, object>[list.Count];

			for (int i = 0; i < list.Count; i++)
			{
				var combo = list[i];
				var dict = new Dictionary<string, object>();

				dict["tileTop"] = combo.m_tileTop;
				dict["tileBottom"] = combo.m_tileBottom;
				dict["tileLeft"] = combo.m_tileLeft;
				dict["tileRight"] = combo.m_tileRight;

				outList[i] = dict;
			}

			return outList;
		}

		public Dictionary<string, object>[] PackTextureComboArray(VirtualTextureBase asset, List<TextureCombo> list)
		{
			var outList = new Dictionary<string, object>[list.Count];

			for (int i = 0; i < list.Count; i++)
			{
				var combo = list[i];
				var dict = new Dictionary<string, object>();
				// j walks combo.Layers in the fixed order diffuse, normal, occlusion,
				// displacement, specular, moving on only for enabled layers. Layers must therefore
				// hold exactly the enabled layers in that order: for example, with normal off and
				// occlusion on, occlusion is read from Layers[1].
				var j = 0;

				dict["qualityOffset"] = 0u;
				dict["width"] = combo.ComboWidth;
				dict["height"] = combo.ComboHeight;
				dict["tileTop"] = combo.m_tileTop;
				dict["tileBottom"] = combo.m_tileBottom;
				dict["tileLeft"] = combo.m_tileLeft;
				dict["tileRight"] = combo.m_tileRight;
				dict["gridType"] = (int)combo.GridType;
				dict["gridWidth"] = combo.GridWidth;
				dict["gridHeight"] = combo.GridHeight;
				dict["gridTileWidth"] = combo.GridTileWidth;
				dict["gridTileHeight"] = combo.GridTileHeight;

				dict["diffusePath"] = AssetDatabase.GUIDToAssetPath(combo.Layers[j].GUID);
				// Only the Repeat wrap mode counts as tiled; every other mode sends false.
				dict["diffuseTiled"] = combo.Layers[j].WrapMode == TextureWrapMode.Repeat;
				dict["diffuseLinear"] = combo.Layers[j].Linear;

				j++;

				if (asset.m_layoutSettings.useNormal)
				{
					dict["normalPath"] = AssetDatabase.GUIDToAssetPath(combo.Layers[j].GUID);
					dict["normalTiled"] = combo.Layers[j].WrapMode == TextureWrapMode.Repeat;

					j++;
				}
					
				if (asset.CanUseOcclusion && asset.m_layoutSettings.useOcclusion)
				{
					dict["occlusionPath"] = AssetDatabase.GUIDToAssetPath(combo.Layers[j].GUID);
					dict["occlusionTiled"] = combo.Layers[j].WrapMode == TextureWrapMode.Repeat;

					j++;
				}

				if (asset.CanUseDisplacement && asset.m_layoutSettings.useDisplacement)
				{
					dict["displacementPath"] = AssetDatabase.GUIDToAssetPath(combo.Layers[j].GUID);
					dict["displacementTiled"] = combo.Layers[j].WrapMode == TextureWrapMode.Repeat;

					j++;
				}

				if (asset.CanUseSpecular && asset.m_layoutSettings.useSpecular)
				{
					var layer = combo.Layers[j];
					dict["specularPath"] = AssetDatabase.GUIDToAssetPath(layer.GUID);
					dict["specularTiled"] = layer.WrapMode == TextureWrapMode.Repeat;
					dict["specularMetaType"] = (uint)layer.MetaType;

					// Sources must hold four entries, one per RGBA channel. With no meta type,
					// zero types and empty values are sent, so these keys are always present.
					if (layer.MetaType != TextureMetaType.None)
					{
						dict["specularSourceTypeR"] = (int)layer.Sources[0].type;
						dict["specularSourceTypeG"] = (int)layer.Sources[1].type;
						dict["specularSourceTypeB"] = (int)layer.Sources[2].type;
						dict["specularSourceTypeA"] = (int)layer.Sources[3].type;
						dict["specularSourceValueR"] = layer.Sources[0].value;
						dict["specularSourceValueG"] = layer.Sources[1].value;
						dict["specularSourceValueB"] = layer.Sources[2].value;
						dict["specularSourceValueA"] = layer.Sources[3].value;
					}
					else
					{
						dict["specularSourceTypeR"] = 0;
						dict["specularSourceTypeG"] = 0;
						dict["specularSourceTypeB"] = 0;
						dict["specularSourceTypeA"] = 0;
						dict["specularSourceValueR"] = "";
						dict["specularSourceValueG"] = "";
						dict["specularSourceValueB"] = "";
						dict["specularSourceValueA"] = "";
					}

					j++;
				}

				outList[i] = dict;
			}

			return outList;
		}

		public Dictionary<string, object> PackBuildOrder(VirtualTextureBase asset, TextureCollection collection)
		{
			Dictionary<string, object> dict = new Dictionary<string, object>();

			// The collection's lists are passed on as they are, not copied, so the JSON reflects
			// their state at serialization time.
			List<TextureCombo> current = collection.m_current;
			List<TextureCombo> removed = collection.m_removed;
			List<TextureCombo> added = collection.m_added;

			// The top-level keys Asset, Planes, Current, Removed and Added form the build order
			// that the native builder receives as JSON.
			dict.Add("Asset", PackAsset(asset));
			dict.Add("Planes", PackPlaneArray(asset, asset.GeneratePlanes()));
			dict.Add("Current", PackTextureComboArrayShort(asset, current));
			dict.Add("Removed", PackTextureComboArrayShort(asset, removed));
			dict.Add("Added", PackTextureComboArray(asset, added));

			return dict;
		}

		// Calls the native (C++ DLL) implementation of the page builder
		internal bool NativeGeneratePages(VirtualTextureBase asset, TextureCollection collection,
			ref Exception exception, ref NativeEditor.BuildStateDesc build)
		{
			// Returns true on cancellation or on a failed start. The exception argument is reset
			// to null and is not set anywhere else in this method.
			bool userCanceled = false;
			exception = null;

			// Start native builder
			int result = NativeEditor.PageBuilder_Start(Json.Serialize(PackBuildOrder(asset, collection)));
			// A failed start returns true before the progress bar opens, so the caller treats it
			// as canceled and FinalizeBuild records no statistics.
			if (result != 0) 
			{
				Debug.LogError ("[ValreVio] Failed initializing native page builder.");
				return true;
			}

			// Update progress bar
			string progressString = "";

			ProgressBarOpen("ValreVio - Building " + asset.name, "Please wait...", 0.0f, true);

			int lastPercent = 0;

			// Polls until the native builder reports STATE_FINISHED; STATE_REMOVING is labeled as
			// removal, and any other state as building.
			while (build.state != (uint)NativeEditor.BuildState.STATE_FINISHED)
			{
				// Passes 1 once the user has canceled; the loop still waits for STATE_FINISHED before
				// it finishes.
				NativeEditor.PageBuilder_UpdateState(ref build, userCanceled ? 1u : 0u);

				// Progress divides by one less than the total, so the last page reaches 1.0: for
				// example, with a total of 101, page 50 gives 0.5 and page 100 gives 1.0. A total of
				// one divides by one.
				float progress = (float)build.pageCount / Math.Max(build.pageTotalCount - 1, 1u);

				int percent = Mathf.RoundToInt(progress * 100.0f);
				// The text changes only when the rounded percentage rises: for example, 0.504
				// rounds to 50. When it stays the same, the loop sleeps 50 ms before the next
				// poll.
				if (percent > lastPercent)
				{
					progressString = (build.state == (uint)NativeEditor.BuildState.STATE_REMOVING) ? "Removing.....  " : "Building.....  ";
					progressString += build.pageCount + " of " + build.pageTotalCount;
				}

				ProgressBarUpdate(progressString, progress, ref userCanceled);

				// 50ms update time, 20fps, will reduce CPU thrash and frame stalling because of it.
				if (percent == lastPercent) Thread.Sleep(50); else lastPercent = percent;
			}

			// The progress bar closes before PageBuilder_Finish releases the native build.
			ProgressBarClose();

			// Close native builder
			NativeEditor.PageBuilder_Finish(ref build);

			return userCanceled;
		}
	}
}
