using System;
using System.Globalization;
using UnityEngine;

namespace ValreVio
{
	/// <summary>
	/// One channel source of a packed map: a constant or a texture path. value is what the builder
	/// receives (the constant as text, or the path).
	/// </summary>
	[Serializable]
	public class TextureSource
	{
		public enum SourceType
		{
			None,
			Constant,
			Texture
		}

		public SourceType type;
		public string value;

		// For deserialization.
		private TextureSource()
		{
		}

		public TextureSource(float constant)
		{
			type = SourceType.Constant;
			value = constant.ToString(CultureInfo.InvariantCulture);
		}

		public TextureSource(string path)
		{
			type = SourceType.Texture;
			value = path;
		}
	}

	/// <summary>
	/// A texture as one layer of a combo. The empty one (no texture assigned) has GUID "".
	/// </summary>
	[Serializable]
	public class TextureDesc
	{
		[SerializeField] private string m_guid = "";
		[SerializeField] private long m_crc;
		[SerializeField] private TextureWrapMode m_wrapMode;
		[SerializeField] private bool m_linear;
		[SerializeField] private UVGridType m_gridType = UVGridType.None;
		[SerializeField] private int m_gridWidth = 1;
		[SerializeField] private int m_gridHeight = 1;
		[SerializeField] private TextureMetaType m_metaType = TextureMetaType.None;
		[SerializeField] private TextureSource[] m_sources = new TextureSource[0];

		public string GUID { get { return m_guid; } }
		public long CRC { get { return m_crc; } }
		public TextureWrapMode WrapMode { get { return m_wrapMode; } }
		public bool Linear { get { return m_linear; } }
		public UVGridType GridType { get { return m_gridType; } }
		public int GridWidth { get { return m_gridWidth; } }
		public int GridHeight { get { return m_gridHeight; } }
		public TextureMetaType MetaType { get { return m_metaType; } }
		public TextureSource[] Sources { get { return m_sources; } }

		public TextureDesc()
		{
		}

		public TextureDesc(string guid, long crc, TextureWrapMode wrapMode, bool linear, UVGridType gridType, int gridWidth, int gridHeight,
			TextureMetaType metaType, TextureSource[] sources)
		{
			m_guid = guid;
			m_crc = crc;
			m_wrapMode = wrapMode;
			m_linear = linear;
			m_gridType = gridType;
			m_gridWidth = gridWidth;
			m_gridHeight = gridHeight;
			m_metaType = metaType;
			m_sources = sources;
		}
	}

	/// <summary>
	/// A layer of the virtual texture: the shader properties it reads, ';' between alternatives.
	/// </summary>
	[Serializable]
	public class TextureLayer
	{
		public string m_propertyName;

		// For deserialization.
		private TextureLayer()
		{
		}

		public TextureLayer(string propertyName)
		{
			m_propertyName = propertyName;
		}
	}

	/// <summary>
	/// A rectangle in texels of the virtual texture; y grows downward.
	/// </summary>
	[Serializable]
	public struct Rectangle
	{
		public int x;
		public int y;
		public int width;
		public int height;

		public Rectangle(int x, int y, int width, int height)
		{
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
		}
	}

	public static class NativeRuntime
	{
		/// <summary>
		/// One plane of the page file: a group of channels compressed together.
		/// </summary>
		public struct PlaneDesc
		{
			public int numChannels;
			public int compType;
			public int compQuality;
		}
	}
}
