/*
 * Stand-in for the Windows calls of MagPang's KeyboardHook (user32: SetWindowsHookEx with
 * WH_KEYBOARD_LL, CallNextHookEx, UnhookWindowsHookEx, GetAsyncKeyState; kernel32:
 * GetTickCount64) on Linux, where Mono has neither. It is not part of the program: App.config
 * maps those DLL names here with dllmap (os="!windows"), and the build compiles it on
 * non-Windows machines.
 *
 * The hook is a thread with its own X connection (DISPLAY) that polls XQueryKeymap about every
 * millisecond and calls the hook procedure for each key that goes down or up, with a
 * KBDLLHOOKSTRUCT as Windows fills it. Keys typed on the display (xdotool on Xvfb) so reach the
 * real KeyboardHook.
 */
#include <X11/XKBlib.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define WH_KEYBOARD_LL 13
#define WM_KEYDOWN 0x0100
#define WM_KEYUP 0x0101
#define WM_SYSKEYDOWN 0x0104
#define WM_SYSKEYUP 0x0105
#define LLKHF_EXTENDED 0x01
#define LLKHF_UP 0x80
#define EXPORT __attribute__((visibility("default")))

typedef struct {
    uint32_t vkCode, scanCode, flags, time;
    uintptr_t dwExtraInfo;
} KBDLLHOOKSTRUCT;

typedef intptr_t (*HOOKPROC)(int code, uintptr_t wParam, intptr_t lParam);

/* What each X keycode is on Windows: virtual key, scan code and extended flag. */
typedef struct {
    int vk, scan, extended;
} KeyInfo;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_t thread;
static volatile int running;
static HOOKPROC hookProc;
static Display *display;
static KeyInfo keys[256];
static char keymap[32];

EXPORT uint64_t GetTickCount64(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint64_t)now.tv_sec * 1000u + (uint64_t)now.tv_nsec / 1000000u;
}

static int VirtualKey(KeySym sym, KeySym shifted, int *extended)
{
    *extended = 0;
    if (sym >= XK_a && sym <= XK_z) return 'A' + (int)(sym - XK_a);
    if (sym >= XK_0 && sym <= XK_9) return '0' + (int)(sym - XK_0);
    if (sym >= XK_F1 && sym <= XK_F24) return 0x70 + (int)(sym - XK_F1);
    /* Numpad keys are told apart by their Num Lock level: KP_0 to KP_9 and KP_Decimal. */
    if (shifted >= XK_KP_0 && shifted <= XK_KP_9) return 0x60 + (int)(shifted - XK_KP_0);
    if (shifted == XK_KP_Decimal) return 0x6E;
    switch (sym) {
    case XK_space: return 0x20;
    case XK_Return: return 0x0D;
    case XK_KP_Enter: *extended = 1; return 0x0D;
    case XK_Tab: return 0x09;
    case XK_BackSpace: return 0x08;
    case XK_Escape: return 0x1B;
    case XK_Left: *extended = 1; return 0x25;
    case XK_Up: *extended = 1; return 0x26;
    case XK_Right: *extended = 1; return 0x27;
    case XK_Down: *extended = 1; return 0x28;
    case XK_Insert: *extended = 1; return 0x2D;
    case XK_Delete: *extended = 1; return 0x2E;
    case XK_Home: *extended = 1; return 0x24;
    case XK_End: *extended = 1; return 0x23;
    case XK_Prior: *extended = 1; return 0x21;
    case XK_Next: *extended = 1; return 0x22;
    case XK_Shift_L: return 0xA0;
    case XK_Shift_R: return 0xA1;
    case XK_Control_L: return 0xA2;
    case XK_Control_R: *extended = 1; return 0xA3;
    case XK_Alt_L: return 0xA4;
    case XK_Alt_R: case XK_ISO_Level3_Shift: *extended = 1; return 0xA5;
    case XK_Super_L: *extended = 1; return 0x5B;
    case XK_Super_R: *extended = 1; return 0x5C;
    case XK_Caps_Lock: return 0x14;
    case XK_Num_Lock: *extended = 1; return 0x90;
    case XK_Scroll_Lock: return 0x91;
    case XK_Print: *extended = 1; return 0x2C;
    case XK_Pause: return 0x13;
    case XK_KP_Multiply: return 0x6A;
    case XK_KP_Add: return 0x6B;
    case XK_KP_Subtract: return 0x6D;
    case XK_KP_Divide: *extended = 1; return 0x6F;
    case XK_semicolon: return 0xBA;
    case XK_equal: return 0xBB;
    case XK_comma: return 0xBC;
    case XK_minus: return 0xBD;
    case XK_period: return 0xBE;
    case XK_slash: return 0xBF;
    case XK_grave: return 0xC0;
    case XK_bracketleft: return 0xDB;
    case XK_backslash: return 0xDC;
    case XK_bracketright: return 0xDD;
    case XK_apostrophe: return 0xDE;
    case XK_less: return 0xE2;
    default: return 0;
    }
}

