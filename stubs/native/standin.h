/* Stand-ins of the Windows DLLs the scripts import (ole32, user32, kernel32, shell32), built by the build as Linux
   shared objects under the DLLs' own names. Functions carry the names the DllImports use: a CharSet.Unicode import
   gets the wide (...W) function under its plain name, as .NET appends the W only on Windows.
   Shared here: a global memory handle (HGLOBAL) is a pointer to this block, and a whole-file reader. */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct { size_t size; unsigned char data[]; } Global;

/* A whole file in memory; NULL (and *n 0) when it cannot be read or is empty. */
static inline unsigned char *ReadAll(const char *path, size_t *n)
{
    FILE *f = fopen(path, "rb");
    *n = 0;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long len = ftell(f);
    fseek(f, 0, SEEK_SET);
    unsigned char *b = len > 0 ? malloc(len) : NULL;
    if (b && fread(b, 1, len, f) != (size_t)len) { free(b); b = NULL; }
    fclose(f);
    *n = b ? (size_t)len : 0;
    return b;
}
