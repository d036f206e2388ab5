/* Stand-in for shell32.dll: DragQueryFile over a CF_HDROP block (a DROPFILES header whose first field is the offset
   of the names, then NUL-terminated UTF-16 names ending with an empty one), as the user32 stand-in makes it. */
#include <string.h>
#include "standin.h"

uint32_t DragQueryFile(Global *drop, uint32_t index, uint16_t *buf, uint32_t cap)
{
    if (!drop || drop->size < 20) return 0;
    uint32_t at, i = 0;
    memcpy(&at, drop->data, 4);
    const uint16_t *p = (const uint16_t *)(drop->data + at), *end = (const uint16_t *)(drop->data + drop->size);
    for (; p < end && *p; i++)
    {
        const uint16_t *name = p;
        while (p < end && *p) p++;
        uint32_t len = (uint32_t)(p++ - name);
        if (i != index) continue;
        if (!buf) return len;              /* the length it needs, without the NUL */
        if (cap == 0) return 0;
        if (len >= cap) len = cap - 1;
        memcpy(buf, name, len * 2);
        buf[len] = 0;
        return len;
    }
    return index == 0xFFFFFFFFu ? i : 0;  /* 0xFFFFFFFF asks for the count */
}
