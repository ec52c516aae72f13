/*
 * Exercises the asset side of ValreVio in two ways: direct AssetMonitor calls made inside Rules.In
 * after the project is opened, and whole editor sessions run with Project.Run. After the sessions,
 * the tests parse the binary cache and settings files those sessions leave behind. ReadCache,
 * WriteCache and ReadSettings mirror those file layouts. A test can therefore doctor a file
 * between two runs and check what the next session keeps, rehashes or drops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using UnityEditor;
using Xunit;

namespace ValreVio.Tests
{
	/// <summary>
	/// What the rule tests share: direct calls inside a project, and reading the files sessions leave.
	/// </summary>
	static class Rules
	{
		public const string Vt = "Assets/New Virtual Texture.asset";

		// Runs code of the default context with the project open, then puts the working directory back.
		public static void In(Project p, Action action)
		{
			// Inside action, relative paths such as Assets/T/a.png resolve against the project, as
			// the monitor test relies on. The saved directory is restored in finally even when
			// action throws, so later tests start from the same place.
			string cwd = Directory.GetCurrentDirectory();
			try
			{
				Host.OpenProject(p.Folder);
				action();
			}
			finally
			{
				Directory.SetCurrentDirectory(cwd);
			}
		}

		// The images of Assets/Textures get materials on ValreVio/Standard in Assets/Materials, gathered by a new
		// Virtual Texture (the settings given first) and built.
		public static string Build(Project p, params string[] settings)
		{
			// Verbs are followed by their arguments in session order: make the materials, create
			// and inspect the asset, apply the caller's settings while it is inspected, then drop
			// the materials folder on it and click Rebuild.
			List<string> actions = new List<string> { "materials", "Assets/Textures", "ValreVio/Standard", "Assets/Materials",
				"menu", "Assets/Create/ValreVio/Virtual Texture", "inspect", Vt };
			actions.AddRange(settings);
			actions.AddRange(new[] { "drop", "Assets/Materials", "click", "Rebuild" });
			return p.Run(actions.ToArray());
		}

		public static JsonNode Fields(Project p, string asset = Vt) { return JsonNode.Parse(p.Read(asset))["fields"]; }

		public static List<JsonNode> Combos(Project p, string list, string asset = Vt)
		{
			// AsArray throws if the named member of m_collection is not an array.
			return Fields(p, asset)["m_collection"][list].AsArray().ToList();
		}

		// The combo of the image of that width.
		public static JsonNode Combo(IEnumerable<JsonNode> combos, int width) { return combos.Single(c => (int)c["m_width"] == width); }

		public static int[] Rect(JsonNode combo)
		{
			JsonNode r = combo["m_packedRect"];
			return new[] { (int)r["x"], (int)r["y"], (int)r["width"], (int)r["height"] };
		}

		/// <summary>
		/// Bitwise CRC-32 over the whole array: it starts from all ones, folds in each byte low bit
		/// first and inverts at the end. For the ASCII bytes of 123456789 it gives 0xCBF43926.
		/// </summary>
		public static uint Crc(byte[] data)
		{
			uint c = 0xFFFFFFFFu;
			foreach (byte b in data)
			{
				c ^= b;
				for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
			}
			return ~c;
		}
	}

	/// <summary>
	/// The rules of the asset side: which images are watched, how tiled sets are told, the monitor's cache file
	/// and entry table, and the project settings file.
	/// </summary>
	public class RuleTests
	{
		const string CacheFile = "Library/AmplifyCache/assetmonitorcache.db";
		const string SettingsFile = "ProjectSettings/AmplifySettings.asset";

		/// <summary>
		/// The extension check ignores case: .Png passes like .png, while .gif is refused.
		/// </summary>
		[Theory]
		[InlineData("Assets/T/rock.png", true)]
		[InlineData("Assets/T/rock.Png", true)]
		[InlineData("Assets/T/rock.gif", false)]
		public void ImageSupportByExtension(string path, bool supported)
		{
			Assert.Equal(supported, AssetMonitor.CheckImageSupport(path));
		}

		[Theory]
		[InlineData("rock.png", true)]
		[InlineData("rock.dds", false)]
		public void ImageSupportByFormat(string path, bool supported)
		{
			FREE_IMAGE_FORMAT found;
			Assert.Equal(supported, AssetMonitor.CheckImageSupport(path, out found));
		}

		/// <summary>
		/// UDIM tiles number 1001 + u + 10·v, so rock_1001, rock_1010 and rock_1011 reach u = 9 and
		/// v = 1, giving a 10 by 2 grid. The u/v and x/y rows count the same way, with one-based
		/// indices for OpenGL and zero-based ones for DirectX and TopLeft; the 0 variants use
		/// zero-padded numbers.
		/// </summary>
		[Theory]
		[InlineData("rock_1001 rock_1002 rock_1011 rock_1012 rock_n", "rock_1001", UVGridType.UDIM, 2, 2)]
		[InlineData("rock_1001 rock_1002 rock_1003 rock_1004 rock_1005 rock_1006 rock_1007 rock_1008 rock_1009 rock_1010", "rock_1001", UVGridType.UDIM, 10, 1)]
		[InlineData("rock_1001 rock_1010 rock_1011", "rock_1001", UVGridType.UDIM, 10, 2)]
		[InlineData("rock.1001 rock.1002", "rock.1001", UVGridType.UDIM, 2, 1)]
		[InlineData("rock_u1_v1 rock_u2_v1 rock_u1_v2", "rock_u1_v1", UVGridType.OpenGL, 2, 2)]
		[InlineData("rock_u01_v01 rock_u03_v01", "rock_u01_v01", UVGridType.OpenGL0, 3, 1)]
		[InlineData("rock_u0_v0 rock_u1_v0 rock_u2_v1", "rock_u0_v0", UVGridType.DirectX, 3, 2)]
		[InlineData("rock_u00_v00 rock_u01_v00", "rock_u00_v00", UVGridType.DirectX0, 2, 1)]
		[InlineData("rock_x0_y0 rock_x0_y1", "rock_x0_y0", UVGridType.TopLeft, 1, 2)]
		[InlineData("rock_x00_y00 rock_x01_y01", "rock_x00_y00", UVGridType.TopLeft0, 2, 2)]
		[InlineData("rock_1001 other_1002", "rock_1001", UVGridType.None, 1, 1)]
		[InlineData("brick_1002 brick_1003", "brick_1002", UVGridType.None, 1, 1)]
		// Other names sharing the prefix: a set of its own, names without the letter, files in a folder of the name.
		[InlineData("rock_1001 rock_1002 rockwall_1003 rock/a", "rock_1001", UVGridType.UDIM, 2, 1)]
		[InlineData("rock_u0_v0 rock_u1_v0 rock_stone", "rock_u0_v0", UVGridType.DirectX, 2, 1)]
		[InlineData("rock_x0_y0 rock_x0_y1 rock_stone", "rock_x0_y0", UVGridType.TopLeft, 1, 2)]
		public void TextureGridFromTileNames(string images, string image, UVGridType type, int width, int height)
		{
			// Each name becomes a 4x4 PNG under Assets/T; a name such as rock/a lands in a
			// subfolder named like the prefix.
			string[] names = images.Split(' ');
			using (Project p = new Project(names.Select(n => "Assets/T/" + n + ".png:4x4").ToArray()))
			{
				// These need initial values because the compiler can't tell whether the lambda
				// ran, and they are read after it.
				UVGridType foundType = UVGridType.None;
				int foundWidth = 0, foundHeight = 0;
				Rules.In(p, () => AssetMonitor.TryExtractTextureGridInfo("Assets/T/" + image + ".png", out foundType, out foundWidth, out foundHeight, null));

				Assert.Equal(type, foundType);
				Assert.Equal(width, foundWidth);
				Assert.Equal(height, foundHeight);
			}
		}

		/// <summary>
		/// Layout: a length-prefixed signature string, an Int32 count, then per entry the path, the
		/// GUID string, and the checksum and time as Int64 values. A repeated path keeps its last
		/// entry.
		/// </summary>
		static Dictionary<string, (string Guid, long Crc, long Time)> ReadCache(Project p, out string signature)
		{
			var entries = new Dictionary<string, (string Guid, long Crc, long Time)>();
			using (BinaryReader r = new BinaryReader(File.OpenRead(p[CacheFile])))
			{
				signature = r.ReadString();
				for (int n = r.ReadInt32(); n > 0; n--)
					entries[r.ReadString()] = (r.ReadString(), r.ReadInt64(), r.ReadInt64());
			}
			return entries;
		}

		/// <summary>
		/// Writes the layout ReadCache reads, truncating any existing file, so the next session
		/// sees a doctored cache.
		/// </summary>
		static void WriteCache(Project p, string signature, Dictionary<string, (string Guid, long Crc, long Time)> entries)
		{
			using (BinaryWriter w = new BinaryWriter(File.Create(p[CacheFile])))
			{
				w.Write(signature);
				w.Write(entries.Count);
				foreach (var e in entries)
				{
					w.Write(e.Key); w.Write(e.Value.Guid); w.Write(e.Value.Crc); w.Write(e.Value.Time);
				}
			}
		}

		[Fact]
		public void CacheFileKeepsUnchangedRehashesChangedAndDropsVanished()
		{
			using (Project p = new Project("Assets/T/a.png:8x8", "Assets/T/b.png:16x8", "Assets/T/c.png:8x16"))
			{
				string signature;
				p.Run();
				var cache = ReadCache(p, out signature);
				foreach (string image in new[] { "a", "b", "c" })
				{
					string path = "Assets/T/" + image + ".png";
					// The cache stores the checksum as an Int64, so it is cast to uint to compare
					// with Rules.Crc.
					Assert.Equal(Rules.Crc(File.ReadAllBytes(p[path])), (uint)cache[path].Crc);
					Assert.NotEqual("", cache[path].Guid);
				}

				// a's checksum as the file says (its time unchanged), b changed since, c gone, and an entry for a file never there.
				cache["Assets/T/a.png"] = (cache["Assets/T/a.png"].Guid, 12345, cache["Assets/T/a.png"].Time);
				cache["Assets/T/gone.png"] = ("0123", 1, 1);
				WriteCache(p, signature, cache);
				Project.Png(p["Assets/T/b.png"], 16, 16);
				// An hour ahead makes b's time differ from the cached one even if both writes fall
				// in the same timestamp tick.
				File.SetLastWriteTime(p["Assets/T/b.png"], DateTime.Now.AddHours(1));
				File.Delete(p["Assets/T/c.png"]);

				// The second session must trust a's 12345 because its time is unchanged, rehash b,
				// and drop both entries that have no file.
				p.Run();
				cache = ReadCache(p, out signature);
				Assert.Equal(12345, cache["Assets/T/a.png"].Crc);
				Assert.Equal(Rules.Crc(File.ReadAllBytes(p["Assets/T/b.png"])), (uint)cache["Assets/T/b.png"].Crc);
				Assert.False(cache.ContainsKey("Assets/T/c.png"));
				Assert.False(cache.ContainsKey("Assets/T/gone.png"));
			}
		}

		[Fact]
		public void CacheFileOfAnotherSignatureIsIgnored()
		{
			using (Project p = new Project("Assets/T/a.png:8x8"))
			{
				string signature;
				p.Run();
				var cache = ReadCache(p, out signature);
				cache["Assets/T/a.png"] = (cache["Assets/T/a.png"].Guid, 12345, cache["Assets/T/a.png"].Time);
				// Any signature unlike the session's own makes the next run reject the whole file.
				WriteCache(p, "{00000000-0000-0000-0000-000000000000}", cache);

				p.Run();
				// The rejected file was closed: no one else holds it.
				new FileStream(p[CacheFile], FileMode.Open, FileAccess.Read, FileShare.None).Dispose();
				cache = ReadCache(p, out string written);
				// The rejected file was replaced: it carries the session's signature again, and
				// a's fake 12345 gave way to the real CRC.
				Assert.Equal(signature, written);
				Assert.Equal(Rules.Crc(File.ReadAllBytes(p["Assets/T/a.png"])), (uint)cache["Assets/T/a.png"].Crc);
			}
		}

		[Fact]
		public void MonitorEntryLivesWhileLookedUpBetweenCleanups()
		{
			using (Project p = new Project("Assets/T/a.png", "Assets/T/b.png"))
			{
				Rules.In(p, () =>
				{
					// Start comes before any GetEntry; Stop sits in finally so a failing assertion
					// still stops the monitor.
					AssetMonitor monitor = new AssetMonitor();
					monitor.Start();
					try
					{
						AssetMonitor.TextureEntry a = monitor.GetEntry("Assets/T/a.png");
						AssetMonitor.TextureEntry b = monitor.GetEntry("Assets/T/b.png");
						Assert.Equal(Rules.Crc(File.ReadAllBytes("Assets/T/a.png")), (uint)a.CRC);
						Assert.Same(a, monitor.GetEntry("Assets/T/a.png"));

						// Both were looked up since the last cleanup; then only a is.
						monitor.Cleanup();
						Assert.Same(a, monitor.GetEntry("Assets/T/a.png"));
						monitor.Cleanup();
						Assert.Same(a, monitor.GetEntry("Assets/T/a.png"));
						// b was not looked up after the first cleanup, so the second one dropped
						// it and GetEntry built a new entry.
						Assert.NotSame(b, monitor.GetEntry("Assets/T/b.png"));

						// A modified file's entry goes at the next cleanup, looked up or not.
						monitor.AssetModified(new AssetFileInfo("Assets/T/a.png"));
						// AssetModified alone doesn't evict; the old entry is served until Cleanup
						// runs.
						Assert.Same(a, monitor.GetEntry("Assets/T/a.png"));
						monitor.Cleanup();
						Assert.NotSame(a, monitor.GetEntry("Assets/T/a.png"));
					}
					finally
					{
						monitor.Stop();
					}
				});
			}
		}

		/// <summary>
		/// Layout: the signature string, an Int32 pair count, key and value strings, then two Int32
		/// values these tests require to be zero. Add throws on a repeated key, which fails the
		/// test.
		/// </summary>
		static Dictionary<string, string> ReadSettings(Project p, out string signature)
		{
			Dictionary<string, string> values = new Dictionary<string, string>();
			using (BinaryReader r = new BinaryReader(File.OpenRead(p[SettingsFile])))
			{
				signature = r.ReadString();
				for (int n = r.ReadInt32(); n > 0; n--)
					values.Add(r.ReadString(), r.ReadString());
				Assert.Equal(0, r.ReadInt32());
				Assert.Equal(0, r.ReadInt32());
			}
			return values;
		}

		[Fact]
		public void SettingsFileIsCreatedSavedAndLoaded()
		{
			using (Project p = new Project())
			{
				// Project() writes no images, so this call creates the project folder itself as
				// well as Assets/Cache.
				Directory.CreateDirectory(p["Assets/Cache"]);
				p.Run();
				string signature;
				Assert.Empty(ReadSettings(p, out signature));
				Assert.Equal("{475EFAE0-A8A8-493F-A83A-67E718F595BD}", signature);

				// The folder saved in one session is read back in the next.
				p.Run("menu", "Window/ValreVio/Settings", "folder", "Assets/Cache", "click", "...");
				// The saved folder comes back with a leading and a trailing slash.
				Assert.Contains("TextField Cache Folder: /Assets/Cache/", p.Run("menu", "Window/ValreVio/Settings"));
			}
		}

		[Fact]
		public void SettingsFileOfAnotherSignatureKeepsTheValues()
		{
			using (Project p = new Project())
			{
				Directory.CreateDirectory(p["Assets/Cache"]);
				// Written in the settings layout: an unlike signature, one pair setting the cache
				// folder to /Elsewhere/, and the two zero Int32 values.
				string other = Path.Combine(p.Folder, "other.asset");
				using (BinaryWriter w = new BinaryWriter(File.Create(other)))
				{
					w.Write("{00000000-0000-0000-0000-000000000000}");
					w.Write(1); w.Write("ValreVio.CacheFolder"); w.Write("/Elsewhere/"); w.Write(0); w.Write(0);
				}

				// The editor restarts after play mode and loads the file, now another's.
				string output = p.Run("menu", "Window/ValreVio/Settings", "folder", "Assets/Cache", "click", "...", "play",
					"change", SettingsFile, other, "stop", "menu", "Window/ValreVio/Settings");
				// Only output after the stop step is checked. If the marker is missing, IndexOf
				// gives -1 and Substring throws.
				output = output.Substring(output.IndexOf("> stop"));
				Assert.Contains("Warning: [ValreVio] Failed importing \"" + SettingsFile + "\"", output);
				// The session kept /Assets/Cache/ rather than taking /Elsewhere/ from the rejected
				// file.
				Assert.Contains("TextField Cache Folder: /Assets/Cache/", output);
			}
		}
	}
}
