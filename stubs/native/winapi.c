/*
 * Stand-in for the Windows user32.dll, ole32.dll and kernel32.dll functions that the program
 * imports (UI: ClipViewerView GetAsyncKeyState, FocusAndSelectWhenVisibleBehavior SetFocus,
 * NativeDrag/WindowsWebAppDrag). Built on Linux by stubs/native/Native.targets and copied to the
 * output directory as libuser32.dll.so, libole32.dll.so and libkernel32.dll.so, the names the .NET
 * runtime probes for DllImport("user32.dll") and the others. Keys, pointer and windows are read
 * from the X11 server in DISPLAY; the OLE drag loop runs the drop source until it drops or cancels
 * (there is no Windows shell to receive the data).
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct { int32_t x, y; } POINT;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int (*previous_error_handler)(Display *, XErrorEvent *);

/* Errors on this library's own connection (a window that went away) are ignored; others go to
   the handler that was there before. */
static int on_error(Display *d, XErrorEvent *e)
{
    return d == dpy || !previous_error_handler ? 0 : previous_error_handler(d, e);
}

/* The connection is opened on first use and kept; NULL when there is no X server. */
static Display *display(void)
{
    if (!dpy && (dpy = XOpenDisplay(NULL)))
        previous_error_handler = XSetErrorHandler(on_error);
    return dpy;
}

/* ---- user32: keyboard ---- */

/* Windows virtual-key code to up to two X keysyms (left and right variants). */
static int vk_keysyms(int vk, KeySym s[2])
{
    s[1] = NoSymbol;
    switch (vk) {
    case 0x08: s[0] = XK_BackSpace; break;
    case 0x09: s[0] = XK_Tab; break;
    case 0x0D: s[0] = XK_Return; break;
    case 0x10: s[0] = XK_Shift_L; s[1] = XK_Shift_R; break;
    case 0x11: s[0] = XK_Control_L; s[1] = XK_Control_R; break;
    case 0x12: s[0] = XK_Alt_L; s[1] = XK_Alt_R; break;
    case 0x1B: s[0] = XK_Escape; break;
    case 0x20: s[0] = XK_space; break;
    case 0x2E: s[0] = XK_Delete; break;
    case 0x5B: s[0] = XK_Super_L; break;
    case 0x5C: s[0] = XK_Super_R; break;
    case 0xA0: s[0] = XK_Shift_L; break;
    case 0xA1: s[0] = XK_Shift_R; break;
    case 0xA2: s[0] = XK_Control_L; break;
    case 0xA3: s[0] = XK_Control_R; break;
    case 0xA4: s[0] = XK_Alt_L; break;
    case 0xA5: s[0] = XK_Alt_R; break;
    default:
        if (vk >= 0x25 && vk <= 0x28) s[0] = XK_Left + (vk - 0x25);      /* left, up, right, down */
        else if (vk >= 0x30 && vk <= 0x39) s[0] = XK_0 + (vk - 0x30);
        else if (vk >= 0x41 && vk <= 0x5A) s[0] = XK_a + (vk - 0x41);
        else if (vk >= 0x70 && vk <= 0x87) s[0] = XK_F1 + (vk - 0x70);
        else return 0;
    }
    return 1;
}

static unsigned int pointer_mask(Display *d)
{
    Window root, child;
    int rx, ry, wx, wy;
    unsigned int mask = 0;
    XQueryPointer(d, DefaultRootWindow(d), &root, &child, &rx, &ry, &wx, &wy, &mask);
    return mask;
}

static int key_down(Display *d, int vk)
{
    /* Mouse buttons are virtual keys too: left, right, middle. */
    if (vk == 0x01 || vk == 0x02 || vk == 0x04) {
        unsigned int mask = pointer_mask(d);
        return (mask & (vk == 0x01 ? Button1Mask : vk == 0x02 ? Button3Mask : Button2Mask)) != 0;
    }
    KeySym syms[2];
    if (!vk_keysyms(vk, syms))
        return 0;
    char keys[32];
    XQueryKeymap(d, keys);
    for (int i = 0; i < 2 && syms[i] != NoSymbol; i++) {
        KeyCode code = XKeysymToKeycode(d, syms[i]);
        if (code && (keys[code / 8] & (1 << (code % 8))))
            return 1;
    }
    return 0;
}

/* The high bit (the short is negative) is set while the key is down. */
EXPORT int16_t GetAsyncKeyState(int vk)
{
    pthread_mutex_lock(&lock);
    Display *d = display();
    int down = d && key_down(d, vk);
    pthread_mutex_unlock(&lock);
    return down ? (int16_t)0x8000 : 0;
}

