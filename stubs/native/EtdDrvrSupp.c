/* Stand-in for EtdDrvrSupp.dll, the physical memory driver, built as libEtdDrvrSupp.so.
 * It is not the driver: physical memory is $STUB_MACHINE/memory.txt, one "address value" line
 * (hex) per mapped word; unmapped memory reads 0. Mapping is the identity. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_WORDS 256

static void memory_path(char *path, size_t size)
{
    const char *machine = getenv("STUB_MACHINE");
    snprintf(path, size, "%s/memory.txt", machine ? machine : ".");
}

static int load(uint64_t *addresses, uint64_t *values)
{
    char path[4096];
    int count = 0;
    memory_path(path, sizeof path);
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    char line[256];
    while (count < MAX_WORDS && fgets(line, sizeof line, f)) {
        char *end;
        uint64_t address = strtoull(line, &end, 16);
        if (end == line)
            continue;
        addresses[count] = address;
        values[count++] = strtoull(end, NULL, 16);
    }
    fclose(f);
    return count;
}

static uint64_t mask(uint32_t length)
{
    return length >= 8 ? ~0ULL : (1ULL << (8 * length)) - 1;
}

int EtdDriverInitialize(void) { return 0; }

void EtdDriverCleanup(void) { }

int MGSupportMapMemory(uint64_t physical, uint32_t length, uint64_t *mapped, int64_t error, uint64_t error_size)
{
    (void)length; (void)error; (void)error_size;
    *mapped = physical;
    return 1;
}

int MGSupportUnmapMemory(uint64_t mapped, uint32_t length, int64_t error, uint64_t error_size)
{
    (void)mapped; (void)length; (void)error; (void)error_size;
    return 1;
}

uint64_t EtdDrvrReadMemory(uint64_t address, uint32_t length)
{
    uint64_t addresses[MAX_WORDS], values[MAX_WORDS];
    int count = load(addresses, values);
    for (int i = 0; i < count; i++)
        if (addresses[i] == address)
            return values[i] & mask(length);
    return 0;
}

int EtdDrvrWriteMemory(uint64_t address, uint64_t data, uint32_t length)
{
    uint64_t addresses[MAX_WORDS + 1], values[MAX_WORDS + 1];
    int count = load(addresses, values), i;
    for (i = 0; i < count && addresses[i] != address; i++)
        ;
    if (i == count) {
        addresses[i] = address;
        values[i] = 0;
        count++;
    }
    values[i] = (values[i] & ~mask(length)) | (data & mask(length));

    char path[4096];
    memory_path(path, sizeof path);
    FILE *f = fopen(path, "w");
    if (!f)
        return 0;
    for (i = 0; i < count; i++)
        fprintf(f, "%llX %08llX\n", (unsigned long long)addresses[i], (unsigned long long)values[i]);
    fclose(f);
    return 1;
}
