// Stand-in for the page builder of the native editor module (ValreVioNativeEditor). The real
// builder is renderer tooling and is not rebuilt here. This plain one walks the pages that the
// build order's Removed, then Added combos cover at every mip: a removed page's table entry is
// cleared, and each added page gets a 16-byte record (UInt32 mip, x, y and the RGBA of the diffuse
// source at the page centre) appended to the page file, its table entry set to the record number.
#include <FreeImage.h>
#include <nlohmann/json.hpp>
#include <algorithm>
#include <cstdint>
#include <cstdio>
#include <string>
#include <vector>

using nlohmann::json;

#pragma pack(push, 1)
struct BuildStateDesc
{
	uint32_t state, error, pageCount, pageTotalCount;
	int64_t compressedSize, blockCount;
	uint32_t userCanceled;
};
#pragma pack(pop)

struct Bounds { uint32_t left, top, right, bottom; };
struct Page { uint32_t mip, x, y, combo; };

struct Build
{
	json order;
	FILE* file;
	uint32_t P, headerLength, blocksPerPage, recordCount;
	std::vector<uint32_t> table;
	std::vector<Bounds> kept;		// Current combos not among the Removed
	std::vector<Page> pages;		// pages to remove, then pages to add
	size_t removeCount, next = 0;
	uint32_t state = 0, error = 0, canceled = 0;
	int64_t written = 0, blocks = 0;
	int64_t loadedCombo = -1;
	FIBITMAP* diffuse = nullptr;
};

static Build* s_build = nullptr;

static Bounds BoundsOf(const json& c)
{
	return { c["tileLeft"].get<uint32_t>(), c["tileTop"].get<uint32_t>(), c["tileRight"].get<uint32_t>(), c["tileBottom"].get<uint32_t>() };
}

static bool Covers(const Bounds& r, const Page& p)
{
	return (r.left >> p.mip) <= p.x && p.x <= (r.right >> p.mip) && (r.top >> p.mip) <= p.y && p.y <= (r.bottom >> p.mip);
}

static uint32_t PageIndex(uint32_t P, const Page& p)
{
	uint32_t index = 0;
	for (uint32_t m = 0; m < p.mip; m++) index += (P >> m) * (P >> m);
	return index + p.y * (P >> p.mip) + p.x;
}

static void CollectPages(Build& b, const json& list, uint32_t mipCount)
{
	for (uint32_t c = 0; c < list.size(); c++) {
		Bounds r = BoundsOf(list[c]);
		for (uint32_t m = 0; m < mipCount; m++)
			for (uint32_t y = r.top >> m; y <= r.bottom >> m; y++)
				for (uint32_t x = r.left >> m; x <= r.right >> m; x++)
					b.pages.push_back({ m, x, y, c });
	}
}

static void Remove(Build& b, const Page& p)
{
	for (const Bounds& r : b.kept)
		if (Covers(r, p)) return;
	b.table[PageIndex(b.P, p)] = 0;
}

// Loads every source image of the combo once; only the diffuse one is kept, at 32 bits, to sample.
static bool LoadCombo(Build& b, const json& combo)
{
	FreeImage_Unload(b.diffuse);
	b.diffuse = nullptr;
	for (const char* key : { "diffusePath", "normalPath", "occlusionPath", "displacementPath", "specularPath" }) {
		if (!combo.contains(key)) continue;
		std::string path = combo[key].get<std::string>();
		if (path.empty()) continue;	// a layer without a texture takes its default value
		FREE_IMAGE_FORMAT fif = FreeImage_GetFileType(path.c_str(), 0);
		if (fif == FIF_UNKNOWN) fif = FreeImage_GetFIFFromFilename(path.c_str());
		FIBITMAP* dib = FreeImage_Load(fif, path.c_str(), 0);
		if (!dib) return false;
		if (std::string(key) == "diffusePath") {
			// HDR, EXR and 16-bit sources are tone mapped to 8 bits first.
			FIBITMAP* ldr = FreeImage_GetImageType(dib) == FIT_BITMAP ? nullptr : FreeImage_ToneMapping(dib, FITMO_DRAGO03);
			b.diffuse = FreeImage_ConvertTo32Bits(ldr ? ldr : dib);
			FreeImage_Unload(ldr);
		}
		FreeImage_Unload(dib);
	}
	return b.diffuse != nullptr;
}

