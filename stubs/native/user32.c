/* Stand-in for the Windows user32.dll functions Game Auto calls (window lookup,
 * foreground/cursor queries, SendInput, MapVirtualKey, GetAsyncKeyState), done
 * on X11 with Xlib, XTest and X-Resource. Built as libuser32.so so that Mono
 * resolves [DllImport("user32.dll")] to it.
 * A window handle (HWND) is an X top-level window id: the child of the root, or,
 * under a reparenting window manager, the client window inside it (the one
 * carrying WM_STATE). Every X call goes through one private display connection
 * held under a mutex, since callers come from several threads; X errors on it
 * are recorded, never fatal, so a bad handle yields FALSE / 0. */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <stdint.h>
#include <stddef.h>

typedef int32_t BOOL;
typedef void *HWND;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef BOOL (*WNDENUMPROC)(HWND, intptr_t);

/* Windows x64 INPUT: type at 0, union at 8, 40 bytes in all. */
typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;
_Static_assert(sizeof(INPUT) == 40 && offsetof(INPUT, u) == 8, "Windows x64 INPUT layout");

static pthread_mutex_t lock_ = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy_;
static int xerror_;
static XErrorHandler previous_;
static Atom wmState_;

/* The error handler is process-wide and Mono's WinForms has its own display:
 * errors on that one go on to whatever handler was there before. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy_) { xerror_ = e->error_code; return 0; }
    return previous_ ? previous_(d, e) : 0;
}

static Display *enter(void)
{
    pthread_mutex_lock(&lock_);
    if (!dpy_ && (dpy_ = XOpenDisplay(NULL)))
        wmState_ = XInternAtom(dpy_, "WM_STATE", False);
    if (!dpy_) { pthread_mutex_unlock(&lock_); return NULL; }
    /* Re-installed on every entry in case WinForms set its own after ours. */
    XErrorHandler old = XSetErrorHandler(on_error);
    if (old != on_error) previous_ = old;
    xerror_ = 0;
    return dpy_;
}

static void leave(void) { pthread_mutex_unlock(&lock_); }

static Window root(void) { return DefaultRootWindow(dpy_); }

/* -1 when the window lacks WM_STATE, else its state (1 normal, 3 iconic). */
static long wm_state(Window w)
{
    Atom type; int format; unsigned long n, after; unsigned char *data = NULL;
    long state = -1;
    if (XGetWindowProperty(dpy_, w, wmState_, 0, 2, False, wmState_, &type, &format,
                           &n, &after, &data) == Success && data && n > 0 && format == 32)
        state = ((long *)data)[0];
    if (data) XFree(data);
    return state;
}

static Window query_parent(Window w, Window **children, unsigned *count)
{
    Window r, parent = 0;
    *children = NULL; *count = 0;
    if (!XQueryTree(dpy_, w, &r, &parent, children, count)) return 0;
    return parent;
}

/* A WM frame holds the client one or two levels down; a bare (unmanaged)
 * top-level is its own client. */
static Window client_of(Window top, int depth)
{
    if (wm_state(top) >= 0) return top;
    if (depth == 0) return 0;
    Window *kids; unsigned n, i; Window found = 0;
    query_parent(top, &kids, &n);
    for (i = n; i-- > 0 && !found;) found = client_of(kids[i], depth - 1);
    if (kids) XFree(kids);
    return found;
}

/* Only a reparenting window manager makes frames, and it is the one client
 * that redirects the root's substructure: without it every top-level is its
 * own client, and handle_of skips the search (a round trip per child). */
static int managed(void)
{
    XWindowAttributes a;
    return XGetWindowAttributes(dpy_, root(), &a) && (a.all_event_masks & SubstructureRedirectMask);
}

static Window handle_of(Window top, int frames)
{
    if (!frames) return top;
    Window c = client_of(top, 2);
    return c ? c : top;
}

/* The top-level (as a handle) that contains w, or 0. */
static Window toplevel_of(Window w)
{
    Window r = root();
    while (w && w != r) {
        Window *kids; unsigned n;
        Window parent = query_parent(w, &kids, &n);
        if (kids) XFree(kids);
        if (!parent) return 0;
        if (parent == r) return handle_of(w, managed());
        w = parent;
    }
    return 0;
}

