// Stand-in for the FreeImageW exports of the native editor module (ValreVioNativeEditor), the
// amended FreeImage entry points of src/FreeImageW.cs. On Linux CharSet.Auto marshals file names
// as UTF-8, so they pass straight on to FreeImage's char* functions; the shared FreeImage library
// initialises itself when loaded.
#include <FreeImage.h>

extern "C" {

FIBITMAP* FreeImageW_Load(FREE_IMAGE_FORMAT fif, const char* filename, int flags)
{
	return FreeImage_Load(fif, filename, flags);
}

BOOL FreeImageW_Save(FREE_IMAGE_FORMAT fif, FIBITMAP* dib, const char* filename, int flags)
{
	return FreeImage_Save(fif, dib, filename, flags);
}

void FreeImageW_Unload(FIBITMAP* dib)
{
	FreeImage_Unload(dib);
}

FREE_IMAGE_FORMAT FreeImageW_GetFIFFromFilename(const char* filename)
{
	return FreeImage_GetFIFFromFilename(filename);
}

const char* FreeImageW_GetFIFExtensionList(FREE_IMAGE_FORMAT fif)
{
	return FreeImage_GetFIFExtensionList(fif);
}

BOOL FreeImageW_LoadHeader(BITMAPINFOHEADER* bih, FREE_IMAGE_FORMAT fif, const char* filename, int flags)
{
	FIBITMAP* dib = FreeImage_Load(fif, filename, flags | FIF_LOAD_NOPIXELS);
	if (!dib) return FALSE;
	*bih = *FreeImage_GetInfoHeader(dib);
	FreeImage_Unload(dib);
	return TRUE;
}

}
