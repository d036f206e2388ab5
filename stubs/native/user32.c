/* Stand-in for user32.dll: the clipboard and window calls the scripts import.
   Clipboard: STANDIN_CLIPBOARD is what was copied: "files:<path>;<path>..." (files copied in a file manager, offered
   as CF_HDROP) or "image:<file>" (a picture: a PNG file's bytes under the registered format "PNG", a BMP file's packed
   DIB as CF_DIB, or as CF_DIBV5 for a V4/V5 header). Unset or empty: nothing is copied.
   Windows: STANDIN_WINDOWS names a text file of the top-level windows, one a line, "class<TAB>title<TAB>state" (state
   letters: h hidden, m minimised, f foreground), read on every call; a window's handle is its line number. Restoring
   and raising a window write the file back. Unset: there are no windows. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "standin.h"

enum { CF_DIB = 8, CF_HDROP = 15, CF_DIBV5 = 17 };

/* UTF-8 to UTF-16; with out NULL it only counts. */
static size_t Utf16(const char *s, size_t n, uint16_t *out)
{
    size_t k = 0;
    for (size_t i = 0; i < n;)
    {
        unsigned c = (unsigned char)s[i], len = c < 0x80 ? 1 : c < 0xE0 ? 2 : c < 0xF0 ? 3 : 4;
        uint32_t cp = len == 1 ? c : c & (0x3F >> (len - 1));
        for (unsigned j = 1; j < len && i + j < n; j++) cp = cp << 6 | (s[i + j] & 0x3F);
        i += len;
        if (cp >= 0x10000)
        {
            if (out) { out[k] = 0xD800 | ((cp - 0x10000) >> 10); out[k + 1] = 0xDC00 | (cp & 0x3FF); }
            k += 2;
        }
        else { if (out) out[k] = (uint16_t)cp; k++; }
    }
    return k;
}

/* ---------------------------------------------------------------- clipboard */

static uint16_t *s_names[32];   /* registered formats: id 0xC000 + index */
static int s_count, s_open;
static Global *s_given[4];      /* handles given out while open; freed on close */
static int s_given_n;

uint32_t RegisterClipboardFormat(const uint16_t *name)
{
    size_t n = 0;
    while (name && name[n]) n++;
    if (n == 0) return 0;
    for (int i = 0; i < s_count; i++)
        if (!memcmp(s_names[i], name, (n + 1) * 2)) return 0xC000 + i;
    if (s_count == 32) return 0;
    s_names[s_count] = malloc((n + 1) * 2);
    memcpy(s_names[s_count], name, (n + 1) * 2);
    return 0xC000 + s_count++;
}

static uint32_t PngFormat(void) { static const uint16_t png[] = { 'P', 'N', 'G', 0 }; return RegisterClipboardFormat(png); }

/* The one format the copied content is offered in, or 0. */
static uint32_t Offered(void)
{
    const char *c = getenv("STANDIN_CLIPBOARD");
    if (!c) return 0;
    if (!strncmp(c, "files:", 6)) return c[6] ? CF_HDROP : 0;
    if (strncmp(c, "image:", 6)) return 0;
    unsigned char head[18] = { 0 };
    FILE *f = fopen(c + 6, "rb");
    if (!f) return 0;
    size_t got = fread(head, 1, sizeof head, f);
    fclose(f);
    if (got >= 8 && !memcmp(head, "\x89PNG\r\n\x1a\n", 8)) return PngFormat();
    if (got == 18 && head[0] == 'B' && head[1] == 'M') return head[14] >= 108 ? CF_DIBV5 : CF_DIB;
    return 0;
}

int IsClipboardFormatAvailable(uint32_t format) { return format != 0 && format == Offered(); }

int OpenClipboard(void *owner)
{
    (void)owner;
    if (s_open) return 0;
    s_open = 1;
    return 1;
}

int CloseClipboard(void)
{
    if (!s_open) return 0;
    for (int i = 0; i < s_given_n; i++) free(s_given[i]);
    s_given_n = s_open = 0;
    return 1;
}

static Global *Block(size_t size)
{
    Global *g = calloc(1, sizeof(Global) + size);
    g->size = size;
    return g;
}

/* CF_HDROP: DROPFILES (offset of the names 20, point, non-client flag, wide flag 1), then the UTF-16 names. */
static Global *Drop(const char *list)
{
    size_t units = 1;
    for (const char *p = list; *p;)
    {
        size_t n = strcspn(p, ";");
        if (n) units += Utf16(p, n, NULL) + 1;
        p += n + (p[n] == ';');
    }
    Global *g = Block(20 + units * 2);
    uint32_t at = 20, wide = 1;
    memcpy(g->data, &at, 4);
    memcpy(g->data + 16, &wide, 4);
    uint16_t *w = (uint16_t *)(g->data + 20);
    for (const char *p = list; *p;)
    {
        size_t n = strcspn(p, ";");
        if (n) { w += Utf16(p, n, w); *w++ = 0; }
        p += n + (p[n] == ';');
    }
    return g;
}

void *GetClipboardData(uint32_t format)
{
    if (!s_open || s_given_n == 4 || format == 0 || format != Offered()) return NULL;
    const char *c = getenv("STANDIN_CLIPBOARD");
    Global *g = NULL;
    if (format == CF_HDROP) g = Drop(c + 6);
    else
    {
        size_t n, skip = format == CF_DIB || format == CF_DIBV5 ? 14 : 0;   /* a DIB is the BMP without its file header */
        unsigned char *b = ReadAll(c + 6, &n);
        if (b && n > skip) { g = Block(n - skip); memcpy(g->data, b + skip, n - skip); }
        free(b);
    }
    if (g) s_given[s_given_n++] = g;
    return g;
}

