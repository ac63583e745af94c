/* Stand-in for NativeBridgex64.dll (HID bridge and device manager), built as
 * libNativeBridgex64.so. It is not the bridge: its devices live in $STUB_MACHINE:
 *   bios.txt            the BIOS Type-C firmware update flag (1 or 0)
 *   hid/VVVV_PPPP_UUUU  a HID device (hex vendor, product, usage page): its firmware, whose
 *                       first four bytes are the version (little-endian)
 *   hid/VVVV_PPPP_UUUU.settings  that device's settings, "name value" lines
 *   devices.txt         device instance IDs with their status, "ID status" (0 = started,
 *                       -1 = removed until the next rescan) */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define PAGE_SIZE 256
#define MAX_LINES 128

typedef struct {
    char path[4096];
    uint8_t *staged;
    size_t staged_length;
} device;

static void machine_path(char *path, size_t size, const char *name)
{
    const char *machine = getenv("STUB_MACHINE");
    snprintf(path, size, "%s/%s", machine ? machine : ".", name);
}

static uint8_t *read_file(const char *path, size_t *length)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    uint8_t *data = malloc(size > 0 ? size : 1);
    *length = fread(data, 1, size, f);
    fclose(f);
    return data;
}

static int write_file(const char *path, const uint8_t *data, size_t length)
{
    FILE *f = fopen(path, "wb");
    if (!f)
        return 0;
    size_t written = fwrite(data, 1, length, f);
    fclose(f);
    return written == length;
}

/* Replaces or adds "name value" in a file of such lines. */
static int set_line(const char *path, const char *name, const char *value)
{
    char lines[MAX_LINES][512];
    int count = 0, found = 0;
    FILE *f = fopen(path, "r");
    if (f) {
        while (count < MAX_LINES && fgets(lines[count], sizeof lines[count], f)) {
            lines[count][strcspn(lines[count], "\r\n")] = 0;
            size_t n = strlen(name);
            if (!strncmp(lines[count], name, n) && lines[count][n] == ' ') {
                snprintf(lines[count], sizeof lines[count], "%s %s", name, value);
                found = 1;
            }
            if (lines[count][0])
                count++;
        }
        fclose(f);
    }
    if (!found && count < MAX_LINES)
        snprintf(lines[count++], sizeof lines[0], "%s %s", name, value);
    f = fopen(path, "w");
    if (!f)
        return 0;
    for (int i = 0; i < count; i++)
        fprintf(f, "%s\n", lines[i]);
    fclose(f);
    return 1;
}

/* Device instance IDs arrive as UTF-16; they are ASCII. */
static void narrow(const uint16_t *wide, char *out, size_t size)
{
    size_t i = 0;
    for (; wide && wide[i] && i + 1 < size; i++)
        out[i] = (char)wide[i];
    out[i] = 0;
}

unsigned char SetBiosUsbTypeCFirmwareUpdateStatus(unsigned char update)
{
    char path[4096];
    machine_path(path, sizeof path, "bios.txt");
    return (unsigned char)write_file(path, (const uint8_t *)(update ? "1\n" : "0\n"), 2);
}

unsigned char GetDevicePath(uint16_t vendor, uint16_t product, uint16_t usage_page, char *buffer, int buffer_length)
{
    char name[64], path[4096];
    struct stat st;
    snprintf(name, sizeof name, "hid/%04X_%04X_%04X", vendor, product, usage_page);
    machine_path(path, sizeof path, name);
    if (stat(path, &st) != 0 || (int)strlen(path) >= buffer_length)
        return 0;
    strcpy(buffer, path);
    return 1;
}

void *OpenDevice(const char *path)
{
    struct stat st;
    if (!path || stat(path, &st) != 0)
        return NULL;
    device *d = calloc(1, sizeof *d);
    snprintf(d->path, sizeof d->path, "%s", path);
    return d;
}

void CloseDevice(device *d)
{
    if (d) {
        free(d->staged);
        free(d);
    }
}

unsigned char ReadFirmware(device *d, uint32_t offset, uint32_t length, uint8_t *buffer, int buffer_length)
{
    size_t size;
    if (!d || (int64_t)length > buffer_length)
        return 0;
    uint8_t *firmware = read_file(d->path, &size);
    int ok = firmware && (uint64_t)offset + length <= size;
    if (ok)
        memcpy(buffer, firmware + offset, length);
    free(firmware);
    return (unsigned char)ok;
}

