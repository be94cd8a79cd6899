/* Stand-in for the Windows Bluetooth API (Irprops.cpl), for running off Windows: only the functions
 * that GestionBluetooth calls. The radio and the devices in range are read from the text file named by
 * the environment variable BLUETOOTH_STUB_DEVICES, one a line:
 *   radio  <address hex> <class hex> <manufacturer> <lmpSubversion> <name>
 *   device <address hex> <class hex> <flags: c connected, r remembered, a authenticated, or -> <name>
 * The file is read when a call first needs it and again when the variable names another file;
 * changes (connect, remove) live in memory for the run. Records are laid out as the C# declarations
 * marshal them: BOOL is 4 bytes, names are 248 UTF-16 units. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MAX_NAME 248
#define MAX_DEVICES 64
#define MAX_FINDS 16
#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_FOUND 1168
#define ERROR_REVISION_MISMATCH 1306
#define RADIO_HANDLE ((void *)1)
#define RADIO_FIND ((void *)(MAX_FINDS + 1))   /* the one radio search: it keeps no state */

typedef int32_t BOOL;
typedef struct { int16_t year, month, dayOfWeek, day, hour, minute, second, millisecond; } SYSTEMTIME;

typedef struct {
    uint32_t dwSize;
    uint64_t address;
    uint16_t szName[MAX_NAME];
    uint32_t ulClassOfDevice;
    uint16_t lmpSubversion;
    uint16_t manufacturer;
} RADIO_INFO;

typedef struct { uint32_t dwSize; } FIND_RADIO_PARAMS;

typedef struct {
    uint32_t dwSize;
    uint64_t Address;
    uint32_t ulClassofDevice;
    BOOL fConnected, fRemembered, fAuthenticated;
    SYSTEMTIME stLastSeen, stLastUsed;
    uint16_t szName[MAX_NAME];
} DEVICE_INFO;

typedef struct {
    uint32_t dwSize;
    BOOL fReturnAuthenticated, fReturnRemembered, fReturnUnknown, fReturnConnected, fIssueInquiry;
    uint8_t cTimeoutMultiplier;
    void *hRadio;
} DEVICE_SEARCH_PARAMS;

/* a device search; its handle is its slot's number plus one */
typedef struct { int open; DEVICE_SEARCH_PARAMS params; int next; } FIND;

static char loaded[4096];
static int has_radio, nb_devices;
static RADIO_INFO radio;
static DEVICE_INFO devices[MAX_DEVICES];
static FIND finds[MAX_FINDS];

/* UTF-8 text to a zero-ended UTF-16 name, characters of the BMP only */
static void to_utf16(const char *s, uint16_t *out)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    while (*p && *p != '\n' && *p != '\r' && n < MAX_NAME - 1) {
        unsigned c = *p++;
        if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p++; }
        out[n++] = (uint16_t)c;
    }
    out[n] = 0;
}

/* (Re)reads the devices file when the variable names another file than the one loaded */
static void load(void)
{
    const char *path = getenv("BLUETOOTH_STUB_DEVICES");
    char line[1024], kind[16], flags[16];
    unsigned long long address;
    unsigned cls, manufacturer, lmp;
    int name;
    FILE *f;

    if (path == NULL) path = "";
    if (strcmp(path, loaded) == 0) return;
    snprintf(loaded, sizeof loaded, "%s", path);
    has_radio = nb_devices = 0;
    if (!*path || (f = fopen(path, "r")) == NULL) return;
    while (fgets(line, sizeof line, f)) {
        name = 0;
        if (sscanf(line, "%15s", kind) != 1) continue;
        if (strcmp(kind, "radio") == 0
            && sscanf(line, "%*s %llx %x %u %u %n", &address, &cls, &manufacturer, &lmp, &name) == 4 && name) {
            memset(&radio, 0, sizeof radio);
            radio.dwSize = sizeof radio;
            radio.address = address;
            radio.ulClassOfDevice = cls;
            radio.manufacturer = (uint16_t)manufacturer;
            radio.lmpSubversion = (uint16_t)lmp;
            to_utf16(line + name, radio.szName);
            has_radio = 1;
        } else if (strcmp(kind, "device") == 0 && nb_devices < MAX_DEVICES
            && sscanf(line, "%*s %llx %x %15s %n", &address, &cls, flags, &name) == 3 && name) {
            DEVICE_INFO *d = &devices[nb_devices++];
            memset(d, 0, sizeof *d);
            d->dwSize = sizeof *d;
            d->Address = address;
            d->ulClassofDevice = cls;
            d->fConnected = strchr(flags, 'c') != NULL;
            d->fRemembered = strchr(flags, 'r') != NULL;
            d->fAuthenticated = strchr(flags, 'a') != NULL;
            to_utf16(line + name, d->szName);
        }
    }
    fclose(f);
}

static void now(SYSTEMTIME *st)
{
    time_t t = time(NULL);
    struct tm tm;
    gmtime_r(&t, &tm);
    st->year = (int16_t)(tm.tm_year + 1900);
    st->month = (int16_t)(tm.tm_mon + 1);
    st->dayOfWeek = (int16_t)tm.tm_wday;
    st->day = (int16_t)tm.tm_mday;
    st->hour = (int16_t)tm.tm_hour;
    st->minute = (int16_t)tm.tm_min;
    st->second = (int16_t)tm.tm_sec;
    st->millisecond = 0;
}

/* hRadio 0 stands for any radio */
static int radio_ok(void *hRadio)
{
    load();
    return has_radio && (hRadio == NULL || hRadio == RADIO_HANDLE);
}

