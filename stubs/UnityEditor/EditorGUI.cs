// Stand-in for Unity's UnityEditor IMGUI helpers (EditorGUILayout, EditorGUIUtility, EditorStyles) (Unity is not on these machines); plain, only the members the project calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
	public static class EditorGUIUtility
	{
		static Dictionary<string, Texture2D> s_icons = new Dictionary<string, Texture2D>();

		public static float labelWidth { get; set; } = 150;

		/// <summary>
		/// Does nothing here, while Unity highlights the object in its Project or Hierarchy window.
		/// </summary>
		public static void PingObject(Object obj) { }

		public static Texture2D FindTexture(string name)
		{
			Texture2D icon;
			// Any name yields an icon: an unknown one is made as a blank 16x16 texture under that
			// name and cached, unlike Unity, which gives null for a name with no built-in icon.
			if (!s_icons.TryGetValue(name, out icon) || icon == null)
			{
				icon = new Texture2D(16, 16, TextureFormat.ARGB32, false, false);
				icon.name = name;
				s_icons[name] = icon;
			}
			return icon;
		}
	}

	public static class EditorStyles
	{
		public static GUIStyle label { get; } = "label";
		public static GUIStyle boldLabel { get; } = "BoldLabel";
		public static GUIStyle miniBoldLabel { get; } = "MiniBoldLabel";
		public static GUIStyle wordWrappedLabel { get; } = "WordWrappedLabel";
		public static GUIStyle wordWrappedMiniLabel { get; } = "WordWrappedMiniLabel";
		public static GUIStyle foldout { get; } = "Foldout";
		public static GUIStyle miniButton { get; } = "miniButton";
		public static GUIStyle toggle { get; } = "Toggle";
		public static GUIStyle textField { get; } = "TextField";
	}

	public static class EditorGUILayout
	{
		/// <summary>
		/// The options are ignored and no group opens, so Unity's side-by-side layout is not
		/// reproduced.
		/// </summary>
		public static Rect BeginHorizontal(params GUILayoutOption[] options) { return GUILayoutUtility.GetLastRect(); }
		public static void EndHorizontal() { }
		public static Rect BeginVertical(params GUILayoutOption[] options) { return GUILayoutUtility.GetLastRect(); }
		public static void EndVertical() { }
		public static void Separator() { GUIRecorder.Space(10); }

		public static bool Foldout(bool foldout, string content, GUIStyle style) { return GUIRecorder.Toggle("Foldout", foldout, content, style); }
		public static bool Toggle(bool value, params GUILayoutOption[] options) { return GUIRecorder.Toggle("Toggle", value, "", null); }

		public static string TextField(string text, params GUILayoutOption[] options) { return GUIRecorder.TextField("TextField", text, ""); }
		public static string TextField(string label, string text, params GUILayoutOption[] options) { return GUIRecorder.TextField("TextField", text, label); }
		public static int IntField(string label, int value, params GUILayoutOption[] options) { return GUIRecorder.IntField("IntField", value, label); }

		public static int IntSlider(int value, int leftValue, int rightValue, params GUILayoutOption[] options)
		{
			return Mathf.Clamp(GUIRecorder.IntField("IntSlider", value, ""), leftValue, rightValue);
		}

		public static void LabelField(string label, string label2, params GUILayoutOption[] options) { GUIRecorder.Text("Label", label, label2); }

		// The host sets an IntPopup by display text or by one of its values.
		public static int IntPopup(string label, int selectedValue, string[] displayedOptions, int[] optionValues, params GUILayoutOption[] options)
		{
			int index = Array.IndexOf(optionValues, selectedValue);
			int chosen = GUIRecorder.Popup("Popup", index, label, displayedOptions, v => Array.IndexOf(optionValues, Convert.ToInt32(v, CultureInfo.InvariantCulture)));
			return chosen >= 0 && chosen < optionValues.Length ? optionValues[chosen] : selectedValue;
		}

		public static int IntPopup(int selectedValue, string[] displayedOptions, int[] optionValues, params GUILayoutOption[] options)
		{
			return IntPopup("", selectedValue, displayedOptions, optionValues, options);
		}

		// The host sets an EnumPopup by member name or by value.
		public static Enum EnumPopup(string label, Enum selected, params GUILayoutOption[] options)
		{
			Type type = selected.GetType();
			string[] names = Enum.GetNames(type);
			Array values = Enum.GetValues(type);
			int index = Array.IndexOf(values, selected);
			int chosen = GUIRecorder.Popup("Popup", index, label, names, v => Array.IndexOf(values, Enum.ToObject(type, v)));
			return chosen >= 0 && chosen < values.Length ? (Enum)values.GetValue(chosen) : selected;
		}

		public static Color ColorField(string label, Color value, params GUILayoutOption[] options)
		{
			return GUIRecorder.ColorField(label, value);
		}
	}
}