static int attributes(Window w, XWindowAttributes *a)
{
    return w && XGetWindowAttributes(dpy_, w, a) && !xerror_;
}

BOOL EnumWindows(WNDENUMPROC callback, intptr_t lParam)
{
    if (!callback || !enter()) return 0;
    Window *kids; unsigned n, i, count = 0;
    int frames = managed();
    query_parent(root(), &kids, &n);
    /* XQueryTree lists bottom to top; Windows enumerates top first. The
     * callback runs unlocked, since it calls back into this library. */
    Window handles[n ? n : 1];
    for (i = n; i-- > 0;) {
        XWindowAttributes a;
        xerror_ = 0; /* a window may vanish mid-walk; skip just that one */
        if (!attributes(kids[i], &a)) continue;
        Window h = handle_of(kids[i], frames);
        if (a.map_state != IsUnmapped || wm_state(h) >= 0) handles[count++] = h;
    }
    if (kids) XFree(kids);
    leave();
    for (i = 0; i < count; i++)
        if (!callback((HWND)(uintptr_t)handles[i], lParam)) break;
    return 1;
}

uint32_t GetWindowThreadProcessId(HWND hwnd, uint32_t *processId)
{
    uint32_t pid = 0, thread = 0;
    XWindowAttributes a;
    if (processId) *processId = 0;
    if (!enter()) return 0;
    if (attributes((Window)(uintptr_t)hwnd, &a)) {
        XResClientIdSpec spec = { (XID)(uintptr_t)hwnd, XRES_CLIENT_ID_PID_MASK };
        long n = 0; XResClientIdValue *ids = NULL;
        if (XResQueryClientIds(dpy_, 1, &spec, &n, &ids) == Success && !xerror_) {
            for (long i = 0; i < n; i++)
                if (XResGetClientIdType(&ids[i]) == XRES_CLIENT_ID_PID) pid = (uint32_t)XResGetClientPid(&ids[i]);
            XResClientIdsDestroy(n, ids);
        }
        /* X has no threads; any nonzero id tells the caller the window exists. */
        thread = pid ? pid : 1;
    }
    leave();
    if (processId) *processId = pid;
    return thread;
}

/* An iconified managed window is unmapped but, as on Windows, still "visible". */
BOOL IsWindowVisible(HWND hwnd)
{
    XWindowAttributes a; BOOL r = 0;
    if (!enter()) return 0;
    if (attributes((Window)(uintptr_t)hwnd, &a))
        r = a.map_state == IsViewable || wm_state((Window)(uintptr_t)hwnd) == IconicState;
    leave();
    return r;
}

BOOL IsIconic(HWND hwnd)
{
    XWindowAttributes a; BOOL r = 0;
    if (!enter()) return 0;
    if (attributes((Window)(uintptr_t)hwnd, &a)) r = wm_state((Window)(uintptr_t)hwnd) == IconicState;
    leave();
    return r;
}

BOOL GetClientRect(HWND hwnd, RECT *rect)
{
    XWindowAttributes a; BOOL r = 0;
    if (!rect || !enter()) return 0;
    if (attributes((Window)(uintptr_t)hwnd, &a)) {
        rect->left = rect->top = 0; rect->right = a.width; rect->bottom = a.height;
        r = 1;
    }
    leave();
    return r;
}

BOOL ClientToScreen(HWND hwnd, POINT *point)
{
    XWindowAttributes a; BOOL r = 0; int x, y; Window child;
    if (!point || !enter()) return 0;
    if (attributes((Window)(uintptr_t)hwnd, &a) &&
        XTranslateCoordinates(dpy_, (Window)(uintptr_t)hwnd, root(), point->x, point->y, &x, &y, &child) && !xerror_) {
        point->x = x; point->y = y; r = 1;
    }
    leave();
    return r;
}

static Window under_pointer(void)
{
    Window r, child = 0; int rx, ry, wx, wy; unsigned mask;
    XQueryPointer(dpy_, root(), &r, &child, &rx, &ry, &wx, &wy, &mask);
    return child && !xerror_ ? handle_of(child, managed()) : 0;
}

