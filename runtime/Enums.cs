namespace ValreVio
{
	/// <summary>
	/// Ascending: the editor compares levels with >=. Desktop is another name for Standard.
	/// </summary>
	public enum HardwareLevel
	{
		Mobile,
		Standard,
		Desktop = Standard,
		High,
		UltraHigh
	}

	/// <summary>
	/// The value is the side of the virtual texture in texels. m_131072x131072 is another name for
	/// _128K_x_128K.
	/// </summary>
	public enum VirtualSize
	{
		_32K_x_32K = 32768,
		_64K_x_64K = 65536,
		_128K_x_128K = 131072,
		m_131072x131072 = _128K_x_128K,
		_256K_x_256K = 262144,
		_512K_x_512K = 524288,
		_1M_x_1M = 1048576,
		_2M_x_2M = 2097152
	}

	public enum MipFilter
	{
		Box,
		Bilinear
	}

	public enum CompressionType
	{
		DXT1,
		DXT5,
		ARGB16,
		ARGB32
	}

	public enum LayoutPreset
	{
		Unity4,
		Unity5,
		Unity5Specular,
		Unity5StdSpecular,
		AlloyStd,
		AlloyStdSpecular,
		AlloyUnified,
		UBER,
		Lux_Skyshop,
		Lux_Skyshop_Specular
	}

	public static class LayoutPresetUtil
	{
		public static bool IsUnity5(LayoutPreset preset)
		{
			return preset == LayoutPreset.Unity5 || preset == LayoutPreset.Unity5Specular || preset == LayoutPreset.Unity5StdSpecular;
		}

		public static bool IsAlloy(LayoutPreset preset)
		{
			return preset == LayoutPreset.AlloyStd || preset == LayoutPreset.AlloyStdSpecular || preset == LayoutPreset.AlloyUnified;
		}

		public static bool IsUBER(LayoutPreset preset)
		{
			return preset == LayoutPreset.UBER;
		}
	}

	public enum UVGridType
	{
		None,
		UDIM,
		OpenGL,
		OpenGL0,
		DirectX,
		DirectX0,
		TopLeft,
		TopLeft0
	}

	public enum TextureMetaType
	{
		None,
		AlloyMaterialMap
	}
}
