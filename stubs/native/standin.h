/* Stand-ins of the Windows DLLs the scripts import (ole32, user32, kernel32, shell32), built by the build as Linux
   shared objects under the DLLs' own names. Functions carry the names the DllImports use: a CharSet.Unicode import
   gets the wide (...W) function under its plain name, as .NET appends the W only on Windows.
   Shared here: a global memory handle (HGLOBAL) is a pointer to this block. */
#include <stddef.h>
#include <stdint.h>

typedef struct { size_t size; unsigned char data[]; } Global;