static unsigned char set_setting(device *d, const char *name, int value)
{
    char path[4200], text[16];
    if (!d)
        return 0;
    snprintf(path, sizeof path, "%s.settings", d->path);
    snprintf(text, sizeof text, "%d", value);
    return (unsigned char)set_line(path, name, text);
}

unsigned char SetForcePower(device *d, unsigned char force) { return set_setting(d, "ForcePower", force ? 1 : 0); }

unsigned char SetFanPercentage(device *d, unsigned char percentage)
{
    return percentage > 100 ? 0 : set_setting(d, "FanPercentage", percentage);
}

unsigned char SetPowerSensitivity(device *d, unsigned char sensitivity) { return set_setting(d, "PowerSensitivity", sensitivity); }

/* Stages 256 bytes from buffer + offset as page `page` of a new image. */
unsigned char WritePage(device *d, uint32_t page, const uint8_t *buffer, uint32_t offset)
{
    if (!d || !buffer)
        return 0;
    size_t end = ((size_t)page + 1) * PAGE_SIZE;
    if (end > d->staged_length) {
        d->staged = realloc(d->staged, end);
        memset(d->staged + d->staged_length, 0, end - d->staged_length);
        d->staged_length = end;
    }
    memcpy(d->staged + (size_t)page * PAGE_SIZE, buffer + offset, PAGE_SIZE);
    return 1;
}

/* Makes the staged image the device's firmware when its version is not zero, and returns that
 * version; 0 leaves the old firmware. */
uint32_t AuthenticateImage(device *d)
{
    uint32_t version = 0;
    if (!d || d->staged_length < 4)
        return 0;
    version = d->staged[0] | d->staged[1] << 8 | d->staged[2] << 16 | (uint32_t)d->staged[3] << 24;
    if (version != 0 && !write_file(d->path, d->staged, d->staged_length))
        version = 0;
    free(d->staged);
    d->staged = NULL;
    d->staged_length = 0;
    return version;
}

/* Reads devices.txt into ids/statuses. */
static int load_devices(char ids[][256], int *statuses)
{
    char path[4096], line[300];
    int count = 0;
    machine_path(path, sizeof path, "devices.txt");
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    while (count < MAX_LINES && fgets(line, sizeof line, f))
        if (sscanf(line, "%255s %d", ids[count], &statuses[count]) == 2)
            count++;
    fclose(f);
    return count;
}

static int save_devices(char ids[][256], const int *statuses, int count)
{
    char path[4096];
    machine_path(path, sizeof path, "devices.txt");
    FILE *f = fopen(path, "w");
    if (!f)
        return 0;
    for (int i = 0; i < count; i++)
        fprintf(f, "%s %d\n", ids[i], statuses[i]);
    fclose(f);
    return 1;
}

/* Sets the status of one device (all when id is NULL, only removed ones); 0 when none is found. */
static int set_status(const uint16_t *wide_id, int status)
{
    char ids[MAX_LINES][256], id[256];
    int statuses[MAX_LINES], count = load_devices(ids, statuses), found = 0;
    narrow(wide_id, id, sizeof id);
    for (int i = 0; i < count; i++) {
        if (wide_id ? !strcasecmp(ids[i], id) : statuses[i] == -1) {
            statuses[i] = status;
            found = 1;
        }
    }
    return found && save_devices(ids, statuses, count);
}

/* The device's problem status (0 = started); -1 when it is not present. */
int DevConStatus(const uint16_t *wide_id)
{
    char ids[MAX_LINES][256], id[256];
    int statuses[MAX_LINES], count = load_devices(ids, statuses);
    narrow(wide_id, id, sizeof id);
    for (int i = 0; i < count; i++)
        if (!strcasecmp(ids[i], id))
            return statuses[i];
    return -1;
}

/* Disabled devices have problem 22, as in Windows. */
unsigned char DevConEnable(const uint16_t *wide_id, unsigned char enable)
{
    return DevConStatus(wide_id) != -1 && set_status(wide_id, enable ? 0 : 22);
}

int DevConRemove(const uint16_t *wide_id)
{
    return DevConStatus(wide_id) != -1 && set_status(wide_id, -1);
}

/* Every removed device is found again, started. */
int DevConRescan(void)
{
    set_status(NULL, 0);
    return 1;
}
