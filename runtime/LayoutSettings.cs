using System;
using UnityEngine;

namespace ValreVio
{
	/// <summary>
	/// Per-layer settings of a layout preset: the shader properties each layer reads (';' between
	/// alternatives, the first one a material has wins), default colours, compression and which
	/// layers are on. The edit flags are the inspector's copies of the use flags.
	/// </summary>
	[Serializable]
	public class LayoutSettings
	{
		public bool useAlpha = true;
		public bool useNormal = true;
		public bool useOcclusion = false;
		public bool useDisplacement = false;
		public bool useSpecular = false;

		public bool editUseAlpha;
		public bool editUseNormal;
		public bool editUseOcclusion;
		public bool editUseDisplacement;
		public bool editUseSpecular;

		public CompressionType rgbCompType = CompressionType.DXT1;
		public CompressionType alphaCompType = CompressionType.DXT5;
		public CompressionType normalCompType = CompressionType.DXT5;
		public CompressionType occlusionCompType = CompressionType.DXT1;
		public CompressionType displacementCompType = CompressionType.DXT1;
		public CompressionType specularCompType = CompressionType.DXT5;

		// Qualities run from 1 to 100.
		public int rgbQuality = 75;
		public int alphaQuality = 75;
		public int normalQuality = 90;
		public int occlusionQuality = 75;
		public int displacementQuality = 90;
		public int specularQuality = 75;

		public string propDiffuse = "_MainTex";
		public string propNormal = "_BumpMap";
		public string propOcclusion = "_OcclusionMap";
		public string propDisplacement = "_ParallaxMap";
		public string propSpecular = "";

		public Color defaultDiffuseValue = new Color(0.5f, 0.5f, 0.5f, 1.0f);
		public Color defaultNormalValue = new Color(0.5f, 0.5f, 1.0f, 1.0f);
		public Color defaultOcclusionValue = new Color(1.0f, 1.0f, 1.0f, 1.0f);
		public Color defaultDisplacementValue = new Color(0.5f, 0.5f, 0.5f, 1.0f);
		public Color defaultSpecularValue = new Color(0.0f, 0.0f, 0.0f, 0.5f);

		// For deserialization.
		private LayoutSettings()
		{
		}

		public LayoutSettings(LayoutPreset preset)
		{
			// Unity4 has no specular layer, and Lux/Skyshop has it off until its Specular variant.
			useSpecular = preset != LayoutPreset.Unity4 && preset != LayoutPreset.Lux_Skyshop;

			switch (preset)
			{
				case LayoutPreset.Unity5:
					propSpecular = "_MetallicGlossMap";
					break;
				case LayoutPreset.Unity5Specular:
					propSpecular = "_SpecGlossMap";
					defaultSpecularValue = new Color(0.2f, 0.2f, 0.2f, 0.5f);
					break;
				case LayoutPreset.Unity5StdSpecular:
				case LayoutPreset.UBER:
					propSpecular = "_MetallicGlossMap;_SpecGlossMap";
					break;
				case LayoutPreset.AlloyStd:
				case LayoutPreset.AlloyStdSpecular:
				case LayoutPreset.AlloyUnified:
					// Alloy's material map packs metal, occlusion, specularity and roughness.
					propSpecular = "_SpecTex";
					defaultSpecularValue = new Color(0.0f, 1.0f, 0.5f, 0.5f);
					break;
				case LayoutPreset.Lux_Skyshop:
				case LayoutPreset.Lux_Skyshop_Specular:
					propSpecular = "_SpecTex";
					defaultSpecularValue = new Color(0.2f, 0.2f, 0.2f, 0.5f);
					break;
			}

			editUseAlpha = useAlpha;
			editUseNormal = useNormal;
			editUseOcclusion = useOcclusion;
			editUseDisplacement = useDisplacement;
			editUseSpecular = useSpecular;
		}
	}
}
