using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace ValreVio
{
	/// <summary>
	/// An asset's page file, named after its HashName in the editor cache folder. The header holds
	/// the magic "VVPF", the asset's Signature (64 bytes, zero-padded), the page count and a table
	/// with one UInt32 per page of every mip level (0 = no page, k = record k). The page builder
	/// appends the records after the header.
	/// </summary>
	[Serializable]
	public class PageFile
	{
		public const string DefaultCacheFolder = "/Library/ValreVioPages/";

		private const string Magic = "VVPF";
		private const int SignatureLength = 64;
		public const int TableOffset = 72;

		[SerializeField] private string m_hashName;
		[SerializeField] private int m_totalPageCount;

		/// <summary>
		/// The project folder plus the cache folder the editor copies into PlayerPrefs.
		/// </summary>
		public static string FullEditorTempPath
		{
			get
			{
				return Directory.GetCurrentDirectory().Replace(Path.DirectorySeparatorChar, '/') +
					PlayerPrefs.GetString("ValreVio.CacheFolder", DefaultCacheFolder);
			}
		}

		public int TotalPageCount { get { return m_totalPageCount; } }
		public int HeaderLength { get { return TableOffset + 4 * m_totalPageCount; } }

		// For deserialization.
		private PageFile()
		{
		}

		public PageFile(string hashName)
		{
			m_hashName = hashName;
		}

		public string GetFullPath()
		{
			return FullEditorTempPath + m_hashName;
		}

		public bool IsCreated()
		{
			return File.Exists(GetFullPath());
		}

		/// <summary>
		/// Writes a header with an empty page table for pageTableSize x pageTableSize pages at mip 0
		/// and mipCount levels, replacing any file there.
		/// </summary>
		public void Create(string signature, int pageTableSize, int mipCount)
		{
			m_totalPageCount = 0;
			for (int mip = 0; mip < mipCount; mip++)
				m_totalPageCount += (pageTableSize >> mip) * (pageTableSize >> mip);

			Directory.CreateDirectory(FullEditorTempPath);
			using (var stream = new FileStream(GetFullPath(), FileMode.Create, FileAccess.Write))
			{
				var signatureBytes = new byte[SignatureLength];
				Encoding.ASCII.GetBytes(signature, 0, Math.Min(signature.Length, SignatureLength), signatureBytes, 0);

				var writer = new BinaryWriter(stream);
				writer.Write(Encoding.ASCII.GetBytes(Magic));
				writer.Write(signatureBytes);
				writer.Write((uint)m_totalPageCount);
				writer.Flush();
				// The table starts out all zero: no page built yet.
				stream.SetLength(HeaderLength);
			}
		}

		/// <summary>
		/// The signature in the file's header, or null when there is no page file.
		/// </summary>
		public string ReadSignature()
		{
			if (!IsCreated())
				return null;

			using (var stream = new FileStream(GetFullPath(), FileMode.Open, FileAccess.Read))
			{
				var header = new byte[TableOffset];
				if (stream.Read(header, 0, TableOffset) < TableOffset || Encoding.ASCII.GetString(header, 0, 4) != Magic)
					return null;
				return Encoding.ASCII.GetString(header, 4, SignatureLength).TrimEnd('\0');
			}
		}
	}
}