HWND GetForegroundWindow(void)
{
    Window focus = 0, w = 0; int revert;
    if (!enter()) return NULL;
    XGetInputFocus(dpy_, &focus, &revert);
    if (focus == PointerRoot) w = under_pointer();
    else if (focus != None) w = toplevel_of(focus);
    leave();
    return (HWND)(uintptr_t)w;
}

BOOL GetCursorPos(POINT *point)
{
    Window r, child; int rx, ry, wx, wy; unsigned mask; BOOL ok = 0;
    if (!point || !enter()) return 0;
    if (XQueryPointer(dpy_, root(), &r, &child, &rx, &ry, &wx, &wy, &mask) && !xerror_) {
        point->x = rx; point->y = ry; ok = 1;
    }
    leave();
    return ok;
}

/* Like Windows, the deepest window at the point; GetAncestor(GA_ROOT) lifts it. */
HWND WindowFromPoint(POINT point)
{
    Window from, child = 0, found = 0; int x, y;
    if (!enter()) return NULL;
    from = root();
    while (XTranslateCoordinates(dpy_, root(), from, point.x, point.y, &x, &y, &child) && !xerror_ && child)
        found = from = child;
    if (xerror_) found = 0;
    leave();
    return (HWND)(uintptr_t)found;
}

HWND GetAncestor(HWND hwnd, uint32_t flags)
{
    Window w = (Window)(uintptr_t)hwnd, r = 0;
    if (!enter()) return NULL;
    if (flags == 1) {
        Window *kids; unsigned n;
        r = query_parent(w, &kids, &n);
        if (kids) XFree(kids);
    } else if (flags == 2 || flags == 3) {
        r = toplevel_of(w);
    }
    if (xerror_) r = 0;
    leave();
    return (HWND)(uintptr_t)r;
}

static KeySym vk_keysym(unsigned vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    switch (vk) {
    case 0x08: return XK_BackSpace;   case 0x09: return XK_Tab;
    case 0x0D: return XK_Return;      case 0x10: return XK_Shift_L;
    case 0x11: return XK_Control_L;   case 0x12: return XK_Alt_L;
    case 0x13: return XK_Pause;       case 0x14: return XK_Caps_Lock;
    case 0x1B: return XK_Escape;      case 0x20: return XK_space;
    case 0x21: return XK_Prior;       case 0x22: return XK_Next;
    case 0x23: return XK_End;         case 0x24: return XK_Home;
    case 0x25: return XK_Left;        case 0x26: return XK_Up;
    case 0x27: return XK_Right;       case 0x28: return XK_Down;
    case 0x2C: return XK_Print;       case 0x2D: return XK_Insert;
    case 0x2E: return XK_Delete;      case 0x5B: return XK_Super_L;
    case 0x5C: return XK_Super_R;     case 0x5D: return XK_Menu;
    case 0x6A: return XK_KP_Multiply; case 0x6B: return XK_KP_Add;
    case 0x6C: return XK_KP_Separator; case 0x6D: return XK_KP_Subtract;
    case 0x6E: return XK_KP_Decimal;  case 0x6F: return XK_KP_Divide;
    case 0x90: return XK_Num_Lock;    case 0x91: return XK_Scroll_Lock;
    case 0xA0: return XK_Shift_L;     case 0xA1: return XK_Shift_R;
    case 0xA2: return XK_Control_L;   case 0xA3: return XK_Control_R;
    case 0xA4: return XK_Alt_L;       case 0xA5: return XK_Alt_R;
    case 0xBA: return XK_semicolon;   case 0xBB: return XK_equal;
    case 0xBC: return XK_comma;       case 0xBD: return XK_minus;
    case 0xBE: return XK_period;      case 0xBF: return XK_slash;
    case 0xC0: return XK_grave;       case 0xDB: return XK_bracketleft;
    case 0xDC: return XK_backslash;   case 0xDD: return XK_bracketright;
    case 0xDE: return XK_apostrophe;  case 0xE2: return XK_less;
    }
    return NoSymbol;
}

static KeyCode vk_keycode(unsigned vk)
{
    KeySym s = vk_keysym(vk);
    return s == NoSymbol ? 0 : XKeysymToKeycode(dpy_, s);
}

