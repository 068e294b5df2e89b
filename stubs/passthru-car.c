/* STAND-IN, not the real thing: a J2534 04.04 PassThru library (uint32_t wherever J2534 says
 * unsigned long) with a plain simulated car behind it, in place of the Openport 2.0 and the car.
 * Register it with stubs/register-adapter.sh. The car, on 0x7E0 -> 0x7E8 (ISO 15765):
 *   SSM2  AA -> EA + 3 bytes + a 5-byte ECU id + capability bytes (64 bytes in all);
 *         A8 00 <3-byte address>xN -> E8 + N bytes from a memory image whose engine values move
 *         with a 16 s drive cycle (idle, pull, lift); addresses it does not hold read 0xFF.
 *   OBD   01 00/20/40 support masks, 01 <pid...> data, 01 01 MIL and code count, 03/07/0A codes,
 *         04 clears them, 09 02 the VIN; nothing for an unsupported PID.
 * and on raw CAN channels it broadcasts 0x140 (engine speed in bytes 2-3, low 14 bits) 100 times
 * a second, with 0x141 and 0x144 at 50. READ_VBATT is 13.8 V. */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

typedef struct {
    uint32_t ProtocolID, RxStatus, TxFlags, Timestamp, DataSize, ExtraDataIndex;
    uint8_t Data[4128];
} PASSTHRU_MSG;

enum { CAN = 5, ISO15765 = 6, PASS_FILTER = 1, FLOW_CONTROL_FILTER = 3, READ_VBATT = 3,
       CLEAR_TX_BUFFER = 7, CLEAR_RX_BUFFER = 8, ERR_INVALID_CHANNEL_ID = 2, ERR_NULL_PARAMETER = 4,
       ERR_FAILED = 7, ERR_TIMEOUT = 9, ERR_EXCEEDED_LIMIT = 0x0C, ERR_DEVICE_IN_USE = 0x0E,
       ERR_BUFFER_EMPTY = 0x10, ERR_INVALID_DEVICE_ID = 0x1A, TX_MSG_TYPE = 1 };

#define CHANNELS 8
#define QUEUE 512
#define FILTERS 16

typedef struct {
    int used, protocol, nfilters;
    uint32_t mask[FILTERS], pattern[FILTERS];
    PASSTHRU_MSG q[QUEUE];
    int head, count;
    double next140, next141, next144;
} channel;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int device_open;
static channel ch[CHANNELS];
static char last_error[80] = "";
static int mil_on = 1;
static uint16_t stored[] = { 0x0420 }, pending[] = { 0x0301 };
static int nstored = 1, npending = 1;

static int fail(int code, const char *text) { snprintf(last_error, sizeof last_error, "%s", text); return code; }

