/*
 * Gives each test a fresh temp folder with small generated PNGs and runs editor sessions on it
 * through ValreVio.Example.Program.Run, returning what each session printed. Run swaps the
 * process-wide Console.Out, which is why the assembly turns off test parallelization. Png
 * assembles the file by hand: zlib-compressed scanlines wrapped by Chunk in IHDR, IDAT and IEND
 * chunks.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValreVio.Tests
{
	/// <summary>
	/// A throwaway project folder with images, and editor sessions run on it through the example,
	/// as a user runs them; each session's console output is returned.
	/// </summary>
	public sealed class Project : IDisposable
	{
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "vvtest-" + Guid.NewGuid().ToString("N"));

		public string this[string relative] { get { return Path.Combine(Folder, relative); } }

		public Project(params string[] images)
		{
			foreach (string image in images)
			{
				// "Assets/Textures/name.png:WxH"
				string[] parts = image.Split(':');
				// With no size the image is 64x64; "Assets/T/b.png:16x8" gives width 16 and height
				// 8.
				string[] size = (parts.Length > 1 ? parts[1] : "64x64").Split('x');
				Png(this[parts[0]], int.Parse(size[0]), int.Parse(size[1]));
			}
		}

		public string Run(params string[] actions)
		{
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try
			{
				string[] args = new string[actions.Length + 1];
				args[0] = Folder;
				actions.CopyTo(args, 1);
				// The project folder is the first argument, followed by the actions; a non-zero
				// exit code fails the test.
				Assert.Equal(0, ValreVio.Example.Program.Run(args));
			}
			finally
			{
				Console.SetOut(console);
			}
			return output.ToString();
		}

		public string Read(string relative) { return File.ReadAllText(this[relative]); }

		// An RGB PNG of one colour, derived from the size so images differ.
		public static void Png(string path, int width, int height)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			MemoryStream raw = new MemoryStream();
			// leaveOpen keeps raw usable after z is disposed, and disposing z flushes the last
			// block, so raw.ToArray comes after the using.
			using (ZLibStream z = new ZLibStream(raw, CompressionLevel.Fastest, true))
			{
				// Each scanline is a 0 filter byte followed by 3 bytes per pixel. Every pixel is
				// (width, height, 200) cut to bytes, e.g. 16, 8, 200 for a 16x8 image.
				byte[] row = new byte[1 + width * 3];
				for (int x = 0; x < width; x++) { row[1 + x * 3] = (byte)width; row[2 + x * 3] = (byte)height; row[3 + x * 3] = 200; }
				for (int y = 0; y < height; y++) z.Write(row, 0, row.Length);
			}
			using (BinaryWriter w = new BinaryWriter(File.Create(path)))
			{
				w.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
				byte[] header = new byte[13];
				BigEndian(header, 0, width); BigEndian(header, 4, height);
				// Bit depth 8 and colour type 2, which is RGB; compression, filter and interlace
				// stay 0.
				header[8] = 8; header[9] = 2;
				Chunk(w, "IHDR", header);
				Chunk(w, "IDAT", raw.ToArray());
				Chunk(w, "IEND", new byte[0]);
			}
		}

		static void BigEndian(byte[] b, int at, int v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

		/// <summary>
		/// The length counts the data only, while the CRC covers type plus data, hence the joined
		/// typed array.
		/// </summary>
		static void Chunk(BinaryWriter w, string type, byte[] data)
		{
			byte[] length = new byte[4], crc = new byte[4];
			byte[] typed = new byte[4 + data.Length];
			Encoding.ASCII.GetBytes(type).CopyTo(typed, 0);
			data.CopyTo(typed, 4);
			BigEndian(length, 0, data.Length);
			uint c = 0xFFFFFFFFu;
			foreach (byte b in typed)
			{
				c ^= b;
				for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
			}
			BigEndian(crc, 0, (int)~c);
			w.Write(length); w.Write(typed); w.Write(crc);
		}

		public void Dispose()
		{
			// A folder that was never created raises DirectoryNotFoundException, which is an
			// IOException, so disposing such a project doesn't fail the test.
			try { Directory.Delete(Folder, true); } catch (IOException) { }
		}
	}
}
