using System;
using System.Runtime.InteropServices;

namespace ValreVio
{
	/// <summary>
	/// Possible image file formats that FreeImage can import
	/// </summary>
	public enum ImageFormat
	{
		/// <summary>
		/// The BMP format
		/// </summary>
		BMP = 0,

		/// <summary>
		/// The DDS format
		/// </summary>
		DDS = 24,

		/// <summary>
		/// The EXR format
		/// </summary>
		EXR = 29,

		/// <summary>
		/// The HDR format
		/// </summary>
		HDR = 26,

		/// <summary>
		/// The JPEG format
		/// </summary>
		JPG = 2,

		/// <summary>
		/// The PNG Format
		/// </summary>
		PNG = 13,

		/// <summary>
		/// The PSD format
		/// </summary>
		PSD = 20,

		/// <summary>
		/// The TGA format
		/// </summary>
		TGA = 17,

		/// <summary>
		/// The TIFF format
		/// </summary>
		TIFF = 18,

		/// <summary>
		/// The JPEG 2000 format (codestream only)
		/// </summary>
		J2K = 30,

		/// <summary>
		/// The JPEG 2000 format
		/// </summary>
		JP2 = 31,

		/// <summary>
		/// The WEBP format
		/// </summary>
		WEBP = 35,

		/// <summary>
		/// The JPEG XR format
		/// </summary>
		JXR = 36
	};

	/// <summary>
	/// Values must match the native library's format identifiers exactly, since they cross into
	/// FreeImage as plain integers; the gaps are formats this tool does not list.
	/// </summary>
	public enum FREE_IMAGE_FORMAT
	{
		/// <summary>
		/// Returned when a file's type cannot be identified; it has no ImageFormat counterpart.
		/// </summary>
		FIF_UNKNOWN = -1,
		FIF_BMP = 0,
		FIF_JPEG = 2,
		FIF_PNG = 13,
		FIF_TARGA = 17,
		FIF_TIFF = 18,
		FIF_PSD = 20,

		/// <summary>
		/// Support is limited to 24- and 32-bit DDS files with no (more than a single) mipmap.
		/// </summary>
		FIF_DDS = 24,
		FIF_HDR = 26,
		FIF_EXR = 29,
		FIF_J2K = 30,
		FIF_JP2 = 31,
		FIF_WEBP = 35,
		FIF_JXR = 36
	};

	/// <summary>
	/// Only the zero value is declared; other native flags would have to be cast in from their
	/// integer values.
	/// </summary>
	public enum FREE_IMAGE_LOAD_FLAGS
	{
		DEFAULT = 0 // Default behavior
	};

	public enum FREE_IMAGE_SAVE_FLAGS
	{
		DEFAULT = 0 // Default behavior
	};

	/// <summary>
	/// 32 bit bitmap handle
	/// </summary>
	[StructLayout( LayoutKind.Sequential )]
	[Serializable]
	public struct FIBITMAP
	{
		/// <summary>
		/// the bitmap data
		/// </summary>
		IntPtr data;
	}

	/// <summary>
	/// BITMAPINFOHEADER struct
	/// </summary>
	[StructLayout( LayoutKind.Sequential )]
	[Serializable]
	public struct BITMAPINFOHEADER
	{
		/// <summary>
		/// Field order and widths must stay as declared: the sequential layout mirrors the native
		/// header byte for byte, 40 bytes in all.
		/// </summary>
		public UInt32 biSize;
		public Int32 biWidth;
		/// <summary>
		/// Signed, since the native header uses a negative height to mark top-down row order.
		/// </summary>
		public Int32 biHeight;
		public UInt16 biPlanes;
		public UInt16 biBitCount;
		public UInt32 biCompression;
		public UInt32 biSizeImage;
		public Int32 biXPelsPerMeter;
		public Int32 biYPelsPerMeter;
		public UInt32 biClrUsed;
		public UInt32 biClrImportant;
	}
}
