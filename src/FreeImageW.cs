/*
 * Wraps the native editor module's wide-character FreeImage entry points so that Unicode file
 * paths can be used to load, save and unload bitmaps and to find an image format. It also provides
 * two managed helpers. The first turns the native ANSI extension list into a string, and the
 * second takes the first extension from that list.
 */
using System;
using System.Runtime.InteropServices;

namespace ValreVio
{
	/// <summary>
	/// Amended P/Invoke methods to accept widechar unicode filenames
	/// </summary>
	public static class FreeImageW
	{
		[DllImport(NativeEditor.Module, EntryPoint = "FreeImageW_Load", CharSet = CharSet.Auto)]
		public static extern FIBITMAP Load ( FREE_IMAGE_FORMAT fif, string filename, FREE_IMAGE_LOAD_FLAGS flags );

		[DllImport(NativeEditor.Module, EntryPoint = "FreeImageW_LoadHeader", CharSet = CharSet.Auto)]
		public static extern bool LoadHeader ( ref BITMAPINFOHEADER bih, FREE_IMAGE_FORMAT fif, string filename, FREE_IMAGE_LOAD_FLAGS flags );
		
		[DllImport(NativeEditor.Module, EntryPoint = "FreeImageW_Save", CharSet = CharSet.Auto)]
		public static extern bool Save ( FREE_IMAGE_FORMAT fif, FIBITMAP dib, string filename, FREE_IMAGE_SAVE_FLAGS flags );

		[DllImport(NativeEditor.Module, EntryPoint = "FreeImageW_Unload")]
		public static extern void Unload ( FIBITMAP dib );

		[DllImport(NativeEditor.Module, EntryPoint = "FreeImageW_GetFIFFromFilename", CharSet = CharSet.Auto)]
		public static extern FREE_IMAGE_FORMAT GetFIFFromFilename ( string filename );

		/// <summary>
		/// Declared Ansi because the returned pointer is read as an ANSI string by
		/// GetFIFExtensionList below.
		/// </summary>
		[DllImport(NativeEditor.Module, EntryPoint = "FreeImageW_GetFIFExtensionList", CharSet = CharSet.Ansi)]
		public static extern IntPtr GetFIFExtensionList_ ( FREE_IMAGE_FORMAT fif );

		/*
		 * public C# members
		 */

		public static string GetFIFExtensionList ( FREE_IMAGE_FORMAT fif )
		{
			IntPtr stringPtr = GetFIFExtensionList_(fif);
			// A zero pointer becomes null, which GetPrimaryExtensionFromFIF checks for.
			return Marshal.PtrToStringAnsi(stringPtr);
		}

		public static string GetPrimaryExtensionFromFIF ( FREE_IMAGE_FORMAT fif )
		{
			string ret = null;
			string exts = GetFIFExtensionList(fif);
			if (exts != null) {
				// Takes the text before the first comma. For example, "tga,targa" gives "tga", a
				// list with no comma is returned whole, and an empty list gives "".
				int next = exts.IndexOf(',');
				if (next < 0) {
					ret = exts;
				}
				else {
					ret = exts.Substring(0, next);
				}
			}
			return ret;
		}
	}
}
