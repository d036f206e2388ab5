/* Stand-in for kernel32.dll: the calls the scripts import. Global handles are the blocks of standin.h (made by the
   user32 stand-in's clipboard); the thread id is the Linux one. */
#define _GNU_SOURCE
#include <sys/syscall.h>
#include <unistd.h>
#include "standin.h"

void *GlobalLock(Global *h) { return h ? h->data : NULL; }
int GlobalUnlock(Global *h) { (void)h; return 0; }   /* 0: no longer locked */
size_t GlobalSize(Global *h) { return h ? h->size : 0; }
uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
