// Stands in for the macOS functions the app imports by path: sysctlbyname, the main display and its images, CFRetain/CFRelease.
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/utsname.h>

typedef struct { long refs, w, h; uint8_t px[]; } Img;
typedef struct { double x, y, w, h; } Rect;
enum { W = 320, H = 180 };
static long frames;

int sysctlbyname(const char *name, void *old, size_t *oldlen, void *nw, size_t newlen) {
  char cpu[256] = "", line[512];
  FILE *f = fopen("/proc/cpuinfo", "r");
  while (f && !*cpu && fgets(line, sizeof line, f)) {
    char *c = strchr(line, ':');
    if (c && !strncmp(line, "model name", 10)) { snprintf(cpu, sizeof cpu, "%s", c + 2); cpu[strcspn(cpu, "\n")] = 0; }
  }
  if (f) fclose(f);
  if (!*cpu) { struct utsname u; uname(&u); snprintf(cpu, sizeof cpu, "%s %s", u.sysname, u.machine); }
  size_t n = strlen(cpu) + 1;
  if (old) memcpy(old, cpu, n);
  *oldlen = n;
  return 0;
}

intptr_t CGMainDisplayID(void) { return 1; }

Rect CGDisplayBounds(intptr_t display) { return (Rect){0, 0, W, H}; }

void *CGDisplayCreateImage(uint32_t display) {
  Img *m = malloc(sizeof(Img) + W * H * 4);
  long f = __atomic_fetch_add(&frames, 1, __ATOMIC_RELAXED), bar = f * 4 % W;
  *m = (Img){1, W, H};
  for (int y = 0; y < H; y++)
    for (int x = 0; x < W; x++) {
      uint8_t *p = m->px + (y * W + x) * 4;
      int on = x >= bar && x < bar + 16;
      p[0] = 255; p[1] = on ? 255 : x * 255 / W; p[2] = on ? 255 : y * 255 / H; p[3] = on ? 255 : (x + y) & 255;
    }
  return m;
}

void *CFRetain(void *o) { if (o) __atomic_add_fetch((long *)o, 1, __ATOMIC_RELAXED); return o; }

void CFRelease(void *o) { if (o && !__atomic_sub_fetch((long *)o, 1, __ATOMIC_ACQ_REL)) free(o); }