/* Scan codes are X keycodes less 8: on the evdev keymap X servers use, that
 * is the Linux key code, which equals the PC set-1 scan code for the main block. */
uint32_t MapVirtualKey(uint32_t code, uint32_t mapType)
{
    uint32_t r = 0;
    if (!enter()) return 0;
    if (mapType == 0) {
        KeyCode kc = vk_keycode(code);
        r = kc >= 8 ? kc - 8u : 0;
    } else if (mapType == 1 && code > 0 && code < 248) {
        KeySym s = XkbKeycodeToKeysym(dpy_, (KeyCode)(code + 8), 0, 0);
        for (unsigned vk = 1; vk < 256 && s != NoSymbol && !r; vk++)
            if (vk_keysym(vk) == s) r = vk;
    }
    leave();
    return r;
}
uint32_t MapVirtualKeyA(uint32_t, uint32_t) __attribute__((alias("MapVirtualKey")));
uint32_t MapVirtualKeyW(uint32_t, uint32_t) __attribute__((alias("MapVirtualKey")));

static int send_key(const KEYBDINPUT *k)
{
    KeyCode kc = 0;
    if ((k->dwFlags & 8) && k->wScan && k->wScan < 248) kc = (KeyCode)(k->wScan + 8);
    if (!kc) kc = vk_keycode(k->wVk);
    return kc && XTestFakeKeyEvent(dpy_, kc, !(k->dwFlags & 2), CurrentTime);
}

static int send_mouse(const MOUSEINPUT *m)
{
    int ok = 1;
    if (m->dwFlags & 0x1) {
        if (m->dwFlags & 0x8000) {
            /* 0..65535 spans the screen from its first to its last pixel. */
            Screen *s = DefaultScreenOfDisplay(dpy_);
            long x = ((long)m->dx * (WidthOfScreen(s) - 1) + 32767) / 65535;
            long y = ((long)m->dy * (HeightOfScreen(s) - 1) + 32767) / 65535;
            ok &= XTestFakeMotionEvent(dpy_, -1, (int)x, (int)y, CurrentTime) != 0;
        } else {
            ok &= XTestFakeRelativeMotionEvent(dpy_, m->dx, m->dy, CurrentTime) != 0;
        }
    }
    if (m->dwFlags & 0x02) ok &= XTestFakeButtonEvent(dpy_, 1, True, CurrentTime) != 0;
    if (m->dwFlags & 0x04) ok &= XTestFakeButtonEvent(dpy_, 1, False, CurrentTime) != 0;
    if (m->dwFlags & 0x08) ok &= XTestFakeButtonEvent(dpy_, 3, True, CurrentTime) != 0;
    if (m->dwFlags & 0x10) ok &= XTestFakeButtonEvent(dpy_, 3, False, CurrentTime) != 0;
    return ok;
}

uint32_t SendInput(uint32_t count, const INPUT *inputs, int32_t size)
{
    uint32_t sent = 0;
    if (!inputs || size != (int32_t)sizeof(INPUT) || !enter()) return 0;
    for (uint32_t i = 0; i < count; i++) {
        int ok = inputs[i].type == 0 ? send_mouse(&inputs[i].u.mi)
               : inputs[i].type == 1 ? send_key(&inputs[i].u.ki) : 0;
        /* Sync each event so its X error, if any, is charged to it. */
        XSync(dpy_, False);
        if (!ok || xerror_) break;
        sent++;
    }
    leave();
    return sent;
}

int16_t GetAsyncKeyState(int32_t vk)
{
    char keys[32];
    int16_t r = 0;
    if (!enter()) return 0;
    /* The generic modifier keys read as down when either side is. */
    KeyCode key = vk_keycode(vk), rightKey = 0;
    if (vk == 0x10) rightKey = vk_keycode(0xA1);
    else if (vk == 0x11) rightKey = vk_keycode(0xA3);
    else if (vk == 0x12) rightKey = vk_keycode(0xA5);
    if ((key || rightKey) && XQueryKeymap(dpy_, keys) && !xerror_) {
        if ((key && (keys[key / 8] >> (key % 8) & 1)) || (rightKey && (keys[rightKey / 8] >> (rightKey % 8) & 1)))
            r = (int16_t)0x8000;
    }
    leave();
    return r;
}
