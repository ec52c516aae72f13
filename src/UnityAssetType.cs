/*
 * Lists Unity asset kinds as bit flags, each a distinct power of two, so several kinds can combine
 * in one value and be tested bitwise.
 */
using System;

namespace ValreVio
{
	/// <summary>
	/// Asset Type
	/// </summary>
	[Flags]
	public enum UnityAssetType
	{
		None = 0,
		Folder = 1,
		Asset = 2,
		Scene = 4,
		Material = 8,
		Shader = 16,
		Script = 32,
		Model = 64,
		Text = 128,
		Texture = 256,
		Audio = 512,
		Video = 1024,
		Cubemap = 2048,
		Animation = 4096,
		Flare = 8192,
		GUISkin = 16384,
		PhysicMaterial = 32768,
		Font = 65536,
		Prefab = 131072,
		RenderTexture = 262144
	}
}
