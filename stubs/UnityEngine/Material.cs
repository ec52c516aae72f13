// Stand-in for Unity's UnityEngine materials, shaders and textures (Unity is not on these machines); plain, only the members the project calls.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace UnityEngine
{
	public enum TextureFormat { ARGB32 = 5 }
	public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
	public enum FilterMode { Point = 0 }

	public sealed class Shader : Object
	{
		static Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

		internal HashSet<string> m_properties = new HashSet<string>();
		internal Dictionary<string, string> m_tags = new Dictionary<string, string>();

		Shader() { }

		/// <summary>
		/// Always true here; Unity reports whether the shader can run on the current graphics
		/// hardware.
		/// </summary>
		public bool isSupported { get { return true; } }

		// Shaders are found by name among the built-in one and the .shader files under Assets.
		public static Shader Find(string name)
		{
			Shader s;
			if (s_shaders.TryGetValue(name, out s))
				return s;
			if (Directory.Exists(Application.dataPath))
				foreach (string file in Directory.GetFiles(Application.dataPath, "*.shader", SearchOption.AllDirectories))
					LoadFile(file);
			s_shaders.TryGetValue(name, out s);
			return s;
		}

		// Reads the name, property names and tags of a .shader file; the same name gives the same Shader.
		internal static Shader LoadFile(string file)
		{
			string text = File.ReadAllText(file);
			Match m = Regex.Match(text, "Shader\\s+\"([^\"]*)\"");
			if (!m.Success)
				return null;
			Shader s;
			if (!s_shaders.TryGetValue(m.Groups[1].Value, out s))
			{
				s = new Shader();
				s.name = m.Groups[1].Value;
				s_shaders[s.name] = s;
			}
			s.m_properties.Clear();
			s.m_tags.Clear();
			int props = text.IndexOf("Properties");
			if (props >= 0)
			{
				int open = text.IndexOf('{', props), close = open, depth = 0;
				while (open >= 0 && close < text.Length && (depth += text[close] == '{' ? 1 : text[close] == '}' ? -1 : 0) > 0)
					close++;
				if (open >= 0 && close < text.Length)
					foreach (Match p in Regex.Matches(text.Substring(open + 1, close - open - 1), "^\\s*(?:\\[[^\\]]*\\]\\s*)*([A-Za-z_][A-Za-z0-9_]*)\\s*\\(", RegexOptions.Multiline))
						s.m_properties.Add(p.Groups[1].Value);
			}
			foreach (Match t in Regex.Matches(text, "Tags\\s*\\{([^}]*)\\}"))
				foreach (Match kv in Regex.Matches(t.Groups[1].Value, "\"([^\"]*)\"\\s*=\\s*\"([^\"]*)\""))
					s.m_tags[kv.Groups[1].Value] = kv.Groups[2].Value;
			return s;
		}

		internal static void ResetAll()
		{
			s_shaders.Clear();
			Shader standard = new Shader();
			standard.name = "Standard";
			foreach (string p in new string[] { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_MetallicGlossMap", "_BumpScale", "_BumpMap", "_Parallax", "_ParallaxMap", "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMap" })
				standard.m_properties.Add(p);
			s_shaders[standard.name] = standard;
		}

		static Shader() { ResetAll(); }
	}

	public class Material : Object
	{
		internal Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
		internal Dictionary<string, Vector4> m_vectors = new Dictionary<string, Vector4>();

		public Material(Shader shader) { this.shader = shader; }

		public Material(Material source)
		{
			shader = source.shader;
			m_textures = new Dictionary<string, Texture>(source.m_textures);
			m_vectors = new Dictionary<string, Vector4>(source.m_vectors);
		}

		// Set by every change, as Unity marks a changed material asset dirty; SaveAssets reads it.
		internal bool m_changed;

		private Shader m_shader;
		public Shader shader { get { return m_shader; } set { m_shader = value; m_changed = true; } }

		public Vector2 mainTextureScale
		{
			get { Vector4 v; return m_vectors.TryGetValue("_MainTex_ST", out v) ? new Vector2(v.x, v.y) : Vector2.one; }
			set { Vector4 v = GetVector("_MainTex_ST"); m_vectors["_MainTex_ST"] = new Vector4(value.x, value.y, v.z, v.w); m_changed = true; }
		}

		public bool HasProperty(string propertyName)
		{
			return shader != null && shader.m_properties.Contains(propertyName);
		}

		public Texture GetTexture(string propertyName)
		{
			Texture t;
			return m_textures.TryGetValue(propertyName, out t) ? t : null;
		}

		public void SetTexture(string propertyName, Texture texture) { m_textures[propertyName] = texture; m_changed = true; }

		public Vector4 GetVector(string propertyName)
		{
			Vector4 v;
			if (m_vectors.TryGetValue(propertyName, out v))
				return v;
			return propertyName == "_MainTex_ST" ? new Vector4(1, 1, 0, 0) : new Vector4(0, 0, 0, 0);
		}

		public void SetVector(string propertyName, Vector4 vector) { m_vectors[propertyName] = vector; m_changed = true; }

		/// <summary>
		/// searchFallbacks is ignored here, so only the material's own shader's tags are read.
		/// Unity, when it is true, also looks through the fallback shaders.
		/// </summary>
		public string GetTag(string tag, bool searchFallbacks, string defaultValue)
		{
			string v;
			return shader != null && shader.m_tags.TryGetValue(tag, out v) ? v : defaultValue;
		}
	}

	// Nothing reads a texture's pixels or sampling state back, so none are kept.
	public class Texture : Object
	{
		public FilterMode filterMode { get; set; }
		public TextureWrapMode wrapMode { get; set; }
	}

	public sealed class Texture2D : Texture
	{
		internal Texture2D() { }
		/// <summary>
		/// The size, format and mipmap arguments are dropped, and SetPixel and Apply below do
		/// nothing, so the texture holds no pixels; Unity allocates and fills them.
		/// </summary>
		public Texture2D(int width, int height, TextureFormat format, bool mipmap, bool linear) { }

		public void SetPixel(int x, int y, Color color) { }
		public void Apply(bool updateMipmaps) { }
	}

	public class TextAsset : Object
	{
		internal TextAsset() { }
	}
}
