/*
 * Stand-in for the two native base-station drivers, for tests on a machine without the hardware.
 * Built by the test project with gcc into libSiUSBXp.so (the USB base station driver that
 * SLUSBXpressDLL_UNIX imports) and, with -DCENTRO, into CentroUSB_64.dll (the Centro driver that
 * TrignoCentroDLL imports). It emulates bases with a few paired sensors and speaks the packet
 * protocol BaseComms sends through these drivers: one-byte codes from the TrignoTypes base-station
 * table with [code][len][payload] packets, or two-byte Centro codes with [code(2)][len(2)][payload].
 * A reply carries the request code plus one.
 *
 * How many bases it reports comes from the environment variable SOLMELIX_BASESTATION_COUNT
 * (libSiUSBXp.so) or SOLMELIX_CENTRO_COUNT (CentroUSB_64.dll); without it there are none.
 * A sensor waits in pairing mode while SOLMELIX_PAIRING_SENSOR is set to 1: PAIR_SENSOR pairs it
 * to the requested slot; otherwise the request stays open until PAIR_SENSOR_ABORT. Setting the
 * sensor number assignments moves or frees slots (a zero SID frees its slot).
 *
 * After a start command it sends one frame per paired slot every 13.5 ms, frame numbers from 1.
 * A base station sends WIRELESS_SENSOR_DATA [fn(2)][0][slot][60]; a Centro sends one
 * WIRELESS_SENSOR_DATA [fn(2)][n] followed by n sensor frames [0][slot][60]. With the global
 * information bit set the 60 bytes describe the sensor (sid, name, type, battery ...), and once a
 * second (every 74 frames) a BATTERY packet [slot][mV(2)] per sensor follows; otherwise
 * they hold 30 big-endian 16-bit words, the same for every mode (each mode is 16-bit words):
 * word k of frame fn is 32768 + 100 * (((fn * 30 + k) % 200) - 100), a sawtooth.
 * Triggers: a base station started with ENABLE_START_INPUT_TRIGGER sends START_TRIGGER_INFO
 * [fn(2)][0][0] just before frame START_FRAME; started with ENABLE_ALL_TRIGGERS it also sends
 * STOP_TRIGGER_INFO before frame STOP_FRAME. A Centro whose trigger configuration has an input
 * trigger (byte 1) sends TRIGGER_DATA [0][0][fn(2)][0][0] (start) and [1][0][fn(2)][0][0] (stop).
 * Centro extras while streaming data: each event button enabled in trigger byte 0 is pressed once
 * (a marker at frame MARKER_FRAME), and a wired analog configuration with channels streams
 * WIRED_ANALOG_DATA from frame 4 (see wired_frame). It takes a file block by block into its memory,
 * enters the bootloader, and runs a firmware update from that file.
 */
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MAX_BASES 4
#define SLOTS 32
#define PAIRED 2
#define QUEUE (1 << 16)
#define FRAME_NS 13500000LL
#define START_FRAME 20
#define STOP_FRAME 60
#define MARKER_FRAME 30
#define FILE_BLOCK 256

#ifdef CENTRO
#define COUNT_VARIABLE "SOLMELIX_CENTRO_COUNT"
#define HEADER 4
#define PRODUCT "Trigno Centro"
#else
#define COUNT_VARIABLE "SOLMELIX_BASESTATION_COUNT"
#define HEADER 2
#define PRODUCT "Trigno Base Station"
#endif

typedef struct {
    int open, streaming, start_trigger, stop_trigger, beacons;
    uint8_t mode;
    long long start_ns;
    uint32_t frames_sent;
    uint8_t out[QUEUE];
    size_t out_len;
    uint8_t in[4096 + HEADER];
    size_t in_len;
    int read_timeout;
    /* registers */
    uint8_t frequency[4], gathering[2], gadget[4], global, individual[64], assignments[96];
    uint8_t dac[160], video_sync, wired[19], trigger[22];
    /* the file being sent to the Centro's memory: announced length, bytes and blocks received */
    long file_length, file_received, file_block, file_error, file_stored;
    uint8_t flash[512 * 32];
    /* paired sensors */
    uint32_t sid[SLOTS];
    uint8_t type[SLOTS], fw[SLOTS][2];
} base_t;

