// The example host: plays Unity's part around the ValreVio editor for one editor session.
// Usage: Example <project folder> [action args...]... (see README.md for the actions).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using UnityEditor;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValreVio.Example
{
	public static class Program
	{
		public static int Main(string[] args) { return Run(args); }

		// Argument count of each action.
		static readonly Dictionary<string, int> s_arity = new Dictionary<string, int>
		{
			{ "materials", 3 }, { "texture", 3 }, { "mesh", 2 }, { "terrain", 2 }, { "manager", 0 }, { "vt", 1 },
			{ "menu", 1 }, { "inspect", 1 }, { "draw", 0 }, { "click", 1 }, { "set", 2 }, { "drop", 1 },
			{ "answer", 1 }, { "folder", 1 }, { "cancel", 0 },
			{ "save", 0 }, { "add", 2 }, { "change", 2 }, { "rename", 2 }, { "move", 2 }, { "delete", 1 }, { "duplicate", 1 },
			{ "tick", 1 }, { "play", 0 }, { "stop", 0 }, { "build", 2 },
		};

		static Assembly s_runtime;
		static object s_view;

		// Runs one editor session: opens the project, installs the package, loads the editor and plays the actions in order.
		public static int Run(string[] args)
		{
			// The session returns 2 when no project folder is given, 1 at the first unknown action
			// or short argument list (the actions before it have already run), and 0 when every
			// action has run; an exception from an action leaves Run after the finally block.
			if (args.Length == 0)
			{
				Console.WriteLine("usage: Example <project folder> [action args...]...  actions: " + string.Join(", ", s_arity.Keys));
				return 2;
			}
			// The working directory is saved here so the finally block can restore it however the
			// session ends.
			string cwd = Directory.GetCurrentDirectory();
			string project = Path.GetFullPath(args[0]);
			// Each session gets its own load of the project's assemblies, as each Unity editor start gets a new script domain.
			ScriptDomain domain = new ScriptDomain();
			try
			{
				// Within this scope, loads by assembly name that go through contextual reflection
				// resolve in the session's ScriptDomain rather than the default context.
				using (domain.EnterContextualReflection())
				{
					InstallPackage(project);
					Directory.CreateDirectory(Path.Combine(project, "ProjectSettings"));
					Host.OpenProject(project);
					Assembly editor = domain.LoadFromAssemblyName(new AssemblyName("Assembly-CSharp-Editor"));
					// Kept in a static field so the manager and vt actions can look up types by
					// name in this session's copy of Assembly-CSharp.
					s_runtime = domain.LoadFromAssemblyName(new AssemblyName("Assembly-CSharp"));
					// Cleared because statics outlive a Run call, so Show won't redraw or destroy
					// a view left from an earlier session.
					s_view = null;
					Host.LoadEditor(editor, s_runtime);
					Host.Tick(1);
					for (int i = 1; i < args.Length; )
					{
						int arity;
						// The action's last argument sits at index i + arity and must exist; with
						// four arguments, an arity-2 action at i = 2 needs args[4] and is
						// rejected.
						if (!s_arity.TryGetValue(args[i], out arity) || i + arity >= args.Length)
						{
							Console.WriteLine("Unknown action or missing arguments: " + string.Join(" ", args.Skip(i)));
							return 1;
						}
						string[] a = args.Skip(i + 1).Take(arity).ToArray();
						// Echoes the action with its arguments, quoting any argument that has a
						// space in it.
						Console.WriteLine("> " + args[i] + (a.Length > 0 ? " " + string.Join(" ", a.Select(s => s.Contains(' ') ? "\"" + s + "\"" : s)) : ""));
						Do(args[i], a);
						i += 1 + arity;
					}
				}
			}
			finally
			{
				Directory.SetCurrentDirectory(cwd);
			}
			return 0;
		}

		// Unity imports the package into Assets/ValreVio; files already there and unchanged are left alone.
		static void InstallPackage(string project)
		{
			// The package folder comes from assembly metadata keyed PackageFolder; First throws
			// when that entry is missing.
			string package = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(m => m.Key == "PackageFolder").Value;
			foreach (string file in Directory.GetFiles(package, "*", SearchOption.AllDirectories))
			{
				string target = Path.Combine(project, "Assets", "ValreVio", Path.GetRelativePath(package, file));
				// Both files are read in full and compared byte for byte, so only new or changed
				// files get copied.
				if (File.Exists(target) && File.ReadAllBytes(target).SequenceEqual(File.ReadAllBytes(file)))
					continue;
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target, true);
			}
		}

		/// <summary>
		/// Run looks every action up in s_arity first, and each key there has a case here, so the
		/// argument array always has the expected length.
		/// </summary>
		static void Do(string action, string[] a)
		{
			switch (action)
			{
				// The user's own content.
				case "materials": MakeMaterials(a[0], a[1], a[2]); break;
				case "texture":
					Material mat = AssetDatabase.LoadAssetAtPath<Material>(a[0]);
					mat.SetTexture(a[1], AssetDatabase.LoadAssetAtPath<Texture2D>(a[2]));
					EditorUtility.SetDirty(mat);
					break;
				case "mesh":
					GameObject go = new GameObject(a[0]);
					go.AddComponent<MeshFilter>().sharedMesh = new Mesh();
					go.AddComponent<MeshRenderer>().sharedMaterials = new Material[] { AssetDatabase.LoadAssetAtPath<Material>(a[1]) };
					break;
				case "terrain": new GameObject(a[0]).AddComponent<Terrain>().materialTemplate = AssetDatabase.LoadAssetAtPath<Material>(a[1]); break;
				// Adds ValreVioManager when the runtime assembly defines that type, otherwise
				// ValreVioManagerBase itself.
				case "manager": new GameObject("ValreVio Manager").AddComponent(s_runtime.GetType("ValreVio.ValreVioManager") ?? s_runtime.GetType("ValreVio.ValreVioManagerBase")); break;
				case "vt":
					Type manager = s_runtime.GetType("ValreVio.ValreVioManagerBase");
					// Instance is set in the manager's OnEnable, so this needs a manager that has
					// been enabled, for example by an earlier manager action.
					object instance = manager.GetProperty("Instance").GetValue(null);
					((IList)manager.GetField("VirtualTextures").GetValue(instance)).Add(AssetDatabase.LoadMainAssetAtPath(a[0]));
					break;
				// Menus, windows and the inspector.
				case "menu":
					EditorWindow before = EditorWindow.focusedWindow;
					if (!EditorApplication.ExecuteMenuItem(a[0]))
						Console.WriteLine("No menu item " + a[0]);
					else if (EditorWindow.focusedWindow != null && (EditorWindow.focusedWindow != before || a[0].StartsWith("Window/")))
						Show(EditorWindow.focusedWindow);
					break;
				case "inspect":
					Object asset = AssetDatabase.LoadMainAssetAtPath(a[0]);
					Selection.activeObject = asset;
					// A path with no asset shows nothing and prints Nothing to draw.
					Show(asset != null ? Editor.CreateEditor(asset) : null);
					break;
				case "draw": Show(s_view); break;
				// Each input action redraws the view it went to, so its effect is printed at once.
				case "click": Host.Click(a[0]); Show(s_view); break;
				case "set": Host.Set(a[0], a[1]); Show(s_view); break;
				case "drop": Host.Drop(a[0]); Show(s_view); break;
				// Only yes or true answer the dialog positively; any other word declines it.
				case "answer": Host.AnswerDialog(a[0] == "yes" || a[0] == "true"); break;
				case "folder": Host.QueueFolder(Path.GetFullPath(a[0])); break;
				case "cancel": Host.CancelNextProgressBar(); break;
				// Files, the editor loop and builds.
				case "save": AssetDatabase.SaveAssets(); break;
				case "add":
				// The new bytes come from a file outside the project at a[1]; Refresh then lets
				// the asset database notice the change.
				case "change": Host.WriteFile(a[0], File.ReadAllBytes(a[1])); AssetDatabase.Refresh(); break;
				// The new name stays in the same folder: renaming Assets/rock.png to stone.png
				// moves it to Assets/stone.png.
				case "rename": Host.MoveFile(a[0], Path.GetDirectoryName(a[0]) + "/" + a[1]); AssetDatabase.Refresh(); break;
				case "move": Host.MoveFile(a[0], a[1]); AssetDatabase.Refresh(); break;
				case "delete": Host.DeleteFile(a[0]); AssetDatabase.Refresh(); break;
				case "duplicate": AssetDatabase.CopyAsset(a[0], AssetDatabase.GenerateUniqueAssetPath(a[0])); break;
				case "tick": Host.Tick(int.Parse(a[0])); break;
				case "play": Host.EnterPlayMode(); break;
				case "stop": Host.ExitPlayMode(); break;
				case "build":
					// Builds only the host's scene; a[0] must name a BuildTarget member exactly,
					// or Enum.Parse throws.
					BuildPipeline.BuildPlayer(new string[] { "Assets/" + Host.SceneName + ".unity" }, a[1], (BuildTarget)Enum.Parse(typeof(BuildTarget), a[0]), BuildOptions.None);
					break;
			}
		}

		// One material per image of the folder on the shader: _MainTex, and _BumpMap from <name>_n; a UDIM set (<name>_1001...) makes one.
		static void MakeMaterials(string imageFolder, string shaderName, string materialFolder)
		{
			Shader shader = Shader.Find(shaderName);
			if (shader == null)
			{
				Console.WriteLine("No shader " + shaderName);
				return;
			}
			// Takes only images directly in the folder, not in subfolders, and only paths that
			// load as a Texture2D.
			List<string> images = AssetDatabase.GetAllAssetPaths()
				.Where(p => Path.GetDirectoryName(p) == imageFolder.TrimEnd('/') && AssetDatabase.LoadAssetAtPath<Texture2D>(p) != null).ToList();
			foreach (string image in images)
			{
				string name = Path.GetFileNameWithoutExtension(image);
				// Skips normal maps and every UDIM tile but the first: rock_n and rock_1002 are
				// skipped, while rock_1001 is kept and becomes rock.mat.
				if (name.EndsWith("_n") || (Regex.IsMatch(name, "_1[0-9]{3}$") && !name.EndsWith("_1001")))
					continue;
				Material material = new Material(shader);
				material.SetTexture("_MainTex", AssetDatabase.LoadAssetAtPath<Texture2D>(image));
				// The normal map is matched by the image's own name, so rock_1001 takes
				// rock_1001_n.
				string normal = images.FirstOrDefault(p => Path.GetFileNameWithoutExtension(p) == name + "_n");
				if (normal != null)
					material.SetTexture("_BumpMap", AssetDatabase.LoadAssetAtPath<Texture2D>(normal));
				AssetDatabase.CreateAsset(material, materialFolder.TrimEnd('/') + "/" + Regex.Replace(name, "_1001$", "") + ".mat");
			}
		}

		// Draws the view with the pending input, then once more as Unity repaints, and prints that screen.
		static void Show(object view)
		{
			// Only an Editor made by the inspect action is destroyed on replacement; windows stay
			// open.
			if (s_view is Editor old && !ReferenceEquals(old, view))
				Object.DestroyImmediate(old);
			s_view = view;
			if (view == null)
			{
				Console.WriteLine("Nothing to draw");
				return;
			}
			Host.Draw(view);
			// The view is either an Editor or an EditorWindow, since only CreateEditor results,
			// the focused window or null reach Show.
			string title = view is Editor e ? "Inspector: " + AssetDatabase.GetAssetPath(e.target) : ((EditorWindow)view).titleContent.text;
			Console.WriteLine("+-- " + title);
			foreach (string line in Host.Draw(view).TrimEnd('\n').Split('\n'))
				Console.WriteLine("| " + line);
			Console.WriteLine("+--");
		}

		// Loads Assembly-CSharp and Assembly-CSharp-Editor from the program's folder; the rest come from the default context.
		class ScriptDomain : AssemblyLoadContext
		{
			public ScriptDomain() : base("ValreVio scripts") { }

			protected override Assembly Load(AssemblyName name)
			{
				if (name.Name != "Assembly-CSharp" && name.Name != "Assembly-CSharp-Editor")
					return null;
				// Both assemblies are read from the program's own folder, for example
				// Assembly-CSharp.dll.
				return LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"));
			}
		}
	}
}
