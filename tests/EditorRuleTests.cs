/*
 * Checks single editor rules in isolation. It covers the deployment folder that
 * InternalEditor.ValidateDeployment picks per build target, an AsyncRead that fails only when it
 * is ended, and the play mode handler still restarting the editor once an inspector has been
 * collected. It also covers moving the cache folder from the settings window and
 * TextureCollector.FilterMaterials choosing materials by search folder. Tests that need a project
 * open one in a using block so it is disposed, and drive it through Run with action strings or
 * through Rules.In.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEditor;
using Xunit;

namespace ValreVio.Tests
{
	/// <summary>
	/// The rules of the editor's tools and settings: where page files are deployed, moving the cache folder, the
	/// and which materials the search folders take.
	/// </summary>
	public class EditorRuleTests
	{
		[Theory]
		[InlineData(BuildTarget.StandaloneOSXIntel64, "/b/Game.app", "/b/Game.app/Contents/Data/ValreVio/")]
		[InlineData(BuildTarget.StandaloneLinux64, "", "")]
		public void DeploymentPathPerTargetFamily(BuildTarget target, string build, string expected)
		{
			string location;
			// The return value must be true exactly when a location is expected. For OSX,
			// "/b/Game.app" maps to "/b/Game.app/Contents/Data/ValreVio/", while the Linux case
			// with an empty build path expects false and an empty location.
			Assert.Equal(expected != "", InternalEditor.ValidateDeployment(target, build, out location));
			Assert.Equal(expected, location);
		}

		// A read of the deploy copy that fails ends in its exception.
		[Fact]
		public void FailedReadThrowsAtItsEnd()
		{
			MemoryStream closed = new MemoryStream(new byte[8]);
			// The stream is disposed before AsyncRead is built, and the test expects the
			// ObjectDisposedException from EndRead rather than from the constructor.
			closed.Dispose();
			AsyncRead read = new AsyncRead(closed, new byte[8], 0, 8);
			Assert.Throws<ObjectDisposedException>(() => read.EndRead());
		}

		// An inspector closed and collected leaves the play mode handler: leaving play mode starts the editor again.
		[Fact]
		public void PlayModeRestartsTheEditorAfterAnInspectorIsCollected()
		{
			using (Project p = new Project())
			{
				Rules.In(p, () =>
				{
					Host.LoadEditor(typeof(InternalEditor).Assembly, typeof(VirtualTextureBase).Assembly);
					try
					{
						// The inspector lives only inside a non-inlined call, so no local here
						// keeps it reachable; the collection and the finalizer wait then run
						// before play mode is entered.
						OpenAndCloseInspector();
						GC.Collect();
						GC.WaitForPendingFinalizers();
						Host.EnterPlayMode();
						Host.ExitPlayMode();
						Assert.True(InternalEditor.Instance.Started);
					}
					finally
					{
						// Being in the finally block, this play mode entry runs whether or not the
						// assertion above held.
						Host.EnterPlayMode();
					}
				});
			}
		}

		/// <summary>
		/// Without NoInlining the editor and its asset could end up in the caller's frame and
		/// survive the GC.Collect there.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		static void OpenAndCloseInspector()
		{
			UnityEngine.Object.DestroyImmediate(Editor.CreateEditor(UnityEngine.ScriptableObject.CreateInstance(typeof(VirtualTexture))));
		}

		const string Move = "Assets/Cache";

		/// <summary>
		/// The page file is named by the asset's m_hashName field, read through Rules.Fields.
		/// </summary>
		static string PageFile(Project p) { return "Library/ValreVioPages/" + (string)Rules.Fields(p)["m_hashName"]; }

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void CacheMoveAsksBeforeOverwriting(bool overwrite)
		{
			using (Project p = new Project())
			{
				p.Run("menu", "Assets/Create/ValreVio/Virtual Texture");
				string page = PageFile(p), target = Move + "/" + Path.GetFileName(page);
				byte[] built = File.ReadAllBytes(p[page]);
				Directory.CreateDirectory(p[Move]);
				File.WriteAllText(p[target], "old");

				// The "answer" action supplies the reply to the overwrite dialog; "folder" then
				// "click ..." picks Assets/Cache as the new cache folder.
				string output = p.Run("menu", "Window/ValreVio/Settings", "answer", overwrite ? "yes" : "no", "folder", Move, "click", "...");
				Assert.Contains("Dialog: ValreVio Message!: File already exists in destination. Do you wish to overwrite it?", output);
				// Declined, the file stays where it was; the folder changes either way.
				Assert.Contains("Log: [ValreVio] Cache folder is now located at /Assets/Cache/", output);
				// With overwrite, the target holds the built page bytes and the source is gone;
				// declined, the target keeps "old" and the source page file is still there.
				Assert.Equal(overwrite ? built : new byte[] { (byte)'o', (byte)'l', (byte)'d' }, File.ReadAllBytes(p[target]));
				Assert.Equal(!overwrite, File.Exists(p[page]));
			}
		}

		[Fact]
		public void FailedCacheCopyIsReverted()
		{
			using (Project p = new Project())
			{
				Directory.CreateDirectory(p[Move]);
				// "cancel" before the click makes the copy fail, which should bring back the old
				// folder.
				string output = p.Run("menu", "Assets/Create/ValreVio/Virtual Texture", "menu", "Window/ValreVio/Settings",
					"folder", Move, "cancel", "click", "...");
				string page = PageFile(p);
				Assert.Contains("Warning: [ValreVio] Failed moving cache folder. Reverted back to \"/Library/ValreVioPages/\".", output);
				// Only the output before the last "| Button ..." line is checked, so the text
				// field has to show the old folder in that drawing.
				Assert.EndsWith("TextField Cache Folder: /Library/ValreVioPages/", output.Substring(0, output.LastIndexOf("| Button ...")).TrimEnd());
				Assert.False(File.Exists(p[Move + "/" + Path.GetFileName(page)]));
				// The page file must still be over 1 MiB (1 << 20 = 1048576 bytes), so the failed
				// move did not truncate it.
				Assert.True(new FileInfo(p[page]).Length > 1 << 20);
			}
		}

		[Fact]
		public void MaterialsOfEverySearchFolderAreTaken()
		{
			VirtualTextureBase asset = (VirtualTextureBase)UnityEngine.ScriptableObject.CreateInstance(typeof(VirtualTexture));
			TextureCollector collector = new TextureCollector(null, asset);
			string[] assets = { "Assets/Long Folder Name/Materials/a.mat", "Assets/M/b.mat", "Assets/M/b.png", "Assets/Mats/c.mat", "Assets/Other/d.mat" };

			// One folder is given without a trailing slash and one with it. "Assets/M/" must take
			// b.mat but not "Assets/Mats/c.mat", b.png is dropped as not a material, d.mat lies
			// outside both folders, and the input order is kept.
			List<string> taken = collector.FilterMaterials(assets, new HashSet<string> { "Assets/Long Folder Name/Materials", "Assets/M/" });
			Assert.Equal(new[] { "Assets/Long Folder Name/Materials/a.mat", "Assets/M/b.mat" }, taken);
		}
	}
}
