/* Stand-in for shell32.dll's SHGetKnownFolderPath, for Mono on Linux (built as libshell32.dll.so beside
   the exe). The Downloads id gives the user's download folder (XDG_DOWNLOAD_DIR, else ~/Downloads) as a
   UTF-16 string in malloc'd memory, which Marshal.FreeCoTaskMem frees there; any other id an error. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } Guid;

/* FOLDERID_Downloads: 374DE290-123F-4565-9164-39C4925E467B */
static const Guid Downloads = { 0x374DE290, 0x123F, 0x4565, { 0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B } };

#define E_FAIL ((int32_t)0x80004005)
#define E_INVALIDARG ((int32_t)0x80070057)

int32_t SHGetKnownFolderPath(const Guid *id, uint32_t flags, void *token, uint16_t **path)
{
    (void)flags; (void)token;
    *path = NULL;
    if (memcmp(id, &Downloads, sizeof(Guid)) != 0) return E_INVALIDARG;

    char folder[4096];
    const char *xdg = getenv("XDG_DOWNLOAD_DIR");
    const char *home = getenv("HOME");
    if (xdg && *xdg) snprintf(folder, sizeof folder, "%s", xdg);
    else if (home && *home) snprintf(folder, sizeof folder, "%s/Downloads", home);
    else return E_FAIL;

    size_t inLeft = strlen(folder), outSize = (inLeft + 1) * 2, outLeft = outSize - 2;
    char *out = malloc(outSize), *in = folder, *cursor = out;
    iconv_t utf16 = iconv_open("UTF-16LE", "UTF-8");
    if (!out || utf16 == (iconv_t)-1) { free(out); return E_FAIL; }
    size_t done = iconv(utf16, &in, &inLeft, &cursor, &outLeft);
    iconv_close(utf16);
    if (done == (size_t)-1) { free(out); return E_FAIL; }
    cursor[0] = cursor[1] = 0;
    *path = (uint16_t *)out;
    return 0;
}