/* ---- user32: windows and pointer ---- */

EXPORT int ReleaseCapture(void)
{
    /* The capture belongs to the UI toolkit's own X connection; nothing is held here. */
    return 1;
}

EXPORT int GetCursorPos(POINT *point)
{
    pthread_mutex_lock(&lock);
    Display *d = display();
    Window root, child;
    int rx = 0, ry = 0, wx, wy;
    unsigned int mask;
    int ok = d && XQueryPointer(d, DefaultRootWindow(d), &root, &child, &rx, &ry, &wx, &wy, &mask);
    pthread_mutex_unlock(&lock);
    point->x = rx;
    point->y = ry;
    return ok;
}

/* The deepest window that contains the screen point. */
EXPORT uintptr_t WindowFromPoint(POINT point)
{
    pthread_mutex_lock(&lock);
    Display *d = display();
    Window found = 0;
    if (d) {
        Window root = DefaultRootWindow(d), from = root, child;
        int x, y;
        while (XTranslateCoordinates(d, root, from, point.x, point.y, &x, &y, &child) && child != None)
            found = from = child;
    }
    pthread_mutex_unlock(&lock);
    return found;
}

/* Flag 1 (GA_PARENT) gives the parent; 2 and 3 (GA_ROOT, GA_ROOTOWNER) the top-level window. */
EXPORT uintptr_t GetAncestor(uintptr_t window, unsigned int flags)
{
    pthread_mutex_lock(&lock);
    Display *d = display();
    Window result = 0, w = window, root, parent, *children;
    unsigned int count;
    while (d && w && XQueryTree(d, w, &root, &parent, &children, &count)) {
        if (children) XFree(children);
        if (flags == 1) { result = parent; break; }
        if (parent == root) { result = w; break; }
        w = parent;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* _NET_WM_PID of the window, or of a client window inside it when it is a window-manager frame. */
static unsigned long window_pid(Display *d, Window w, Atom pid_atom, int depth)
{
    Atom type;
    int format;
    unsigned long items, after, pid = 0;
    unsigned char *data = NULL;
    if (XGetWindowProperty(d, w, pid_atom, 0, 1, False, XA_CARDINAL, &type, &format, &items, &after, &data) == Success
        && data && items == 1)
        pid = *(unsigned long *)data;
    if (data) XFree(data);

    Window root, parent, *children = NULL;
    unsigned int count = 0;
    if (!pid && depth < 3 && XQueryTree(d, w, &root, &parent, &children, &count))
        for (unsigned int i = 0; i < count && !pid; i++)
            pid = window_pid(d, children[i], pid_atom, depth + 1);
    if (children) XFree(children);
    return pid;
}

/* Returns the owning process's main thread id, which on Linux equals the process id. */
EXPORT uint32_t GetWindowThreadProcessId(uintptr_t window, uint32_t *process_id)
{
    pthread_mutex_lock(&lock);
    Display *d = display();
    uint32_t pid = d && window ? (uint32_t)window_pid(d, window, XInternAtom(d, "_NET_WM_PID", False), 0) : 0;
    pthread_mutex_unlock(&lock);
    if (process_id) *process_id = pid;
    return pid;
}

/* Gives keyboard focus to the window and returns the window that had it. */
EXPORT uintptr_t SetFocus(uintptr_t window)
{
    pthread_mutex_lock(&lock);
    Display *d = display();
    Window previous = 0;
    int revert;
    if (d) {
        XGetInputFocus(d, &previous, &revert);
        XSetInputFocus(d, window, RevertToParent, CurrentTime);
        XFlush(d);
    }
    pthread_mutex_unlock(&lock);
    return previous;
}

/* Registered formats are numbered from 0xC000 and matched without regard to case, as on Windows. */
static uint16_t **formats;
static unsigned int format_count;

static int same_name(const uint16_t *a, const uint16_t *b)
{
    for (;; a++, b++) {
        uint16_t x = *a >= 'A' && *a <= 'Z' ? *a + 32 : *a, y = *b >= 'A' && *b <= 'Z' ? *b + 32 : *b;
        if (x != y) return 0;
        if (!x) return 1;
    }
}

EXPORT unsigned int RegisterClipboardFormatW(const uint16_t *name)
{
    if (!name || !*name) return 0;
    pthread_mutex_lock(&lock);
    unsigned int id = 0;
    for (unsigned int i = 0; i < format_count && !id; i++)
        if (same_name(formats[i], name)) id = 0xC000 + i;
    if (!id && format_count < 0x4000) {
        size_t length = 0;
        while (name[length]) length++;
        uint16_t *copy = malloc((length + 1) * sizeof *copy);
        uint16_t **grown = realloc(formats, (format_count + 1) * sizeof *formats);
        if (copy && grown) {
            memcpy(copy, name, (length + 1) * sizeof *copy);
            formats = grown;
            formats[format_count] = copy;
            id = 0xC000 + format_count++;
        } else {
            free(copy);
            if (grown) formats = grown;
        }
    }
    pthread_mutex_unlock(&lock);
    return id;
}

EXPORT unsigned int RegisterClipboardFormat(const uint16_t *name) { return RegisterClipboardFormatW(name); }

/* ---- ole32: DoDragDrop ---- */

typedef struct Unknown { const struct UnknownVtbl *v; } Unknown;
struct UnknownVtbl {
    int32_t (*QueryInterface)(Unknown *, const void *, void **);
    uint32_t (*AddRef)(Unknown *);
    uint32_t (*Release)(Unknown *);
    int32_t (*QueryContinueDrag)(Unknown *, int32_t escape_pressed, uint32_t key_state);  /* IDropSource */
    int32_t (*GiveFeedback)(Unknown *, uint32_t effect);                                  /* IDropSource */
};

/* MK_* flags of the mouse buttons and modifier keys held now. */
static uint32_t drag_key_state(Display *d)
{
    if (!d) return 0;
    unsigned int mask = pointer_mask(d);
    return (mask & Button1Mask ? 0x01 : 0) | (mask & Button3Mask ? 0x02 : 0) | (mask & ShiftMask ? 0x04 : 0)
         | (mask & ControlMask ? 0x08 : 0) | (mask & Button2Mask ? 0x10 : 0) | (mask & Mod1Mask ? 0x20 : 0);
}

/* Runs the modal drag loop: the drop source is asked every 10 ms whether to go on, until it answers
   drop (DRAGDROP_S_DROP) or cancel (DRAGDROP_S_CANCEL), which is returned. No drop target is there
   to take the data, so the final effect is always DROPEFFECT_NONE. */
EXPORT int32_t DoDragDrop(Unknown *data_object, Unknown *drop_source, uint32_t allowed_effects, uint32_t *final_effect)
{
    (void)allowed_effects;
    if (!data_object || !drop_source || !final_effect) return (int32_t)0x80070057; /* E_INVALIDARG */
    data_object->v->AddRef(data_object);
    drop_source->v->AddRef(drop_source);
    drop_source->v->GiveFeedback(drop_source, 0);

    int32_t result;
    for (;;) {
        pthread_mutex_lock(&lock);
        Display *d = display();
        int escape = d && key_down(d, 0x1B);
        uint32_t key_state = drag_key_state(d);
        pthread_mutex_unlock(&lock);
        if ((result = drop_source->v->QueryContinueDrag(drop_source, escape, key_state)) != 0)
            break;
        usleep(10000);
    }

    *final_effect = 0;
    drop_source->v->Release(drop_source);
    data_object->v->Release(data_object);
    return result;
}

/* ---- kernel32: global memory ---- */

/* A handle points to this header; the block's bytes follow it. */
typedef union { struct { size_t size; int locks; } h; max_align_t align; } GlobalBlock;

EXPORT void *GlobalAlloc(unsigned int flags, size_t bytes)
{
    GlobalBlock *block = flags & 0x0040 /* GMEM_ZEROINIT */ ? calloc(1, sizeof *block + bytes) : malloc(sizeof *block + bytes);
    if (block) { block->h.size = bytes; block->h.locks = 0; }
    return block;
}

EXPORT void *GlobalLock(void *memory)
{
    GlobalBlock *block = memory;
    if (!block) return NULL;
    __atomic_add_fetch(&block->h.locks, 1, __ATOMIC_SEQ_CST);
    return block + 1;
}

/* Returns nonzero while the block is still locked. */
EXPORT int GlobalUnlock(void *memory)
{
    GlobalBlock *block = memory;
    if (!block || block->h.locks <= 0) return 0;
    return __atomic_sub_fetch(&block->h.locks, 1, __ATOMIC_SEQ_CST) > 0;
}

/* Returns NULL on success, as on Windows. */
EXPORT void *GlobalFree(void *memory)
{
    free(memory);
    return NULL;
}
