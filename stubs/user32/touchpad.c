/* Stand-in for the laptop's precision touchpad as Windows' raw input gives it (user32.dll: RegisterRawInputDevices,
 * GetRawInputData, GetRawInputDeviceInfoA) and for hid.dll's reading of its reports (HidP_GetCaps, HidP_GetValueCaps,
 * HidP_GetUsageValue, HidP_GetUsages; app.config maps hid.dll here too), for Mono on Linux.
 * The touchpad has one input report, defined here (report id 1, 32 bytes):
 *   byte 1: contact count (Digitizer 0x54), in the top-level collection (link 0);
 *   then five fingers of 6 bytes, finger n in link collection n (Digitizer 0x22 Finger): contact identifier
 *   (Digitizer 0x51, 1 byte), tip switch (Digitizer 0x42, a button: bit 0 of 1 byte), X (Generic Desktop 0x30) and
 *   Y (0x31), 2 bytes each, little-endian.
 * The fingers are played over loopback, the way the radio is: TCP 127.0.0.1:$ZENMEBEX_TOUCHPAD_PORT (47821), opened
 * when the touchpad is registered, one connection at a time. A line is one frame: "frame" and the fingers that touch,
 * each "id,x,y,tip" (tip 1 down, 0 lifting); "frame" alone is no finger. More than five fingers go in further reports
 * whose contact count is 0 (hybrid mode). Each report is posted as WM_INPUT (RIM_INPUTSINK) to the registered window. */
#include <arpa/inet.h>
#include <errno.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

typedef struct { uint16_t usUsagePage, usUsage; uint32_t dwFlags; void *hwndTarget; } RAWINPUTDEVICE;
typedef struct { uint32_t dwType, dwSize; void *hDevice; uintptr_t wParam; } RAWINPUTHEADER;
typedef struct { uint32_t dwSizeHid, dwCount; } RAWHID; /* then dwCount reports of dwSizeHid bytes */
typedef struct
{
    uint16_t Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength, Reserved[17];
    uint16_t NumberLinkCollectionNodes, NumberInputButtonCaps, NumberInputValueCaps, NumberInputDataIndices;
    uint16_t NumberOutputButtonCaps, NumberOutputValueCaps, NumberOutputDataIndices;
    uint16_t NumberFeatureButtonCaps, NumberFeatureValueCaps, NumberFeatureDataIndices;
} HIDP_CAPS;
typedef struct
{
    uint16_t UsagePage;
    uint8_t ReportID, IsAlias;
    uint16_t BitField, LinkCollection, LinkUsage, LinkUsagePage;
    uint8_t IsRange, IsStringRange, IsDesignatorRange, IsAbsolute, HasNull, Reserved;
    uint16_t BitSize, ReportCount, Reserved2[5];
    uint32_t UnitsExp, Units;
    int32_t LogicalMin, LogicalMax, PhysicalMin, PhysicalMax;
    uint16_t Usage, Reserved1, StringIndex, Reserved3, DesignatorIndex, Reserved4, DataIndex, Reserved5; /* NotRange */
} HIDP_VALUE_CAPS;
_Static_assert(sizeof(HIDP_CAPS) == 64 && sizeof(HIDP_VALUE_CAPS) == 72, "hidpi.h layouts");

enum { WM_INPUT = 0xFF, RIM_TYPEHID = 2, RIM_INPUTSINK = 1, RID_INPUT = 0x10000003, RID_HEADER = 0x10000005,
       RIDI_PREPARSEDDATA = 0x20000005, ERROR_INVALID_HANDLE = 6, ERROR_INVALID_PARAMETER = 87,
       ERROR_INSUFFICIENT_BUFFER = 122, ERROR_DEVICE_NOT_CONNECTED = 1167 };