static base_t bases[MAX_BASES];
static int initialised;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed;

static long long now_ns(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (long long)t.tv_sec * 1000000000LL + t.tv_nsec;
}

static int base_count(void)
{
    const char *value = getenv(COUNT_VARIABLE);
    int n = value ? atoi(value) : 0;
    return n < 0 ? 0 : n > MAX_BASES ? MAX_BASES : n;
}

static void set_sensor(base_t *b, int slot, uint32_t sid, uint8_t type)
{
    b->sid[slot] = sid;
    b->type[slot] = type;
    b->fw[slot][0] = 0x40;
    b->fw[slot][1] = 0x44;
    b->assignments[slot * 3] = (uint8_t)(sid >> 16);
    b->assignments[slot * 3 + 1] = (uint8_t)(sid >> 8);
    b->assignments[slot * 3 + 2] = (uint8_t)sid;
}

static void init(void)
{
    static const uint8_t frequency_a[4] = {2, 15, 52, 74};
    if (initialised)
        return;
    initialised = 1;
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&changed, &attr);
    for (int i = 0; i < MAX_BASES; i++) {
        base_t *b = &bases[i];
        memset(b, 0, sizeof *b);
        b->mode = 1;
        b->read_timeout = 1000;
        memcpy(b->frequency, frequency_a, 4);
        memset(b->flash, 0xFF, sizeof b->flash);
        for (int slot = 0; slot < PAIRED; slot++)
            set_sensor(b, slot, 0x010200 + i * 0x10 + slot, 14);
    }
}

/* queue one packet to the host */
static void reply(base_t *b, int code, const uint8_t *payload, int len)
{
    if (b->out_len + HEADER + len > QUEUE)
        return;
    uint8_t *p = b->out + b->out_len;
#ifdef CENTRO
    p[0] = (uint8_t)(code >> 8);
    p[1] = (uint8_t)code;
    p[2] = (uint8_t)(len >> 8);
    p[3] = (uint8_t)len;
#else
    p[0] = (uint8_t)code;
    p[1] = (uint8_t)len;
#endif
    if (len > 0)
        memcpy(p + HEADER, payload, len);
    b->out_len += HEADER + len;
}

static void put16(uint8_t *p, int value)
{
    p[0] = (uint8_t)(value >> 8);
    p[1] = (uint8_t)value;
}

/* the 60 bytes a sensor sends in frame fn (from 1) */
static void sensor_frame(base_t *b, int slot, uint32_t fn, uint8_t *data)
{
    memset(data, 0, 60);
    if ((b->global & 1) || b->beacons == 1) {
        /* sensor information, at packet offsets 4.. (the frame starts at packet offset 4) */
        data[0] = (uint8_t)(b->sid[slot] >> 16);
        data[1] = (uint8_t)(b->sid[slot] >> 8);
        data[2] = (uint8_t)b->sid[slot];
        data[3] = 1;
        data[4] = (uint8_t)(slot + 1);
        data[5] = b->type[slot];
        put16(data + 6, 4000);
        data[11] = 7;
        data[15] = 60;
        data[22] = b->fw[slot][0];
        data[23] = b->fw[slot][1];
        return;
    }
    for (int k = 0; k < 30; k++)
        put16(data + 2 * k, 32768 + 100 * (int)(((fn * 30 + k) % 200) - 100));
}

