using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValreVio
{
	/// <summary>
	/// A set of textures, one per enabled layer, that materials share; it takes one place in the
	/// virtual texture. The signature is made from the layers' GUIDs.
	/// </summary>
	[Serializable]
	public class TextureCombo
	{
		public delegate void LoadImageHeaderFunc(string path, out int width, out int height, out int bpp);
		public delegate string GUIDToPathFunc(string guid);

		[SerializeField] private TextureDesc[] m_layers;
		[SerializeField] private string m_signature;
		[SerializeField] private int m_width;
		[SerializeField] private int m_height;
		[SerializeField] private int m_gridTileWidth;
		[SerializeField] private int m_gridTileHeight;

		[NonSerialized] private bool m_hashed;
		[NonSerialized] private int m_signatureHash;

		// Material GUIDs.
		public List<string> m_materials = new List<string>();

		// Set by the Packer: the place in texels and its inclusive tile bounds at mip 0.
		public Rectangle m_packedRect;
		public int m_tileLeft;
		public int m_tileTop;
		public int m_tileRight;
		public int m_tileBottom;
		// The packer round the place was given in: a place from before the packer's last Reset
		// doesn't count.
		public int m_packRound = -1;

		public TextureDesc[] Layers { get { return m_layers; } }
		public string Signature { get { return m_signature; } }
		public int ComboWidth { get { return m_width; } }
		public int ComboHeight { get { return m_height; } }
		public int GridTileWidth { get { return m_gridTileWidth; } }
		public int GridTileHeight { get { return m_gridTileHeight; } }
		public UVGridType GridType { get { return m_layers[0].GridType; } }
		public int GridWidth { get { return m_layers[0].GridWidth; } }
		public int GridHeight { get { return m_layers[0].GridHeight; } }
		public bool Tiled { get { return m_layers[0].WrapMode == TextureWrapMode.Repeat; } }

		public int SignatureHash
		{
			get
			{
				if (!m_hashed)
				{
					m_signatureHash = m_signature.GetHashCode();
					m_hashed = true;
				}
				return m_signatureHash;
			}
		}

		// For deserialization.
		private TextureCombo()
		{
		}

		public TextureCombo(TextureDesc[] layers)
		{
			m_layers = layers;
			m_signature = MakeSignature(layers);
		}

		public static string MakeSignature(TextureDesc[] layers)
		{
			var guids = new string[layers.Length];
			for (int i = 0; i < layers.Length; i++)
				guids[i] = layers[i].GUID;
			return string.Join("|", guids);
		}

		/// <summary>
		/// Reads the image header of every assigned layer and takes the combo's size from the base
		/// layer; a grid combo spans GridWidth x GridHeight tiles of that size. Returns false when
		/// the base layer has no texture or an assigned layer has no readable image.
		/// </summary>
		public bool Initialize(VirtualTextureBase asset, LoadImageHeaderFunc loadHeader, GUIDToPathFunc guidToPath, bool logRescaleWarning)
		{
			if (m_layers.Length == 0 || string.IsNullOrEmpty(m_layers[0].GUID))
				return false;

			for (int i = 0; i < m_layers.Length; i++)
			{
				if (string.IsNullOrEmpty(m_layers[i].GUID))
					continue;

				string path = guidToPath(m_layers[i].GUID);
				int width, height, bpp;
				try
				{
					loadHeader(path, out width, out height, out bpp);
				}
				catch (Exception e)
				{
					Debug.LogWarning("[ValreVio] " + e.Message);
					return false;
				}

				if (i == 0)
				{
					m_gridTileWidth = width;
					m_gridTileHeight = height;
				}
				else if (logRescaleWarning && (width != m_gridTileWidth || height != m_gridTileHeight))
				{
					Debug.LogWarning("[ValreVio] Texture " + path + " (" + width + " x " + height + ") will be rescaled to the size of its base layer ("
						+ m_gridTileWidth + " x " + m_gridTileHeight + ").");
				}
			}

			m_width = m_gridTileWidth * GridWidth;
			m_height = m_gridTileHeight * GridHeight;
			return true;
		}
	}
}