/* ---------------------------------------------------------------- windows */

typedef struct { char cls[128], title[256], state[8]; } Win;
static Win s_wins[64];
static int s_nwins;
static pthread_mutex_t s_lock = PTHREAD_MUTEX_INITIALIZER;

static void Field(char *to, size_t cap, char **p)
{
    size_t n = strcspn(*p, "\t\r\n");
    if (n >= cap) n = cap - 1;
    memcpy(to, *p, n);
    to[n] = 0;
    *p += strcspn(*p, "\t\r\n");
    if (**p == '\t') (*p)++;
}

static int Load(void)
{
    s_nwins = 0;
    const char *path = getenv("STANDIN_WINDOWS");
    size_t n;
    unsigned char *b = path ? ReadAll(path, &n) : NULL;
    if (!b) return 0;
    char *text = realloc(b, n + 1), *p = text;
    text[n] = 0;
    while (*p && s_nwins < 64)
    {
        Win *w = &s_wins[s_nwins++];
        Field(w->cls, sizeof w->cls, &p);
        Field(w->title, sizeof w->title, &p);
        Field(w->state, sizeof w->state, &p);
        p += strcspn(p, "\n");
        if (*p) p++;
    }
    free(text);
    return s_nwins;
}

static void Save(void)
{
    const char *path = getenv("STANDIN_WINDOWS");
    FILE *f = path ? fopen(path, "w") : NULL;
    if (!f) return;
    for (int i = 0; i < s_nwins; i++) fprintf(f, "%s\t%s\t%s\n", s_wins[i].cls, s_wins[i].title, s_wins[i].state);
    fclose(f);
}

static Win *At(void *h)
{
    long i = (long)h - 1;
    return i >= 0 && i < Load() ? &s_wins[i] : NULL;
}

/* Sets (on) or clears a state letter. */
static void Mark(Win *w, char c, int on)
{
    char *at = strchr(w->state, c);
    if (at && !on) memmove(at, at + 1, strlen(at));
    else if (!at && on && strlen(w->state) < sizeof w->state - 1) strncat(w->state, &c, 1);
}

static int Has(void *h, char c)
{
    pthread_mutex_lock(&s_lock);
    Win *w = At(h);
    int r = w ? strchr(w->state, c) != NULL : -1;
    pthread_mutex_unlock(&s_lock);
    return r;
}

int EnumWindows(int (*f)(void *, void *), void *p)
{
    pthread_mutex_lock(&s_lock);
    long n = Load();
    pthread_mutex_unlock(&s_lock);
    for (long i = 1; i <= n; i++) if (!f((void *)i, p)) break;
    return 1;
}

int IsWindowVisible(void *h) { return Has(h, 'h') == 0; }
int IsIconic(void *h) { return Has(h, 'm') == 1; }

static int Text(void *h, int title, uint16_t *buf, int cap)
{
    if (!buf || cap <= 0) return 0;
    uint16_t t[512];
    size_t n = 0;
    pthread_mutex_lock(&s_lock);
    Win *w = At(h);
    if (w) { const char *s = title ? w->title : w->cls; n = Utf16(s, strlen(s), t); }
    pthread_mutex_unlock(&s_lock);
    if (n >= (size_t)cap) n = cap - 1;
    memcpy(buf, t, n * 2);
    buf[n] = 0;
    return (int)n;
}

int GetClassName(void *h, uint16_t *buf, int cap) { return Text(h, 0, buf, cap); }
int GetWindowText(void *h, uint16_t *buf, int cap) { return Text(h, 1, buf, cap); }

/* SW_SHOWNORMAL (1) and SW_RESTORE (9) un-minimise, SW_MINIMIZE (6) minimises; returns whether it was visible. */
int ShowWindow(void *h, int cmd)
{
    pthread_mutex_lock(&s_lock);
    Win *w = At(h);
    int was = w && !strchr(w->state, 'h');
    if (w && (cmd == 1 || cmd == 9 || cmd == 6)) { Mark(w, 'm', cmd == 6); Mark(w, 'h', 0); Save(); }
    pthread_mutex_unlock(&s_lock);
    return was;
}

int SetForegroundWindow(void *h)
{
    pthread_mutex_lock(&s_lock);
    Win *w = At(h);
    if (w) { for (int i = 0; i < s_nwins; i++) Mark(&s_wins[i], 'f', &s_wins[i] == w); Save(); }
    pthread_mutex_unlock(&s_lock);
    return w != NULL;
}

void *GetForegroundWindow(void)
{
    pthread_mutex_lock(&s_lock);
    long h = 0;
    for (int i = Load() - 1; i >= 0; i--) if (strchr(s_wins[i].state, 'f')) h = i + 1;
    pthread_mutex_unlock(&s_lock);
    return (void *)h;
}

/* The z-order is not kept: the line order stays, so handles stay. */
int BringWindowToTop(void *h) { return Has(h, 'h') >= 0; }
int AllowSetForegroundWindow(int pid) { (void)pid; return 1; }

/* Each window stands for its own program: thread and process id from its handle. */
uint32_t GetWindowThreadProcessId(void *h, uint32_t *pid)
{
    uint32_t id = Has(h, 'h') >= 0 ? 0x4000 + (uint32_t)(long)h : 0;
    if (pid) *pid = id;
    return id;
}

int AttachThreadInput(uint32_t a, uint32_t b, int on) { (void)on; return a && b && a != b; }
