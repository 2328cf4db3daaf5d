/* Stand-in for Windows' user32.dll, built as libuser32.so where Mono looks for it. It keeps the
   hotkeys that this process registers in a table and refuses a combination that another (window, id)
   already holds, as Windows does; no key is ever reported held. */
#include <stdint.h>

typedef struct { void *window; int id; unsigned modifiers, key; } Hotkey;

static Hotkey table[64];
static int count;

int RegisterHotKey(void *window, int id, unsigned modifiers, unsigned key)
{
	for (int i = 0; i < count; i++)
		if (table[i].modifiers == modifiers && table[i].key == key)
			return table[i].window == window && table[i].id == id;
	if (count == 64)
		return 0;
	table[count++] = (Hotkey){ window, id, modifiers, key };
	return 1;
}

int UnregisterHotKey(void *window, int id)
{
	int found = 0;
	for (int i = 0; i < count; i++)
		if (table[i].window == window && table[i].id == id)
		{
			table[i--] = table[--count];
			found = 1;
		}
	return found;
}

short GetKeyState(int key)
{
	return 0;
}

int DestroyIcon(void *icon)
{
	return 1;
}
