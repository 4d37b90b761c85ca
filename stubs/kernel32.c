/* Stand-in for Windows' kernel32 LoadLibraryW under Mono on Linux, put in LD_PRELOAD by stubs/start.
   It only opens the file: the handle is non-null when the file can be opened, else NULL with errno
   set, so that Program's own IOException still fires. */
#include <iconv.h>
#include <stdio.h>

void *LoadLibraryW(const unsigned short *path)
{
    char name[4096] = {0};
    size_t length = 0;
    while (path[length]) length++;
    char *in = (char *)path, *out = name;
    size_t left = length * 2, room = sizeof name - 1;
    iconv_t utf8 = iconv_open("UTF-8", "UTF-16LE");
    iconv(utf8, &in, &left, &out, &room);
    iconv_close(utf8);
    return fopen(name, "rb");
}
