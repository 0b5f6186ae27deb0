/* Stand-in for user32.dll under Mono on Linux: only RegisterHotKey and UnregisterHotKey, which
   AppContext imports. It keeps the table of registered hotkeys as Windows does, but no key press
   is ever delivered, so Ctrl+Alt+N does nothing here; the tray icon opens the intake window. */
#include <stdlib.h>

#define MOD_NOREPEAT 0x4000u

struct hotkey { void *hwnd; int id; unsigned modifiers, key; struct hotkey *next; };
static struct hotkey *registered;

/* Refuses a key combination that is already registered; MOD_NOREPEAT is not part of it. */
int RegisterHotKey(void *hwnd, int id, unsigned modifiers, unsigned key) {
    struct hotkey *k;
    modifiers &= ~MOD_NOREPEAT;
    for (k = registered; k; k = k->next)
        if (k->modifiers == modifiers && k->key == key) return 0;
    if (!(k = malloc(sizeof *k))) return 0;
    k->hwnd = hwnd; k->id = id; k->modifiers = modifiers; k->key = key; k->next = registered;
    registered = k;
    return 1;
}

/* Removes the hotkey of that window and id, and says whether it was there. */
int UnregisterHotKey(void *hwnd, int id) {
    struct hotkey **p, *k;
    for (p = &registered; (k = *p); p = &k->next)
        if (k->hwnd == hwnd && k->id == id) { *p = k->next; free(k); return 1; }
    return 0;
}
