// Stands in for the maker's libRtpModule: Annex B H.264 (RFC 6184) over RTP (RFC 3550) on UDP.
#include <arpa/inet.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/random.h>
#include <sys/socket.h>
#include <unistd.h>

enum { MTU = 1400, PT_VIDEO = 96 };
typedef struct { void (*requestKeyFrame)(void); } Callbacks;
typedef struct { const char *ipAddress; int port; } Setting;
typedef struct { Callbacks cb; int fd; uint16_t seq; uint32_t ssrc; pthread_mutex_t mu; } Tx;

int RtpModule_Initialize(void) { return 0; }
void RtpModule_Shutdown(void) {}

void RtpTransmitter_Create(Tx **t, Callbacks *cb) {
  *t = calloc(1, sizeof(Tx));
  (*t)->cb = *cb;
  (*t)->fd = -1;
  pthread_mutex_init(&(*t)->mu, NULL);
}

void RtpTransmitter_SetLogFolder(Tx *t, const char *folder) {}

static void stop(Tx *t) { if (t->fd >= 0) close(t->fd); t->fd = -1; }

void RtpTransmitter_Update(Tx *t, Setting *s) {
  struct sockaddr_in a = {AF_INET, htons(s->port)};
  pthread_mutex_lock(&t->mu);
  stop(t);
  if (inet_pton(AF_INET, s->ipAddress, &a.sin_addr) == 1 && (t->fd = socket(AF_INET, SOCK_DGRAM, 0)) >= 0 &&
      connect(t->fd, (struct sockaddr *)&a, sizeof a)) stop(t);
  pthread_mutex_unlock(&t->mu);
}

void RtpTransmitter_Start(Tx *t, Setting *s) {
  getrandom(&t->seq, sizeof t->seq, 0);
  getrandom(&t->ssrc, sizeof t->ssrc, 0);
  RtpTransmitter_Update(t, s);
  if (t->cb.requestKeyFrame) t->cb.requestKeyFrame();
}

void RtpTransmitter_Stop(Tx *t) { pthread_mutex_lock(&t->mu); stop(t); pthread_mutex_unlock(&t->mu); }

void RtpTransmitter_Delete(Tx *t) { RtpTransmitter_Stop(t); pthread_mutex_destroy(&t->mu); free(t); }

static void packet(Tx *t, uint32_t ts, int m, const uint8_t *fu, int fn, const uint8_t *d, int n) {
  uint8_t p[12 + 2 + MTU];
  uint16_t s = t->seq++;
  uint32_t src = t->ssrc;
  uint8_t h[12] = {0x80, (m ? 0x80 : 0) | PT_VIDEO, s >> 8, s, ts >> 24, ts >> 16, ts >> 8, ts, src >> 24, src >> 16, src >> 8, src};
  memcpy(p, h, 12);
  memcpy(p + 12, fu, fn);
  memcpy(p + 12 + fn, d, n);
  send(t->fd, p, 12 + fn + n, 0);
}

static void nal(Tx *t, uint32_t ts, const uint8_t *d, int n, int m) {
  if (n <= MTU) { packet(t, ts, m, NULL, 0, d, n); return; }
  uint8_t fu[2] = {(d[0] & 0xE0) | 28, 0x80 | (d[0] & 0x1F)};
  for (int o = 1, k; o < n; o += k, fu[1] &= 0x7F) {
    k = n - o > MTU - 2 ? MTU - 2 : n - o;
    if (o + k == n) fu[1] |= 0x40;
    packet(t, ts, m && o + k == n, fu, 2, d + o, k);
  }
}

static const uint8_t *startCode(const uint8_t *p, const uint8_t *e) {
  for (; p + 3 <= e; p++) if (!p[0] && !p[1] && p[2] == 1) return p;
  return e;
}

static int next(const uint8_t **p, const uint8_t *e, const uint8_t **d, int *n) {
  const uint8_t *s = startCode(*p, e), *z;
  if (s == e) return 0;
  *d = s + 3;
  *p = z = startCode(*d, e);
  while (z > *d && !z[-1]) z--;
  *n = z - *d;
  return *n > 0 || next(p, e, d, n);
}

void RtpTransmitter_PushEncodedVideoFrameWithFormat(Tx *t, const uint8_t *data, int len, uint64_t ts, int format) {
  const uint8_t *p = data, *e = data + len, *d, *nd;
  int n, nn;
  pthread_mutex_lock(&t->mu);
  if (t->fd >= 0 && !format && next(&p, e, &d, &n))
    for (int more = 1; more; d = nd, n = nn) {
      more = next(&p, e, &nd, &nn);
      nal(t, ts, d, n, !more);
    }
  pthread_mutex_unlock(&t->mu);
}
