/* Stand-in for Windows' MPR.dll, the network provider: enumerates the remembered disk
   connections kept in $WNET_ROOT/remembered, one "Z: \\server\share" a line. The network is
   down while $WNET_ROOT/shares is missing. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define RESOURCE_REMEMBERED 3
#define RESOURCETYPE_DISK 1
#define RESOURCEDISPLAYTYPE_SHARE 3
#define RESOURCEUSAGE_CONNECTABLE 1
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_NO_NETWORK 1222

typedef struct {
    unsigned int dwScope, dwType, dwDisplayType, dwUsage;
    char *lpLocalName, *lpRemoteName, *lpComment, *lpProvider;
} NETRESOURCE;

typedef struct {
    int count, next;
    char local[26][8], remote[26][512];
} ENUMERATION;

static const char provider[] = "Microsoft Windows Network";

unsigned int WNetOpenEnum(unsigned int dwScope, unsigned int dwType, unsigned int dwUsage,
                          void *lpNetResource, ENUMERATION **lphEnum)
{
    ENUMERATION *e;
    const char *root = getenv("WNET_ROOT");
    char path[4096];
    FILE *f;
    snprintf(path, sizeof path, "%s/shares", root ? root : ".");
    if (access(path, F_OK) != 0)
        return ERROR_NO_NETWORK;
    e = calloc(1, sizeof(ENUMERATION));
    snprintf(path, sizeof path, "%s/remembered", root ? root : ".");
    if (dwScope == RESOURCE_REMEMBERED && dwType == RESOURCETYPE_DISK && (f = fopen(path, "r"))) {
        while (e->count < 26 && fscanf(f, "%7s %511[^\n]", e->local[e->count], e->remote[e->count]) == 2)
            e->count++;
        fclose(f);
    }
    *lphEnum = e;
    return 0;
}

/* Writes as many records as fit in the buffer, their strings after them. */
unsigned int WNetEnumResource(ENUMERATION *e, int *lpcCount, void *lpBuffer, int *lpBufferSize)
{
    NETRESOURCE *nr = lpBuffer;
    size_t used = 0;
    int n = 0, i;
    char *text;
    while (e->next + n < e->count) {
        size_t need = sizeof(NETRESOURCE) + strlen(e->local[e->next + n]) + strlen(e->remote[e->next + n]) + sizeof provider + 2;
        if (used + need > (size_t)*lpBufferSize)
            break;
        used += need;
        n++;
    }
    text = (char *)(nr + n);
    for (i = 0; i < n; i++, e->next++) {
        nr[i].dwScope = RESOURCE_REMEMBERED;
        nr[i].dwType = RESOURCETYPE_DISK;
        nr[i].dwDisplayType = RESOURCEDISPLAYTYPE_SHARE;
        nr[i].dwUsage = RESOURCEUSAGE_CONNECTABLE;
        nr[i].lpComment = NULL;
        nr[i].lpLocalName = strcpy(text, e->local[e->next]);
        text += strlen(text) + 1;
        nr[i].lpRemoteName = strcpy(text, e->remote[e->next]);
        text += strlen(text) + 1;
        nr[i].lpProvider = strcpy(text, provider);
        text += strlen(text) + 1;
    }
    *lpcCount = n;
    return n ? 0 : ERROR_NO_MORE_ITEMS;
}

unsigned int WNetCloseEnum(ENUMERATION *hEnum)
{
    free(hEnum);
    return 0;
}