/* queue the trigger packet of kind 0 (start) or 1 (stop) at frame fn */
static void send_trigger(base_t *b, int kind, uint32_t fn)
{
    uint8_t trig[6] = {(uint8_t)kind, 0, (uint8_t)(fn >> 8), (uint8_t)fn, 0, 0};
#ifdef CENTRO
    reply(b, 0x4008, trig, 6);
#else
    reply(b, kind ? 0x06 : 0x05, trig + 2, 4);
#endif
}

#ifdef CENTRO
/* WIRED_ANALOG_DATA [fn(2)], then channel after channel the frame's 24-bit samples: sample j of
 * channel c is 1000 * ((fn * per_frame + j) % 4096) + c */
static void wired_frame(base_t *b, uint32_t fn)
{
    int channels = b->wired[0], per_frame = channels == 6 ? 81 : channels ? 648 / channels : 0;
    uint8_t data[2 + 3 * 648], *p = data + 2;
    if (channels > 6)
        return;
    put16(data, (int)fn);
    for (int c = 0; c < channels; c++)
        for (int j = 0; j < per_frame; j++, p += 3) {
            uint32_t v = 1000 * ((fn * (uint32_t)per_frame + (uint32_t)j) % 4096) + (uint32_t)c;
            p[0] = (uint8_t)(v >> 16);
            p[1] = (uint8_t)(v >> 8);
            p[2] = (uint8_t)v;
        }
    reply(b, 0x4007, data, (int)(p - data));
}
#endif

/* one BATTERY packet per sensor: [slot][mV hi][mV lo], padded to the table's 20 bytes */
static void send_battery(base_t *b)
{
    for (int slot = 0; slot < SLOTS; slot++) {
        uint8_t battery[20] = {(uint8_t)slot};
        if (!b->sid[slot])
            continue;
        put16(battery + 1, 4000);
#ifdef CENTRO
        reply(b, 0x4005, battery, 20);
#else
        reply(b, 0x18, battery, 20);
#endif
    }
}

/* queue every frame that is due by now */
static void produce(base_t *b)
{
    if (!b->streaming || b->beacons == 2)
        return;
    uint32_t due = (uint32_t)((now_ns() - b->start_ns) / FRAME_NS) + 1;
    while (b->frames_sent < due && b->out_len + 4096 < QUEUE) {
        uint32_t fn = ++b->frames_sent;
        uint8_t packet[3 + 62 * SLOTS];
        if (fn == START_FRAME && b->start_trigger)
            send_trigger(b, 0, fn);
        if (fn == STOP_FRAME && b->stop_trigger)
            send_trigger(b, 1, fn);
        if (fn % 74 == 0 && ((b->global & 1) || b->beacons == 1))
            send_battery(b);
#ifdef CENTRO
        int n = 0;
        put16(packet, (int)fn);
        for (int slot = 0; slot < SLOTS; slot++) {
            if (!b->sid[slot])
                continue;
            uint8_t *f = packet + 3 + 62 * n++;
            f[0] = 0;
            f[1] = (uint8_t)slot;
            sensor_frame(b, slot, fn, f + 2);
        }
        packet[2] = (uint8_t)n;
        reply(b, 0x4001, packet, 3 + 62 * n);
        if ((b->global & 1) || b->beacons)
            continue;
        /* an enabled event button (trigger configuration byte 0) is pressed once: a rising-edge
         * marker [2][button][fn(2)][us(2)] */
        for (int button = 0; button < 2 && fn == MARKER_FRAME; button++) {
            uint8_t marker[6] = {2, (uint8_t)button, (uint8_t)(fn >> 8), (uint8_t)fn, 0x01, 0xF4};
            if (b->trigger[0] & (1 << button))
                reply(b, 0x4008, marker, 6);
        }
        /* the analog stream starts at frame 4 */
        if (b->wired[0] && fn >= 4)
            wired_frame(b, fn);
#else
        for (int slot = 0; slot < SLOTS; slot++) {
            if (!b->sid[slot])
                continue;
            put16(packet, (int)fn);
            packet[2] = 0;
            packet[3] = (uint8_t)slot;
            sensor_frame(b, slot, fn, packet + 4);
            reply(b, 0x15, packet, 64);
        }
#endif
    }
}

