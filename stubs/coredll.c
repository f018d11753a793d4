/*
 * Stand-in for Windows CE's coredll.dll: only CreateDIBSection, for the 8-bit,
 * top-down DIBs that FingerPrintManager makes, and DeleteObject. Under Mono,
 * Bitmap.FromHbitmap takes an HBITMAP to be a libgdiplus bitmap, so this returns
 * one, drawn over the pixel buffer that it hands back in ppvBits, with the DIB's
 * 256 colours. DeleteObject frees both.
 *
 * TEST_LiveSections is for tests only: it counts the sections not yet deleted.
 */
#include <stdint.h>
#include <stdlib.h>

#define PixelFormat8bppIndexed 0x00030803
#define PaletteFlagsGrayScale 2

typedef struct {
	uint32_t biSize;
	int32_t biWidth;
	int32_t biHeight;
	int16_t biPlanes;
	int16_t biBitCount;
	uint32_t biCompression;
	uint32_t biSizeImage;
	int32_t biXPelsPerMeter;
	int32_t biYPelsPerMeter;
	uint32_t biClrUsed;
	uint32_t biClrImportant;
	uint32_t cols[256];     /* RGBQUADs: blue, green, red, reserved */
} BITMAPINFO;

typedef struct {
	uint32_t GdiplusVersion;
	void *DebugEventCallback;
	int SuppressBackgroundThread;
	int SuppressExternalCodecs;
} GdiplusStartupInput;

typedef struct {
	uint32_t Flags;
	uint32_t Count;
	uint32_t Entries[256];
} ColorPalette;

int GdiplusStartup(uintptr_t *token, const GdiplusStartupInput *input, void *output);
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, unsigned char *scan0, void **bitmap);
int GdipSetImagePalette(void *image, const ColorPalette *palette);
int GdipDisposeImage(void *image);

/* the DIB sections not yet deleted: each bitmap handed out and its pixel buffer */
struct section {
	void *bitmap;
	void *bits;
	struct section *next;
};
static struct section *sections;

void *CreateDIBSection(void *hdc, const BITMAPINFO *pbmi, unsigned int iUsage,
	void **ppvBits, void *hSection, unsigned int dwOffset)
{
	static uintptr_t token;
	GdiplusStartupInput input = { 1, NULL, 0, 0 };
	ColorPalette palette = { PaletteFlagsGrayScale, 256 };
	int width = pbmi->biWidth;
	int height = pbmi->biHeight < 0 ? -pbmi->biHeight : pbmi->biHeight;
	int stride = (width + 3) & ~3;
	void *bitmap = NULL;
	struct section *section;
	int i;

	if (!token && GdiplusStartup(&token, &input, NULL) != 0) return NULL;
	*ppvBits = calloc(stride, height);
	if (GdipCreateBitmapFromScan0(width, height, stride, PixelFormat8bppIndexed, *ppvBits, &bitmap) != 0)
		return NULL;
	for (i = 0; i < 256; i++) palette.Entries[i] = pbmi->cols[i] | 0xFF000000u;
	GdipSetImagePalette(bitmap, &palette);
	section = malloc(sizeof *section);
	section->bitmap = bitmap;
	section->bits = *ppvBits;
	section->next = sections;
	sections = section;
	return bitmap;
}

int DeleteObject(void *object)
{
	struct section **link, *section;

	for (link = &sections; *link; link = &(*link)->next) {
		if ((*link)->bitmap == object) {
			section = *link;
			*link = section->next;
			GdipDisposeImage(section->bitmap);
			free(section->bits);
			free(section);
			return 1;
		}
	}
	return 0;
}

int TEST_LiveSections(void)
{
	struct section *section;
	int count = 0;

	for (section = sections; section; section = section->next) count++;
	return count;
}