static DEVICE_INFO *device(uint64_t address)
{
    for (int i = 0; i < nb_devices; i++)
        if (devices[i].Address == address) return &devices[i];
    return NULL;
}

static FIND *find(void *handle)
{
    intptr_t i = (intptr_t)handle - 1;
    return i >= 0 && i < MAX_FINDS && finds[i].open ? &finds[i] : NULL;
}

static FIND *open_find(void)
{
    for (int i = 0; i < MAX_FINDS; i++)
        if (!finds[i].open) {
            memset(&finds[i], 0, sizeof finds[i]);
            finds[i].open = 1;
            return &finds[i];
        }
    return NULL;
}

static void *handle(FIND *f)
{
    return (void *)(f - finds + 1);
}

void *BluetoothFindFirstRadio(FIND_RADIO_PARAMS *pbtfrp, void **phRadio)
{
    *phRadio = NULL;
    if (pbtfrp == NULL || pbtfrp->dwSize != sizeof *pbtfrp || !radio_ok(NULL))
        return NULL;
    *phRadio = RADIO_HANDLE;
    return RADIO_FIND;
}

/* any other value than the radio search's handle closes nothing */
BOOL BluetoothFindRadioClose(void *hFind)
{
    return hFind == RADIO_FIND;
}

uint32_t BluetoothGetRadioInfo(void *hRadio, RADIO_INFO *pRadioInfo)
{
    if (pRadioInfo == NULL) return ERROR_INVALID_PARAMETER;
    if (pRadioInfo->dwSize != sizeof *pRadioInfo) return ERROR_REVISION_MISMATCH;
    if (!radio_ok(hRadio)) return ERROR_INVALID_HANDLE;
    *pRadioInfo = radio;
    return ERROR_SUCCESS;
}

static int wanted(const DEVICE_SEARCH_PARAMS *p, const DEVICE_INFO *d)
{
    return (p->fReturnConnected && d->fConnected) || (p->fReturnRemembered && d->fRemembered)
        || (p->fReturnAuthenticated && d->fAuthenticated)
        || (p->fIssueInquiry && p->fReturnUnknown && !d->fRemembered);
}

BOOL BluetoothFindNextDevice(void *hFind, DEVICE_INFO *pbtdi)
{
    FIND *f = find(hFind);
    if (f == NULL || pbtdi == NULL || pbtdi->dwSize != sizeof *pbtdi) return 0;
    load();
    while (f->next < nb_devices) {
        DEVICE_INFO *d = &devices[f->next++];
        if (wanted(&f->params, d)) {
            *pbtdi = *d;
            return 1;
        }
    }
    return 0;
}

void *BluetoothFindFirstDevice(DEVICE_SEARCH_PARAMS *pbtsp, DEVICE_INFO *pbtdi)
{
    SYSTEMTIME seen;
    FIND *f;
    if (pbtsp == NULL || pbtsp->dwSize != sizeof *pbtsp || pbtdi == NULL || pbtdi->dwSize != sizeof *pbtdi
        || !radio_ok(pbtsp->hRadio) || (f = open_find()) == NULL)
        return NULL;
    f->params = *pbtsp;
    now(&seen);
    for (int i = 0; i < nb_devices; i++)
        if (wanted(pbtsp, &devices[i])) devices[i].stLastSeen = seen;
    if (!BluetoothFindNextDevice(handle(f), pbtdi)) {
        f->open = 0;
        return NULL;
    }
    return handle(f);
}

BOOL BluetoothFindDeviceClose(void *hFind)
{
    FIND *f = find(hFind);
    if (f == NULL) return 0;
    f->open = 0;
    return 1;
}

uint32_t BluetoothGetDeviceInfo(void *hRadio, DEVICE_INFO *pbtdi)
{
    DEVICE_INFO *d;
    if (pbtdi == NULL) return ERROR_INVALID_PARAMETER;
    if (pbtdi->dwSize != sizeof *pbtdi) return ERROR_REVISION_MISMATCH;
    if (!radio_ok(hRadio)) return ERROR_INVALID_HANDLE;
    if ((d = device(pbtdi->Address)) == NULL) return ERROR_NOT_FOUND;
    *pbtdi = *d;
    return ERROR_SUCCESS;
}

/* dwServiceFlags: 1 enables the service (connects and remembers the device), 0 disables it */
uint32_t BluetoothSetServiceState(void *hRadio, DEVICE_INFO *pbtdi, void *pGuidService, uint32_t dwServiceFlags)
{
    DEVICE_INFO *d;
    if (pbtdi == NULL || pGuidService == NULL || dwServiceFlags > 1) return ERROR_INVALID_PARAMETER;
    if (pbtdi->dwSize != sizeof *pbtdi) return ERROR_REVISION_MISMATCH;
    if (!radio_ok(hRadio)) return ERROR_INVALID_HANDLE;
    if ((d = device(pbtdi->Address)) == NULL) return ERROR_NOT_FOUND;
    d->fConnected = (BOOL)dwServiceFlags;
    if (dwServiceFlags) {
        d->fRemembered = 1;
        now(&d->stLastUsed);
    }
    return ERROR_SUCCESS;
}

uint32_t BluetoothRemoveDevice(uint64_t *pAddress)
{
    DEVICE_INFO *d;
    if (pAddress == NULL) return ERROR_INVALID_PARAMETER;
    load();
    if ((d = device(*pAddress)) == NULL) return ERROR_NOT_FOUND;
    d->fConnected = d->fRemembered = d->fAuthenticated = 0;
    return ERROR_SUCCESS;
}