static void start(base_t *b, int start_trigger, int stop_trigger)
{
    b->streaming = 1;
    b->beacons = 0;
#ifdef CENTRO
    start_trigger = stop_trigger = b->trigger[1] != 0;
#endif
    b->start_trigger = start_trigger;
    b->stop_trigger = stop_trigger;
    b->mode = 3;
    b->frames_sent = 0;
    b->start_ns = now_ns();
}

static void stop(base_t *b)
{
    b->streaming = 0;
    b->beacons = 0;
    b->mode = 1;
}

/* the sensor in pairing mode, if there is one, goes to the slot:
   SENSOR_PAIRED_RESPONSE [slot][sid(3)][fw(2)][type] */
static void pair(base_t *b, int code, int response, int slot)
{
    const char *waiting = getenv("SOLMELIX_PAIRING_SENSOR");
    uint8_t status = slot < SLOTS ? 0 : 2;
    reply(b, code + 1, &status, 1);
    if (status || !waiting || atoi(waiting) != 1)
        return;
    set_sensor(b, slot, 0x020000 + (uint32_t)(b - bases) * 0x100 + slot, 14);
    uint8_t paired[7] = {(uint8_t)slot, (uint8_t)(b->sid[slot] >> 16), (uint8_t)(b->sid[slot] >> 8),
                         (uint8_t)b->sid[slot], b->fw[slot][0], b->fw[slot][1], b->type[slot]};
    reply(b, response, paired, 7);
}

/* the host's sensor number assignments: each slot takes the sensor of its SID (0 frees it) */
static void assign(base_t *b)
{
    uint32_t sid[SLOTS];
    uint8_t type[SLOTS];
    memcpy(sid, b->sid, sizeof sid);
    memcpy(type, b->type, sizeof type);
    for (int slot = 0; slot < SLOTS; slot++) {
        const uint8_t *a = b->assignments + slot * 3;
        b->sid[slot] = (uint32_t)a[0] << 16 | (uint32_t)a[1] << 8 | a[2];
        b->type[slot] = 14;
        for (int k = 0; k < SLOTS; k++)
            if (b->sid[slot] && sid[k] == b->sid[slot])
                b->type[slot] = type[k];
    }
}

typedef struct {
    int get, set;
    size_t offset, len;
} reg_t;

#define R(field) offsetof(base_t, field), sizeof(((base_t *)0)->field)

#ifdef CENTRO
static const reg_t registers[] = {
    {0x1002, 0x1004, R(gadget)},     {0x1006, 0x1008, R(frequency)},   {0x1012, 0x1014, R(global)},
    {0x1016, 0x1018, R(individual)}, {0x101a, 0x101c, R(assignments)}, {0x1022, 0x1024, R(wired)},
    {0x1032, 0x1034, R(trigger)},
};
#else
static const reg_t registers[] = {
    {0xc4, 0xb2, R(frequency)},        {0xd4, 0xbe, R(gathering)},       {0x30, 0x6c, R(video_sync)},
    {0xd6, 0x60, offsetof(base_t, individual), 32},
    {0xd8, 0x62, offsetof(base_t, individual) + 32, 32},
    {0xac, 0xa8, offsetof(base_t, assignments), 24}, {0xae, 0xaa, offsetof(base_t, assignments) + 24, 24},
    {0x44, 0x40, offsetof(base_t, assignments) + 48, 24}, {0x46, 0x42, offsetof(base_t, assignments) + 72, 24},
    {0xda, 0x64, offsetof(base_t, dac), 40},       {0xdc, 0x66, offsetof(base_t, dac) + 40, 40},
    {0xde, 0x68, offsetof(base_t, dac) + 80, 40},  {0xe0, 0x6a, offsetof(base_t, dac) + 120, 40},
};
#endif

