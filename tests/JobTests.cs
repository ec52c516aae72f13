/*
 * Runs one test per editor job. Each test builds a Project from generated images, drives one or
 * more editor sessions through Run with action strings, then checks the session transcript and the
 * files left on disk. Setup creates the materials and an empty or built VT.asset, and Scene
 * prepends the sample scene to a session's actions. Step cuts one action's output out of a
 * transcript, and Field, InfoBlock, Pages and MonitorCache read values back from asset, material,
 * page and cache files. Import reads importer settings by switching the process's current
 * directory to the project folder for the duration of the call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEditor;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ValreVio.Tests
{
	// One test per job of the example, each driving editor sessions as a user does.
	public class JobTests
	{
		const string Create = "Assets/Create/ValreVio/Virtual Texture", NewVT = "Assets/New Virtual Texture.asset", VT = "Assets/VT.asset";
		const string Tools = "Window/ValreVio/Tools", Settings = "Window/ValreVio/Settings", Brick = "Assets/Materials/brick.mat";

		/// <summary>
		/// Each entry names an image path and its width x height. brick_n.png is twice the size of
		/// brick.png, which is what triggers the rescale warning in the rebuild test.
		/// </summary>
		static readonly string[] Images = { "Assets/Textures/brick.png:128x128", "Assets/Textures/brick_n.png:256x256", "Assets/Textures/grass.png:64x64" };

		// The scene of the sample session: two objects with ValreVio materials and the manager holding VT.asset.
		static string[] Scene(params string[] actions)
		{
			// The scene actions come first, so the objects and the manager exist before any of the
			// caller's actions run.
			return new[] { "mesh", "Wall", Brick, "terrain", "Ground", "Assets/Materials/grass.mat", "manager", "vt", VT }.Concat(actions).ToArray();
		}

		// Materials of the images and Assets/VT.asset, created empty; built on Assets/Materials when asked.
		static Project Setup(bool build)
		{
			Project p = new Project(Images);
			// This makes materials with shader ValreVio/Standard in Assets/Materials for the
			// images in Assets/Textures, then creates a Virtual Texture and renames it to
			// VT.asset.
			string[] create = { "materials", "Assets/Textures", "ValreVio/Standard", "Assets/Materials", "menu", Create, "rename", NewVT, "VT.asset" };
			// For a built asset, Assets/Materials is dropped into VT's inspector as a search
			// folder and Rebuild is clicked in the same session.
			p.Run(build ? create.Concat(new[] { "inspect", VT, "drop", "Assets/Materials", "click", "Rebuild" }).ToArray() : create);
			return p;
		}

		// The output of one action, from its "> " line to the next action.
		static string Step(string output, string action)
		{
			// A leading newline lets an action on the transcript's first line match "\n> action\n"
			// too.
			output = "\n" + output;
			int at = output.IndexOf("\n> " + action + "\n");
			Assert.True(at >= 0, "no step " + action);
			// The search starts at at + 3 to skip this step's own "\n> ", and the last step runs
			// to the end of the output. For example, "> a\nx\n> b\ny" with action "a" gives "\n>
			// a\nx".
			int end = output.IndexOf("\n> ", at + 3);
			return end < 0 ? output.Substring(at) : output.Substring(at, end - at);
		}

		// The first value of a field in a JSON file (.asset, .mat).
		static string Field(Project p, string file, string name) { return Regex.Match(p.Read(file), "\"" + name + "\": \"?([^\",\\n]*)").Groups[1].Value; }

		/// <summary>
		/// The block is matched up to its first closing brace, so it cannot hold nested objects.
		/// </summary>
		static string InfoBlock(Project p) { return Regex.Match(p.Read(Brick), "\"_VTInfoBlock\": \\{[^}]*\\}").Value; }

		static string PageFile(Project p, string asset) { return p["Library/ValreVioPages/" + Field(p, asset, "m_hashName")]; }

		static long Size(string file) { return new FileInfo(file).Length; }

		// A source's import settings as the last session left them (the importer keeps them in memory until the next session).
		static (bool, int) Import(Project p, string image)
		{
			string cwd = Directory.GetCurrentDirectory();
			// AssetImporter.GetAtPath is given a project-relative path, so the current directory
			// must be the project folder; the finally block restores it even when the cast or
			// lookup throws.
			Directory.SetCurrentDirectory(p.Folder);
			try
			{
				TextureImporter importer = (TextureImporter)AssetImporter.GetAtPath(image);
				return (importer.mipmapEnabled, importer.maxTextureSize);
			}
			finally
			{
				Directory.SetCurrentDirectory(cwd);
			}
		}

		// The page file's table entries and the 16-byte record each leads to (null for no page); with the record count.
		static byte[][] Pages(string file, out long records)
		{
			byte[] bytes = File.ReadAllBytes(file);
			// The page count is a UInt32 at offset 68, and a table of count 4-byte entries starts
			// at 72. The 16-byte records follow that table, and any trailing bytes short of a
			// whole record are dropped by integer division.
			int count = (int)BitConverter.ToUInt32(bytes, 68), header = 72 + 4 * count;
			records = (bytes.Length - header) / 16;
			byte[][] pages = new byte[count][];
			for (int i = 0; i < count; i++)
			{
				long entry = BitConverter.ToUInt32(bytes, 72 + 4 * i);
				// An entry of 0 means no page; any other entry is a 1-based record index. With
				// count 2 the header is 80 bytes, so entry 3 reads bytes 112 to 127.
				pages[i] = entry == 0 ? null : bytes.Skip(header + (int)(entry - 1) * 16).Take(16).ToArray();
			}
			return pages;
		}

		// The asset monitor's cache: path to checksum.
		static Dictionary<string, long> MonitorCache(Project p)
		{
			Dictionary<string, long> entries = new Dictionary<string, long>();
			using (BinaryReader r = new BinaryReader(File.OpenRead(p["Library/AmplifyCache/assetmonitorcache.db"])))
			{
				// The leading string, the second string of each entry and its trailing Int64 are
				// read only to move past them; a path seen twice keeps its last checksum.
				r.ReadString();
				for (int n = r.ReadInt32(); n > 0; n--)
				{
					string path = r.ReadString();
					r.ReadString();
					entries[path] = r.ReadInt64();
					r.ReadInt64();
				}
			}
			return entries;
		}

		[Fact]
		public void EditorLoadHashesImages()
		{
			using (Project p = new Project("Assets/Textures/a.png:32x32", "Assets/Textures/b.png:64x32"))
			{
				// A session with no actions is enough for loading to enter both images in the
				// monitor cache.
				p.Run();
				Assert.Equal(new[] { "Assets/Textures/a.png", "Assets/Textures/b.png" }, MonitorCache(p).Keys.OrderBy(k => k));
			}
		}

		[Fact]
		public void AssetWatchingUpdatesTheCache()
		{
			using (Project p = new Project("Assets/Textures/grass.png:64x64"))
			{
				Project.Png(p["extra/metal.png"], 32, 32);
				Project.Png(p["extra/grass2.png"], 48, 48);
				p.Run();
				long before = MonitorCache(p)["Assets/Textures/grass.png"];
				// After adding, changing, renaming and moving, entering play mode should leave
				// only the moved steel.png and grass.png, with grass's checksum changed by its new
				// content.
				p.Run("add", "Assets/Textures/metal.png", p["extra/metal.png"], "change", "Assets/Textures/grass.png", p["extra/grass2.png"],
					"rename", "Assets/Textures/metal.png", "steel.png", "move", "Assets/Textures/steel.png", "Assets/Old/steel.png", "play");
				Dictionary<string, long> cache = MonitorCache(p);
				Assert.Equal(new[] { "Assets/Old/steel.png", "Assets/Textures/grass.png" }, cache.Keys.OrderBy(k => k));
				Assert.NotEqual(before, cache["Assets/Textures/grass.png"]);
				p.Run("delete", "Assets/Old/steel.png", "play");
				Assert.Equal(new[] { "Assets/Textures/grass.png" }, MonitorCache(p).Keys);
			}
		}

		[Fact]
		public void CreateVirtualTextureResetsAndBuildsEmpty()
		{
			using (Project p = new Project(Images))
			{
				// Creating twice names the second asset with " 1" and should give indices 0 and 1,
				// distinct hashes, a clean m_dirty flag and a non-empty page file even with no
				// search folders.
				string output = p.Run("menu", Create, "menu", Create);
				Assert.Contains("Warning: [ValreVio] New Virtual Texture needs Material Search Folder(s)", output);
				string second = "Assets/New Virtual Texture 1.asset";
				Assert.Equal(new[] { "0", "1" }, new[] { Field(p, NewVT, "m_assetIndex"), Field(p, second, "m_assetIndex") });
				Assert.NotEqual(Field(p, NewVT, "m_hashName"), Field(p, second, "m_hashName"));
				Assert.Equal("false", Field(p, NewVT, "m_dirty"));
				Assert.True(Size(PageFile(p, second)) > 0);
			}
		}

		[Fact]
		public void InspectorEditsPropertiesLayersAndFolders()
		{
			using (Project p = Setup(false))
			{
				// Each action's own output is checked below. Mobile caps the virtual size so that
				// 256K is shown as 128K, the Unity4 preset brings in a DISPLACEMENT button and is
				// stored as m_layoutPreset 0, and after the folder edits only the dropped
				// Assets/Materials remains in m_materialFolders.
				string output = p.Run("inspect", VT,
					"set", "Hardware Level", "UltraHigh", "set", "Virtual Size", "1M x 1M", "set", "Hardware Level", "Mobile",
					"set", "Virtual Size", "256K x 256K", "set", "Layout Preset", "Unity4", "click", "N.R#2",
					"folder", "Assets/Textures", "click", "Add New Folder", "folder", "Assets/Materials", "click", "..",
					"click", "OL Minus", "drop", "Assets/Materials", "click", "Rebuild");
				Assert.Contains("Label File Size: 5.33 MB", Step(output, "inspect Assets/VT.asset"));
				Assert.Contains("Popup Virtual Size: 1M x 1M", Step(output, "set \"Virtual Size\" \"1M x 1M\""));
				Assert.Contains("Mobile requires a maximum Virtual Texture Size of 128K x 128K", Step(output, "set \"Hardware Level\" Mobile"));
				Assert.Contains("Popup Virtual Size: 128K x 128K", Step(output, "set \"Virtual Size\" \"256K x 256K\""));
				Assert.Contains("Button DISPLACEMENT", Step(output, "set \"Layout Preset\" Unity4"));
				Assert.Contains("Toggle N.R: True", Step(output, "click N.R#2"));
				Assert.Contains("TextField: Assets/Textures", Step(output, "click \"Add New Folder\""));
				Assert.DoesNotContain("TextField: Assets/Textures", Step(output, "click .."));
				Assert.DoesNotContain("TextField: Assets/", Step(output, "click \"OL Minus\""));
				string rebuilt = Step(output, "click Rebuild");
				Assert.Contains("Button Current (2)", rebuilt);
				Assert.Contains("Label Channels: 7 of 12", rebuilt);
				Assert.Equal("0", Field(p, VT, "m_layoutPreset"));
				Assert.Equal("true", Field(p, VT, "useDisplacement"));
				Assert.Matches("\"m_materialFolders\": \\[\\s*\"Assets/Materials\"\\s*\\]", p.Read(VT));
			}
		}

		[Fact]
		public void RebuildPacksAndUpdatesMaterials()
		{
			using (Project p = Setup(false))
			{
				long empty = Size(PageFile(p, VT));
				// Log Build Timing is clicked so that the rebuild logs its duration, which is how
				// the assertions detect that a build ran.
				string output = p.Run(Scene("menu", Settings, "click", "Log Build Timing", "tick", "1",
					"inspect", VT, "drop", "Assets/Materials", "click", "Rebuild"));
				string rebuilt = Step(output, "click Rebuild");
				Assert.Contains("Log: [ValreVio] Incremental build took", rebuilt);
				Assert.Contains("Texture Assets/Textures/brick_n.png (256 x 256) will be rescaled to the size of its base layer (128 x 128)", rebuilt);
				Assert.DoesNotContain("Label Border Waste: 0.00 %", rebuilt);
				Assert.True(Size(PageFile(p, VT)) > empty);
				string block = InfoBlock(p);
				Assert.Matches("\"z\": 0\\.0*[1-9]", block);
				// Packing is expected to leave brick.png with mipmaps off and a maximum size of
				// 64.
				Assert.Equal((false, 64), Import(p, "Assets/Textures/brick.png"));

				// The info block is zeroed by hand, and Force Update Materials must write back
				// exactly the block the rebuild produced.
				File.WriteAllText(p[Brick], p.Read(Brick).Replace(block, "\"_VTInfoBlock\": { \"x\": 0, \"y\": 0, \"z\": 0, \"w\": 0 }"));
				p.Run("inspect", VT, "click", "Force Update Materials");
				Assert.Equal(block, InfoBlock(p));
			}
		}

		[Fact]
		public void SavedMaterialChangeRebuildsOnUpdate()
		{
			using (Project p = Setup(true))
			{
				long before = Size(PageFile(p, VT));
				// Saving the changed grass.mat must not build by itself; the incremental build is
				// expected only within the following ticks.
				string output = p.Run(Scene("menu", Settings, "click", "Log Build Timing", "click", "Auto-resize Source Tex.",
					"texture", "Assets/Materials/grass.mat", "_BumpMap", "Assets/Textures/brick_n.png", "save", "tick", "5"));
				Assert.DoesNotContain("build took", Step(output, "save"));
				Assert.Contains("Log: [ValreVio] Incremental build took", Step(output, "tick 5"));
				Assert.NotEqual(before, Size(PageFile(p, VT)));
				// Auto-resize off: the new combo's sources keep their import settings.
				Assert.Equal((true, 2048), Import(p, "Assets/Textures/grass.png"));
			}
		}

		[Fact]
		public void PlayerBuildDeploysPageFiles()
		{
			using (Project p = Setup(true))
			{
				// Two builds in one session both deploy; the asset listed twice is taken once.
				string hash = Field(p, VT, "m_hashName");
				// Scene already adds VT to the manager, so the extra "vt" lists it twice. Both
				// builds must deploy without an error, and the second copy must match the page
				// file byte for byte.
				string output = p.Run(Scene("vt", VT, "build", "StandaloneLinux64", p["build/draft/game.x86_64"], "build", "StandaloneLinux64", p["build/again/game.x86_64"]));
				Assert.Contains("Deploying draft Virtual Textures", output);
				Assert.DoesNotContain("Error:", output);
				Assert.Equal(File.ReadAllBytes(PageFile(p, VT)), File.ReadAllBytes(p["build/again/game_Data/ValreVio/" + hash]));
				// With Deploy Optimized on, the draft message must not appear, and the optimized
				// file is compared entry by entry with the draft file.
				output = p.Run(Scene("menu", Settings, "click", "Deploy Optimized (slower)", "tick", "1", "build", "StandaloneLinux64", p["build/opt/game.x86_64"]));
				Assert.DoesNotContain("Deploying draft", output);
				// Each entry leads to the same record as in the draft; the records follow each other without a gap.
				long draftRecords, records;
				byte[][] draft = Pages(p["build/draft/game_Data/ValreVio/" + hash], out draftRecords), optimized = Pages(p["build/opt/game_Data/ValreVio/" + hash], out records);
				Assert.Equal(draft, optimized);
				Assert.Equal(optimized.Count(r => r != null), records);
				Assert.True(records < draftRecords);
				// WebGL is refused, and no page file may appear anywhere under its output folder.
				Assert.Contains("Only the following build targets are supported", p.Run(Scene("build", "WebGL", p["build/web/index.html"])));
				Assert.Empty(Directory.GetFiles(p["build/web"], hash, SearchOption.AllDirectories));
				// After a canceled rebuild, the build must report an invalid page file and must
				// not deploy it.
				output = p.Run(Scene("inspect", VT, "cancel", "click", "Rebuild", "build", "StandaloneLinux64", p["build/dirty/game.x86_64"]));
				Assert.Contains("Error: [ValreVio] Missing or invalid page file for Assets/VT.asset", output);
				Assert.False(File.Exists(p["build/dirty/game_Data/ValreVio/" + hash]));
				// The rebuild before deploy, canceled, is not run again.
				output = p.Run(Scene("menu", Settings, "click", "Log Build Timing", "click", "Rebuild Before Deploy", "tick", "1",
					"cancel", "build", "StandaloneLinux64", p["build/kept/game.x86_64"]));
				Assert.DoesNotContain("build took", output);
				Assert.True(File.Exists(p["build/kept/game_Data/ValreVio/" + hash]));
			}
		}

		[Fact]
		public void ConvertMaterialsBothWays()
		{
			using (Project p = new Project(Images))
			{
				Directory.CreateDirectory(p["extra"]);
				// An empty file stands in as the integration package, which is enough for the
				// conversion to offer it and log its import.
				File.WriteAllBytes(p["extra/UBER.unitypackage"], new byte[0]);
				// grass.mat, with no texture left, is not converted.
				string output = p.Run("materials", "Assets/Textures", "Standard", "Assets/Legacy", "texture", "Assets/Legacy/grass.mat", "_MainTex", "none",
					"add", "Assets/ValreVio/Integrations/UBER.unitypackage", p["extra/UBER.unitypackage"],
					"menu", Tools, "set", "Search Folder", "Assets/Legacy", "answer", "yes", "click", "Unity to Virtual");
				Assert.Contains("Do you wish to install ValreVio 2 integration for UBER ? [Yes/No] -> Yes", output);
				Assert.Contains("Log: Imported package Assets/ValreVio/Integrations/UBER.unitypackage", output);
				Assert.Equal("ValreVio/Standard", Field(p, "Assets/Legacy/brick.mat", "shader"));
				Assert.Equal("Standard", Field(p, "Assets/Legacy/grass.mat", "shader"));
				p.Run("menu", Tools, "set", "Search Folder", "Assets/Legacy", "click", "Virtual to Unity");
				Assert.Equal("Standard", Field(p, "Assets/Legacy/brick.mat", "shader"));
			}
		}

		[Fact]
		public void AssignLayerToValreVioObjects()
		{
			using (Project p = new Project(Images))
			{
				// Rock uses a material from Assets/Legacy, made with the plain Standard shader, so
				// only Wall and Ground count as compatible.
				string output = p.Run("materials", "Assets/Textures", "ValreVio/Standard", "Assets/Materials", "materials", "Assets/Textures", "Standard", "Assets/Legacy",
					"mesh", "Wall", Brick, "terrain", "Ground", "Assets/Materials/grass.mat", "mesh", "Rock", "Assets/Legacy/brick.mat",
					"menu", Tools, "click", "Assign Layer Tool",
					"set", "Use this tool to set a specific layer - e.g. Virtualized - on all objects that have been assigned ValreVio materials.", "Water",
					"click", "Assign Layer");
				Assert.Contains("Log: [ValreVio] Assigned Water to 2 compatible objects.", Step(output, "click \"Assign Layer\""));
				// The session's scene objects: Water is layer 4; Rock's material is not a ValreVio one.
				Dictionary<string, int> layers = Object.FindObjectsOfType(typeof(GameObject)).Cast<GameObject>().ToDictionary(g => g.name, g => g.layer);
				Assert.Equal(new[] { 4, 4, 0 }, new[] { layers["Wall"], layers["Ground"], layers["Rock"] });
			}
		}

		[Fact]
		public void TranscodePngToTga()
		{
			using (Project p = new Project(Images))
			{
				string output = p.Run("materials", "Assets/Textures", "ValreVio/Standard", "Assets/Materials",
					"menu", Tools, "click", "Transcode Textures Tool", "set", "Source Format", "PNG", "set", "Target Format", "TGA", "click", "Transcode");
				Assert.Contains("Log: [ValreVio] Transcoded 3 textures.", output);
				Assert.Equal("Assets/Textures/brick_n.tga", Field(p, Brick, "_BumpMap"));
				byte[] tga = File.ReadAllBytes(p["Assets/Textures/brick.tga"]);
				// A TGA header stores the image width little-endian at bytes 12 and 13, so 128
				// confirms brick.png's size was kept.
				Assert.Equal(128, tga[12] | tga[13] << 8);
			}
		}

		[Fact]
		public void CleanupCacheDeletesOrphanPageFiles()
		{
			using (Project p = new Project(Images))
			{
				p.Run("menu", Create, "menu", Create);
				string kept = PageFile(p, NewVT), orphan = PageFile(p, "Assets/New Virtual Texture 1.asset");
				// Cleanup runs after the second asset's deletion, so its page file is the orphan
				// and the first asset's page file must stay.
				p.Run("delete", "Assets/New Virtual Texture 1.asset", "menu", Tools, "click", "Cleanup Cache Tool", "click", "Cleanup");
				Assert.True(File.Exists(kept) && !File.Exists(orphan));
			}
		}

		[Fact]
		public void SettingsUserOptionsAndCacheFolder()
		{
			using (Project p = new Project())
			{
				Directory.CreateDirectory(p["Assets/Cache"]);
				// A new project: no page file yet.
				string output = p.Run("menu", Settings, "answer", "no", "click", "Auto-resize Source Tex.", "click", "Rebuild Before Deploy",
					"set", "Build Thread Count", "1", "folder", "Assets/Cache", "click", "...");
				Assert.Matches("-> Do Not Disable\\n[^>]*Toggle Auto-resize Source Tex.: True", output);
				Assert.Contains("Toggle Rebuild Before Deploy: True", Step(output, "click \"Rebuild Before Deploy\""));
				Assert.Contains("IntSlider Build Thread Count: 1", Step(output, "set \"Build Thread Count\" 1"));
				Assert.Contains("Log: [ValreVio] Cache folder is now located at /Assets/Cache/", Step(output, "click ..."));
				// The chosen cache folder is persisted in ProjectSettings/AmplifySettings.asset,
				// and "R" in the next session resets both the field and that file.
				Assert.Contains("/Assets/Cache/", p.Read("ProjectSettings/AmplifySettings.asset"));
				output = p.Run("menu", Settings, "click", "R");
				Assert.Contains("TextField Cache Folder: /Library/ValreVioPages/", Step(output, "click R"));
				Assert.Contains("/Library/ValreVioPages/", p.Read("ProjectSettings/AmplifySettings.asset"));
			}
		}

		[Fact]
		public void AboutShowsVersion()
		{
			using (Project p = new Project())
				Assert.Contains("Label Version " + VersionInfo.StaticToString(), p.Run("menu", "Window/ValreVio/About"));
		}

		[Fact]
		public void DuplicateIsDetectedAndIndicesStayUnique()
		{
			using (Project p = Setup(true))
			{
				// The duplicate is added to the manager and a tick runs, after which the two
				// assets must hold distinct indices.
				p.Run(Scene("inspect", VT, "set", "Hardware Level", "High", "click", "Rebuild", "duplicate", VT, "vt", "Assets/VT 1.asset", "tick", "1"));
				Assert.Equal(new[] { "0", "1" }, new[] { Field(p, VT, "m_assetIndex"), Field(p, "Assets/VT 1.asset", "m_assetIndex") });
				// Found from the original's inspector, the duplicate (the later file) is the one reset.
				File.SetLastWriteTime(p["Assets/VT 1.asset"], DateTime.Now.AddMinutes(1));
				string hash = Field(p, VT, "m_hashName");
				// Opening both inspectors must keep the original's hash and folders, and give the
				// duplicate a new hash and an empty folder list while it keeps the High hardware
				// level.
				string output = p.Run(Scene("inspect", VT, "inspect", "Assets/VT 1.asset"));
				Assert.Contains("Log: [ValreVio] Detected duplicated Virtual Texture VT 1.", output);
				Assert.Contains("Popup Hardware Level: High", Step(output, "inspect \"Assets/VT 1.asset\""));
				Assert.Equal(hash, Field(p, VT, "m_hashName"));
				Assert.NotEqual(hash, Field(p, "Assets/VT 1.asset", "m_hashName"));
				Assert.Matches("\"m_materialFolders\": \\[\\]", p.Read("Assets/VT 1.asset"));
				Assert.Contains("Assets/Materials", p.Read(VT));
			}
		}

		[Fact]
		public void PlayModeStopsAndRestartsTheEditor()
		{
			using (Project p = new Project(Images))
			{
				string output = p.Run("menu", Tools, "play", "draw", "stop", "draw");
				// The transcript is split at each draw action. The draw made during play must show
				// no Search Folder before the next action, and the one after stop must show it
				// again.
				string[] draws = output.Split("\n> draw\n").Skip(1).ToArray();
				Assert.DoesNotContain("Search Folder", draws[0].Substring(0, draws[0].IndexOf("\n> ")));
				Assert.Contains("TextField Search Folder: Assets", draws[1]);
			}
		}

		[Fact]
		public void OldVersionAssetAsksToRebuild()
		{
			using (Project p = Setup(true))
			{
				// Setting m_major to 1 makes the asset look as if it came from an older major
				// version, which the next change should detect.
				File.WriteAllText(p[VT], Regex.Replace(p.Read(VT), "\"m_major\": \\d+", "\"m_major\": 1"));
				string[] change = { "texture", "Assets/Materials/grass.mat", "_BumpMap", "Assets/Textures/brick_n.png", "save", "tick", "5" };
				// Declining the rebuild must leave m_major at 1. Accepting it in the next session
				// must rebuild, stamp the current major version and clear m_dirty.
				string output = p.Run(Scene(new[] { "answer", "no" }.Concat(change).ToArray()));
				Assert.Contains("Asset VT was created using ValreVio 1.0.0.", output);
				Assert.Contains("[Rebuild/Cancel] -> Cancel", output);
				Assert.Equal("1", Field(p, VT, "m_major"));
				Assert.Contains("[Rebuild/Cancel] -> Rebuild", p.Run(Scene(new[] { "answer", "yes" }.Concat(change).ToArray())));
				Assert.Equal(VersionInfo.Major.ToString(), Field(p, VT, "m_major"));
				Assert.Equal("false", Field(p, VT, "m_dirty"));
			}
		}
	}
}
