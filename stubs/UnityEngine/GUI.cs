// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, Event...) (Unity is not on these machines); plain, only the members the project calls.
// Controls write a line "<Kind> <label>: <value>" to a text screen and return the value given, except the one the host clicked or set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnityEngine
{
	public enum TextAnchor { MiddleLeft = 3 }
	public enum FontStyle { Bold = 1 }
	public enum EventType { Repaint = 7, DragPerform = 10 }

	public class RectOffset
	{
		public RectOffset() { }
		public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

		public int left { get; set; }
		public int right { get; set; }
		public int top { get; set; }
		public int bottom { get; set; }
	}

	public class GUIStyle
	{
		public GUIStyle() { }

		public GUIStyle(GUIStyle other)
		{
			name = other.name;
			alignment = other.alignment;
			margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
			fontStyle = other.fontStyle;
		}

		public string name { get; set; } = "";
		public TextAnchor alignment { get; set; }
		public RectOffset margin { get; set; } = new RectOffset();
		public FontStyle fontStyle { get; set; }

		// A named style of the editor skin.
		public static implicit operator GUIStyle(string str) { return new GUIStyle { name = str }; }
	}

	public class GUIContent
	{
		public GUIContent(string text) { this.text = text; }

		public string text { get; }
	}

	public sealed class GUILayoutOption
	{
		internal GUILayoutOption() { }
	}

	public sealed class Event
	{
		internal static Event s_current = new Event();

		public static Event current { get { return s_current; } }

		public EventType type { get; set; } = EventType.Repaint;

		// While the host drops assets, the mouse is over the control laid out last.
		public Vector2 mousePosition
		{
			get
			{
				if (type != EventType.DragPerform)
					return new Vector2(-1, -1);
				Rect r = GUIRecorder.s_lastRect;
				return new Vector2(r.x + r.width / 2, r.y + r.height / 2);
			}
		}
	}

	// The text screen of a draw and the host's pending input. Used by UnityEditor's host.
	internal static class GUIRecorder
	{
		internal class Input
		{
			public string target;
			public int nth = 1;
			public int seen;
			public bool click;
			public object value;
		}

		internal static List<Input> s_inputs = new List<Input>();
		internal static StringBuilder s_screen = new StringBuilder();
		internal static Rect s_lastRect;
		static float s_y;
		static string s_previousText = "";

		internal static void AddInput(string target, bool click, object value)
		{
			Input input = new Input { target = target, click = click, value = value };
			int hash = target.LastIndexOf('#');
			int n;
			if (hash >= 0 && int.TryParse(target.Substring(hash + 1), out n))
			{
				input.target = target.Substring(0, hash);
				input.nth = n;
			}
			s_inputs.Add(input);
		}

		internal static void Begin()
		{
			s_screen.Clear();
			s_y = 0;
			s_lastRect = new Rect(0, 0, 300, 18);
			s_previousText = "";
			GUI.changed = false;
			GUI.enabled = true;
		}

		internal static string End()
		{
			s_inputs.Clear();
			Event.s_current = new Event();
			return s_screen.ToString();
		}

		internal static void Space(float pixels)
		{
			s_lastRect = new Rect(0, s_y, 300, pixels);
			s_y += pixels;
		}

		static void Layout()
		{
			s_lastRect = new Rect(0, s_y, 300, 18);
			s_y += 20;
		}

		// Lays out a control, finds the host's input aimed at it and writes its line. Returns the input or null.
		internal static Input Control(string text, GUIStyle style, bool interactive)
		{
			Layout();
			string label = Label(text);
			text = (text ?? "").Trim();
			s_previousText = text;
			if (!interactive)
				return null;
			foreach (Input input in s_inputs)
			{
				string target = input.target.Trim();
				if (input.seen >= input.nth)
					continue;
				if (target == text || (text.Length == 0 && target == label) || (style != null && style.name == input.target))
				{
					input.seen++;
					if (input.seen == input.nth)
						return GUI.enabled ? input : null;
				}
			}
			return null;
		}

		internal static void Write(string kind, string label, string value)
		{
			s_screen.Append(kind);
			if (label.Length > 0)
				s_screen.Append(' ').Append(label);
			if (value != null)
				s_screen.Append(": ").Append(value);
			s_screen.Append('\n');
		}

		// A clickable control (Button): true when the host clicked it.
		internal static bool Button(string text, GUIStyle style)
		{
			// A button without text (an icon button) shows its style's name.
			string label = (text ?? "").Trim().Length == 0 && style != null && style.name.Length > 0 ? style.name : Label(text);
			bool clicked = Control(text, style, true) != null;
			if (clicked)
				GUI.changed = true;
			Write("Button", label, null);
			return clicked;
		}

		internal static bool Toggle(string kind, bool value, string text, GUIStyle style)
		{
			string label = Label(text);
			Input input = Control(text, style, true);
			if (input != null)
			{
				value = input.click ? !value : Convert.ToBoolean(input.value, CultureInfo.InvariantCulture);
				GUI.changed = true;
			}
			Write(kind, label, value.ToString());
			return value;
		}

		// A field the host can set: set turns the host's value into the field's, show gives the line's value.
		internal static T Value<T>(string kind, T value, string text, Func<object, T> set, Func<T, string> show)
		{
			string label = Label(text);
			Input input = Control(text, null, true);
			if (input != null && !input.click)
			{
				value = set(input.value);
				GUI.changed = true;
			}
			Write(kind, label, show(value));
			return value;
		}

		internal static string TextField(string kind, string value, string text)
		{
			return Value(kind, value, text, v => Convert.ToString(v, CultureInfo.InvariantCulture), v => v);
		}

		internal static int IntField(string kind, int value, string text)
		{
			return Value(kind, value, text, v => Convert.ToInt32(v, CultureInfo.InvariantCulture), v => v.ToString(CultureInfo.InvariantCulture));
		}

		internal static Color ColorField(string text, Color value)
		{
			return Value("ColorField", value, text, v => (Color)v, v => v.ToString());
		}

		// A popup over display texts; returns the index chosen. The host gives a display text, or a value that index turns into an index.
		internal static int Popup(string kind, int selected, string text, string[] options, Func<object, int> index)
		{
			return Value(kind, selected, text,
				v => v is string s ? (Array.IndexOf(options, s) >= 0 ? Array.IndexOf(options, s) : selected) : index(v),
				i => i >= 0 && i < options.Length ? options[i] : "");
		}

		internal static void Text(string kind, string text, string value)
		{
			Control(text, null, false);
			Write(kind, (text ?? "").Trim(), value);
		}

		// The label a control's line shows: its own text, else the text drawn just before it.
		static string Label(string text)
		{
			text = (text ?? "").Trim();
			return text.Length > 0 ? text : s_previousText;
		}
	}

	public static class GUI
	{
		public static bool enabled { get; set; } = true;
		public static bool changed { get; set; }
	}

	public static class GUILayout
	{
		public static void BeginHorizontal(params GUILayoutOption[] options) { }
		public static void EndHorizontal() { }
		public static void BeginVertical(params GUILayoutOption[] options) { }
		public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
		public static void EndVertical() { }
		public static void Space(float pixels) { GUIRecorder.Space(pixels); }
		public static void FlexibleSpace() { }
		public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
		public static void EndScrollView() { }
		public static void BeginArea(Rect screenRect) { }
		public static void EndArea() { }

		public static void Label(string text, params GUILayoutOption[] options) { GUIRecorder.Text("Label", text, null); }
		public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUIRecorder.Text("Label", text, null); }

		public static bool Button(string text, params GUILayoutOption[] options) { return GUIRecorder.Button(text, null); }
		public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return GUIRecorder.Button(text, style); }
		public static bool Button(Texture image, GUIStyle style, params GUILayoutOption[] options) { return GUIRecorder.Button(image != null ? image.name : "", style); }
		public static bool Button(GUIContent content, params GUILayoutOption[] options) { return GUIRecorder.Button(content.text, null); }

		public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return GUIRecorder.Toggle("Toggle", value, text, null); }
		public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) { return GUIRecorder.Toggle("Toggle", value, text, style); }

		public static string TextField(string text, params GUILayoutOption[] options) { return GUIRecorder.TextField("TextField", text, ""); }

		public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
		public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
		public static GUILayoutOption MinWidth(float minWidth) { return new GUILayoutOption(); }
		public static GUILayoutOption MaxWidth(float maxWidth) { return new GUILayoutOption(); }
		public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(); }
	}

	public static class GUILayoutUtility
	{
		public static Rect GetLastRect() { return GUIRecorder.s_lastRect; }
	}
}