/* answer one request */
static void handle(base_t *b, int code, const uint8_t *p, int len)
{
    for (size_t i = 0; i < sizeof registers / sizeof registers[0]; i++) {
        const reg_t *r = &registers[i];
        uint8_t *value = (uint8_t *)b + r->offset;
        if (code == r->get) {
            reply(b, code + 1, value, (int)r->len);
            return;
        }
        if (code == r->set) {
            memcpy(value, p, (size_t)len < r->len ? (size_t)len : r->len);
            if (r->offset >= offsetof(base_t, assignments) && r->offset < offsetof(base_t, assignments) + sizeof b->assignments)
                assign(b);
#ifdef CENTRO
            uint8_t ok = 0;
            reply(b, code + 1, &ok, 1);
#else
            /* the base-station acknowledgements echo the settings, except DAC groups and video sync */
            reply(b, code + 1, value, (code >= 0x64 && code <= 0x6c) ? 0 : (int)r->len);
            if (code == 0xbe)
                b->global = b->gathering[1];
#endif
            return;
        }
    }
    uint8_t ok[2] = {0, 0};
#ifdef CENTRO
    static const uint8_t firmware[5] = {0x06, 0x00, 0x00, 0x04, 0x00};
    uint8_t mode[2] = {b->mode, 0};
    uint8_t serial[3] = {0xE1, 0x00, (uint8_t)(0x05 + (b - bases))};
    switch (code) {
    case 0x0006: reply(b, 0x0007, mode, 2); return;
    case 0x0004: reply(b, 0x0005, firmware, 5); return;
    case 0x0002: reply(b, 0x0003, serial, 3); return;
    case 0x000a: {
        /* GET_CONNECTED_DEVICE_ATTRIBUTES: [count], then [role][serial(16)][app(2)][boot(2)][state][aux] */
        static const uint8_t roles[2] = {0x00, 0x08};
        uint8_t list[1 + 2 * 23] = {2};
        for (int i = 0; i < 2; i++) {
            uint8_t *d = list + 1 + 23 * i;
            d[0] = roles[i];
            memcpy(d + 1, serial, 3);
            d[17] = 0x06;
            d[21] = 1;
        }
        reply(b, 0x000b, list, sizeof list);
        return;
    }
    case 0x2002: start(b, 0, 0); reply(b, 0x2003, ok, 1); return;
    case 0x2004: stop(b); b->out_len = 0; reply(b, 0x2005, ok, 1); return;
    case 0x2006:
        start(b, 0, 0);
        b->start_trigger = b->stop_trigger = 0;
        b->mode = 8;
        b->beacons = len > 0 && p[0] == 0 ? 1 : 2;
        reply(b, 0x2007, ok, 1);
        return;
    case 0x2008: stop(b); b->out_len = 0; reply(b, 0x2009, ok, 1); return;
    case 0x200a: stop(b); reply(b, 0x200b, ok, 1); return;
    case 0x200c: reply(b, 0x200d, p, len < 4 ? len : 4); return;
    case 0x2010: reply(b, 0x2011, ok, 1); return;
    case 0x2012: reply(b, 0x2013, ok, 1); return;
    case 0x2020: b->mode = 6; reply(b, 0x2021, ok, 1); return;
    case 0x5005:
        /* INITIALIZE_SEND_FILE [path(384)][md5(32)][length(4)]: 4 blocks per commit of FILE_BLOCK bytes */
        b->file_length = len >= 420 ? (long)((uint32_t)p[416] << 24 | (uint32_t)p[417] << 16 | p[418] << 8 | p[419]) : -1;
        b->file_received = b->file_block = b->file_error = b->file_stored = 0;
        {
            uint8_t init[5] = {0, 0, 4, FILE_BLOCK >> 8, FILE_BLOCK & 0xFF};
            reply(b, 0x5006, init, 5);
        }
        return;
    case 0x5007:
        /* SEND_FILE_BLOCK [index(4)][size(2)][data], unanswered; the index FFFFFFFF commits */
        if (len >= 4 && ((uint32_t)p[0] << 24 | (uint32_t)p[1] << 16 | p[2] << 8 | p[3]) == 0xFFFFFFFFu) {
            ok[0] = b->file_error ? 14 : 0;
            reply(b, 0x5008, ok, 1);
        } else if (len < 6 || ((uint32_t)p[0] << 24 | (uint32_t)p[1] << 16 | p[2] << 8 | p[3]) != (uint32_t)b->file_block ||
                   (p[4] << 8 | p[5]) != len - 6 || len - 6 > FILE_BLOCK) {
            b->file_error = 1;
        } else {
            b->file_block++;
            b->file_received += len - 6;
        }
        return;
    case 0x500b:
        /* FINALIZE_SEND_FILE: the file is kept when all its bytes came in order */
        b->file_stored = !b->file_error && b->file_received == b->file_length;
        ok[0] = b->file_stored ? 0 : 11;
        reply(b, 0x500c, ok, 1);
        return;
    case 0x5201: ok[0] = b->file_stored ? 0 : 10; b->file_stored = 0; reply(b, 0x5202, ok, 1); return;
    case 0x6001:
        /* START_FIRMWARE_UPDATE [type][serial(16)][name]: in the bootloader with a file, ack and then
         * ASYNC_FW_UPDATE_STATUS [type][serial(16)][1 = done] */
        ok[0] = b->mode == 6 && b->file_stored && len >= 17 ? 0 : 3;
        reply(b, 0x6002, ok, 1);
        if (!ok[0]) {
            uint8_t status[18];
            memcpy(status, p, 17);
            status[17] = 1;
            reply(b, 0x6003, status, 18);
        }
        return;
    case 0x3002: pair(b, code, 0x3007, len > 0 ? p[0] : SLOTS); return;
    case 0x3004: reply(b, 0x3005, ok, 1); return;
    default: ok[0] = 1; reply(b, code + 1, ok, 1); return;
    }
#else
    static const uint8_t firmware[10] = {0x29, 0x19, 0x15, 0x06, 0x08, 0x06, 0x20, 0x08, 0x01, 0x00};
    uint8_t serial[3] = {0xF1, 0x00, (uint8_t)(0x05 + (b - bases))};
    uint8_t segment[34];
    int seg = len >= 2 ? (p[0] << 8 | p[1]) % 512 : 0;
    switch (code) {
    case 0xc6: reply(b, 0xc7, firmware, 10); return;
    case 0xc8: reply(b, 0xc9, serial, 3); return;
    case 0xf6: start(b, 0, 0); reply(b, 0xf7, ok, 2); return;
    case 0xf4: start(b, 1, 1); reply(b, 0xf5, ok, 2); return;
    case 0xec: start(b, 1, 0); reply(b, 0xed, ok, 2); return;
    case 0xf2: stop(b); b->out_len = 0; reply(b, 0xf3, ok, 2); return;
    case 0xf8: case 0xfa: case 0xfc: reply(b, code + 1, ok, 0); return;
    case 0x70: case 0x72: reply(b, code + 1, ok, 0); return;
    case 0xa0: pair(b, code, 0xa7, len > 0 ? p[0] : SLOTS); return;
    case 0xa4: reply(b, 0xa5, ok, 0); return;
    case 0x50:
        memcpy(segment, p, 2);
        memcpy(segment + 2, b->flash + seg * 32, 32);
        reply(b, 0x51, segment, 34);
        return;
    case 0x52:
        if (len >= 34)
            memcpy(b->flash + seg * 32, p + 2, 32);
        reply(b, 0x53, p, len < 34 ? len : 34);
        reply(b, 0x5f, ok, 1);
        return;
    case 0x54:
        memset(b->flash, 0xFF, sizeof b->flash);
        reply(b, 0x55, ok, 0);
        reply(b, 0x5f, ok, 1);
        return;
    default: reply(b, 0xff, ok, 0); return;
    }
#endif
}