enum { HidP_Input = 0, FINGERS = 5, REPORT = 2 + FINGERS * 6, QUEUE = 64 };
#define HIDP_STATUS_SUCCESS 0x00110000
#define HIDP_STATUS_INVALID_PREPARSED_DATA ((int32_t)0xC0110001)
#define HIDP_STATUS_INVALID_REPORT_TYPE ((int32_t)0xC0110002)
#define HIDP_STATUS_INVALID_REPORT_LENGTH ((int32_t)0xC0110003)
#define HIDP_STATUS_USAGE_NOT_FOUND ((int32_t)0xC0110004)
#define HIDP_STATUS_BUFFER_TOO_SMALL ((int32_t)0xC0110007)
#define HIDP_STATUS_INCOMPATIBLE_REPORT_ID ((int32_t)0xC0110010)

int PostMessageW(void *window, uint32_t message, uintptr_t w, intptr_t l); /* input.c */

/* 보고의 칸 하나: 어느 갈래(link)의 무슨 쓰임(page, usage)이 몇째 바이트에 몇 바이트로 있나. button 은 그 바이트의 0번 비트. */
typedef struct { uint16_t page, usage, link, at, bytes, button; } FIELD;
enum { FIELDS = 1 + FINGERS * 4 };
static FIELD fields[FIELDS];

typedef struct { char magic[8]; } PREPARSED; /* 해석 자료는 위의 칸 표를 가리킨다 */
static const PREPARSED preparsed = { "HidP KDR" };
static void *const touchpad = (void *)(uintptr_t)0x7ad0;

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static struct { uintptr_t handle; uint8_t report[REPORT]; } queue[QUEUE];
static uintptr_t last_handle;
static void *sink;
static int listening;

static void layout(void)
{
    fields[0] = (FIELD){ 0x0D, 0x54, 0, 1, 1, 0 };
    for (int n = 0; n < FINGERS; n++)
    {
        uint16_t link = (uint16_t)(n + 1), at = (uint16_t)(2 + n * 6);
        fields[1 + n * 4] = (FIELD){ 0x0D, 0x51, link, at, 1, 0 };
        fields[2 + n * 4] = (FIELD){ 0x0D, 0x42, link, (uint16_t)(at + 1), 1, 1 };
        fields[3 + n * 4] = (FIELD){ 0x01, 0x30, link, (uint16_t)(at + 2), 2, 0 };
        fields[4 + n * 4] = (FIELD){ 0x01, 0x31, link, (uint16_t)(at + 4), 2, 0 };
    }
}

static void post(const uint8_t *report)
{
    pthread_mutex_lock(&gate);
    uintptr_t handle = ++last_handle;
    queue[handle % QUEUE].handle = handle;
    memcpy(queue[handle % QUEUE].report, report, REPORT);
    void *window = sink;
    pthread_mutex_unlock(&gate);
    PostMessageW(window, WM_INPUT, RIM_INPUTSINK, (intptr_t)handle);
}

/* "frame id,x,y,tip …" 한 줄을 보고(들)로. */
static void frame(char *line)
{
    char *word = strtok(line, " \t\r\n");
    if (!word || strcmp(word, "frame") != 0) return;
    unsigned id[32], x[32], y[32], tip[32], count = 0;
    while ((word = strtok(NULL, " \t\r\n")) && count < 32)
        if (sscanf(word, "%u,%u,%u,%u", &id[count], &x[count], &y[count], &tip[count]) == 4) count++;
    unsigned sent = 0;
    do
    {
        uint8_t report[REPORT] = { 1, (uint8_t)(sent == 0 ? count : 0) };
        for (unsigned n = 0; n < FINGERS && sent < count; n++, sent++)
        {
            uint8_t *f = report + 2 + n * 6;
            f[0] = (uint8_t)id[sent];
            f[1] = tip[sent] ? 1 : 0;
            f[2] = (uint8_t)x[sent], f[3] = (uint8_t)(x[sent] >> 8);
            f[4] = (uint8_t)y[sent], f[5] = (uint8_t)(y[sent] >> 8);
        }
        post(report);
    } while (sent < count);
}

static void *serve(void *arg)
{
    int listener = (int)(intptr_t)arg;
    for (;;)
    {
        int peer = accept(listener, NULL, NULL);
        if (peer < 0) continue;
        FILE *in = fdopen(peer, "r");
        char line[1024];
        while (fgets(line, sizeof line, in)) frame(line);
        fclose(in);
    }
    return NULL;
}

