/*
 * Builds small projects from texture files given as "path:WidthxHeight" and runs a build on them.
 * The build is driven through Project.Run or Rules.Build with action lists such as materials,
 * inspect, set, drop and click. Each test then reads the saved virtual texture asset back as JSON
 * through Rules to check its combos, their packed rectangles and their material lists. The build
 * order test calls Builder.PackBuildOrder directly inside Rules.In, on an asset and collection
 * made in code. The last test compares each material's _VTInfoBlock vector with one derived from
 * its combo's rectangle. Some tests hand-edit the saved JSON between runs so that a combo looks
 * changed to the next update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using UnityEditor;
using UnityEngine;
using Xunit;

namespace ValreVio.Tests
{
	/// <summary>
	/// The rules of a build: which combos a collection adds, keeps, rebuilds and skips, where the packer puts them
	/// and how far it grows, the build order sent to the page builder, and the materials' _VTInfoBlock.
	/// </summary>
	public class BuildRuleTests
	{
		/// <summary>
		/// Each rectangle from Rules.Rect is read as [x, y, width, height] in pixels, and tableSize
		/// counts tiles per side of the virtual texture. Every combo is checked against the layout
		/// rules, then against each combo before it, so each pair is tested once.
		/// </summary>
		static void AssertNoOverlap(List<JsonNode> combos, int tileSize, int tableSize)
		{
			List<int[]> rects = combos.Select(Rules.Rect).ToList();
			for (int i = 0; i < combos.Count; i++)
			{
				int[] r = rects[i];
				// Whole tiles, a border tile on every side, inside the virtual texture.
				Assert.Equal(((int)combos[i]["m_width"] + tileSize - 1) / tileSize + 2, r[2] / tileSize);
				// The height follows the same rule as the width. A 300-pixel side at tile size 128
				// is (300 + 127) / 128 = 3 tiles, plus 2 border tiles, so 5 tiles or 640 pixels.
				Assert.Equal(((int)combos[i]["m_height"] + tileSize - 1) / tileSize + 2, r[3] / tileSize);
				Assert.Equal(r[0] / tileSize, (int)combos[i]["m_tileLeft"]);
				// m_tileBottom is the tile row at the far y edge of the rectangle. A rectangle at
				// y 0 with a height of 640 gives 5 - 1 = 4.
				Assert.Equal((r[1] + r[3]) / tileSize - 1, (int)combos[i]["m_tileBottom"]);
				// The rectangle must end within tableSize tiles on both axes: 256 * 128 = 32768
				// pixels at 32K.
				Assert.True(r[0] + r[2] <= tableSize * tileSize && r[1] + r[3] <= tableSize * tileSize);
				for (int j = 0; j < i; j++)
				{
					int[] o = rects[j];
					// Two rectangles are apart when one ends at or before the other starts on
					// either axis. Touching edges count as apart.
					Assert.True(r[0] + r[2] <= o[0] || o[0] + o[2] <= r[0] || r[1] + r[3] <= o[1] || o[1] + o[3] <= r[1], "combos " + i + " and " + j + " overlap");
				}
			}
		}

		// At 32K a row holds 256 tiles: c (104 tiles wide) goes on top of a (237), and e (10) next to it on top of a.
		[Fact]
		public void CollectionAddsRemovesAndKeepsCombosInTheirPlaces()
		{
			using (Project p = new Project("Assets/Textures/a.png:30000x100", "Assets/Textures/b.png:300x300", "Assets/Textures/c.png:13000x40",
				"Assets/Textures/d.png:600x200", "Assets/More/e.png:1000x90"))
			{
				Rules.Build(p, "set", "Virtual Size", "32K x 32K");
				List<JsonNode> first = Rules.Combos(p, "m_current");
				// The widths are those of a, b, c and d, so e under Assets/More is not in the
				// first build.
				Assert.Equal(new[] { 300, 600, 13000, 30000 }, first.Select(c => (int)c["m_width"]).OrderBy(w => w));
				Assert.Equal(256, (int)Rules.Fields(p)["m_pageTableSize"]);
				AssertNoOverlap(first, 128, 256);

				// This run makes a material for e, deletes b's material and updates. e's combo is
				// then expected as added and b's as removed, and current still holds four combos.
				string output = p.Run("materials", "Assets/More", "ValreVio/Standard", "Assets/Materials", "delete", "Assets/Materials/b.mat",
					"inspect", Rules.Vt, "click", "Update");
				Assert.DoesNotContain("Error:", output);
				List<JsonNode> current = Rules.Combos(p, "m_current");
				Assert.Equal(new[] { 1000 }, Rules.Combos(p, "m_added").Select(c => (int)c["m_width"]));
				Assert.Equal(new[] { 300 }, Rules.Combos(p, "m_removed").Select(c => (int)c["m_width"]));
				Assert.Equal(4, current.Count);
				// Combos that stay are neither moved nor changed by the update: each keeps its
				// rectangle and its material list.
				foreach (int width in new[] { 600, 13000, 30000 })
				{
					Assert.Equal(Rules.Rect(Rules.Combo(first, width)), Rules.Rect(Rules.Combo(current, width)));
					Assert.Equal(Rules.Combo(first, width)["m_materials"].ToJsonString(), Rules.Combo(current, width)["m_materials"].ToJsonString());
				}
				AssertNoOverlap(current, 128, 256);
			}
		}

		[Theory]
		[InlineData("checksum")]
		[InlineData("wrap mode")]
		public void ChangedTextureRebuildsItsCombo(string change)
		{
			using (Project p = new Project("Assets/Textures/a.png:200x100", "Assets/Textures/b.png:300x300"))
			{
				Rules.Build(p);
				// A second material on a's textures shares the rebuilt combo.
				List<string> actions = new List<string> { "duplicate", "Assets/Materials/a.mat" };
				// The wrap mode case keeps a's image, so its height stays 100.
				int height = 100;
				if (change == "checksum")
				{
					height = 120;
					// other.png is written outside Assets and used as new content for a.png. The
					// crc check below expects a.png's bytes to have changed.
					string other = Path.Combine(p.Folder, "other.png");
					Project.Png(other, 200, height);
					actions.AddRange(new[] { "change", "Assets/Textures/a.png", other });
				}
				else
				{
					// The texture's wrap mode as it was at the last build: clamped.
					JsonNode asset = JsonNode.Parse(p.Read(Rules.Vt));
					// Rules.Combo finds a's combo by its width of 200. A wrap mode of 1 is Clamp,
					// while a itself repeats (0).
					Rules.Combo(asset["fields"]["m_collection"]["m_current"].AsArray(), 200)["m_layers"][0]["m_wrapMode"] = 1;
					File.WriteAllText(p[Rules.Vt], asset.ToJsonString());
				}
				actions.AddRange(new[] { "inspect", Rules.Vt, "click", "Update" });
				p.Run(actions.ToArray());

				// Single requires exactly one removed and one added combo. The rebuilt combo
				// replaces the old one under the same m_signature, even when its height went from
				// 100 to 120.
				JsonNode removed = Rules.Combos(p, "m_removed").Single(), added = Rules.Combos(p, "m_added").Single();
				Assert.Equal(removed["m_signature"].ToString(), added["m_signature"].ToString());
				Assert.Equal(200, (int)added["m_width"]);
				Assert.Equal(height, (int)added["m_height"]);
				Assert.Equal(2, added["m_materials"].AsArray().Count);
				Assert.Equal(0, (int)added["m_layers"][0]["m_wrapMode"]);
				// The stored crc must be that of the image file as it is now.
				Assert.Equal(Rules.Crc(File.ReadAllBytes(p["Assets/Textures/a.png"])), (uint)(long)added["m_layers"][0]["m_crc"]);
				// b's untouched combo plus a's rebuilt one.
				Assert.Equal(2, Rules.Combos(p, "m_current").Count);
			}
		}

		[Fact]
		public void UnreadableTextureIsSkipped()
		{
			using (Project p = new Project("Assets/Textures/a.png:200x100"))
			{
				File.WriteAllText(p["Assets/Textures/bad.png"], "not an image");
				string output = Rules.Build(p);
				// The bad file is reported and its material is skipped, but the build goes on with
				// a's combo.
				Assert.Contains("Warning: [ValreVio] Failed retrieving header from image: Assets/Textures/bad.png", output);
				Assert.Contains("Warning: [ValreVio] Skipping material due to one or more invalid textures assigned.", output);
				Assert.Equal(200, (int)Rules.Combos(p, "m_current").Single()["m_width"]);
				// This is the inspector's line for a button labelled Current (1), one combo.
				Assert.Contains("Button Current (1)", output);
			}
		}

		[Theory]
		[InlineData("Mobile", 140000, 0)]
		[InlineData("Standard", 140000, 262144)]
		[InlineData("Standard", 300000, 0)]
		[InlineData("High", 300000, 524288)]
		public void PackerDoublesTheSizeUpToTheHardwareCap(string level, int width, int grownSize)
		{
			using (Project p = new Project("Assets/Textures/wide.png:" + width + "x8"))
			{
				string output = Rules.Build(p, "set", "Hardware Level", level);
				// cap is the largest virtual size per hardware level. A grownSize of 0 marks a
				// texture wider than the cap: 140000 exceeds Mobile's 131072, and 300000 exceeds
				// Standard's 262144.
				int cap = level == "Mobile" ? 131072 : level == "Standard" ? 262144 : 524288;
				if (grownSize == 0)
				{
					Assert.Contains("The working set doesn't fit within the maximum virtual size for this Hardware Level (" + level + " : " + cap + " x " + cap + ")", output);
					Assert.Empty(Rules.Combos(p, "m_current"));
				}
				else
				{
					// When the texture fits, the size grows to 262144 or 524288, and the packed
					// rectangles are checked at the tile and table sizes saved with the asset.
					Assert.Contains("Log: [ValreVio] Expanding Virtual Texture to " + grownSize + " x " + grownSize, output);
					JsonNode asset = Rules.Fields(p);
					Assert.Equal(grownSize, (int)asset["m_virtualSize"]);
					AssertNoOverlap(Rules.Combos(p, "m_current"), (int)asset["m_tileSize"], (int)asset["m_pageTableSize"]);
				}
			}
		}

		// An asset of the preset with the layers given on, and a combo of one texture per layer, named for it.
		static VirtualTextureBase LayeredAsset(LayoutPreset preset, bool normal, bool occlusion, bool displacement, bool specular)
		{
			// CreateInstance sends Awake and OnEnable before Initialize and the settings below
			// run.
			VirtualTextureBase asset = (VirtualTextureBase)ScriptableObject.CreateInstance(typeof(VirtualTexture));
			asset.Initialize();
			asset.LayoutPreset = preset;
			asset.LayoutSettings = new LayoutSettings(preset);
			asset.UseNormal = normal;
			asset.UseOcclusion = occlusion;
			asset.UseDisplacement = displacement;
			asset.UseSpecular = specular;
			asset.UpdateProperties();
			return asset;
		}

		static TextureDesc Desc(string layer, TextureMetaType meta = TextureMetaType.None, TextureSource[] sources = null)
		{
			// The GUID comes from the layer's file under Assets/T, so the path in the build order
			// can be matched to the layer. With no sources given, an empty array is passed rather
			// than null.
			return new TextureDesc(AssetDatabase.AssetPathToGUID("Assets/T/" + layer + ".png"), 1, TextureWrapMode.Repeat, false, UVGridType.None, 1, 1,
				meta, sources ?? new TextureSource[0]);
		}

		/// <summary>
		/// These are all five layer names. They name the project's textures and the keys checked in
		/// the order.
		/// </summary>
		static readonly string[] s_layers = { "diffuse", "normal", "occlusion", "displacement", "specular" };

		[Theory]
		[InlineData(LayoutPreset.Unity5StdSpecular, true, false, false, true, "diffuse normal specular")]
		[InlineData(LayoutPreset.Unity5StdSpecular, false, true, true, true, "diffuse occlusion displacement specular")]
		[InlineData(LayoutPreset.Unity4, true, true, false, true, "diffuse normal occlusion")]
		[InlineData(LayoutPreset.AlloyStd, false, true, true, true, "diffuse displacement specular")]
		public void BuildOrderSendsTheLayersOnInOrder(LayoutPreset preset, bool normal, bool occlusion, bool displacement, bool specular, string sent)
		{
			// The data lists the layers the order must carry. A flag on a layer the preset lacks
			// is dropped: Unity4 drops specular, and AlloyStd drops occlusion.
			string[] layers = sent.Split(' ');
			using (Project p = new Project(s_layers.Select(l => "Assets/T/" + l + ".png").ToArray()))
			{
				Rules.In(p, () =>
				{
					VirtualTextureBase asset = LayeredAsset(preset, normal, occlusion, displacement, specular);
					TextureCombo combo = new TextureCombo(layers.Select(l => Desc(l)).ToArray());
					TextureCollection collection = new TextureCollection(new List<TextureCombo> { combo });
					// Marking the combo as added makes it the single entry of order["Added"].
					collection.m_added.Add(combo);

					Dictionary<string, object> order = new Builder().PackBuildOrder(asset, collection);
					Dictionary<string, object> settings = (Dictionary<string, object>)order["Asset"];
					Dictionary<string, object> added = ((Dictionary<string, object>[])order["Added"]).Single();
					foreach (string layer in s_layers)
					{
						bool on = layers.Contains(layer);
						// A layer that is off must have no <layer>Path key, or a null one;
						// TryGetValue turns both into null.
						Assert.Equal(on ? "Assets/T/" + layer + ".png" : null, added.TryGetValue(layer + "Path", out object path) ? path : null);
						if (layer != "diffuse")
							Assert.Equal(on, (bool)settings["use" + char.ToUpper(layer[0]) + layer.Substring(1)]);
					}
				});
			}
		}

		[Fact]
		public void BuildOrderSendsTheSpecularSources()
		{
			using (Project p = new Project(s_layers.Select(l => "Assets/T/" + l + ".png").ToArray()))
			{
				Rules.In(p, () =>
				{
					VirtualTextureBase asset = LayeredAsset(LayoutPreset.AlloyStd, true, false, false, true);
					// Two sources are numbers and two are texture paths, so the expected types
					// alternate.
					TextureSource[] sources = { new TextureSource(0.25f), new TextureSource("Assets/T/occlusion.png"), new TextureSource(1f), new TextureSource("Assets/T/displacement.png") };
					TextureCombo mapped = new TextureCombo(new[] { Desc("diffuse"), Desc("normal"), Desc("specular", TextureMetaType.AlloyMaterialMap, sources) });
					TextureCombo plain = new TextureCombo(new[] { Desc("normal"), Desc("diffuse"), Desc("specular") });
					TextureCollection collection = new TextureCollection(new List<TextureCombo> { mapped, plain });
					collection.m_added.AddRange(collection.m_current);

					Dictionary<string, object>[] added = (Dictionary<string, object>[])new Builder().PackBuildOrder(asset, collection)["Added"];
					// The meta type is sent as a uint.
					Assert.Equal((uint)TextureMetaType.AlloyMaterialMap, added[0]["specularMetaType"]);
					// A number source gives type 1 and a path gives type 2. Numbers are sent as
					// invariant text, so 0.25 becomes "0.25" and 1f becomes "1".
					Assert.Equal(new object[] { 1, 2, 1, 2 }, "RGBA".Select(c => added[0]["specularSourceType" + c]));
					Assert.Equal(new object[] { "0.25", "Assets/T/occlusion.png", "1", "Assets/T/displacement.png" }, "RGBA".Select(c => added[0]["specularSourceValue" + c]));
					// plain lists its textures in another order and its specular has no meta or
					// sources. Every specular entry of plain falls back to 0 or "".
					Assert.Equal(0u, added[1]["specularMetaType"]);
					Assert.Equal(new object[] { 0, 0, 0, 0 }, "RGBA".Select(c => added[1]["specularSourceType" + c]));
					Assert.Equal(new object[] { "", "", "", "" }, "RGBA".Select(c => added[1]["specularSourceValue" + c]));
				});
			}
		}

		static double[] InfoBlock(Project p, string material)
		{
			// This is the material's _VTInfoBlock vector as saved in its file.
			JsonNode v = JsonNode.Parse(p.Read(material))["vectors"]["_VTInfoBlock"];
			return new[] { (double)v["x"], (double)v["y"], (double)v["z"], (double)v["w"] };
		}

		static void AssertInfoBlock(double[] actual, int[] rect, int tileSize, int virtualSize, int assetIndex, bool terrain, bool tiled)
		{
			// s turns pixels into fractions of the virtual size. x and y are the rectangle's size
			// without the one-tile border on each side, with y negated. z is the inner left edge
			// plus assetIndex, negated for a terrain material. w is the inner far y edge, negated
			// when the texture doesn't repeat. For example, with rect [0, 0, 640, 512], tile 128,
			// size 32768 and index 1: x = 384/32768, y = -256/32768, z = 1 + 128/32768, w =
			// 384/32768.
			double s = 1.0 / virtualSize;
			double offsetX = (rect[0] + tileSize) * s + assetIndex;
			double offsetY = (rect[1] + rect[3] - tileSize) * s;
			Assert.Equal((rect[2] - 2 * tileSize) * s, actual[0], 7);
			Assert.Equal(-(rect[3] - 2 * tileSize) * s, actual[1], 7);
			Assert.Equal(terrain ? -offsetX : offsetX, actual[2], 6);
			Assert.Equal(tiled ? offsetY : -offsetY, actual[3], 7);
		}

		[Fact]
		public void MaterialsGetTheirPackedPlace()
		{
			using (Project p = new Project("Assets/Textures/a.png:300x200", "Assets/Textures/b.png:64x64", "Assets/Ground/g.png:100x100"))
			{
				// The stub's Shader.Find loads .shader files from under Assets, so the terrain
				// shader must be written there. Its AmplifyTerrain tag and _VTInfoBlock property
				// are the parts this test needs.
				Directory.CreateDirectory(p["Assets/Shaders"]);
				File.WriteAllText(p["Assets/Shaders/Terrain.shader"], "Shader \"ValreVio/Terrain\"\n{\n\tProperties\n\t{\n\t\t_MainTex (\"Albedo\", 2D) = \"white\" {}\n" +
					"\t\t_VTInfoBlock (\"VT Info Block\", Vector) = (0, 0, 0, 0)\n\t}\n\tSubShader\n\t{\n\t\tTags { \"AmplifyTerrain\"=\"True\" }\n\t\tPass { }\n\t}\n}\n");
				const string second = "Assets/New Virtual Texture 1.asset";
				// The second asset of the project, so its index isn't 0.
				p.Run("materials", "Assets/Textures", "ValreVio/Standard", "Assets/Materials", "materials", "Assets/Ground", "ValreVio/Terrain", "Assets/Materials",
					"menu", "Assets/Create/ValreVio/Virtual Texture", "menu", "Assets/Create/ValreVio/Virtual Texture",
					"inspect", second, "drop", "Assets/Materials", "click", "Rebuild");
				JsonNode asset = Rules.Fields(p, second);
				// The second asset made from the menu is expected to get index 1.
				int index = (int)asset["m_assetIndex"], tile = (int)asset["m_tileSize"], size = (int)asset["m_virtualSize"];
				Assert.Equal(1, index);
				List<JsonNode> combos = Rules.Combos(p, "m_current", second);
				AssertInfoBlock(InfoBlock(p, "Assets/Materials/a.mat"), Rules.Rect(Rules.Combo(combos, 300)), tile, size, index, false, true);
				AssertInfoBlock(InfoBlock(p, "Assets/Materials/b.mat"), Rules.Rect(Rules.Combo(combos, 64)), tile, size, index, false, true);
				// g's material uses the terrain shader, so its z is expected negated.
				AssertInfoBlock(InfoBlock(p, "Assets/Materials/g.mat"), Rules.Rect(Rules.Combo(combos, 100)), tile, size, index, true, true);

				// A combo whose texture doesn't repeat.
				JsonNode file = JsonNode.Parse(p.Read(second));
				Rules.Combo(file["fields"]["m_collection"]["m_current"].AsArray(), 300)["m_layers"][0]["m_wrapMode"] = 1;
				File.WriteAllText(p[second], file.ToJsonString());
				p.Run("inspect", second, "click", "Force Update Materials");
				// The rectangles read before the edit are reused, so only the sign of a's w is
				// expected to change.
				AssertInfoBlock(InfoBlock(p, "Assets/Materials/a.mat"), Rules.Rect(Rules.Combo(combos, 300)), tile, size, index, false, false);
			}
		}
	}
}
