/*
 * Stand-in for Windows' user32.dll, which no machine here has. It holds only what the game
 * calls: GetAsyncKeyState, answered from the X display's keyboard. Built as libuser32.so beside
 * DragonBossFight3D.exe, where Mono finds it for [DllImport("user32.dll")].
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>

static Display *display;

/* The X keysym of each Windows virtual-key code that the game asks for; 0 for any other. */
static KeySym keysym_of(int vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    switch (vk)
    {
        case 0x0D: return XK_Return;
        case 0x10: return XK_Shift_L;   /* ShiftKey: either Shift, see below */
        case 0x1B: return XK_Escape;
        case 0x20: return XK_space;
        case 0x25: return XK_Left;
        case 0x26: return XK_Up;
        case 0x27: return XK_Right;
        case 0x28: return XK_Down;
        case 0xA0: return XK_Shift_L;   /* LShiftKey */
        default: return 0;
    }
}

static int is_down(const char keys[32], KeySym sym)
{
    KeyCode code = XKeysymToKeycode(display, sym);
    return code != 0 && (keys[code / 8] & (1 << (code % 8))) != 0;
}

/* 0x8000 (the high bit) while the key is held down, else 0. */
short GetAsyncKeyState(int vKey)
{
    char keys[32];
    KeySym sym = keysym_of(vKey);
    if (sym == 0) return 0;
    if (display == NULL && (display = XOpenDisplay(NULL)) == NULL) return 0;
    XQueryKeymap(display, keys);
    if (is_down(keys, sym) || (vKey == 0x10 && is_down(keys, XK_Shift_R))) return (short)0x8000;
    return 0;
}