/* take bytes from the host and answer each complete request */
static int write_bytes(base_t *b, const uint8_t *data, int n)
{
    if (!b->open)
        return 0;
    for (int i = 0; i < n; i++) {
        if (b->in_len >= sizeof b->in)
            b->in_len = 0;
        b->in[b->in_len++] = data[i];
        if (b->in_len < HEADER)
            continue;
#ifdef CENTRO
        int code = b->in[0] << 8 | b->in[1], len = b->in[2] << 8 | b->in[3];
#else
        int code = b->in[0], len = b->in[1];
#endif
        if (len > (int)sizeof b->in - HEADER) {
            b->in_len = 0;
            continue;
        }
        if ((int)b->in_len == HEADER + len) {
            handle(b, code, b->in + HEADER, len);
            b->in_len = 0;
        }
    }
    pthread_cond_broadcast(&changed);
    return n;
}

/* wait up to the read timeout for n bytes; hand over what there is */
static int read_bytes(base_t *b, uint8_t *buf, int n, int timeout_ms)
{
    long long deadline = now_ns() + (long long)timeout_ms * 1000000LL;
    for (;;) {
        produce(b);
        if ((int)b->out_len >= n || !b->open)
            break;
        long long wake = deadline;
        if (b->streaming) {
            long long next = b->start_ns + (long long)b->frames_sent * FRAME_NS;
            if (next < wake)
                wake = next;
        }
        if (now_ns() >= deadline)
            break;
        struct timespec until = {(time_t)(wake / 1000000000LL), (long)(wake % 1000000000LL)};
        pthread_cond_timedwait(&changed, &lock, &until);
    }
    int got = (int)b->out_len < n ? (int)b->out_len : n;
    memcpy(buf, b->out, got);
    memmove(b->out, b->out + got, b->out_len - got);
    b->out_len -= got;
    return got;
}

