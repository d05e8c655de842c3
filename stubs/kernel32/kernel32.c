/* Plain stand-in for the resource update of Windows' kernel32.dll, for the tests off Windows: it edits no executable.
   BeginUpdateResourceW opens a handle for an existing file, UpdateResource keeps a copy of each resource under its
   numeric type and name, and EndUpdateResource writes them, unless discarded, to <file>.resources/<type>-<name>. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

struct resource { uintptr_t type, name; unsigned size; unsigned char *data; struct resource *next; };
struct update { char *file; struct resource *first; };

void *BeginUpdateResourceW(const uint16_t *file, int deleteExisting)
{
    size_t length = 0, left, room;
    iconv_t utf8 = iconv_open("UTF-8", "UTF-16LE");
    struct update *update;
    struct stat status;
    char *path, *in = (char *)file, *out;
    (void)deleteExisting;
    while (file[length]) length++;
    left = length * 2;
    room = length * 3;
    path = out = malloc(room + 1);
    iconv(utf8, &in, &left, &out, &room);
    iconv_close(utf8);
    *out = 0;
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
