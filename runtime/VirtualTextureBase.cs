using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValreVio
{
	/// <summary>
	/// A virtual texture asset: its settings (and the inspector's m_edit copies), the properties
	/// derived from them by UpdateProperties, its combos, packer and page file, and the statistics
	/// of its last build.
	/// </summary>
	public class VirtualTextureBase : ScriptableObject
	{
		private const LayoutPreset DefaultLayoutPreset = LayoutPreset.Unity5StdSpecular;

		[SerializeField] private string m_hashName;
		[SerializeField] private string m_signature;
		[SerializeField] private AssetVersion m_version;
		[SerializeField] private int m_assetIndex = -1;
		[SerializeField] private bool m_dirty;

		[SerializeField] private HardwareLevel m_hardwareLevel = HardwareLevel.Standard;
		[SerializeField] private VirtualSize m_virtualSize = VirtualSize._128K_x_128K;
		[SerializeField] private MipFilter m_mipFilter = MipFilter.Box;
		[SerializeField] private int m_uvCoordSet;
		[SerializeField] private LayoutPreset m_layoutPreset = DefaultLayoutPreset;

		[SerializeField] private TextureCollection m_collection;
		[SerializeField] private Packer m_packer;
		[SerializeField] private PageFile m_pageFile;

		// Derived by UpdateProperties.
		[SerializeField] private int m_tileSize;
		[SerializeField] private int m_borderSize;
		[SerializeField] private int m_pageSize;
		[SerializeField] private int m_pageTableSize;
		[SerializeField] private int m_mipCount;
		[SerializeField] private int m_channelCount;
		[SerializeField] private int m_pageChannelLength;
		[SerializeField] private int m_pageBlockSize;

		public LayoutSettings m_layoutSettings;
		public LayoutSettings m_editLayoutSettings;
		public List<string> m_materialFolders = new List<string>();
		// One per enabled layer: diffuse, normal, occlusion, displacement, specular.
		public TextureLayer[] m_textureLayers = new TextureLayer[0];

		public HardwareLevel m_editHardwareLevel;
		public VirtualSize m_editVirtualSize;
		public MipFilter m_editMipFilter;
		public int m_editUVCoordSet;
		public LayoutPreset m_editLayoutPreset;

		// Written by the Builder after a build.
		public int m_compressedSizeKB;
		public int m_uncompressedSizeKB;
		public float m_areaUsePercentage;
		public float m_borderWastePercentage;

		// The renderer's page table place; the editor records what the materials were last given.
		public int m_pageTableOffset;
		public VirtualSize m_savedVirtualSize;
		public int m_savedPageTableSize;
		public int m_savedPageTableOffset;

		public string HashName { get { return m_hashName; } }
		public string Signature { get { return m_signature; } }
		public AssetVersion Version { get { return m_version; } }
		public int AssetIndex { get { return m_assetIndex; } set { m_assetIndex = value; } }
		public bool Dirty { get { return m_dirty; } }

		// Each setter also sets the inspector's m_edit copy, so what is applied is what the inspector shows.
		public HardwareLevel HardwareLevel { get { return m_hardwareLevel; } set { m_hardwareLevel = m_editHardwareLevel = value; } }
		public VirtualSize VirtualSize { get { return m_virtualSize; } set { m_virtualSize = m_editVirtualSize = value; } }
		public MipFilter MipFilter { get { return m_mipFilter; } set { m_mipFilter = m_editMipFilter = value; } }
		public int UVCoordSet { get { return m_uvCoordSet; } set { m_uvCoordSet = m_editUVCoordSet = value; } }
		public LayoutPreset LayoutPreset { get { return m_layoutPreset; } set { m_layoutPreset = m_editLayoutPreset = value; } }

		// Takes the given object, so after a Rebuild the applied and edited settings are one.
		public LayoutSettings LayoutSettings { get { return m_layoutSettings; } set { m_layoutSettings = value; } }

		public bool UseAlpha { get { return m_layoutSettings.useAlpha; } set { m_layoutSettings.useAlpha = value; } }
		public bool UseNormal { get { return m_layoutSettings.useNormal; } set { m_layoutSettings.useNormal = value; } }
		public bool UseOcclusion { get { return m_layoutSettings.useOcclusion; } set { m_layoutSettings.useOcclusion = value; } }
		public bool UseDisplacement { get { return m_layoutSettings.useDisplacement; } set { m_layoutSettings.useDisplacement = value; } }
		public bool UseSpecular { get { return m_layoutSettings.useSpecular; } set { m_layoutSettings.useSpecular = value; } }

		// The layers the inspector shows for the preset.
		public bool CanUseOcclusion { get { return m_layoutPreset == LayoutPreset.Unity4 || LayoutPresetUtil.IsUnity5(m_layoutPreset) || LayoutPresetUtil.IsUBER(m_layoutPreset); } }
		public bool CanUseDisplacement { get { return CanUseOcclusion || LayoutPresetUtil.IsAlloy(m_layoutPreset); } }
		public bool CanUseSpecular { get { return m_layoutPreset != LayoutPreset.Unity4; } }

		public TextureCollection Collection { get { return m_collection; } set { m_collection = value; } }
		public Packer Packer { get { return m_packer; } }
		public PageFile PageFile { get { return m_pageFile; } }
		public string PageFilePath { get { return m_pageFile.GetFullPath(); } }

		public int TileSize { get { return m_tileSize; } }
		public int DoubleTileSize { get { return m_tileSize * 2; } }
		public int HalfTileSize { get { return m_tileSize / 2; } }
		public int BorderSize { get { return m_borderSize; } }
		public int PageSize { get { return m_pageSize; } }
		public int PageTableSize { get { return m_pageTableSize; } }
		public int MipCount { get { return m_mipCount; } }
		public int ChannelCount { get { return m_channelCount; } }
		public int PageChannelLength { get { return m_pageChannelLength; } }
		public int PageBlockSize { get { return m_pageBlockSize; } }

		public int CompressedSizeKB { get { return m_compressedSizeKB; } }
		public int UncompressedSizeKB { get { return m_uncompressedSizeKB; } }
		public float AreaUsePercentage { get { return m_areaUsePercentage; } }
		public float BorderWastePercentage { get { return m_borderWastePercentage; } }

		private bool UsesOcclusion { get { return CanUseOcclusion && m_layoutSettings.useOcclusion; } }
		private bool UsesDisplacement { get { return CanUseDisplacement && m_layoutSettings.useDisplacement; } }
		private bool UsesSpecular { get { return CanUseSpecular && m_layoutSettings.useSpecular; } }

		/// <summary>
		/// Starts the asset over with default settings. A copied asset keeps its HashName until
		/// this runs, which is how the editor spots a duplicate.
		/// </summary>
		public void Initialize()
		{
			m_hashName = Guid.NewGuid().ToString("N");
			m_signature = Guid.NewGuid().ToString("N");
			m_version = VersionInfo.Current;
			m_assetIndex = -1;

			m_hardwareLevel = HardwareLevel.Standard;
			m_virtualSize = VirtualSize._128K_x_128K;
			m_mipFilter = MipFilter.Box;
			m_uvCoordSet = 0;
			m_layoutPreset = DefaultLayoutPreset;
			m_layoutSettings = new LayoutSettings(m_layoutPreset);
			m_editLayoutSettings = m_layoutSettings;

			m_editHardwareLevel = m_hardwareLevel;
			m_editVirtualSize = m_virtualSize;
			m_editMipFilter = m_mipFilter;
			m_editUVCoordSet = m_uvCoordSet;
			m_editLayoutPreset = m_layoutPreset;

			m_collection = new TextureCollection(new List<TextureCombo>());
			m_packer = new Packer(this);
			m_pageFile = new PageFile(m_hashName);

			m_compressedSizeKB = 0;
			m_uncompressedSizeKB = 0;
			m_areaUsePercentage = 0;
			m_borderWastePercentage = 0;
		}

		private static int TileSizeFor(HardwareLevel level)
		{
			switch (level)
			{
				case HardwareLevel.Mobile: return 64;
				case HardwareLevel.High: return 256;
				case HardwareLevel.UltraHigh: return 512;
				default: return 128;
			}
		}

		/// <summary>
		/// Derives the tile, page and layer properties from the settings.
		/// </summary>
		public void UpdateProperties()
		{
			m_tileSize = TileSizeFor(m_hardwareLevel);
			m_borderSize = 4;
			m_pageSize = m_tileSize + 2 * m_borderSize;
			m_pageTableSize = (int)m_virtualSize / m_tileSize;

			m_mipCount = 1;
			while ((m_pageTableSize >> m_mipCount) > 0)
				m_mipCount++;

			m_channelCount = 3 + (m_layoutSettings.useAlpha ? 1 : 0) + (m_layoutSettings.useNormal ? 2 : 0) +
				(UsesOcclusion ? 1 : 0) + (UsesDisplacement ? 1 : 0) + (UsesSpecular ? 4 : 0);
			// A page holds PageSize x PageSize texels; a block is one page of a four-channel plane.
			m_pageChannelLength = m_pageSize * m_pageSize;
			m_pageBlockSize = m_pageChannelLength * 4;

			// The order the Builder reads combo layers in.
			var layers = new List<TextureLayer>();
			layers.Add(new TextureLayer(m_layoutSettings.propDiffuse));
			if (m_layoutSettings.useNormal)
				layers.Add(new TextureLayer(m_layoutSettings.propNormal));
			if (UsesOcclusion)
				layers.Add(new TextureLayer(m_layoutSettings.propOcclusion));
			if (UsesDisplacement)
				layers.Add(new TextureLayer(m_layoutSettings.propDisplacement));
			if (UsesSpecular)
				layers.Add(new TextureLayer(m_layoutSettings.propSpecular));
			m_textureLayers = layers.ToArray();
		}

		public void RequestRebuild()
		{
			m_dirty = true;
		}

		public void FinishBuild()
		{
			m_dirty = false;
		}

		/// <summary>
		/// True when the derived properties agree with the settings and the asset holds what a
		/// build needs.
		/// </summary>
		public bool CheckConsistency()
		{
			if (string.IsNullOrEmpty(m_hashName) || string.IsNullOrEmpty(m_signature) || m_version == null || m_layoutSettings == null ||
				m_materialFolders == null || m_collection == null || m_packer == null || m_pageFile == null || m_textureLayers == null)
				return false;

			int layerCount = 1 + (m_layoutSettings.useNormal ? 1 : 0) + (UsesOcclusion ? 1 : 0) + (UsesDisplacement ? 1 : 0) + (UsesSpecular ? 1 : 0);
			return m_tileSize == TileSizeFor(m_hardwareLevel) && m_pageTableSize == (int)m_virtualSize / m_tileSize &&
				m_pageSize == m_tileSize + 2 * m_borderSize && m_textureLayers.Length == layerCount;
		}

		public bool CheckPageFileSignature()
		{
			return m_pageFile != null && m_pageFile.ReadSignature() == m_signature;
		}

		/// <summary>
		/// A new empty page file for the current size; every page built before is dropped.
		/// </summary>
		public void CreatePageFile()
		{
			m_pageFile = new PageFile(m_hashName);
			m_pageFile.Create(m_signature, m_pageTableSize, m_mipCount);
		}

		/// <summary>
		/// One plane per channel group: D.RGBA, N (normal, occlusion and displacement) and S.RGBA.
		/// </summary>
		public NativeRuntime.PlaneDesc[] GeneratePlanes()
		{
			var planes = new List<NativeRuntime.PlaneDesc>();
			var s = m_layoutSettings;

			planes.Add(MakePlane(s.useAlpha ? 4 : 3, s.rgbCompType, s.rgbQuality));

			int normalChannels = (s.useNormal ? 2 : 0) + (UsesOcclusion ? 1 : 0) + (UsesDisplacement ? 1 : 0);
			if (normalChannels > 0)
			{
				if (s.useNormal)
					planes.Add(MakePlane(normalChannels, s.normalCompType, s.normalQuality));
				else if (UsesOcclusion)
					planes.Add(MakePlane(normalChannels, s.occlusionCompType, s.occlusionQuality));
				else
					planes.Add(MakePlane(normalChannels, s.displacementCompType, s.displacementQuality));
			}

			if (UsesSpecular)
				planes.Add(MakePlane(4, s.specularCompType, s.specularQuality));

			return planes.ToArray();
		}

		private static NativeRuntime.PlaneDesc MakePlane(int channels, CompressionType compType, int quality)
		{
			var plane = new NativeRuntime.PlaneDesc();
			plane.numChannels = channels;
			plane.compType = (int)compType;
			plane.compQuality = quality;
			return plane;
		}

		/// <summary>
		/// Texels of the current combos over the virtual area, in percent.
		/// </summary>
		public float ComputeAreaUsePercentage()
		{
			double used = 0;
			foreach (var combo in m_collection.m_current)
				used += (double)combo.ComboWidth * combo.ComboHeight;
			return (float)(100.0 * used / ((double)m_virtualSize * (double)m_virtualSize));
		}

		/// <summary>
		/// Border texels (the packed rects less the combos) over packed texels, in percent; NaN when
		/// nothing is packed.
		/// </summary>
		public float ComputeBorderWastePercentage()
		{
			double packed = 0;
			double used = 0;
			foreach (var combo in m_collection.m_current)
			{
				packed += (double)combo.m_packedRect.width * combo.m_packedRect.height;
				used += (double)combo.ComboWidth * combo.ComboHeight;
			}
			return (float)(100.0 * (packed - used) / packed);
		}
	}
}