/* 처음 등록할 때 루프백 포트를 연다. */
static int listen_fingers(void)
{
    const char *port = getenv("ZENMEBEX_TOUCHPAD_PORT");
    struct sockaddr_in at = { .sin_family = AF_INET, .sin_port = htons(port ? (uint16_t)atoi(port) : 47821),
                              .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    int listener = socket(AF_INET, SOCK_STREAM | SOCK_CLOEXEC, 0), reuse = 1;   /* over a TIME_WAIT a closed pad left */
    if (listener < 0 || setsockopt(listener, SOL_SOCKET, SO_REUSEADDR, &reuse, sizeof reuse) != 0
        || bind(listener, (struct sockaddr *)&at, sizeof at) != 0 || listen(listener, 4) != 0)
    {
        fprintf(stderr, "[touchpad stand-in] 127.0.0.1:%u: %s\n", ntohs(at.sin_port), strerror(errno));
        if (listener >= 0) close(listener);
        return 0;
    }
    layout();
    pthread_t thread;
    pthread_create(&thread, NULL, serve, (void *)(intptr_t)listener);
    pthread_detach(thread);
    return 1;
}

int RegisterRawInputDevices(const RAWINPUTDEVICE *devices, uint32_t count, uint32_t size)
{
    if (size != sizeof(RAWINPUTDEVICE) || count == 0) { errno = ERROR_INVALID_PARAMETER; return 0; }
    for (uint32_t i = 0; i < count; i++)
        if (devices[i].usUsagePage != 0x0D || devices[i].usUsage != 0x05) { errno = ERROR_INVALID_PARAMETER; return 0; }
    pthread_mutex_lock(&gate);
    int ok = listening || (listening = listen_fingers());
    if (ok) sink = devices[count - 1].hwndTarget;
    pthread_mutex_unlock(&gate);
    if (!ok) errno = ERROR_DEVICE_NOT_CONNECTED;
    return ok;
}

/* 버퍼를 물으면 크기를, 작으면 -1, 아니면 채운 바이트 수. */
static uint32_t give(void *data, uint32_t *size, const void *from, uint32_t need)
{
    if (!data) { *size = need; return 0; }
    if (*size < need) { *size = need; errno = ERROR_INSUFFICIENT_BUFFER; return UINT32_MAX; }
    memcpy(data, from, need);
    return need;
}

uint32_t GetRawInputData(void *raw, uint32_t command, void *data, uint32_t *size, uint32_t header_size)
{
    if (header_size != sizeof(RAWINPUTHEADER) || (command != RID_INPUT && command != RID_HEADER))
    { errno = ERROR_INVALID_PARAMETER; return UINT32_MAX; }
    uint8_t whole[sizeof(RAWINPUTHEADER) + sizeof(RAWHID) + REPORT];
    RAWINPUTHEADER header = { RIM_TYPEHID, sizeof whole, touchpad, RIM_INPUTSINK };
    RAWHID hid = { REPORT, 1 };
    memcpy(whole, &header, sizeof header);
    memcpy(whole + sizeof header, &hid, sizeof hid);
    pthread_mutex_lock(&gate);
    uintptr_t handle = (uintptr_t)raw;
    int known = handle != 0 && queue[handle % QUEUE].handle == handle;
    if (known) memcpy(whole + sizeof header + sizeof hid, queue[handle % QUEUE].report, REPORT);
    pthread_mutex_unlock(&gate);
    if (!known) { errno = ERROR_INVALID_HANDLE; return UINT32_MAX; }
    return give(data, size, whole, command == RID_HEADER ? sizeof header : sizeof whole);
}

uint32_t GetRawInputDeviceInfoA(void *device, uint32_t command, void *data, uint32_t *size)
{
    if (device != touchpad || command != RIDI_PREPARSEDDATA) { errno = ERROR_INVALID_HANDLE; return UINT32_MAX; }
    return give(data, size, &preparsed, sizeof preparsed);
}

/* ---- hid.dll ---- */

static int32_t check(int type, const void *parsed, const uint8_t *report, uint32_t length)
{
    if (!parsed || memcmp(parsed, preparsed.magic, sizeof preparsed.magic) != 0) return HIDP_STATUS_INVALID_PREPARSED_DATA;
    if (type != HidP_Input) return HIDP_STATUS_INVALID_REPORT_TYPE;
    if (report && length != REPORT) return HIDP_STATUS_INVALID_REPORT_LENGTH;
    if (report && report[0] != 1) return HIDP_STATUS_INCOMPATIBLE_REPORT_ID;
    return HIDP_STATUS_SUCCESS;
}

/* link 0 은 최상위 모음 전체에서 찾는다. */
static int matches(const FIELD *f, uint16_t page, uint16_t link, int button)
{
    return f->page == page && f->button == button && (link == 0 || f->link == link);
}

int32_t HidP_GetCaps(const void *parsed, HIDP_CAPS *caps)
{
    int32_t status = check(HidP_Input, parsed, NULL, 0);
    if (status != HIDP_STATUS_SUCCESS) return status;
    memset(caps, 0, sizeof *caps);
    caps->Usage = 0x05;
    caps->UsagePage = 0x0D;
    caps->InputReportByteLength = REPORT;
    caps->NumberLinkCollectionNodes = 1 + FINGERS;
    for (int i = 0; i < FIELDS; i++) fields[i].button ? caps->NumberInputButtonCaps++ : caps->NumberInputValueCaps++;
    caps->NumberInputDataIndices = FIELDS;
    return HIDP_STATUS_SUCCESS;
}

int32_t HidP_GetValueCaps(int type, HIDP_VALUE_CAPS *caps, uint16_t *length, const void *parsed)
{
    int32_t status = check(type, parsed, NULL, 0);
    if (status != HIDP_STATUS_SUCCESS) return status;
    uint16_t n = 0;
    for (int i = 0; i < FIELDS; i++)
    {
        const FIELD *f = &fields[i];
        if (f->button) continue;
        if (n == *length) return HIDP_STATUS_BUFFER_TOO_SMALL;
        caps[n] = (HIDP_VALUE_CAPS){ .UsagePage = f->page, .ReportID = 1, .LinkCollection = f->link,
                                     .LinkUsage = f->link ? 0x22 : 0x05, .LinkUsagePage = 0x0D, .IsAbsolute = 1,
                                     .BitSize = (uint16_t)(f->bytes * 8), .ReportCount = 1,
                                     .LogicalMax = (1 << (f->bytes * 8)) - 1, .Usage = f->usage, .DataIndex = (uint16_t)i };
        n++;
    }
    *length = n;
    return HIDP_STATUS_SUCCESS;
}

int32_t HidP_GetUsageValue(int type, uint16_t page, uint16_t link, uint16_t usage, uint32_t *value, const void *parsed,
                           const uint8_t *report, uint32_t length)
{
    int32_t status = check(type, parsed, report, length);
    if (status != HIDP_STATUS_SUCCESS) return status;
    for (int i = 0; i < FIELDS; i++)
        if (matches(&fields[i], page, link, 0) && fields[i].usage == usage)
        {
            const uint8_t *at = report + fields[i].at;
            *value = fields[i].bytes == 1 ? at[0] : (uint32_t)(at[0] | at[1] << 8);
            return HIDP_STATUS_SUCCESS;
        }
    return HIDP_STATUS_USAGE_NOT_FOUND;
}

/* 켜진 단추의 쓰임들. */
int32_t HidP_GetUsages(int type, uint16_t page, uint16_t link, uint16_t *usages, uint32_t *length, const void *parsed,
                       const uint8_t *report, uint32_t reportLength)
{
    int32_t status = check(type, parsed, report, reportLength);
    if (status != HIDP_STATUS_SUCCESS) return status;
    uint32_t n = 0;
    for (int i = 0; i < FIELDS; i++)
        if (matches(&fields[i], page, link, 1) && (report[fields[i].at] & 1))
        {
            if (n == *length) return HIDP_STATUS_BUFFER_TOO_SMALL;
            usages[n++] = fields[i].usage;
        }
    *length = n;
    return HIDP_STATUS_SUCCESS;
}
