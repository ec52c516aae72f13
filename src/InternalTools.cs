/*
 * Hosts the editor's Tools panel, which has four collapsible sections: material conversion, layer
 * assignment, texture transcoding and cache cleanup. OnEnable and OnDisable restore and store the
 * chosen layer in EditorPrefs and forward the same calls to the Converter and Transcoder. OnGUI
 * draws each section only while its foldout is open, and the open state is remembered in
 * CustomUIState under "Tools." keys. The layer section builds a popup of named layers, and
 * AssignLayer applies the chosen layer to objects that the TextureCollector filters accept.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEditor;

namespace ValreVio
{
	[Serializable]
	public class InternalTools
	{
		private const float m_baseMargin = 10f;

		private Converter m_converter = new Converter();
		public Converter Converter { get { return m_converter; } }

		private Transcoder m_transcoder = new Transcoder();
		public Transcoder Transcoder { get { return m_transcoder; } }

		[SerializeField]
		private LayerMask m_layer;

		public void OnEnable ()
		{
			if (EditorPrefs.HasKey("ValreVio.Tools.LayerMask")) {
				// The stored int is cast back to LayerMask. It holds the layer number picked in
				// OnLayerGUI.
				m_layer = (LayerMask)EditorPrefs.GetInt("ValreVio.Tools.LayerMask");
			}

			m_converter.OnEnable();
			m_transcoder.OnEnable();
		}

		public void OnDisable ()
		{
			m_converter.OnDisable();
			m_transcoder.OnDisable();

			EditorPrefs.SetInt("ValreVio.Tools.LayerMask", (int)m_layer);
		}

		private bool DrawFoldout ( string name, string title, bool defaultState )
		{
			GUILayout.Space(5);
			GUILayout.BeginHorizontal();
			GUILayout.Space(5);
			// Reads the saved open state, or defaultState if none is saved, and then writes the
			// clicked state back so it persists across redraws.
			bool state = EditorGUILayout.Foldout(CustomUIState.GetFoldout("Tools." + name, defaultState), " " + title, CustomUIStyles.TitleBarStyle);
			GUILayout.Space(5);
			GUILayout.EndHorizontal();

			return CustomUIState.SetFoldout("Tools." + name, state);
		}

		private Vector2 m_scrollPosition = Vector2.zero;
		public void OnGUI ()
		{
			m_scrollPosition = GUILayout.BeginScrollView(m_scrollPosition);

			// Converter
			if (DrawFoldout("Converter", "Convert Materials Tool", true)) {
				BeginMargin();
				OnConverterGUI();
				EndMargin();
			}

			// Layer
			if (DrawFoldout("AssignLayer", "Assign Layer Tool", false)) {
				BeginMargin();
				OnLayerGUI();
				EndMargin();
			}

			// Transcoder
			if (DrawFoldout("Transcoder", "Transcode Textures Tool", false)) {
				BeginMargin();
				OnTranscoderGUI();
				EndMargin();
			}

			// Cache Cleanup
			if (DrawFoldout("Cleanup", "Cleanup Cache Tool", false)) {
				BeginMargin();
				OnCleanupGUI();
				EndMargin();
			}

			GUILayout.EndScrollView();
		}

		/// <summary>
		/// Each call must be matched by EndMargin, because the two open and close one horizontal
		/// and one vertical group.
		/// </summary>
		private void BeginMargin ()
		{
			GUILayout.BeginHorizontal();
			GUILayout.Space(12f);
			GUILayout.BeginVertical();
		}

		private void EndMargin ()
		{
			GUILayout.EndVertical();
			GUILayout.Space(15f);
			GUILayout.EndHorizontal();
		}

		/// <summary>
		/// Set an specific layer to all objects using this plugin.
		/// </summary>
		/// <param name="layer">Target layer.</param>
		public void AssignLayer ( int layer )
		{
			List<GameObject> objList = TextureCollector.CollectObjects();
			int count = 0;

			foreach (GameObject go in objList) {
				TextureCollector.FilterObjectType objectType = TextureCollector.FilterObject(go);
				// Mesh and skinned-mesh objects take the layer as soon as one of their shared
				// materials passes the filter. The break ensures each object is counted once.
				if (objectType == TextureCollector.FilterObjectType.Mesh || objectType == TextureCollector.FilterObjectType.SkinnedMesh) {
					foreach (Material mat in go.GetComponent<Renderer>().sharedMaterials) {
						if (TextureCollector.FilterMaterial(mat, true)) {
							go.layer = layer;
							count++;
							break;
						}
					}
				}
				else if (objectType == TextureCollector.FilterObjectType.Terrain) {
					// Terrains are tested only through their material template.
					if (TextureCollector.FilterMaterial(go.GetComponent<Terrain>().materialTemplate, true)) {
						go.layer = layer;
						count++;
					}
				}
			}

			Debug.Log("[ValreVio] Assigned " + LayerMask.LayerToName(layer) + " to " + count + " compatible objects.");
		}

		public void OnConverterGUI ()
		{
			m_converter.OnGUI();
		}

		public void OnLayerGUI ()
		{
			GUILayout.BeginHorizontal();
			GUILayout.Space(m_baseMargin);
			GUILayout.Label("Use this tool to set a specific layer - e.g. Virtualized - on all objects that have been assigned ValreVio materials.", EditorStyles.wordWrappedLabel);
			GUILayout.FlexibleSpace();
			GUILayout.Space(m_baseMargin);
			GUILayout.EndHorizontal();

			GUILayout.BeginHorizontal();
			GUILayout.Space(m_baseMargin);
			GUILayout.FlexibleSpace();

			// Two passes: count the named layers first to size the arrays, then fill them in layer
			// order with each name and its layer number.
			int namedLayerCount = 0;
			for (int i = 0; i < 32; i++) {
				// Unity has layers 0 to 31, and unnamed layers are left out of the popup.
				namedLayerCount += (string.IsNullOrEmpty(LayerMask.LayerToName(i)) ? 0 : 1);
			}

			string[] layerNames = new string[namedLayerCount];
			int[] layerNumbers = new int[namedLayerCount];
			int index = 0;
			for (int i = 0; i < 32; i++) {
				string name = LayerMask.LayerToName(i);
				if (!string.IsNullOrEmpty(name)) {
					// For example, if layers 0, 1, 2, 4 and 5 are named, layerNumbers becomes
					// {0,1,2,4,5} alongside their five names.
					layerNumbers[index] = i;
					layerNames[index++] = name;
				}
			}

			GUILayout.BeginVertical();
			GUILayout.Space(m_baseMargin);
			// The popup gives the layer number of the chosen name, whatever unnamed layers come
			// before it.
			m_layer = (LayerMask)EditorGUILayout.IntPopup((int)m_layer, layerNames, layerNumbers, GUILayout.Width(100));
			GUILayout.Space(m_baseMargin);
			GUILayout.EndVertical();

			GUILayout.FlexibleSpace();
			GUILayout.Space(m_baseMargin);
			GUILayout.EndHorizontal();

			GUILayout.BeginHorizontal();
			GUILayout.FlexibleSpace();
			GUILayout.BeginVertical();
			if (GUILayout.Button("Assign Layer", GUILayout.Width(130))) {
				// m_layer holds a layer number from the popup, not a bit mask, so it is passed
				// straight through as the layer.
				AssignLayer((int)m_layer);
			}
			GUILayout.EndVertical();
			GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();

			GUILayout.Space(m_baseMargin);
		}

		public void OnTranscoderGUI ()
		{
			m_transcoder.OnGUI();
		}
		
		public void OnCleanupGUI ()
		{
			GUILayout.BeginHorizontal();
			GUILayout.Space(m_baseMargin);
			GUILayout.Label("Sweep unused files from the cache folder.", EditorStyles.wordWrappedLabel);
			GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();

			GUILayout.Space(m_baseMargin);
			GUILayout.BeginHorizontal();
			GUILayout.FlexibleSpace();
			GUILayout.BeginVertical();
			if (GUILayout.Button("Cleanup", GUILayout.Width(130))) {
				// The sweep itself is done by InternalEditor.CleanupCache and runs only when the
				// button is pressed.
				InternalEditor.CleanupCache();
			}
			GUILayout.EndVertical();
			GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
			GUILayout.Space(m_baseMargin);
		}
	}
}