/* Opens a connection and fills keys[] from its keyboard mapping; NULL without a display. */
static Display *OpenKeyboard(void)
{
    Display *opened = XOpenDisplay(NULL);
    if (opened == NULL) return NULL;
    for (int code = 8; code < 256; code++) {
        KeyInfo *info = &keys[code];
        info->vk = VirtualKey(XkbKeycodeToKeysym(opened, (KeyCode)code, 0, 0),
                              XkbKeycodeToKeysym(opened, (KeyCode)code, 0, 1), &info->extended);
        /* Evdev keycodes, less 8, are the PC scan codes; the Shift sides are 0x2A and 0x36. */
        info->scan = (code - 8) & 0xFF;
    }
    return opened;
}

static int IsDown(const char *map, int code) { return (map[code / 8] >> (code % 8)) & 1; }

static void *Watch(void *unused)
{
    (void)unused;
    while (running) {
        char now[32];
        XQueryKeymap(display, now);
        pthread_mutex_lock(&lock);
        char before[32];
        memcpy(before, keymap, sizeof before);
        memcpy(keymap, now, sizeof keymap);
        pthread_mutex_unlock(&lock);
        for (int code = 8; code < 256; code++) {
            int down = IsDown(now, code);
            if (down == IsDown(before, code) || keys[code].vk == 0) continue;
            int alt = keys[code].vk == 0xA4 || keys[code].vk == 0xA5;
            KBDLLHOOKSTRUCT data = { (uint32_t)keys[code].vk, (uint32_t)keys[code].scan,
                                     (keys[code].extended ? LLKHF_EXTENDED : 0) | (down ? 0 : LLKHF_UP),
                                     (uint32_t)GetTickCount64(), 0 };
            hookProc(0, alt ? (down ? WM_SYSKEYDOWN : WM_SYSKEYUP) : (down ? WM_KEYDOWN : WM_KEYUP),
                     (intptr_t)&data);
        }
        usleep(1000);
    }
    return NULL;
}

EXPORT void *SetWindowsHookEx(int idHook, HOOKPROC proc, void *module, uint32_t threadId)
{
    (void)module;
    (void)threadId;
    if (idHook != WH_KEYBOARD_LL || proc == NULL || running) return NULL;
    display = OpenKeyboard();
    if (display == NULL) return NULL;
    /* The first state is read before returning, so keys held now count as held, not pressed. */
    XQueryKeymap(display, keymap);
    hookProc = proc;
    running = 1;
    if (pthread_create(&thread, NULL, Watch, NULL) != 0) {
        running = 0;
        XCloseDisplay(display);
        return NULL;
    }
    return &thread;
}

EXPORT int UnhookWindowsHookEx(void *hook)
{
    if (hook != &thread || !running) return 0;
    running = 0;
    pthread_join(thread, NULL);
    XCloseDisplay(display);
    return 1;
}

EXPORT intptr_t CallNextHookEx(void *hook, int code, uintptr_t wParam, intptr_t lParam)
{
    (void)hook;
    (void)code;
    (void)wParam;
    (void)lParam;
    return 0;
}

/* 0x8000 while the key is down. The generic Shift, Ctrl and Alt codes match either side. */
EXPORT short GetAsyncKeyState(int vk)
{
    char map[32];
    pthread_mutex_lock(&lock);
    if (running) {
        memcpy(map, keymap, sizeof map);
    } else {
        Display *own = OpenKeyboard();
        if (own == NULL) {
            pthread_mutex_unlock(&lock);
            return 0;
        }
        XQueryKeymap(own, map);
        XCloseDisplay(own);
    }
    pthread_mutex_unlock(&lock);
    for (int code = 8; code < 256; code++) {
        int key = keys[code].vk;
        if (!IsDown(map, code) || key == 0) continue;
        if (key == vk || (vk == 0x10 && (key == 0xA0 || key == 0xA1)) ||
            (vk == 0x11 && (key == 0xA2 || key == 0xA3)) || (vk == 0x12 && (key == 0xA4 || key == 0xA5)))
            return (short)0x8000;
    }
    return 0;
}
