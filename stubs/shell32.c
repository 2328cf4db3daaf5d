/* Stand-in for Windows' shell32.dll, built as libshell32.so where Mono looks for it. SHGetFileInfo
   finds no shell icon, so the program falls back to Icon.ExtractAssociatedIcon. */
#include <stdint.h>

intptr_t SHGetFileInfo(const void *path, unsigned attributes, void *info, unsigned size, unsigned flags)
{
	return 0;
}