static base_t *device(long index)
{
    init();
    return index >= 0 && index < base_count() ? &bases[index] : NULL;
}

#ifdef CENTRO

int GetNumDevices(int *n)
{
    *n = base_count();
    return 0;
}

int GetProductString(int index, char *text, int flags)
{
    (void)flags;
    if (index < 0 || index >= base_count())
        return 1;
    strcpy(text, PRODUCT);
    return 0;
}

int Open(int index)
{
    pthread_mutex_lock(&lock);
    base_t *b = device(index);
    if (b) {
        b->open = 1;
        b->out_len = b->in_len = 0;
    }
    pthread_mutex_unlock(&lock);
    return b ? 0 : 1;
}

int Close(int index)
{
    pthread_mutex_lock(&lock);
    base_t *b = device(index);
    if (b)
        b->open = 0;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    return b ? 0 : 1;
}

int Read(int index, uint8_t endpoint, uint8_t *buf, int n, int *got)
{
    (void)endpoint;
    pthread_mutex_lock(&lock);
    base_t *b = device(index);
    *got = b && b->open ? read_bytes(b, buf, n, b->read_timeout) : 0;
    pthread_mutex_unlock(&lock);
    return b && *got == n ? 0 : 1;
}

int Write(int index, uint8_t endpoint, const uint8_t *buf, int n, int *wrote)
{
    (void)endpoint;
    pthread_mutex_lock(&lock);
    base_t *b = device(index);
    *wrote = b ? write_bytes(b, buf, n) : 0;
    pthread_mutex_unlock(&lock);
    return b && *wrote == n ? 0 : 1;
}

