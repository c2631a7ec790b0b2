/*
 * Stand-in for VUSBDMX.dll, the driver of the USB-to-DMX dongle, and for the RDM fixtures on
 * its DMX line. It is not the real driver: it holds one dongle and the fixtures listed in the
 * file that VUSBDMX_FIXTURES names, answers RDM requests as ANSI E1.20 has it, and writes every
 * other frame sent, and every change of a fixture's state, as one line to standard error or to
 * the file that VUSBDMX_LOG names.
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define HANDLE 0x56444D58u
#define DLL_VERSION 0x0402
#define DEVICE_VERSION 0x0601
#define MAX_FIXTURES 32
#define MAX_SLOTS 32
#define UID_BROADCAST 0xFFFFFFFFFFFFull

#define STATUS_TIMEOUT 0x01
#define STATUS_UNIVERSE_WRONG 3
#define STATUS_RX_FRAMEERROR 0x80

#define NR_UNKNOWN_PID 0x0000
#define NR_FORMAT_ERROR 0x0001
#define NR_UNSUPPORTED_COMMAND_CLASS 0x0005
#define NR_DATA_OUT_OF_RANGE 0x0006

typedef struct
{
    uint64_t uid;
    unsigned model, software, address, footprint, fileAddress;
    char label[33], fileLabel[33];
    char slots[MAX_SLOTS][33];
    int slotCount, muted;
} fixture;

static fixture fixtures[MAX_FIXTURES];
static int fixtureCount = -1;
static int opened;
static uint8_t answer[300];
static int answerSlots;
static uint8_t answerStatus;

static void logLine(const char *fmt, ...)
{
    const char *path = getenv("VUSBDMX_LOG");
    FILE *f = path ? fopen(path, "a") : stderr;
    va_list ap;
    if (!f)
        return;
    va_start(ap, fmt);
    vfprintf(f, fmt, ap);
    va_end(ap);
    fputc('\n', f);
    if (f != stderr)
        fclose(f);
}

/* One fixture a line: UID, model ID, software version, start address, footprint, label and
   an optional comma-separated list of slot descriptions. Lines starting with # are skipped. */
static void loadFixtures(void)
{
    const char *path = getenv("VUSBDMX_FIXTURES");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[1024], slots[1024];
    fixtureCount = 0;
    if (!f)
        return;
    while (fixtureCount < MAX_FIXTURES && fgets(line, sizeof line, f))
    {
        fixture *x = &fixtures[fixtureCount];
        unsigned long long uid;
        char *s;
        memset(x, 0, sizeof *x);
        slots[0] = 0;
        if (line[0] == '#' || sscanf(line, "%llx %x %x %u %u %32s %1023s", &uid, &x->model,
                                     &x->software, &x->address, &x->footprint, x->label, slots) < 6)
            continue;
        x->uid = uid;
        x->fileAddress = x->address;
        strcpy(x->fileLabel, x->label);
        for (s = strtok(slots, ","); s && x->slotCount < MAX_SLOTS; s = strtok(NULL, ","))
            snprintf(x->slots[x->slotCount++], 33, "%s", s);
        fixtureCount++;
    }
    fclose(f);
}

static uint64_t getUid(const uint8_t *p)
{
    uint64_t uid = 0;
    for (int i = 0; i < 6; i++)
        uid = uid << 8 | p[i];
    return uid;
}

static void putUid(uint8_t *p, uint64_t uid)
{
    for (int i = 5; i >= 0; i--, uid >>= 8)
        p[i] = uid & 0xFF;
}

/* Queues the answer of fixture x to the request req: PDL bytes of data, or a NACK with reason
   when nack is not negative. */
static void respond(const fixture *x, const uint8_t *req, int nack, const uint8_t *data, int pdl)
{
    unsigned sum = 0;
    if (nack >= 0)
    {
        static uint8_t reason[2];
        reason[0] = nack >> 8;
        reason[1] = nack & 0xFF;
        data = reason;
        pdl = 2;
    }
    answer[0] = 0xCC;
    answer[1] = 0x01;
    answer[2] = 24 + pdl;
    putUid(answer + 3, getUid(req + 9));
    putUid(answer + 9, x->uid);
    answer[15] = req[15];
    answer[16] = nack >= 0 ? 2 : 0;
    answer[17] = 0;
    answer[18] = req[18];
    answer[19] = req[19];
    answer[20] = req[20] + 1;
    answer[21] = req[21];
    answer[22] = req[22];
    answer[23] = pdl;
    memcpy(answer + 24, data, pdl);
    for (int i = 0; i < 24 + pdl; i++)
        sum += answer[i];
    answer[24 + pdl] = (sum >> 8) & 0xFF;
    answer[25 + pdl] = sum & 0xFF;
    answerSlots = 26 + pdl;
    answerStatus = 0;
}

