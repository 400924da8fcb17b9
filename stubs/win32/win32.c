/* Stand-in for the Windows API entry points (kernel32, ntdll, user32, gdi32) that Atualizacao.dll
   calls through P/Invoke; Mono has none of them on Linux. Atualizacao.dll.config maps those DLL
   names to this library. Where Linux has the same thing it is used: the volume id of the file
   system, unlink, the parent process id, the X pointer position. The cursor is a device: a plain
   arrow is reported and drawn through libgdiplus, whose GdipGetDC hands out the Graphics itself
   (a locked one, that DrawIcon unlocks while it draws). */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/statvfs.h>
#include <unistd.h>

/* kernel32 */
int GetVolumeInformationA(const char *root, char *name, uint32_t name_size, uint32_t *serial,
                          uint32_t *max_component, uint32_t *flags, char *fs_name, uint32_t fs_name_size)
{
    /* a drive letter has no meaning here: the root file system stands for it */
    struct statvfs st;
    if ((!root || root[0] != '/' || statvfs(root, &st) != 0) && statvfs("/", &st) != 0)
        return 0;
    if (serial) *serial = (uint32_t)(st.f_fsid ^ (st.f_fsid >> 32));
    if (max_component) *max_component = (uint32_t)st.f_namemax;
    if (flags) *flags = 0;
    if (name && name_size) name[0] = 0;
    if (fs_name && fs_name_size) fs_name[0] = 0;
    return 1;
}

int DeleteFileA(const char *path)
{
    char *unix_path = strdup(path);
    for (char *c = unix_path; *c; c++)
        if (*c == '\\') *c = '/';
    int ok = unlink(unix_path) == 0;
    free(unix_path);
    return ok;
}

/* ntdll: ProcessBasicInformation (class 0) of the calling process */
int32_t NtQueryInformationProcess(void *handle, int32_t info_class, intptr_t *info, uint32_t length, uint32_t *return_length)
{
    if (info_class != 0 || length < 6 * sizeof(intptr_t))
        return (int32_t)0xC0000004; /* STATUS_INFO_LENGTH_MISMATCH */
    memset(info, 0, 6 * sizeof(intptr_t));
    info[4] = getpid();
    info[5] = getppid();
    if (return_length) *return_length = 6 * sizeof(intptr_t);
    return 0;
}

/* user32: the cursor */
typedef struct { int32_t size, flags; void *cursor; int32_t x, y; } CURSORINFO;
typedef struct { int32_t icon, x_hotspot, y_hotspot; void *mask, *color; } ICONINFO;
#define CURSOR_HANDLE ((void *)0xC0)

int GetCursorInfo(CURSORINFO *info)
{
    info->flags = 1; /* CURSOR_SHOWING */
    info->cursor = CURSOR_HANDLE;
    info->x = info->y = 0;
    void *x11 = dlopen("libX11.so.6", RTLD_NOW);
    if (!x11) return 1;
    void *(*open_display)(const char *) = dlsym(x11, "XOpenDisplay");
    void *display = open_display ? open_display(NULL) : NULL;
    if (display) {
        unsigned long (*root_window)(void *) = dlsym(x11, "XDefaultRootWindow");
        int (*query)(void *, unsigned long, unsigned long *, unsigned long *, int *, int *, int *, int *, unsigned int *) = dlsym(x11, "XQueryPointer");
        int (*close_display)(void *) = dlsym(x11, "XCloseDisplay");
        unsigned long root, child;
        int wx, wy;
        unsigned int mask;
        query(display, root_window ? root_window(display) : 0, &root, &child, &info->x, &info->y, &wx, &wy, &mask);
        close_display(display);
    }
    return 1;
}

void *CopyIcon(void *icon) { return icon; }
int DestroyIcon(void *icon) { return 1; }
int DeleteObject(void *object) { return 1; }

int GetIconInfo(void *icon, ICONINFO *info)
{
    memset(info, 0, sizeof *info);
    return icon == CURSOR_HANDLE;
}

int DrawIcon(void *hdc, int x, int y, void *icon)
{
    static const int arrow[] = { 0, 0, 0, 16, 4, 12, 7, 18, 9, 17, 6, 11, 11, 11 };
    int points[14];
    void *gdiplus = dlopen("libgdiplus.so.0", RTLD_NOW);
    if (!gdiplus || icon != CURSOR_HANDLE) return 0;
    int (*fill)(void *, void *, int *, int, int) = dlsym(gdiplus, "GdipFillPolygonI");
    int (*draw)(void *, void *, int *, int) = dlsym(gdiplus, "GdipDrawPolygonI");
    int (*brush_new)(uint32_t, void **) = dlsym(gdiplus, "GdipCreateSolidFill");
    int (*brush_free)(void *) = dlsym(gdiplus, "GdipDeleteBrush");
    int (*pen_new)(uint32_t, float, int, void **) = dlsym(gdiplus, "GdipCreatePen1");
    int (*pen_free)(void *) = dlsym(gdiplus, "GdipDeletePen");
    int (*dc_get)(void *, void **) = dlsym(gdiplus, "GdipGetDC");
    int (*dc_release)(void *, void *) = dlsym(gdiplus, "GdipReleaseDC");
    for (int i = 0; i < 14; i += 2) {
        points[i] = x + arrow[i];
        points[i + 1] = y + arrow[i + 1];
    }
    void *brush, *pen;
    brush_new(0xFFFFFFFF, &brush);
    pen_new(0xFF000000, 1, 2 /* UnitPixel */, &pen);
    /* the Graphics is locked while its DC is out: unlock it to draw, then lock it again */
    dc_release(hdc, hdc);
    int ok = fill(hdc, brush, points, 7, 0) == 0 && draw(hdc, pen, points, 7) == 0;
    dc_get(hdc, &hdc);
    brush_free(brush);
    pen_free(pen);
    return ok;
}
