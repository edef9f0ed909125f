/* Stand-in for the device's firmware, for Mono on Linux: kernel32's GetSystemFirmwareTable. For
   'RSMB' it returns a raw SMBIOS table whose one type-1 structure carries this machine's
   /etc/machine-id as its UUID; stubs/setup.sh builds it and maps the kernel32 entry to it. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

uint32_t GetSystemFirmwareTable(uint32_t provider, uint32_t id, uint8_t *buffer, uint32_t size) {
    /* The 8-byte header, a 27-byte type-1 structure and the end-of-table structure, each
       followed by the double zero byte that ends its (empty) strings. */
    uint8_t table[8 + 27 + 2 + 4 + 2] = { 0 };
    unsigned value;
    int i;
    FILE *machine;
    (void)id;
    if (provider != 0x52534D42u) return 0;
    if (buffer == NULL || size < sizeof table) return sizeof table;
    machine = fopen("/etc/machine-id", "r");
    if (machine == NULL) return 0;
    table[1] = 2;
    table[2] = 8;
    table[4] = sizeof table - 8;
    table[8] = 1;
    table[9] = 27;
    for (i = 0; i < 16; i++) {
        if (fscanf(machine, "%2x", &value) != 1) { fclose(machine); return 0; }
        table[16 + i] = (uint8_t)value;
    }
    fclose(machine);
    table[8 + 27 + 2] = 127;
    table[8 + 27 + 2 + 1] = 4;
    memcpy(buffer, table, sizeof table);
    return sizeof table;
}