/* Discovery answer: preamble, separator, then each UID byte and each checksum byte encoded as
   the pair (b | 0xAA, b | 0x55). */
static void respondDiscovery(const fixture *x)
{
    unsigned sum = 0;
    int i;
    for (i = 0; i < 7; i++)
        answer[i] = 0xFE;
    answer[7] = 0xAA;
    for (i = 0; i < 6; i++)
    {
        uint8_t b = (x->uid >> (40 - 8 * i)) & 0xFF;
        answer[8 + 2 * i] = b | 0xAA;
        answer[9 + 2 * i] = b | 0x55;
        sum += answer[8 + 2 * i] + answer[9 + 2 * i];
    }
    answer[20] = (sum >> 8) | 0xAA;
    answer[21] = (sum >> 8) | 0x55;
    answer[22] = (sum & 0xFF) | 0xAA;
    answer[23] = (sum & 0xFF) | 0x55;
    answerSlots = 24;
    answerStatus = 0;
}

/* Carries out request req on fixture x; answers unless the request was broadcast. */
static void handle(fixture *x, const uint8_t *req, int broadcast)
{
    uint8_t cc = req[20], pdl = req[23], data[256];
    const uint8_t *pd = req + 24;
    unsigned pid = req[21] << 8 | req[22];
    int nack = -1, len = 0;

    if (cc == 0x10 && (pid == 0x0002 || pid == 0x0003))
    {
        x->muted = pid == 0x0002;
        data[0] = data[1] = 0;
        len = 2;
    }
    else if (cc == 0x20 && pid == 0x0060)
    {
        uint8_t info[19] = {0x01, 0x00, x->model >> 8, x->model & 0xFF, 0x01, 0x01,
                            x->software >> 24, (x->software >> 16) & 0xFF, (x->software >> 8) & 0xFF,
                            x->software & 0xFF, x->footprint >> 8, x->footprint & 0xFF, 1, 1,
                            x->address >> 8, x->address & 0xFF, 0, 0, 0};
        memcpy(data, info, len = 19);
    }
    else if (cc == 0x20 && pid == 0x0082)
        memcpy(data, x->label, len = strlen(x->label));
    else if (cc == 0x30 && pid == 0x0082)
    {
        if (pdl > 32)
            nack = NR_FORMAT_ERROR;
        else
        {
            memcpy(x->label, pd, pdl);
            x->label[pdl] = 0;
            logLine("label %012llX %s", (unsigned long long)x->uid, x->label);
        }
    }
    else if (cc == 0x30 && pid == 0x00F0)
    {
        unsigned address = pd[0] << 8 | pd[1];
        if (pdl != 2)
            nack = NR_FORMAT_ERROR;
        else if (address < 1 || address > 512)
            nack = NR_DATA_OUT_OF_RANGE;
        else
        {
            x->address = address;
            logLine("address %012llX %u", (unsigned long long)x->uid, address);
        }
    }
    else if (cc == 0x30 && pid == 0x1000)
    {
        if (pdl != 1)
            nack = NR_FORMAT_ERROR;
        else
            logLine("identify %012llX %s", (unsigned long long)x->uid, pd[0] ? "on" : "off");
    }
    else if (cc == 0x30 && pid == 0x0090)
    {
        x->address = x->fileAddress;
        strcpy(x->label, x->fileLabel);
        logLine("factory defaults %012llX", (unsigned long long)x->uid);
    }
    else if (cc == 0x20 && pid == 0x0120 && x->slotCount > 0)
    {
        for (int i = 0; i < x->slotCount && len + 5 <= (int)sizeof data; i++, len += 5)
        {
            data[len] = i >> 8;
            data[len + 1] = i & 0xFF;
            data[len + 2] = 0;
            data[len + 3] = data[len + 4] = 0xFF;
        }
    }
    else if (cc == 0x20 && pid == 0x0121 && x->slotCount > 0)
    {
        unsigned slot = pd[0] << 8 | pd[1];
        if (pdl != 2)
            nack = NR_FORMAT_ERROR;
        else if (slot >= (unsigned)x->slotCount)
            nack = NR_DATA_OUT_OF_RANGE;
        else
        {
            data[0] = pd[0];
            data[1] = pd[1];
            len = 2 + strlen(x->slots[slot]);
            memcpy(data + 2, x->slots[slot], len - 2);
        }
    }
    else if (cc != 0x10 && cc != 0x20 && cc != 0x30)
        nack = NR_UNSUPPORTED_COMMAND_CLASS;
    else
        nack = NR_UNKNOWN_PID;

    if (!broadcast)
        respond(x, req, nack, data, len);
}