static double now_s(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

/* ---- the car: one 16 s cycle of idle, a pull in third, and the lift ---- */
typedef struct { double rpm, tps, boost, maf, timing, afr, iat, coolant, speed, knock, load; } engine;

static engine drive(void)
{
    engine e;
    double t = fmod(now_s(), 16.0);
    if (t < 3) { e.rpm = 850 + 30 * sin(t * 6); e.tps = 0; e.boost = -8.5; e.maf = 3.5; e.timing = 12; e.afr = 14.6; e.knock = 0; }
    else if (t < 11) {
        double f = (t - 3) / 8;
        e.rpm = 3000 + f * 3800; e.tps = 100; e.boost = 18.5 - 6 * fmax(0, f - 0.45) + 1.5 * sin(f * 9);
        e.maf = 60 + f * 180; e.timing = 14 - f * 3.5; e.afr = 11.6 - f * 0.55; e.knock = f > 0.62 && f < 0.7 ? -1.4 : 0;
    } else {
        double f = (t - 11) / 5;
        e.rpm = 6800 - f * 5200; e.tps = 0; e.boost = -9 + 2 * (1 - f); e.maf = 40 * (1 - f) + 4; e.timing = 20; e.afr = 14.9; e.knock = 0;
    }
    e.iat = 95 + e.boost * 1.4; e.coolant = 190; e.speed = e.rpm > 1500 ? e.rpm / 89.8 : 0;
    e.load = e.tps > 50 ? 85 : 20;
    return e;
}

static uint8_t clamp8(double v) { return v < 0 ? 0 : v > 255 ? 255 : (uint8_t)lround(v); }
static double f_to_raw(double f) { return (f - 32) * 5 / 9 + 40; }

/* The SSM2 memory image: each address the logger's table names, encoded its way. */
static int ssm_byte(uint32_t a, const engine *e)
{
    uint32_t rpm4 = (uint32_t)(e->rpm * 4), maf = (uint32_t)(e->maf * 100);
    switch (a) {
    case 8: return clamp8(f_to_raw(e->coolant));
    case 9: return 128;                         /* AF correction 0 % */
    case 10: return 126;                        /* AF learning -1.6 % */
    case 13: return clamp8((e->boost + 14.4) * 255 / 37);
    case 14: return (rpm4 >> 8) & 0xFF;
    case 15: return rpm4 & 0xFF;
    case 16: return clamp8(e->speed / 0.621371192);
    case 17: return clamp8(e->timing * 2 + 128);
    case 18: return clamp8(f_to_raw(e->iat));
    case 19: return (maf >> 8) & 0xFF;
    case 20: return maf & 0xFF;
    case 21: return clamp8(e->tps * 255 / 100);
    case 29: return clamp8((0.9 + e->maf / 120) * 50);
    case 32: return clamp8((e->tps > 50 ? 8.0 : 1.6) * 1000 / 256);
    case 34: return clamp8(e->knock * 2 + 128);
    case 35: return clamp8(14.4 * 255 / 37);
    case 36: return clamp8(128 + e->boost * 255 / 37);
    case 41: return clamp8(e->tps * 255 / 100);
    case 48: return clamp8(e->tps > 50 ? 75 * 2.55 : 10 * 2.55);
    case 51: case 52: return clamp8((e->tps > 50 ? 4.3 : 0.7) * 50);
    case 60: case 61: return clamp8((e->tps > 50 ? 20 : 0) + 50);
    case 70: return clamp8(e->afr / 14.7 * 128);
    case 261: return clamp8((46.5 + e->boost) * 25 / 145.0377);
    case 280: case 281: return clamp8((e->tps > 50 ? 12 : 2) + 50);
    case 409: return clamp8((0 + 32) * 4);
    }
    return 0xFF;
}

static void reply(channel *c, uint32_t id, const uint8_t *p, int n)
{
    if (c->count >= QUEUE) return;
    PASSTHRU_MSG *m = &c->q[(c->head + c->count++) % QUEUE];
    memset(m, 0, 32);
    m->ProtocolID = c->protocol;
    m->Timestamp = (uint32_t)(now_s() * 1e6);
    m->Data[0] = id >> 24; m->Data[1] = id >> 16; m->Data[2] = id >> 8; m->Data[3] = id;
    memcpy(m->Data + 4, p, n);
    m->DataSize = 4 + n;
}

/* Data bytes for one mode 01 PID, or 0 when the car does not support it. */
static int obd_pid(int pid, const engine *e, uint8_t *o)
{
    int n = 0;
    uint32_t v;
    switch (pid) {
    case 0x00: o[0] = 0x18; o[1] = 0x3F; o[2] = 0x80; o[3] = 0x01; return 4;  /* 04 05 0B-10 11 20 */
    case 0x01: o[0] = (mil_on ? 0x80 : 0) | (mil_on ? nstored : 0); o[1] = 0x07; o[2] = 0x65; o[3] = 0x00; return 4;
    case 0x04: o[0] = clamp8(e->load * 255 / 100); return 1;
    case 0x05: o[0] = clamp8((e->coolant - 32) * 5 / 9 + 40); return 1;
    case 0x0B: o[0] = clamp8((e->boost + 14.4) / 0.145038); return 1;
    case 0x0C: v = (uint32_t)(e->rpm * 4); o[0] = v >> 8; o[1] = v; return 2;
    case 0x0D: o[0] = clamp8(e->speed / 0.621371192); return 1;
    case 0x0E: o[0] = clamp8((e->timing + 64) * 2); return 1;
    case 0x0F: o[0] = clamp8((e->iat - 32) * 5 / 9 + 40); return 1;
    case 0x10: v = (uint32_t)(e->maf * 100); o[0] = v >> 8; o[1] = v; return 2;
    case 0x11: o[0] = clamp8(e->tps * 255 / 100); return 1;
    case 0x20: o[0] = 0x00; o[1] = 0x00; o[2] = 0x20; o[3] = 0x01; return 4;  /* 33 40 */
    case 0x33: o[0] = clamp8(14.4 / 0.145038); return 1;
    case 0x40: o[0] = 0x40; o[1] = 0x00; o[2] = 0x00; o[3] = 0x10; return 4;  /* 42 5C */
    case 0x42: v = 13800; o[0] = v >> 8; o[1] = v; return 2;
    case 0x5C: o[0] = clamp8((200 - 32) * 5 / 9.0 + 40); return 1;
    }
    return n;
}

static void codes(channel *c, uint8_t mode, const uint16_t *list, int n)
{
    uint8_t out[64];
    out[0] = mode + 0x40; out[1] = n;
    for (int i = 0; i < n; i++) { out[2 + i * 2] = list[i] >> 8; out[3 + i * 2] = list[i]; }
    reply(c, 0x7E8, out, 2 + n * 2);
}

static void answer(channel *c, uint32_t id, const uint8_t *p, int n)
{
    uint8_t out[4096];
    engine e = drive();
    if (id != 0x7E0 && id != 0x7DF) return;
    if (n < 1) return;
    if (p[0] == 0xAA) {                     /* SSM2 init */
        static const uint8_t ecu[5] = { 0x4A, 0x12, 0x50, 0x05, 0x07 };
        memset(out, 0, 64);
        out[0] = 0xEA; out[1] = 0xA2; out[2] = 0x10; out[3] = 0x11;
        memcpy(out + 4, ecu, 5);
        for (int i = 9; i < 64; i++) out[i] = 0xFF;
        reply(c, 0x7E8, out, 64);
    } else if (p[0] == 0xA8 && n >= 5) {    /* SSM2 read */
        int k = 0;
        out[k++] = 0xE8;
        for (int i = 2; i + 2 < n && k < 4000; i += 3)
            out[k++] = (uint8_t)ssm_byte((uint32_t)p[i] << 16 | p[i + 1] << 8 | p[i + 2], &e);
        reply(c, 0x7E8, out, k);
    } else if (p[0] == 0x01 && n >= 2) {    /* OBD current data: up to 6 PIDs */
        int k = 0, any = 0;
        out[k++] = 0x41;
        for (int i = 1; i < n && i <= 6; i++) {
            uint8_t d[8];
            int m = obd_pid(p[i], &e, d);
            if (m == 0) continue;
            out[k++] = p[i]; memcpy(out + k, d, m); k += m; any = 1;
        }
        if (any) reply(c, 0x7E8, out, k);
    } else if (p[0] == 0x03) codes(c, 0x03, stored, nstored);
    else if (p[0] == 0x07) codes(c, 0x07, pending, npending);
    else if (p[0] == 0x0A) codes(c, 0x0A, stored, 0);
    else if (p[0] == 0x04) { nstored = npending = 0; mil_on = 0; out[0] = 0x44; reply(c, 0x7E8, out, 1); }
    else if (p[0] == 0x09 && n >= 2 && p[1] == 0x02) {
        const char *vin = "JF1VA2V67G9800001";
        out[0] = 0x49; out[1] = 0x02; out[2] = 0x01; memcpy(out + 3, vin, 17);
        reply(c, 0x7E8, out, 20);
    }
}

/* Raw CAN: the frames the car has sent since the last read, as its cadence says. */
static void broadcast(channel *c)
{
    double t = now_s();
    engine e = drive();
    if (c->next140 == 0) c->next140 = c->next141 = c->next144 = t;
    if (t - c->next140 > 1) c->next140 = c->next141 = c->next144 = t - 1;   /* a reader that slept loses the rest */
    for (;;) {
        double at = c->next140 < c->next141 ? c->next140 : c->next141;
        if (c->next144 < at) at = c->next144;
        if (at > t || c->count >= QUEUE) break;
        uint8_t d[8] = { 0 };
        uint32_t id;
        if (at == c->next140) {
            uint32_t r = (uint32_t)e.rpm & 0x3FFF;
            id = 0x140; d[0] = clamp8(e.tps * 255 / 100); d[2] = r & 0xFF; d[3] = (r >> 8) & 0x3F; c->next140 += 0.01;
        } else if (at == c->next141) {
            id = 0x141; d[0] = clamp8(e.load * 2.55); c->next141 += 0.02;
        } else {
            id = 0x144; d[2] = clamp8(e.tps * 255 / 100); c->next144 += 0.02;
        }
        int pass = c->nfilters == 0;
        for (int i = 0; i < c->nfilters && !pass; i++) pass = (id & c->mask[i]) == (c->pattern[i] & c->mask[i]);
        if (pass) reply(c, id, d, 8);
    }
}

static uint32_t be32(const PASSTHRU_MSG *m) { return (uint32_t)m->Data[0] << 24 | m->Data[1] << 16 | m->Data[2] << 8 | m->Data[3]; }

static channel *get(uint32_t id) { return id >= 1 && id <= CHANNELS && ch[id - 1].used ? &ch[id - 1] : NULL; }

int32_t PassThruOpen(void *name, uint32_t *device)
{
    (void)name;
    if (!device) return fail(ERR_NULL_PARAMETER, "no place for the device id");
    pthread_mutex_lock(&lock);
    if (device_open) { pthread_mutex_unlock(&lock); return fail(ERR_DEVICE_IN_USE, "the stand-in Openport is already open"); }
    device_open = 1; *device = 1;
    pthread_mutex_unlock(&lock);
    return 0;
}

int32_t PassThruClose(uint32_t device)
{
    if (device != 1 || !device_open) return fail(ERR_INVALID_DEVICE_ID, "device not open");
    pthread_mutex_lock(&lock);
    memset(ch, 0, sizeof ch); device_open = 0;
    pthread_mutex_unlock(&lock);
    return 0;
}

int32_t PassThruConnect(uint32_t device, uint32_t protocol, uint32_t flags, uint32_t baud, uint32_t *channel_id)
{
    (void)flags;
    if (device != 1 || !device_open) return fail(ERR_INVALID_DEVICE_ID, "device not open");
    if (protocol != CAN && protocol != ISO15765) return fail(3, "only CAN and ISO 15765 are simulated");
    if (baud != 500000) return fail(0x19, "the simulated bus runs at 500000 bit/s");
    pthread_mutex_lock(&lock);
    for (int i = 0; i < CHANNELS; i++)
        if (!ch[i].used) {
            memset(&ch[i], 0, sizeof ch[i]);
            ch[i].used = 1; ch[i].protocol = protocol; *channel_id = i + 1;
            pthread_mutex_unlock(&lock);
            return 0;
        }
    pthread_mutex_unlock(&lock);
    return fail(ERR_EXCEEDED_LIMIT, "no free channel");
}

int32_t PassThruDisconnect(uint32_t channel_id)
{
    pthread_mutex_lock(&lock);
    channel *c = get(channel_id);
    if (c) c->used = 0;
    pthread_mutex_unlock(&lock);
    return c ? 0 : fail(ERR_INVALID_CHANNEL_ID, "no such channel");
}

int32_t PassThruReadMsgs(uint32_t channel_id, PASSTHRU_MSG *msgs, uint32_t *num, uint32_t timeout)
{
    if (!msgs || !num) return fail(ERR_NULL_PARAMETER, "null message or count");
    uint32_t want = *num, got = 0;
    double until = now_s() + timeout / 1000.0;
    *num = 0;
    for (;;) {
        pthread_mutex_lock(&lock);
        channel *c = get(channel_id);
        if (!c) { pthread_mutex_unlock(&lock); return fail(ERR_INVALID_CHANNEL_ID, "no such channel"); }
        if (c->protocol == CAN) broadcast(c);
        while (got < want && c->count > 0) {
            msgs[got++] = c->q[c->head];
            c->head = (c->head + 1) % QUEUE; c->count--;
        }
        pthread_mutex_unlock(&lock);
        if (got >= want || (got > 0 && timeout == 0)) break;
        if (now_s() >= until) break;
        struct timespec nap = { 0, 1000000 };
        nanosleep(&nap, NULL);
    }
    *num = got;
    if (got == 0) return timeout == 0 ? ERR_BUFFER_EMPTY : ERR_TIMEOUT;
    return got < want && timeout > 0 ? ERR_TIMEOUT : 0;
}

int32_t PassThruWriteMsgs(uint32_t channel_id, PASSTHRU_MSG *msgs, uint32_t *num, uint32_t timeout)
{
    (void)timeout;
    if (!msgs || !num) return fail(ERR_NULL_PARAMETER, "null message or count");
    pthread_mutex_lock(&lock);
    channel *c = get(channel_id);
    if (!c) { pthread_mutex_unlock(&lock); return fail(ERR_INVALID_CHANNEL_ID, "no such channel"); }
    for (uint32_t i = 0; i < *num; i++)
        if (msgs[i].DataSize >= 4) answer(c, be32(&msgs[i]), msgs[i].Data + 4, (int)msgs[i].DataSize - 4);
    pthread_mutex_unlock(&lock);
    return 0;
}

int32_t PassThruStartMsgFilter(uint32_t channel_id, uint32_t type, PASSTHRU_MSG *mask, PASSTHRU_MSG *pattern, PASSTHRU_MSG *flow, uint32_t *filter_id)
{
    (void)flow;
    if (!mask || !pattern || !filter_id) return fail(ERR_NULL_PARAMETER, "null filter");
    pthread_mutex_lock(&lock);
    channel *c = get(channel_id);
    if (!c) { pthread_mutex_unlock(&lock); return fail(ERR_INVALID_CHANNEL_ID, "no such channel"); }
    if (c->nfilters >= FILTERS) { pthread_mutex_unlock(&lock); return fail(ERR_EXCEEDED_LIMIT, "too many filters"); }
    if (type == PASS_FILTER) { c->mask[c->nfilters] = be32(mask); c->pattern[c->nfilters] = be32(pattern); }
    *filter_id = ++c->nfilters;
    if (type != PASS_FILTER) c->mask[c->nfilters - 1] = c->pattern[c->nfilters - 1] = 0;
    pthread_mutex_unlock(&lock);
    return 0;
}

int32_t PassThruStopMsgFilter(uint32_t channel_id, uint32_t filter_id)
{
    (void)filter_id;
    return get(channel_id) ? 0 : fail(ERR_INVALID_CHANNEL_ID, "no such channel");
}

int32_t PassThruIoctl(uint32_t id, uint32_t ioctl, void *in, void *out)
{
    (void)in;
    if (ioctl == READ_VBATT) {
        if (!out) return fail(ERR_NULL_PARAMETER, "no place for the voltage");
        *(uint32_t *)out = 13800;
        return 0;
    }
    if (ioctl == CLEAR_RX_BUFFER || ioctl == CLEAR_TX_BUFFER) {
        pthread_mutex_lock(&lock);
        channel *c = get(id);
        if (c && ioctl == CLEAR_RX_BUFFER) c->count = 0;
        pthread_mutex_unlock(&lock);
        return c ? 0 : fail(ERR_INVALID_CHANNEL_ID, "no such channel");
    }
    return 0;
}

int32_t PassThruReadVersion(uint32_t device, char *firmware, char *dll, char *api)
{
    if (device != 1 || !device_open) return fail(ERR_INVALID_DEVICE_ID, "device not open");
    strcpy(firmware, "1.17.4877 (stand-in)");
    strcpy(dll, "1.02.4827 (stand-in)");
    strcpy(api, "04.04");
    return 0;
}

int32_t PassThruGetLastError(char *description)
{
    if (!description) return ERR_NULL_PARAMETER;
    strcpy(description, last_error);
    return 0;
}
