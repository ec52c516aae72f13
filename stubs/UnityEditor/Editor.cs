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

		public GUIContent titleContent { get; set; }

		// The one window of that type, made on first use; it takes the title and the focus.
		public static T GetWindow<T>(bool utility, string title) where T : EditorWindow
		{
			EditorWindow window = s_windows.Find(w => w.GetType() == typeof(T));
			bool created = window == null;
			if (created)
			{
				window = (EditorWindow)CreateSilently(typeof(T));
				s_windows.Add(window);
			}
			window.titleContent = new GUIContent(title);
			s_focused = window;
			if (created)
				SendMessage(window, "OnEnable");
			return (T)window;
		}
	}

	public class SceneView : EditorWindow
	{
		public static ArrayList sceneViews = new ArrayList();

		public Camera camera { get; } = new Camera();
	}
}