static bool Add(Build& b, const Page& p)
{
	const json& combo = b.order["Added"][p.combo];
	if (b.loadedCombo != p.combo) {
		b.loadedCombo = p.combo;
		if (!LoadCombo(b, combo)) return false;
	}
	// The page centre in mip 0 texels, relative to the combo's inner rect (the packed rect without
	// its one-tile border, which the materials' scale and offset cover), scaled to the image size.
	Bounds r = BoundsOf(combo);
	double w = FreeImage_GetWidth(b.diffuse), h = FreeImage_GetHeight(b.diffuse);
	double u = ((p.x + 0.5) * (1u << p.mip) - (r.left + 1)) / (r.right - r.left - 1);
	double v = ((p.y + 0.5) * (1u << p.mip) - (r.top + 1)) / (r.bottom - r.top - 1);
	unsigned ix = (unsigned)std::clamp(u * w, 0.0, w - 1), iy = (unsigned)std::clamp(v * h, 0.0, h - 1);
	RGBQUAD q;
	FreeImage_GetPixelColor(b.diffuse, ix, (unsigned)h - 1 - iy, &q);	// FreeImage rows run bottom-up

	uint32_t record[4] = { p.mip, p.x, p.y, 0 };
	uint8_t rgba[4] = { q.rgbRed, q.rgbGreen, q.rgbBlue, q.rgbReserved };
	std::copy(rgba, rgba + 4, (uint8_t*)&record[3]);
	fwrite(record, sizeof(record), 1, b.file);
	b.table[PageIndex(b.P, p)] = ++b.recordCount;
	b.written += sizeof(record);
	b.blocks += b.blocksPerPage;
	return true;
}

static void Report(const Build& b, BuildStateDesc* stats)
{
	stats->state = b.state;
	stats->error = b.error;
	stats->pageCount = (uint32_t)b.next;
	stats->pageTotalCount = (uint32_t)b.pages.size();
	stats->compressedSize = b.written;
	stats->blockCount = b.blocks;
	stats->userCanceled = b.canceled;
}

extern "C" {

int PageBuilder_Start(const char* buildOrder)
{
	json order = json::parse(buildOrder, nullptr, false);
	if (order.is_discarded()) return 1;
	FILE* file = fopen(order["Asset"]["pageFilePath"].get<std::string>().c_str(), "r+b");
	if (!file) return 2;

	s_build = new Build();
	Build& b = *s_build;
	b.order = std::move(order);
	b.file = file;
	const json& asset = b.order["Asset"];
	b.P = asset["pageTableWidth"].get<uint32_t>();
	b.headerLength = asset["pageFileHeaderLength"].get<uint32_t>();
	uint32_t blockSize = asset["pageBlockSize"].get<uint32_t>();
	b.blocksPerPage = (16 + blockSize - 1) / blockSize;

	b.table.resize(asset["totalPageCount"].get<uint32_t>());
	fseek(file, 72, SEEK_SET);
	fread(b.table.data(), 4, b.table.size(), file);
	fseek(file, 0, SEEK_END);
	b.recordCount = (uint32_t)((ftell(file) - b.headerLength) / 16);

	for (const json& c : b.order["Current"]) {
		Bounds r = BoundsOf(c);
		bool removed = false;
		for (const json& d : b.order["Removed"]) {
			Bounds s = BoundsOf(d);
			removed |= r.left == s.left && r.top == s.top && r.right == s.right && r.bottom == s.bottom;
		}
		if (!removed) b.kept.push_back(r);
	}
	uint32_t mipCount = asset["mipCount"].get<uint32_t>();
	CollectPages(b, b.order["Removed"], mipCount);
	b.removeCount = b.pages.size();
	CollectPages(b, b.order["Added"], mipCount);
	return 0;
}

int PageBuilder_UpdateState(BuildStateDesc* stats, uint32_t canceled)
{
	Build& b = *s_build;
	if (canceled) {
		b.canceled = 1;
		b.state = 3;
	}
	size_t end = std::min(b.next + 4096, b.pages.size());
	while (b.state != 3 && b.next < end) {
		if (b.next < b.removeCount) Remove(b, b.pages[b.next]);
		else if (!Add(b, b.pages[b.next])) {
			b.error = 1;
			b.state = 3;
			break;
		}
		b.next++;
	}
	if (b.state != 3) b.state = b.next < b.removeCount ? 1 : b.next < b.pages.size() ? 2 : 3;
	Report(b, stats);
	return (int)b.error;
}

void PageBuilder_Finish(BuildStateDesc* stats)
{
	Build* b = s_build;
	Report(*b, stats);
	fseek(b->file, 72, SEEK_SET);
	fwrite(b->table.data(), 4, b->table.size(), b->file);
	fclose(b->file);
	FreeImage_Unload(b->diffuse);
	delete b;
	s_build = nullptr;
}

}
