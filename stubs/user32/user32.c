/* Plain stand-in for the display side of Windows' user32.dll, for the tests off Windows: it is no display.
   EnumDisplaySettingsW fills mode number `index` from the environment variable USER32_DISPLAY_MODES,
   space-separated WIDTHxHEIGHTxBITS items, and returns 0 past the list's end. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Offsets of Bits, Width and Height in DisplayModes.Mode, laid out as Windows' DEVMODEW. */
enum { BITS = 168, WIDTH = 172, HEIGHT = 176 };

int EnumDisplaySettingsW(const void *device, int index, unsigned char *mode)
{
    const char *list = getenv("USER32_DISPLAY_MODES");
    int width, height, bits, used;
    (void)device;
    if (list == NULL || index < 0) return 0;
    for (;;) {
        if (sscanf(list, " %dx%dx%d%n", &width, &height, &bits, &used) != 3) return 0;
        if (index-- == 0) break;
        list += used;
    }
    memcpy(mode + BITS, &bits, sizeof bits);
    memcpy(mode + WIDTH, &width, sizeof width);
    memcpy(mode + HEIGHT, &height, sizeof height);
    return 1;
}