int FlushBuffers(int index)
{
    pthread_mutex_lock(&lock);
    base_t *b = device(index);
    if (b)
        b->out_len = b->in_len = 0;
    pthread_mutex_unlock(&lock);
    return b ? 0 : 1;
}

int SetTimeouts(int index, int read_ms, int write_ms)
{
    pthread_mutex_lock(&lock);
    base_t *b = device(index);
    (void)write_ms;
    if (b)
        b->read_timeout = read_ms;
    pthread_mutex_unlock(&lock);
    return b ? 0 : 1;
}

#else

#define SI_SUCCESS 0x00
#define SI_DEVICE_NOT_FOUND 0xFF
#define SI_INVALID_HANDLE 0x01
#define SI_READ_TIMED_OUT 0x0D

static int si_read_timeout = 1000;

int SI_GetNumDevices(int *n)
{
    *n = base_count();
    return *n > 0 ? SI_SUCCESS : SI_DEVICE_NOT_FOUND;
}

int SI_GetProductString(int index, char *text, int flags)
{
    if (index < 0 || index >= base_count())
        return SI_DEVICE_NOT_FOUND;
    if (flags == 0)
        strcpy(text, "0001");
    else
        strcpy(text, PRODUCT);
    return SI_SUCCESS;
}

/* the handle is the device index plus one */
int SI_Open(int index, uint64_t *handle)
{
    pthread_mutex_lock(&lock);
    base_t *b = device(index);
    if (b) {
        b->open = 1;
        b->out_len = b->in_len = 0;
        *handle = (uint64_t)index + 1;
    }
    pthread_mutex_unlock(&lock);
    return b ? SI_SUCCESS : SI_DEVICE_NOT_FOUND;
}

int SI_Close(uint64_t handle)
{
    pthread_mutex_lock(&lock);
    base_t *b = device((long)handle - 1);
    if (b)
        b->open = 0;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    return b ? SI_SUCCESS : SI_INVALID_HANDLE;
}

int SI_Read(uint64_t handle, uint8_t *buf, int n, int *got, int overlapped)
{
    (void)overlapped;
    pthread_mutex_lock(&lock);
    base_t *b = device((long)handle - 1);
    *got = b && b->open ? read_bytes(b, buf, n, si_read_timeout) : 0;
    pthread_mutex_unlock(&lock);
    return !b ? SI_INVALID_HANDLE : *got == n ? SI_SUCCESS : SI_READ_TIMED_OUT;
}

int SI_Write(uint64_t handle, const uint8_t *buf, uint32_t n, uint32_t *wrote, uint32_t overlapped)
{
    (void)overlapped;
    pthread_mutex_lock(&lock);
    base_t *b = device((long)handle - 1);
    *wrote = b ? (uint32_t)write_bytes(b, buf, (int)n) : 0;
    pthread_mutex_unlock(&lock);
    return b && *wrote == n ? SI_SUCCESS : SI_INVALID_HANDLE;
}

int SI_SetTimeouts(int read_ms, int write_ms)
{
    (void)write_ms;
    si_read_timeout = read_ms;
    return SI_SUCCESS;
}

int SI_CheckRXQueue(uint64_t handle, uint32_t *queued, uint32_t *status)
{
    pthread_mutex_lock(&lock);
    base_t *b = device((long)handle - 1);
    if (b)
        produce(b);
    *queued = b ? (uint32_t)b->out_len : 0;
    *status = *queued ? 2 : 0;
    pthread_mutex_unlock(&lock);
    return b ? SI_SUCCESS : SI_INVALID_HANDLE;
}

int SI_FlushBuffers(uint64_t handle, uint8_t transmit, uint8_t receive)
{
    pthread_mutex_lock(&lock);
    base_t *b = device((long)handle - 1);
    if (b && receive)
        b->out_len = 0;
    if (b && transmit)
        b->in_len = 0;
    pthread_mutex_unlock(&lock);
    return b ? SI_SUCCESS : SI_INVALID_HANDLE;
}

#endif
