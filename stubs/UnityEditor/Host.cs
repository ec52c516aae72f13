// Stand-in for Unity's editor application itself, the host around the editor scripts (Unity is not on these machines); plain, only what the example and the tests call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace UnityEditor
{
	public static class Host
	{
		static HashSet<Type> s_initialized = new HashSet<Type>();
		static string[] s_drop;

		public static string SceneName { get { return SceneManager.s_sceneName; } set { SceneManager.s_sceneName = value; } }

		// Makes folder the current project (creating Assets/ if missing) and forgets the state of any project opened before,
		// including the editor callbacks of its scripts (a new editor session).
		public static void OpenProject(string folder)
		{
			Directory.CreateDirectory(Path.Combine(folder, "Assets"));
			Directory.SetCurrentDirectory(folder);
			Object.ResetAll();
			Shader.ResetAll();
			PlayerPrefs.s_values.Clear();
			EditorPrefs.s_values.Clear();
			Selection.objects = new Object[0];
			EditorWindow.s_windows.Clear();
			EditorWindow.s_focused = null;
			EditorUtility.s_cancelRequested = false;
			EditorUtility.s_dialogAnswers.Clear();
			EditorUtility.s_folders.Clear();
			EditorGUIUtility.labelWidth = 150;
			DragAndDrop.objectReferences = new Object[0];
			DragAndDrop.visualMode = DragAndDropVisualMode.None;
			GUIRecorder.s_inputs.Clear();
			s_drop = null;
			SceneName = "Untitled";
			Application.s_isPlaying = false;
			EditorApplication.s_isPlayingOrWillChangePlaymode = false;
			EditorApplication.update = null;
			EditorApplication.playmodeStateChanged = null;
			AssetDatabase.ResetAll();
		}

		// Remembers the assemblies for every reflection lookup and runs the [InitializeOnLoad] static constructors (again, if they ran before).
		public static void LoadEditor(params Assembly[] assemblies)
		{
			EditorReflection.s_assemblies = assemblies.ToList();
			RunInitializeOnLoad();
		}

		static void RunInitializeOnLoad()
		{
			foreach (Type t in EditorReflection.Types().Where(t => t.IsDefined(typeof(InitializeOnLoadAttribute), false)).ToList())
			{
				try
				{
					// A static constructor that already ran is called again through its code pointer (Invoke would skip it).
					if (s_initialized.Add(t))
						RuntimeHelpers.RunClassConstructor(t.TypeHandle);
					else if (t.TypeInitializer != null)
						unsafe { ((delegate*<void>)t.TypeInitializer.MethodHandle.GetFunctionPointer())(); }
				}
				catch (TypeInitializationException e)
				{
					Debug.LogException(e.InnerException);
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
			}
		}

		public static void Tick(int frames = 1)
		{
			for (int i = 0; i < frames; i++)
			{
				Time.s_frameCount++;
				Time.s_realtime += 0.1f;
				Fire(EditorApplication.update);
			}
		}

		static void Fire(EditorApplication.CallbackFunction callbacks)
		{
			if (callbacks == null)
				return;
			foreach (EditorApplication.CallbackFunction callback in callbacks.GetInvocationList())
			{
				try { callback(); }
				catch (Exception e) { Debug.LogException(e); }
			}
		}

		public static void EnterPlayMode()
		{
			EditorApplication.s_isPlayingOrWillChangePlaymode = true;
			Fire(EditorApplication.playmodeStateChanged);
			Application.s_isPlaying = true;
			Fire(EditorApplication.playmodeStateChanged);
		}

		// Leaving play mode reloads the scripts: the old handlers go and the [InitializeOnLoad] static constructors run again.
		public static void ExitPlayMode()
		{
			EditorApplication.s_isPlayingOrWillChangePlaymode = false;
			Fire(EditorApplication.playmodeStateChanged);
			Application.s_isPlaying = false;
			EditorApplication.update = null;
			EditorApplication.playmodeStateChanged = null;
			RunInitializeOnLoad();
			Fire(EditorApplication.playmodeStateChanged);
		}

		// Input for the next Draw: a click, a value, or assets dropped (the mouse inside the view).
		public static void Click(string target) { GUIRecorder.AddInput(target, true, null); }
		public static void Set(string target, object value) { GUIRecorder.AddInput(target, false, value); }
		public static void Drop(params string[] assetPaths) { s_drop = assetPaths; }

		public static void AnswerDialog(bool answer) { EditorUtility.s_dialogAnswers.Enqueue(answer); }
		public static void QueueFolder(string absolutePath) { EditorUtility.s_folders.Enqueue(absolutePath); }
		public static void CancelNextProgressBar() { EditorUtility.s_cancelRequested = true; }

		// Draws an Editor (OnInspectorGUI) or a window (OnGUI) with the pending input and returns the text screen of the draw.
		public static string Draw(object view)
		{
			GUIRecorder.Begin();
			if (s_drop != null)
			{
				Event.current.type = EventType.DragPerform;
				DragAndDrop.objectReferences = s_drop.Select(AssetDatabase.LoadMainAssetAtPath).Where(o => o != null).ToArray();
			}
			try
			{
				if (view is Editor editor)
					editor.OnInspectorGUI();
				else
					Object.SendMessage(view, "OnGUI");
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
			s_drop = null;
			DragAndDrop.objectReferences = new Object[0];
			return GUIRecorder.End();
		}

		// File changes made behind the editor's back; the next Refresh reports them.
		public static void MoveFile(string fromAssetPath, string toAssetPath) { AssetDatabase.MoveFile(fromAssetPath, toAssetPath); }

		public static void DeleteFile(string assetPath)
		{
			if (Directory.Exists(assetPath))
				Directory.Delete(assetPath, true);
			else
				File.Delete(assetPath);
			File.Delete(assetPath + ".meta");
		}

		public static void WriteFile(string assetPath, byte[] bytes)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(assetPath)));
			File.WriteAllBytes(assetPath, bytes);
		}
	}
}
