/*
 * Custom inspector for VirtualTextureBase assets and their subclasses. It draws four collapsible
 * sections (Properties, Layers, Materials, Statistics) inside a scrollable area sized from the
 * editor view being drawn. Edits go into the asset's m_edit* fields and m_editLayoutSettings, and
 * Rebuild copies them into the applied properties. OnEnable, OnDisable, OnSceneGUI, play-mode
 * changes and OnInspectorGUI all call InternalEditor.CheckInstance; OnEnable also calls
 * EnsureUnique on the target when that check returns true. The static CreateNewAsset and
 * ResetAsset create or reset an asset through InternalEditor and then save the asset database, and
 * foldout states persist in CustomUIState under "Asset.*" keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEditor;
using UnityEngine;

namespace ValreVio
{
	/// <summary>
	/// InitializeOnLoad makes the editor run the static constructor when scripts load, so the
	/// play-mode handler is registered before any inspector for this type is opened.
	/// </summary>
	[InitializeOnLoad]
	[CustomEditor(typeof(VirtualTextureBase), true)]
	public class VirtualTextureEditorBase : Editor
	{
		static VirtualTextureEditorBase()
		{
			// OnEnable subscribes the same static handler again for each editor instance, so the
			// invocation list can hold this method more than once.
			EditorApplication.playmodeStateChanged += OnPlaymodeStateChanged;
		}

		/// <summary>
		/// Removes the handler this instance added in OnEnable when it is finalised; the one the
		/// static constructor added stays.
		/// </summary>
		~VirtualTextureEditorBase()
		{
			EditorApplication.playmodeStateChanged -= OnPlaymodeStateChanged;
		}

		/// <summary>
		/// The target folder comes from the first selected asset only. A selected file gives its
		/// directory, a selected folder is used as is, and an empty selection leaves "Assets". For
		/// example, selecting Assets/Textures/a.png gives Assets/Textures/New Virtual
		/// Texture.asset. GenerateUniqueAssetPath adds a number to the name when that file already
		/// exists.
		/// </summary>
		public static void CreateNewAsset()
		{
			var path = "Assets";

			foreach (UnityEngine.Object obj in Selection.GetFiltered(typeof(UnityEngine.Object), SelectionMode.Assets))
			{
				path = AssetDatabase.GetAssetPath(obj);
				if (File.Exists(path))
				{
					path = Path.GetDirectoryName(path);
				}
				break;
			}

			string assetPathAndName = AssetDatabase.GenerateUniqueAssetPath(path + "/New Virtual Texture.asset");

			// The concrete type is looked up by its assembly-qualified name in the default script
			// assembly, so this editor code does not reference that class directly.
			var asset = ScriptableObject.CreateInstance(System.Type.GetType("VirtualTexture, Assembly-CSharp"));

			AssetDatabase.CreateAsset(asset, assetPathAndName);

			ResetAsset(asset as VirtualTextureBase);

			if (asset != null)
			{
				EditorUtility.SetDirty(asset);
				AssetDatabase.SaveAssets();
			}
		}

		/// <summary>
		/// Resets the asset through InternalEditor, then marks it dirty and saves so the reset
		/// reaches disk. A null asset is still passed to InternalEditor, but the save is skipped.
		/// </summary>
		public static void ResetAsset(VirtualTextureBase asset)
		{
			InternalEditor.ResetAsset(asset);

			if (asset != null)
			{
				EditorUtility.SetDirty(asset);
				AssetDatabase.SaveAssets();
			}
		}

		public void OnEnable()
		{
			EditorApplication.playmodeStateChanged += OnPlaymodeStateChanged;
			// EnsureUnique runs only when CheckInstance reports true, so the target is passed on
			// only after that check has succeeded.
			if (InternalEditor.CheckInstance())
			{
				InternalEditor.EnsureUnique(target as VirtualTextureBase);
			}
		}

		public void OnDisable()
		{
			InternalEditor.CheckInstance();
		}

		/// <summary>
		/// Static so the static constructor can subscribe it. It reads no per-editor state and only
		/// repeats the instance check on play-mode transitions.
		/// </summary>
		private static void OnPlaymodeStateChanged()
		{
			InternalEditor.CheckInstance();
		}

		public void OnSceneGUI()
		{
			InternalEditor.CheckInstance();
		}

		/// <summary>
		/// Returns true only when the folder exists on disk and is not yet in m_materialFolders.
		/// Directory.Exists resolves relative paths against the working directory, which is the
		/// project root in the editor. The duplicate test is an exact string match, so
		/// "Assets/Mats" and "Assets/Mats/" count as different. Failures are logged to the console,
		/// and the list is not changed here.
		/// </summary>
		private bool ValidateMaterialFolder(VirtualTextureBase asset, string folder)
		{
			if (!Directory.Exists(folder))
			{
				Debug.LogError("[ValreVio] Error adding Material Search Folder " + folder);
				return false;
			}

			if (asset.m_materialFolders.Contains(folder))
			{
				Debug.LogWarning("[ValreVio] Material Folder " + folder + " is already set in " + asset.name);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Lets the user pick a folder and stores it as a project-relative path. An index of -1
		/// appends the folder, and any other index replaces the entry at that position.
		/// </summary>
		private void AddMaterialFolder(VirtualTextureBase asset, int index)
		{
			// dataPath ends in the Assets folder, so cutting at its last separator gives the
			// project root. For example, "C:/Proj/Assets" becomes "C:/Proj".
			var unityAssetsFolder = Application.dataPath.Substring(0, Application.dataPath.LastIndexOfAny(new char[] { '\\', '/' }));
			var selectedFolder = EditorUtility.OpenFolderPanel("ValreVio - Add a Material Search Folder", "Assets", "");

			// Folders outside the project are ignored without a message. A cancelled panel returns
			// an empty string, which also fails this test.
			if (selectedFolder.StartsWith(unityAssetsFolder))
			{
				// Removes the root plus one separator. For example, "C:/Proj/Assets/Mats" becomes
				// "Assets/Mats", the form that ValidateMaterialFolder and the list expect.
				selectedFolder = selectedFolder.Remove(0, unityAssetsFolder.Length + 1);

				if (ValidateMaterialFolder(asset, selectedFolder))
				{
					if (index == -1)
					{
						asset.m_materialFolders.Add(selectedFolder);
					}
					else
					{
						asset.m_materialFolders[index] = selectedFolder;
					}
				}
			}
		}

		/// <summary>
		/// Kept on the editor instance so the scroll offset survives between OnInspectorGUI calls.
		/// </summary>
		private Vector2 m_scrollPosition = Vector2.zero;

		/// <summary>
		/// Draws one layer as a framed box with a title row and an optional settings body. Every
		/// ref argument is overwritten from its control on each GUI pass, so callers' fields stay
		/// in sync with the UI. The foldout key is built from the title, so presets that share a
		/// title such as "NORMAL MAP" share open/closed state.
		/// </summary>
		private void Layers_ShowGenericLayer(string title, string cache, ref bool use,
											 ref CompressionType compType, ref int compQuality, ref string propName, ref Color defaultValue,
											 ref bool useAlpha, ref CompressionType alphaCompType, ref int alphaQuality)
		{
			// A negative alphaQuality from the caller means the layer has no alpha controls. Once
			// the controls are shown, the clamp below keeps the value at 1 or more.
			bool showAlpha = alphaQuality >= 0;

			GUILayout.BeginVertical(EditorStyles.textField);
			{
				GUILayout.Space(0);
				GUILayout.BeginHorizontal();
				{
					// Callers that pass a local, as the base layers do with useDiffuse, throw this
					// value away on return, so their layer stays enabled.
					use = GUILayout.Toggle(use, "", GUILayout.Width(15));
					bool currentFoldout = CustomUIState.GetFoldout("Asset.Layers." + title, false);
					if (GUILayout.Button(title, CustomUIStyles.LayerTitleStyle, GUILayout.MinWidth(140), GUILayout.ExpandWidth(true), GUILayout.Height(20)))
					{
						currentFoldout = !currentFoldout;
					}

					// The second button shows the caller's short label on the right of the title
					// row, and clicking it toggles the foldout like the title does.
					if (GUILayout.Button(cache, CustomUIStyles.LayerTitleStyle, GUILayout.Width(60), GUILayout.Height(20)))
					{
						currentFoldout = !currentFoldout;
					}

					// The title row is closed before the body is drawn, so the settings appear
					// beneath it rather than beside it.
					GUILayout.EndHorizontal();
					if (CustomUIState.SetFoldout("Asset.Layers." + title, currentFoldout))
					{
						GUILayout.BeginHorizontal();
						{
							GUILayout.BeginVertical();
							{
								// The label width switches between 135 and 6. This lets a fixed
								// 125-pixel GUILayout.Label stand in for the IntField's own label,
								// whose text is just a space.
								EditorGUIUtility.labelWidth = 135;

								compType = (CompressionType)EditorGUILayout.EnumPopup("Compression Type", compType);

								GUILayout.BeginHorizontal();
								{
									EditorGUIUtility.labelWidth = 6;
									GUILayout.Label("Compression Quality", GUILayout.Width(125));
									// Quality is forced into 1..100. For example, typing 0 stores
									// 1 and typing 150 stores 100.
									compQuality = Mathf.Clamp(EditorGUILayout.IntField(" ", compQuality), 1, 100);

									EditorGUIUtility.labelWidth = 135;
								}
								GUILayout.EndHorizontal();

								propName = EditorGUILayout.TextField("Shader Properties", propName);

								if (showAlpha)
								{
									GUILayout.BeginHorizontal();
									{
										GUILayout.Label("Alpha Enabled", GUILayout.Width(130));
										useAlpha = EditorGUILayout.Toggle(useAlpha);
									}
									GUILayout.EndHorizontal();

									EditorGUIUtility.labelWidth = 135;
									alphaCompType = (CompressionType)EditorGUILayout.EnumPopup("Alpha Comp. Type", alphaCompType);

									GUILayout.BeginHorizontal();
									{
										EditorGUIUtility.labelWidth = 6;
										GUILayout.Label("Alpha Quality", GUILayout.Width(125));
										alphaQuality = Mathf.Clamp(EditorGUILayout.IntField(" ", alphaQuality), 1, 100);

										EditorGUIUtility.labelWidth = 135;
									}
									GUILayout.EndHorizontal();
								}

								defaultValue = EditorGUILayout.ColorField("Default Value", defaultValue);

								// Restores the shared label width so controls drawn after this
								// layer are not affected by the widths set above.
								EditorGUIUtility.labelWidth = CustomUIStyles.DefaultLabelWidth;
								EditorGUILayout.Separator();
							}
							GUILayout.EndVertical();
						}
						GUILayout.EndHorizontal();
					}
				}
				GUILayout.EndVertical();
			}
		}

		/// <summary>
		/// Forwards every argument unchanged, so RGBA layers show the alpha controls whenever the
		/// caller's alphaQuality is not negative.
		/// </summary>
		private void Layers_ShowRGBALayer(string title, string cache, ref bool use,
										  ref CompressionType compType, ref int compQuality, ref string propName, ref Color defaultValue,
									 ref bool useAlpha, ref CompressionType alphaCompType, ref int alphaQuality)
		{
			Layers_ShowGenericLayer(title, cache, ref use, ref compType, ref compQuality, ref propName, ref defaultValue,
									ref useAlpha, ref alphaCompType, ref alphaQuality);
		}

		/// <summary>
		/// Passes an alphaQuality of -1 so the alpha controls are hidden. The alpha locals are
		/// discarded after the call.
		/// </summary>
		private void Layers_ShowXXXXLayer(string title, string cache, ref bool use,
										  ref CompressionType compType, ref int compQuality, ref string propName, ref Color defaultValue)
		{
			bool useAlpha = false;
			var alphaCompType = CompressionType.ARGB16;
			int alphaQuality = -1;
			Layers_ShowGenericLayer(title, cache, ref use, ref compType, ref compQuality, ref propName, ref defaultValue,
									ref useAlpha, ref alphaCompType, ref alphaQuality);
		}

		/// <summary>
		/// Legacy layout: the base layer plus normal, occlusion and displacement layers. Each call
		/// binds one group of LayoutSettings fields to a layer box.
		/// </summary>
		private void ShowLayers_UnityLegacy(LayoutSettings s)
		{
			bool useDiffuse = true;
			Layers_ShowRGBALayer("BASE", "D.RGBA", ref useDiffuse,
									ref s.rgbCompType, ref s.rgbQuality, ref s.propDiffuse, ref s.defaultDiffuseValue,
									ref s.editUseAlpha, ref s.alphaCompType, ref s.alphaQuality);

			Layers_ShowXXXXLayer("NORMAL MAP", "N.AG", ref s.editUseNormal,
									ref s.normalCompType, ref s.normalQuality, ref s.propNormal, ref s.defaultNormalValue);

			Layers_ShowXXXXLayer("OCCLUSION", "N.R", ref s.editUseOcclusion,
									ref s.occlusionCompType, ref s.occlusionQuality, ref s.propOcclusion, ref s.defaultOcclusionValue);

			Layers_ShowXXXXLayer("DISPLACEMENT", "N.B", ref s.editUseDisplacement,
									ref s.displacementCompType, ref s.displacementQuality, ref s.propDisplacement, ref s.defaultDisplacementValue);
		}


		/// <summary>
		/// Same base layer as the legacy layout, plus a specular/metallic layer, for five boxes.
		/// The fourth box edits the displacement fields under the title "HEIGHT MAP".
		/// </summary>
		private void ShowLayers_Unity5(LayoutSettings s)
		{
			bool useDiffuse = true;
			Layers_ShowRGBALayer("ALBEDO", "D.RGBA", ref useDiffuse,
									ref s.rgbCompType, ref s.rgbQuality, ref s.propDiffuse, ref s.defaultDiffuseValue,
									ref s.editUseAlpha, ref s.alphaCompType, ref s.alphaQuality);

			Layers_ShowXXXXLayer("SPECULAR/METALLIC", "S.RGBA", ref s.editUseSpecular,
									ref s.specularCompType, ref s.specularQuality, ref s.propSpecular, ref s.defaultSpecularValue);

			Layers_ShowXXXXLayer("NORMAL MAP", "N.AG", ref s.editUseNormal,
									ref s.normalCompType, ref s.normalQuality, ref s.propNormal, ref s.defaultNormalValue);

			Layers_ShowXXXXLayer("HEIGHT MAP", "N.B", ref s.editUseDisplacement,
									ref s.displacementCompType, ref s.displacementQuality, ref s.propDisplacement, ref s.defaultDisplacementValue);

			Layers_ShowXXXXLayer("OCCLUSION", "N.R", ref s.editUseOcclusion,
									ref s.occlusionCompType, ref s.occlusionQuality, ref s.propOcclusion, ref s.defaultOcclusionValue);
		}

		/// <summary>
		/// Four boxes, with no occlusion layer. Its "MATERIAL MAP" box edits the specular fields of
		/// LayoutSettings.
		/// </summary>
		private void ShowLayers_Alloy(LayoutSettings s)
		{
			bool useDiffuse = true;
			Layers_ShowRGBALayer("BASE COLOR", "D.RGBA", ref useDiffuse,
									ref s.rgbCompType, ref s.rgbQuality, ref s.propDiffuse, ref s.defaultDiffuseValue,
									ref s.editUseAlpha, ref s.alphaCompType, ref s.alphaQuality);

			Layers_ShowXXXXLayer("NORMAL MAP", "N.GA", ref s.editUseNormal,
									ref s.normalCompType, ref s.normalQuality, ref s.propNormal, ref s.defaultNormalValue);

			Layers_ShowXXXXLayer("MATERIAL MAP", "S.RGBA", ref s.editUseSpecular,
									ref s.specularCompType, ref s.specularQuality, ref s.propSpecular, ref s.defaultSpecularValue);

			Layers_ShowXXXXLayer("HEIGHT MAP", "N.B", ref s.editUseDisplacement,
									ref s.displacementCompType, ref s.displacementQuality, ref s.propDisplacement, ref s.defaultDisplacementValue);
		}

		/// <summary>
		/// Shows the same five layer boxes as ShowLayers_Unity5, bound to the same settings fields.
		/// </summary>
		private void ShowLayers_UBER(LayoutSettings s)
		{
			ShowLayers_Unity5(s);
		}

		/// <summary>
		/// Three boxes: base, normal and specular. There is no height or occlusion layer.
		/// </summary>
		private void ShowLayers_Lux_Skyshop(LayoutSettings s)
		{
			bool useDiffuse = true;
			Layers_ShowRGBALayer("BASE COLOR", "D.RGBA", ref useDiffuse,
									ref s.rgbCompType, ref s.rgbQuality, ref s.propDiffuse, ref s.defaultDiffuseValue,
									ref s.editUseAlpha, ref s.alphaCompType, ref s.alphaQuality);

			Layers_ShowXXXXLayer("NORMAL MAP", "N.GA", ref s.editUseNormal,
									ref s.normalCompType, ref s.normalQuality, ref s.propNormal, ref s.defaultNormalValue);
			
			Layers_ShowXXXXLayer("SPECULAR MAP", "S.RGBA", ref s.editUseSpecular,
									ref s.specularCompType, ref s.specularQuality, ref s.propSpecular, ref s.defaultSpecularValue);
		}

		/// <summary>
		/// Uses reflection on non-public editor types to read the rectangle of the view currently
		/// being drawn. If a type, property, field or the current view cannot be found, it falls
		/// back to the Screen size.
		/// </summary>
		static Rect GetCurrentViewSize()
		{
			Type gui = System.Type.GetType("UnityEditor.GUIView, UnityEditor");
			Type view = System.Type.GetType("UnityEditor.View, UnityEditor");

			if (gui != null && view != null)
			{
				PropertyInfo currentProperty = gui.GetProperty("current", BindingFlags.Static | BindingFlags.Public);
				FieldInfo positionField = view.GetField("m_Position", BindingFlags.NonPublic | BindingFlags.Instance);
				var guiview = currentProperty != null ? currentProperty.GetValue(null, null) : null;
				if (positionField != null && guiview != null)
				{
					return (Rect)positionField.GetValue(guiview);
				}
			}

			return new Rect(0, 0, Screen.width, Screen.height);
		}

		public override void OnInspectorGUI()
		{
			VirtualTextureBase asset = target as VirtualTextureBase;
			InternalEditor.CheckInstance();

			// The size options grow with the hardware level, based on enum order. Levels below
			// Standard offer three sizes (32K to 128K), Standard adds 256K, High adds 512K, and
			// UltraHigh adds 1M and 2M for seven in total.
			List<VirtualSize> virtualSizeValues = new List<VirtualSize>();
			virtualSizeValues.Add(VirtualSize._32K_x_32K);
			virtualSizeValues.Add(VirtualSize._64K_x_64K);
			virtualSizeValues.Add(VirtualSize._128K_x_128K);
			if (asset.m_editHardwareLevel >= HardwareLevel.Standard) { virtualSizeValues.Add(VirtualSize._256K_x_256K); }
			if (asset.m_editHardwareLevel >= HardwareLevel.High) { virtualSizeValues.Add(VirtualSize._512K_x_512K); }
			if (asset.m_editHardwareLevel >= HardwareLevel.UltraHigh) { virtualSizeValues.Add(VirtualSize._1M_x_1M); virtualSizeValues.Add(VirtualSize._2M_x_2M); }

			int[] virtualSizeValuesInt = new int[virtualSizeValues.Count];
			string[] displayVirtualSizeOptions = new string[virtualSizeValues.Count];
			for (int i = 0; i < virtualSizeValues.Count; i++)
			{
				virtualSizeValuesInt[i] = ((int)virtualSizeValues[i]);
				// Turns enum names into menu text. For example, "_32K_x_32K" becomes " 32K x 32K"
				// and then, after TrimStart, "32K x 32K".
				displayVirtualSizeOptions[i] = virtualSizeValues[i].ToString().Replace('_', ' ').TrimStart(' ');
			}

			var windowSize = GetCurrentViewSize();
			// The drawing area starts 45 pixels below the top of the view and is 81 pixels shorter
			// than the view. The scroll view inside it handles content taller than that.
			GUILayout.BeginArea(new Rect(0, 45, windowSize.width, windowSize.height - 81));
			m_scrollPosition = GUILayout.BeginScrollView(m_scrollPosition);

			GUILayout.BeginHorizontal();
			GUILayout.BeginVertical();
			{
				bool currentFoldout;
				GUILayout.BeginHorizontal();
				{
					GUILayout.Space(15);
					currentFoldout = EditorGUILayout.Foldout(CustomUIState.GetFoldout("Asset.Properties", true), " Properties", CustomUIStyles.TitleBarStyle);
					GUILayout.Space(5);
				}
				GUILayout.EndHorizontal();

				if (CustomUIState.SetFoldout("Asset.Properties", currentFoldout))
				{
					GUILayout.Space(5);
					GUILayout.BeginHorizontal();
					{
						GUILayout.Space(13);
						GUILayout.BeginVertical();
						{
							asset.m_editHardwareLevel = (HardwareLevel)EditorGUILayout.EnumPopup("Hardware Level", asset.m_editHardwareLevel);
							asset.m_editVirtualSize = (VirtualSize)EditorGUILayout.IntPopup("Virtual Size", (int)asset.m_editVirtualSize, displayVirtualSizeOptions, virtualSizeValuesInt);

							var tileDisplay = "";
							// The size is clamped after the popup, so lowering the hardware level
							// with a large size selected resets it with a warning. For example,
							// choosing Mobile while 512K is set stores 128K. UltraHigh only sets
							// the tile text.
							if (asset.m_editHardwareLevel == HardwareLevel.Mobile)
							{
								if (asset.m_editVirtualSize > VirtualSize._128K_x_128K)
								{
									Debug.LogWarning("[ValreVio] Hardware Level Mobile requires a maximum Virtual Texture Size of 128K x 128K. Reverting to default value.");
									asset.m_editVirtualSize = VirtualSize._128K_x_128K;
								}
								tileDisplay = "64 x 64";
							}
							else if (asset.m_editHardwareLevel == HardwareLevel.Standard)
							{
								if (asset.m_editVirtualSize > VirtualSize._256K_x_256K)
								{
									Debug.LogWarning("[ValreVio] Hardware Level Standard requires a maximum Virtual Texture Size of 256K x 256K. Reverting to default value.");
									asset.m_editVirtualSize = VirtualSize._256K_x_256K;
								}
								tileDisplay = "128 x 128";
							}
							else if (asset.m_editHardwareLevel == HardwareLevel.High)
							{
								if (asset.m_editVirtualSize > VirtualSize._512K_x_512K)
								{
									Debug.LogWarning("[ValreVio] Hardware Level High requires a maximum Virtual Texture Size of 512K x 512K. Reverting to default value.");
									asset.m_editVirtualSize = VirtualSize._512K_x_512K;
								}
								tileDisplay = "256 x 256";
							}
							else if (asset.m_editHardwareLevel == HardwareLevel.UltraHigh)
							{
								tileDisplay = "512 x 512";
							}
							// Display-only: the popup has a single entry with value 0, and its
							// return value is ignored.
							EditorGUILayout.IntPopup("Tile Size", 0, new string[] { tileDisplay }, new int[] { 0 });

							asset.m_editMipFilter = (MipFilter)EditorGUILayout.EnumPopup("Mip Filter", asset.m_editMipFilter);

							var uvSetValues = new int[] { 0, 1, };
							var uvSetOptions = new string[] { "0", "1", };
							// Only UV sets 0 and 1 can be chosen.
							asset.m_editUVCoordSet = EditorGUILayout.IntPopup("UV Coord Set", asset.m_editUVCoordSet, uvSetOptions, uvSetValues);
							EditorGUILayout.Separator();

							// Update is greyed out when any edit field differs from the applied
							// value, or when the asset is neither dirty nor has a matching page
							// file signature, or when it fails the consistency check. Rebuild is
							// always enabled.
							bool updateDisabled =
								asset.HardwareLevel != asset.m_editHardwareLevel ||
								asset.VirtualSize != asset.m_editVirtualSize ||
								asset.MipFilter != asset.m_editMipFilter ||
								asset.UVCoordSet != asset.m_editUVCoordSet ||
								asset.LayoutPreset != asset.m_editLayoutPreset ||
								asset.UseAlpha != asset.m_layoutSettings.editUseAlpha ||
								asset.UseNormal != asset.m_layoutSettings.editUseNormal ||
								asset.UseOcclusion != asset.m_layoutSettings.editUseOcclusion ||
								asset.UseDisplacement != asset.m_layoutSettings.editUseDisplacement ||
								asset.UseSpecular != asset.m_layoutSettings.editUseSpecular ||
								!(asset.Dirty || asset.CheckPageFileSignature()) || !asset.CheckConsistency();

							// Disabling the GUI here affects only the Update button, because
							// GUI.enabled is switched back on before Rebuild is drawn.
							if (updateDisabled)
							{
								GUI.enabled = false;
							}

							GUILayout.BeginHorizontal();
							{
								GUILayout.FlexibleSpace();
								if (GUILayout.Button("Update", GUILayout.Width(100), GUILayout.Height(20)))
								{
									InternalEditor.Instance.BuildCheck(asset);
								}

								if (updateDisabled)
								{
									GUI.enabled = true;
								}

								// If the consistency check fails, the asset is first reset through
								// UpdateResetAsset. Every edit field is then copied into the
								// applied properties before UpdateProperties, RequestRebuild and
								// BuildCheck run, so the rebuild uses the new settings.
								if (GUILayout.Button("Rebuild", GUILayout.Width(60), GUILayout.Height(20)))
								{
									if (!asset.CheckConsistency())
									{
										InternalEditor.UpdateResetAsset(asset);
									}

									asset.HardwareLevel = asset.m_editHardwareLevel;
									asset.VirtualSize = asset.m_editVirtualSize;
									asset.MipFilter = asset.m_editMipFilter;
									asset.UVCoordSet = asset.m_editUVCoordSet;

									asset.LayoutPreset = asset.m_editLayoutPreset;
									asset.LayoutSettings = asset.m_editLayoutSettings;

									asset.UseAlpha = asset.m_layoutSettings.editUseAlpha;
									asset.UseNormal = asset.m_layoutSettings.editUseNormal;
									asset.UseOcclusion = asset.m_layoutSettings.editUseOcclusion;
									asset.UseDisplacement = asset.m_layoutSettings.editUseDisplacement;
									asset.UseSpecular = asset.m_layoutSettings.editUseSpecular;

									asset.UpdateProperties();

									asset.RequestRebuild();

									InternalEditor.Instance.BuildCheck(asset);
								}
								GUILayout.FlexibleSpace();
							}
							GUILayout.EndHorizontal();

							GUILayout.BeginHorizontal();
							{
								GUILayout.FlexibleSpace();
								// Calls InternalEditor.UpdateMaterials on the asset directly, with
								// no check on the edit state.
								if (GUILayout.Button("Force Update Materials", GUILayout.Width(164), GUILayout.Height(20)))
								{
									InternalEditor.Instance.UpdateMaterials(asset);
								}
								GUILayout.FlexibleSpace();
							}
							GUILayout.EndHorizontal();
						}
						GUILayout.EndVertical();
						GUILayout.Space(10);
					}
					GUILayout.EndHorizontal();
				}

				EditorGUILayout.Separator();

				GUILayout.BeginHorizontal();
				{
					GUILayout.Space(15);
					currentFoldout = EditorGUILayout.Foldout(CustomUIState.GetFoldout("Asset.Layers", true), " Layers", CustomUIStyles.TitleBarStyle);
					GUILayout.Space(5);
				}
				GUILayout.EndHorizontal();

				if (CustomUIState.SetFoldout("Asset.Layers", currentFoldout))
				{
					GUILayout.Space(7);
					GUILayout.BeginHorizontal();
					{
						GUILayout.Space(15);
						GUILayout.BeginVertical();
						{
							// Deprecated presets are migrated on every draw, and each one logs a
							// warning. Unity5 and Unity5Specular become Unity5StdSpecular, and
							// both older Alloy presets become AlloyUnified.
							if (asset.m_editLayoutPreset == LayoutPreset.Unity5 ||
								asset.m_editLayoutPreset == LayoutPreset.Unity5Specular )
							{
								Debug.LogWarning("[ValreVio] Layout preset " + asset.m_editLayoutPreset +
									" has been deprecated. Auto-switched to the new Unity5 preset supporting for both Metallic and Specular materials.");
								asset.m_editLayoutPreset = LayoutPreset.Unity5StdSpecular;
							}
							else if( asset.m_editLayoutPreset == LayoutPreset.AlloyStd || asset.m_editLayoutPreset == LayoutPreset.AlloyStdSpecular )
							{
								Debug.LogWarning("[ValreVio] Layout preset " + asset.m_editLayoutPreset +
									" has been deprecated. Auto-switched to the new Alloy preset supporting for both Alloy 2 and 3.");
								asset.m_editLayoutPreset = LayoutPreset.AlloyUnified;
							}

							// Editors whose version string starts with "5." get six presets. Other
							// versions get four, without Unity5StdSpecular and UBER.
							var presetValues = Application.unityVersion.StartsWith( "5." ) ? 
								new LayoutPreset[]
								{
									LayoutPreset.Unity4,
									LayoutPreset.Unity5StdSpecular,
									LayoutPreset.AlloyUnified,
									LayoutPreset.UBER,
									LayoutPreset.Lux_Skyshop,
									LayoutPreset.Lux_Skyshop_Specular
								} :
								new LayoutPreset[]
								{
									LayoutPreset.Unity4,
									LayoutPreset.AlloyUnified,
									LayoutPreset.Lux_Skyshop,
									LayoutPreset.Lux_Skyshop_Specular
								};
							
							// The popup values are array indices, not enum values. selectedPreset
							// stays 0 when the current preset is not in the list, so the popup
							// returns Unity4. That differs from the stored preset, so the asset is
							// switched to Unity4 with fresh settings.
							int[] presetValuesInt = new int[presetValues.Length];
							string[] displayPresetOptions = new string[presetValues.Length];
							int selectedPreset = 0;
							for( int i = 0; i < presetValues.Length; i++ )
							{
								presetValuesInt[ i ] = i;
								displayPresetOptions[ i ] = presetValues[ i ].ToString();
								selectedPreset = asset.m_editLayoutPreset == presetValues[ i ] ? i : selectedPreset;
							}

							GUILayout.BeginHorizontal();
							LayoutPreset preset = presetValues[ EditorGUILayout.IntPopup( "Layout Preset", selectedPreset, displayPresetOptions, presetValuesInt ) ];
							if (preset != asset.m_editLayoutPreset)
							{
								asset.m_editLayoutPreset = preset;
								// Changing the preset replaces the edited layout settings with the
								// defaults from new LayoutSettings(preset), so earlier per-layer
								// edits are lost.
								asset.m_editLayoutSettings = new LayoutSettings(preset);
								EditorUtility.SetDirty(asset);
							}
							GUILayout.EndHorizontal();
							GUILayout.Space(10);

							// Unity4 is checked on its own. The remaining presets go through one
							// else-if chain using the LayoutPresetUtil tests, so at most one of
							// those branches draws.
							if (asset.m_editLayoutPreset == LayoutPreset.Unity4)
							{
								ShowLayers_UnityLegacy(asset.m_editLayoutSettings);
							}
							if (LayoutPresetUtil.IsUnity5(asset.m_editLayoutPreset))
							{
								ShowLayers_Unity5(asset.m_editLayoutSettings);
							}
							else if ( LayoutPresetUtil.IsAlloy(asset.m_editLayoutPreset) )
							{
								ShowLayers_Alloy(asset.m_editLayoutSettings);
							}
							else if ( LayoutPresetUtil.IsUBER( asset.m_editLayoutPreset ) )
							{
								ShowLayers_UBER(asset.m_editLayoutSettings);
							}
							else if (asset.m_editLayoutPreset == LayoutPreset.Lux_Skyshop_Specular || asset.m_editLayoutPreset == LayoutPreset.Lux_Skyshop)
							{
								ShowLayers_Lux_Skyshop(asset.m_editLayoutSettings);
							}

							GUILayout.EndVertical();
							GUILayout.Space(10);
						}
						GUILayout.EndHorizontal();
					}
				}

				EditorGUILayout.Separator();

				// The top of the last drawn rect before the Materials header is recorded. Together
				// with the bottom of the folder list, it bounds the drag-and-drop area.
				float materialsTop;
				GUILayout.BeginHorizontal();
				{
					GUILayout.Space(15);
					var lastRect = GUILayoutUtility.GetLastRect();
					materialsTop = lastRect.y;
					currentFoldout = EditorGUILayout.Foldout(CustomUIState.GetFoldout("Asset.Materials", true), " Materials", CustomUIStyles.TitleBarStyle);
					GUILayout.Space(5);
				}
				GUILayout.EndHorizontal();

				if (CustomUIState.SetFoldout("Asset.Materials", currentFoldout))
				{
					GUILayout.Space(7);
					GUILayout.BeginHorizontal();
					{
						GUILayout.Space(15);
						GUILayout.BeginVertical();
						{
							GUILayout.BeginVertical(EditorStyles.textField);
							{
								bool foldersFoldout;
								GUILayout.BeginHorizontal();
								{
									var texFolder = EditorGUIUtility.FindTexture("Folder Icon");
									foldersFoldout = CustomUIState.GetFoldout("Asset.Materials.Folders", true);
									if (GUILayout.Button(texFolder, EditorStyles.label, GUILayout.Width(18), GUILayout.Height(18)))
									{
										foldersFoldout = !foldersFoldout;
									}
									if (GUILayout.Button("Search Folders", EditorStyles.label, GUILayout.Width(150)))
									{
										foldersFoldout = !foldersFoldout;
									}

									GUILayout.FlexibleSpace();
									if (foldersFoldout && asset.m_materialFolders.Count > 0)
									{
										GUILayout.Label("Brw Sub", CustomUIStyles.SmallTopLabelStyle);
									}
								}
								GUILayout.EndHorizontal();

								GUILayout.Space(2);

								if (CustomUIState.SetFoldout("Asset.Materials.Folders", foldersFoldout))
								{
									// Button clicks are recorded here and acted on after the loop,
									// so the folder list is not changed while it is being drawn.
									int folderToRemove = -1;
									int folderToAdd = -1;

									for (int i = 0; i < asset.m_materialFolders.Count; i++)
									{
										GUILayout.BeginHorizontal();
										{
											GUILayout.Space(2);
											if (GUILayout.Button("", CustomUIStyles.MinusStyle, GUILayout.MinWidth(18), GUILayout.MaxWidth(18), GUILayout.Height(20)))
											{
												folderToRemove = i;
											}
											GUILayout.TextField(asset.m_materialFolders[i], GUILayout.MinWidth(110));
											if (GUILayout.Button("..", CustomUIStyles.BrowseStyle, GUILayout.Width(18), GUILayout.ExpandWidth(false), GUILayout.Height(16)))
											{
												folderToAdd = i;
											}
											// The Sub toggle is drawn disabled and checked, and
											// its return value is not used.
											GUI.enabled = false;
											GUILayout.Toggle(true, "", CustomUIStyles.SubStyle, GUILayout.MinWidth(15), GUILayout.MaxWidth(15), GUILayout.Height(15));
											GUI.enabled = true;
										}
										GUILayout.EndHorizontal();
									}

									if (folderToRemove >= 0)
									{
										asset.m_materialFolders.RemoveAt(folderToRemove);
									}
									if (folderToAdd >= 0)
									{
										AddMaterialFolder(asset, folderToAdd);
									}

									GUILayout.BeginHorizontal();
									{
										GUILayout.Space(2);
										// Either the plus button or the "Add New Folder" button
										// appends a new folder picked from the panel.
										if (GUILayout.Button("", CustomUIStyles.PlusStyle, GUILayout.MinWidth(18), GUILayout.MaxWidth(18), GUILayout.Height(10)) ||
											GUILayout.Button("Add New Folder", GUILayout.MinWidth(100), GUILayout.Height(20)))
										{
											AddMaterialFolder(asset, -1);
										}
										// Empty labels take the place of the browse button and Sub
										// toggle, so this row lines up with the folder rows above
										// it.
										GUILayout.Label("", GUILayout.Width(18), GUILayout.ExpandWidth(false), GUILayout.Height(16));
										GUILayout.Label("", GUILayout.MinWidth(15), GUILayout.MaxWidth(15), GUILayout.Height(15));
									}
									GUILayout.EndHorizontal();
									GUILayout.Space(10);

									Rect r = GUILayoutUtility.GetLastRect();
									var bottom = r.y + r.height;
									// The drop rectangle runs from materialsTop to the bottom of
									// the folder list and spans the full screen width.
									var dragRect = new Rect(0, materialsTop, Screen.width, bottom - materialsTop);
									bool mouseOverWindow = dragRect.Contains(Event.current.mousePosition);

									// Copy feedback is set on every event while the folder list is
									// open. It changes to Rejected only when the pointer is
									// outside the drop rectangle and a drag is carrying objects.
									DragAndDrop.visualMode = DragAndDropVisualMode.Copy;
									if (Event.current.type == EventType.DragPerform)
									{
										DragAndDrop.AcceptDrag();

										for (int i = 0; i < DragAndDrop.objectReferences.Length; ++i)
										{
											// Each dropped object is resolved through its asset
											// path. Only objects that AssetFileInfo reports as
											// folders are validated and appended, and other
											// objects are skipped.
											var assetInfo = new AssetFileInfo(AssetDatabase.GetAssetPath(DragAndDrop.objectReferences[i]));
											if (assetInfo.Type == UnityAssetType.Folder)
											{
												var folder = assetInfo.FullName;
												if (ValidateMaterialFolder(asset, folder))
												{
													asset.m_materialFolders.Add(folder);
												}

											}
										}
									}
									else if (!mouseOverWindow && DragAndDrop.objectReferences != null && DragAndDrop.objectReferences.Length > 0)
									{
										DragAndDrop.visualMode = DragAndDropVisualMode.Rejected;
									}
								}
							}
							GUILayout.EndVertical();

							GUILayout.BeginVertical(EditorStyles.textField);
							{
								bool currentMaterialsFoldout;
								GUILayout.BeginHorizontal();
								{
									var texMat = EditorGUIUtility.FindTexture("Material Icon");
									// The number of materials reported by the asset's collection
									// appears in the header text, e.g. "Current (12)".
									var countMat = asset.Collection.GetCurrentMaterialCount();
									currentMaterialsFoldout = CustomUIState.GetFoldout("Asset.Materials.Current", false);
									if (GUILayout.Button(texMat, EditorStyles.label, GUILayout.Width(18), GUILayout.Height(18)))
									{
										currentMaterialsFoldout = !currentMaterialsFoldout;
									}
									if (GUILayout.Button("Current (" + countMat + ")", EditorStyles.label, GUILayout.Width(150)))
									{
										currentMaterialsFoldout = !currentMaterialsFoldout;
									}
								}
								GUILayout.EndHorizontal();

								GUILayout.Space(2);

								if (CustomUIState.SetFoldout("Asset.Materials.Current", currentMaterialsFoldout))
								{
								}
							}
							GUILayout.EndVertical();
						}
						GUILayout.EndVertical();
						GUILayout.Space(10);
					}
					GUILayout.EndHorizontal();
				}

				EditorGUILayout.Separator();

				GUILayout.BeginHorizontal();
				{
					GUILayout.Space(15);
					currentFoldout = EditorGUILayout.Foldout(CustomUIState.GetFoldout("Asset.Statistics", true), " Statistics", CustomUIStyles.TitleBarStyle);
					GUILayout.Space(5);
				}
				GUILayout.EndHorizontal();

				if (CustomUIState.SetFoldout("Asset.Statistics", currentFoldout))
				{
					GUILayout.Space(5);
					GUILayout.BeginHorizontal();
					{
						GUILayout.Space(15);
						GUILayout.BeginVertical();
						{
							// A stored value of 0 is treated as not yet computed and is recomputed
							// from the asset. Any NaN result is shown as 0.
							float areaUsePercentage = asset.AreaUsePercentage;
							float borderWastePercentage = asset.BorderWastePercentage;
							if (areaUsePercentage == 0)
							{
								areaUsePercentage = asset.ComputeAreaUsePercentage();
							}
							if (borderWastePercentage == 0)
							{
								borderWastePercentage = asset.ComputeBorderWastePercentage();
							}
							if (float.IsNaN(areaUsePercentage))
								areaUsePercentage = 0;
							if (float.IsNaN(borderWastePercentage))
								borderWastePercentage = 0;

							string txtAreaUsePercentage = string.Format("{0:0.00} %", areaUsePercentage);
							string txtBorderWastePercentage = string.Format("{0:0.00} %", borderWastePercentage);

							// HeaderLength is shifted right by 10 to convert bytes to KB, and the
							// total is shifted again to get MB. For example, 3,000 KB gives 2 MB
							// and shows "2.93 MB", while 2,000,000 KB gives 1953 MB and shows
							// "1.91 GB".
							long totalSizeKB = (asset.CompressedSizeKB + (asset.PageFile.HeaderLength >> 10));
							long totalSizeMB = totalSizeKB >> 10;
							string txtSize = "";
							if (totalSizeMB > 1024)
							{
								txtSize = string.Format("{0:0.00} GB", (totalSizeMB / 1024.0f));
							}
							else if (totalSizeKB > 1024)
							{
								txtSize = string.Format("{0:0.00} MB", (totalSizeKB / 1024.0f));
							}
							else
							{
								txtSize = string.Format("{0} KB", totalSizeKB);
							}

							// The ratio is uncompressed size over compressed size. For example,
							// 4000 KB over 1000 KB shows "4.0 to 1 [25.00 %]". A compressed size
							// of 0 keeps the ratio at 1.0 and shows "1.0 to 1 [100.00 %]".
							double currentCompression = 1.0;
							if (asset.CompressedSizeKB > Mathf.Epsilon)
							{
								currentCompression = (double)asset.UncompressedSizeKB / asset.CompressedSizeKB;
							}
							string compressionRatio = string.Format("{0:0.0} to 1 [{1:0.00} %]", currentCompression, 100.0 / currentCompression);
							// Counts channels: 3 base, plus 1 for alpha, 2 for normal, 1 for
							// occlusion, 1 for displacement and 4 for specular, for 12 at most.
							// The last three count only when the asset's Can* property allows
							// them. For example, alpha and normal alone give "6 of 12".
							int channelCount = 3 + (asset.m_layoutSettings.useAlpha ? 1 : 0) + (asset.m_layoutSettings.useNormal ? 2 : 0) +
													(asset.CanUseOcclusion && asset.m_layoutSettings.useOcclusion ? 1 : 0) +
													(asset.CanUseDisplacement && asset.m_layoutSettings.useDisplacement ? 1 : 0) +
													(asset.CanUseSpecular && asset.m_layoutSettings.useSpecular ? 4 : 0);

							EditorGUIUtility.labelWidth = 120;
							EditorGUILayout.LabelField("File Size", txtSize);
							EditorGUILayout.LabelField("Compression", compressionRatio);
							EditorGUILayout.LabelField("Channels", channelCount + " of " + 12);
							EditorGUILayout.LabelField("Area Used", txtAreaUsePercentage);
							EditorGUILayout.LabelField("Border Waste", txtBorderWastePercentage);
							EditorGUIUtility.labelWidth = CustomUIStyles.DefaultLabelWidth;

						}
						GUILayout.EndVertical();
					}
					GUILayout.EndHorizontal();
				}

				EditorGUILayout.Separator();
				GUILayout.Space(40);
			}
			GUILayout.EndVertical();
			GUILayout.EndHorizontal();
			GUILayout.EndScrollView();
			GUILayout.EndArea();

			// Any control changed during this pass marks the asset dirty, so the edit fields are
			// saved with it.
			if (GUI.changed)
			{
				EditorUtility.SetDirty(asset);
			}
		}
	}
}
