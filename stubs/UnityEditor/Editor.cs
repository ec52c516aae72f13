// Stand-in for Unity's UnityEditor Editor, EditorWindow and SceneView (Unity is not on these machines); plain, only the members the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
	public class Editor : ScriptableObject
	{
		public Object target { get; set; }

		public virtual void OnInspectorGUI() { }

		// Finds the [CustomEditor] class for the object's type (child classes too when the attribute asks for it).
		public static Editor CreateEditor(Object targetObject)
		{
			Type editorType = typeof(Editor);
			Type objectType = targetObject.GetType();
			int best = int.MaxValue;
			foreach (Type t in EditorReflection.Types())
			{
				if (!t.IsSubclassOf(typeof(Editor)) || t.IsAbstract)
					continue;
				foreach (CustomEditor ce in t.GetCustomAttributes(typeof(CustomEditor), false))
				{
					int distance = 0;
					Type walk = objectType;
					while (walk != null && walk != ce.m_inspectedType)
					{
						walk = walk.BaseType;
						distance++;
					}
					if (walk == null || (distance > 0 && !ce.m_editorForChildClasses) || distance >= best)
						continue;
					best = distance;
					editorType = t;
				}
			}
			Editor editor = (Editor)CreateSilently(editorType);
			editor.target = targetObject;
			SendMessage(editor, "OnEnable");
			return editor;
		}
	}

	public class EditorWindow : ScriptableObject
	{
		internal static List<EditorWindow> s_windows = new List<EditorWindow>();
		internal static EditorWindow s_focused;

		public static EditorWindow focusedWindow { get { return s_focused; } }

		public GUIContent titleContent { get; set; } = new GUIContent("");
		public string title { get { return titleContent.text; } set { titleContent = new GUIContent(value); } }

		public static T GetWindow<T>(bool utility, string title) where T : EditorWindow { return GetWindow<T>(utility, title, true); }
		public static T GetWindow<T>(bool utility, string title, bool focus) where T : EditorWindow
		{
			return (T)GetWindow(typeof(T), utility, title, focus);
		}

		public static EditorWindow GetWindow(Type t, bool utility, string title, bool focus)
		{
			EditorWindow window = s_windows.Find(w => w.GetType() == t);
			if (window == null)
			{
				window = (EditorWindow)CreateSilently(t);
				window.titleContent = new GUIContent(title ?? t.Name);
				s_windows.Add(window);
				s_focused = window;
				SendMessage(window, "Awake");
				SendMessage(window, "OnEnable");
			}
			else if (title != null)
				window.titleContent = new GUIContent(title);
			if (focus)
				window.Focus();
			return window;
		}

		public void Show() { }
		public void Focus() { s_focused = this; }

		public void Close()
		{
			s_windows.Remove(this);
			if (s_focused == this)
				s_focused = null;
			DestroyImmediate(this);
		}
	}

	public class SceneView : EditorWindow
	{
		public static ArrayList sceneViews = new ArrayList();

		Camera m_camera;

		public Camera camera { get { return m_camera ?? (m_camera = new Camera()); } }

		void OnEnable() { sceneViews.Add(this); }
		void OnDisable() { sceneViews.Remove(this); }
	}
}