static void rdm(const uint8_t *req, int slots)
{
    uint64_t dest = getUid(req + 3);
    unsigned sum = 0;
    int answers = 0;
    if (slots < 26 || req[1] != 0x01 || req[2] + 2 > slots)
        return;
    for (int i = 0; i < req[2]; i++)
        sum += req[i];
    if (req[req[2]] != ((sum >> 8) & 0xFF) || req[req[2] + 1] != (sum & 0xFF))
        return;
    for (int i = 0; i < fixtureCount; i++)
    {
        fixture *x = &fixtures[i];
        if (req[20] == 0x10 && (req[21] << 8 | req[22]) == 0x0001)
        {
            if (!x->muted && getUid(req + 24) <= x->uid && x->uid <= getUid(req + 30))
            {
                respondDiscovery(x);
                answers++;
            }
        }
        else if (dest == UID_BROADCAST || dest == x->uid)
            handle(x, req, dest == UID_BROADCAST);
    }
    if (answers > 1)
    {
        answerSlots = 0;
        answerStatus = STATUS_RX_FRAMEERROR;
    }
}

unsigned short vusbdmx_version(void)
{
    return DLL_VERSION;
}

int vusbdmx_open(unsigned device, unsigned *h)
{
    if (fixtureCount < 0)
        loadFixtures();
    if (device != 0)
        return 0;
    *h = HANDLE;
    opened = 1;
    return 1;
}

int vusbdmx_close(unsigned h)
{
    if (h != HANDLE || !opened)
        return 0;
    opened = 0;
    return 1;
}

int vusbdmx_device_version(unsigned h, unsigned *version)
{
    if (h != HANDLE || !opened)
        return 0;
    *version = DEVICE_VERSION;
    return 1;
}

int vusbdmx_tx(unsigned h, unsigned char universe, unsigned short slots, const uint8_t *buffer,
               unsigned char config, float time, float time_break, float time_mab,
               unsigned short *timestamp, unsigned char *status)
{
    if (h != HANDLE || !opened)
        return 0;
    *timestamp = 0;
    *status = 0;
    if (universe != 0)
    {
        *status = STATUS_UNIVERSE_WRONG;
        return 1;
    }
    if (slots > 0 && buffer[0] == 0xCC)
    {
        rdm(buffer, slots);
        return 1;
    }
    char *line = malloc(3 * slots + 16), *p = line;
    p += sprintf(p, "tx %u:", slots);
    for (int i = 0; i < slots; i++)
        p += sprintf(p, " %02X", buffer[i]);
    logLine("%s", line);
    free(line);
    return 1;
}

int vusbdmx_rx(unsigned h, unsigned char universe, unsigned short slots_set, uint8_t *buffer,
               float timeout, float timeout_rx, unsigned short *slots_get,
               unsigned short *timestamp, unsigned char *status)
{
    if (h != HANDLE || !opened)
        return 0;
    *timestamp = 0;
    *slots_get = 0;
    if (answerSlots == 0 && answerStatus == 0)
    {
        *status = STATUS_TIMEOUT;
        return 1;
    }
    *slots_get = answerSlots < slots_set ? answerSlots : slots_set;
    memcpy(buffer, answer, *slots_get);
    *status = answerStatus;
    answerSlots = 0;
    answerStatus = 0;
    return 1;
}
