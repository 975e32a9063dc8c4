/* Stand-in for the Windows libraries user32.dll and shell32.dll under Mono on Linux: exports only the
 * functions that Fennotra Browser's WinHelper and the installer's MakeAssociation import. Plain:
 * no window is ever found, the known-folder lookup fails as Windows does for a folder it cannot
 * resolve, and the shell's open reports what it was asked on standard error, answering success for
 * an existing file or folder (or an address with a scheme, such as mailto:) and file-not-found
 * otherwise. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t wchar16;
typedef struct { int32_t x, y; } point;

#define SE_ERR_FNF 2
#define SHELL_SUCCESS 42
#define E_FAIL ((int32_t)0x80004005)

/* "mailto:x" or "http://x" has a scheme; "C:\\x" and "/x:y" do not. */
static int has_scheme(const char *text)
{
    size_t length = strcspn(text, ":/\\");
    return length > 1 && text[length] == ':';
}

static void to_utf8(const wchar16 *text, char *out, size_t size)
{
    size_t n = 0;
    for (; text && *text && n + 4 < size; text++) {
        wchar16 c = *text;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

/* user32.dll */
void *GetForegroundWindow(void) { return NULL; }
void *FindWindowW(const wchar16 *class_name, const wchar16 *window_name) { return NULL; }
int32_t ShowWindow(void *window, int32_t command) { return 0; }
int32_t SetForegroundWindow(void *window) { return 1; }
int32_t SetWindowPos(void *window, void *after, int32_t x, int32_t y, int32_t cx, int32_t cy, uint32_t flags) { return 1; }
int32_t GetCursorPos(point *position) { position->x = 0; position->y = 0; return 1; }

/* shell32.dll */
intptr_t ShellExecuteW(void *window, const wchar16 *verb, const wchar16 *file, const wchar16 *parameters,
                       const wchar16 *directory, int32_t show)
{
    char verb8[64], file8[4096], parameters8[4096];
    struct stat info;
    to_utf8(verb, verb8, sizeof verb8);
    to_utf8(file, file8, sizeof file8);
    to_utf8(parameters, parameters8, sizeof parameters8);
    fprintf(stderr, "ShellExecute %s \"%s\" %s\n", verb ? verb8 : "open", file8, parameters8);
    fflush(stderr);
    return stat(file8, &info) == 0 || has_scheme(file8) ? SHELL_SUCCESS : SE_ERR_FNF;
}

int32_t SHGetKnownFolderPath(const void *folder_id, uint32_t flags, void *token, wchar16 **path)
{
    *path = NULL;
    return E_FAIL;
}

void SHChangeNotify(int32_t event_id, uint32_t flags, const void *item1, const void *item2)
{
}
