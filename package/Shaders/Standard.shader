// Blank placeholder for the ValreVio virtual-texturing Standard shader (renderer art, not written):
// it declares the name and the properties the editor scripts use, and draws nothing.
Shader "ValreVio/Standard"
{
	Properties
	{
		_MainTex ("Albedo", 2D) = "white" {}
		_BumpMap ("Normal Map", 2D) = "bump" {}
		_VTInfoBlock ("VT Info Block", Vector) = (0, 0, 0, 0)
	}
	SubShader
	{
		Tags { "RenderType"="Opaque" }
		Pass { }
	}
}
