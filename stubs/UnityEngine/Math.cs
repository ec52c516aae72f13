// Stand-in for Unity's UnityEngine value types (Color, Vector2, Vector4, Rect, Mathf, LayerMask) (Unity is not on these machines); plain, only the members the project calls.
using System;

namespace UnityEngine
{
	[Serializable]
	public struct Color
	{
		public float r, g, b, a;

		public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

		public static Color black { get { return new Color(0, 0, 0, 1); } }

		public override string ToString()
		{
			return string.Format(System.Globalization.CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
		}
	}

	[Serializable]
	public struct Vector2
	{
		public float x, y;

		public Vector2(float x, float y) { this.x = x; this.y = y; }

		public static Vector2 zero { get { return new Vector2(0, 0); } }
		public static Vector2 one { get { return new Vector2(1, 1); } }

		public static float SqrMagnitude(Vector2 v) { return v.x * v.x + v.y * v.y; }

		public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
	}

	[Serializable]
	public struct Vector4
	{
		public float x, y, z, w;

		public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

		/// <summary>
		/// Read-only here; Unity's Vector4 indexer also sets a component.
		/// </summary>
		public float this[int index]
		{
			get
			{
				switch (index)
				{
					case 0: return x;
					case 1: return y;
					case 2: return z;
					case 3: return w;
					default: throw new IndexOutOfRangeException("Invalid Vector4 index!");
				}
			}
		}

		public static float SqrMagnitude(Vector4 v) { return v.x * v.x + v.y * v.y + v.z * v.z + v.w * v.w; }

		public static Vector4 operator -(Vector4 a, Vector4 b) { return new Vector4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w); }
	}

	[Serializable]
	public struct Rect
	{
		public float x, y, width, height;

		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

		public bool Contains(Vector2 point)
		{
			return point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
		}
	}

	public struct Mathf
	{
		public static readonly float Epsilon = float.Epsilon;

		public static int Max(int a, int b) { return a > b ? a : b; }
		public static int RoundToInt(float f) { return (int)Math.Round(f); }
		public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
	}

	[Serializable]
	public struct LayerMask
	{
		[SerializeField]
		int m_mask;

		public static implicit operator int(LayerMask mask) { return mask.m_mask; }
		public static implicit operator LayerMask(int value) { LayerMask m; m.m_mask = value; return m; }

		/// <summary>
		/// Fixed to Unity's built-in layer names, with an empty string for every other layer; Unity
		/// reads the names from the project's layer settings.
		/// </summary>
		public static string LayerToName(int layer)
		{
			switch (layer)
			{
				case 0: return "Default";
				case 1: return "TransparentFX";
				case 2: return "Ignore Raycast";
				case 4: return "Water";
				case 5: return "UI";
				default: return "";
			}
		}
	}
}
