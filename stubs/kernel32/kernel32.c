/* Plain stand-in for the resource update of Windows' kernel32.dll, for the tests off Windows: it edits no executable.
   BeginUpdateResourceW opens a handle for an existing file, UpdateResource keeps a copy of each resource under its
   numeric type and name, and EndUpdateResource writes them, unless discarded, to <file>.resources/<type>-<name>. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

struct resource { uintptr_t type, name; unsigned size; unsigned char *data; struct resource *next; };
struct update { char *file; struct resource *first; };

void *BeginUpdateResourceW(const uint16_t *file, int deleteExisting)
{
    size_t length = 0, at = 0;
    struct update *update;
    struct stat status;
    char *path;
    (void)deleteExisting;
    while (file[length]) length++;
    path = malloc(length * 3 + 1);
    for (size_t i = 0; i < length; i++) {
        uint32_t c = file[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length) c = 0x10000 + ((c - 0xD800) << 10) + (file[++i] - 0xDC00);
        if (c < 0x80) path[at++] = (char)c;
        else if (c < 0x800) { path[at++] = (char)(0xC0 | c >> 6); path[at++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { path[at++] = (char)(0xE0 | c >> 12); path[at++] = (char)(0x80 | (c >> 6 & 0x3F)); path[at++] = (char)(0x80 | (c & 0x3F)); }
        else { path[at++] = (char)(0xF0 | c >> 18); path[at++] = (char)(0x80 | (c >> 12 & 0x3F)); path[at++] = (char)(0x80 | (c >> 6 & 0x3F)); path[at++] = (char)(0x80 | (c & 0x3F)); }
    }
    path[at] = 0;
    if (stat(path, &status) != 0 || !S_ISREG(status.st_mode)) { free(path); return NULL; }
    update = calloc(1, sizeof *update);
    update->file = path;
    return update;
}

int UpdateResource(struct update *update, uintptr_t type, uintptr_t name, unsigned short language, const void *data, unsigned size)
{
    struct resource *resource = calloc(1, sizeof *resource), **last = &update->first;
    (void)language;
    resource->type = type;
    resource->name = name;
    resource->size = size;
    resource->data = malloc(size ? size : 1);
    memcpy(resource->data, data, size);
    while (*last) last = &(*last)->next;
    *last = resource;
    return 1;
}

int EndUpdateResource(struct update *update, int discard)
{
    int written = 1;
    size_t length = strlen(update->file) + 48;
    char *folder = malloc(length), *path = malloc(length);
    snprintf(folder, length, "%s.resources", update->file);
    if (!discard && update->first) mkdir(folder, 0777);
    while (update->first) {
        struct resource *resource = update->first;
        if (!discard) {
            FILE *out;
            snprintf(path, length, "%s/%lu-%lu", folder, (unsigned long)resource->type, (unsigned long)resource->name);
            out = fopen(path, "wb");
            if (out == NULL || fwrite(resource->data, 1, resource->size, out) != resource->size) written = 0;
            if (out != NULL && fclose(out) != 0) written = 0;
        }
        update->first = resource->next;
        free(resource->data);
        free(resource);
    }
    free(folder);
    free(path);
    free(update->file);
    free(update);
    return written;
}
