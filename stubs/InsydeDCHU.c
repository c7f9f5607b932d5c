/* Stand-in for the vendor's InsydeDCHU.dll (the laptop's BIOS and embedded controller), for running cc30util off
 * Windows. Built as libInsydeDCHU.so. Only the six calls that DCHU.cs imports; the device's state (data by command,
 * H2RAM, EC RAM, app settings, C2 unlock) is kept in memory, and each call that changes it prints one line on
 * standard error. */
#include <stdio.h>
#include <string.h>

#define H2RAM_INDEX 0x6B
#define H2RAM_READ 0x73
#define H2RAM_WRITE 0x75
#define EC_COMMAND 0x04
#define EC_RAM_READ 0xB1
#define EC_RAM_WRITE 0xB2
#define EC_VERSION 0xDE
#define C2_UNLOCK 0x18

static unsigned char data_of_command[256][256];
static unsigned char h2ram[0x10000];
static unsigned char ec_ram[0x10000];
static unsigned char app_settings[256][256];
/* This EC's version text, read five characters a chunk from chunk 1; it ends with '$'. */
static const char ec_version[15] = "07.04.12$";

static unsigned h2ram_index(void)
{
    unsigned char *index = data_of_command[H2RAM_INDEX];
    return (index[0] | index[1] << 8) & 0xFFFF;
}

int SetDCHU_Data(int command, const unsigned char *buffer, int length)
{
    unsigned char *data = data_of_command[command & 0xFF];
    memset(data, 0, 256);
    memcpy(data, buffer, length < 256 ? length : 256);
    if (command == H2RAM_WRITE)
        h2ram[h2ram_index()] = buffer[0];
    fprintf(stderr, "SetDCHU_Data 0x%02X: 0x%02X%02X%02X%02X\n", command, data[3], data[2], data[1], data[0]);
    return 1;
}

int GetDCHU_Data_Integer(int command, int *value)
{
    unsigned char *data = data_of_command[command & 0xFF];
    *value = data[0] | data[1] << 8 | data[2] << 16 | (unsigned)data[3] << 24;
    return 1;
}

int GetDCHU_Data_Buffer(int command, unsigned char *buffer)
{
    memcpy(buffer, data_of_command[command & 0xFF], 256);
    if (command == H2RAM_READ)
        buffer[0] = h2ram[h2ram_index()];
    return 1;
}

int SetDCHU_DataEx(int command, const unsigned char *in, int length, unsigned char *out)
{
    if (command != EC_COMMAND)
        return 0;
    if (in[0] == C2_UNLOCK) {
        fprintf(stderr, "C2 unlock %s\n", in[1] ? "on" : "off");
        return 1;
    }
    unsigned address = in[1] << 8 | in[2];
    switch (in[6]) {
    case EC_RAM_READ:
        for (int i = 0; i < in[3]; i++)
            out[1 + i] = ec_ram[(address + i) & 0xFFFF];
        return 1;
    case EC_RAM_WRITE:
        for (int i = 0; i < in[3]; i++)
            ec_ram[(address + i) & 0xFFFF] = in[4 + i];
        fprintf(stderr, "EC RAM 0x%04X: %d byte(s) written\n", address, in[3]);
        return 1;
    case EC_VERSION:
        if (in[1] >= 1 && in[1] <= 3)
            memcpy(out + 1, ec_version + (in[1] - 1) * 5, 5);
        return 1;
    }
    return 0;
}

int ReadAppSettings(int page, int offset, int length, unsigned char *buffer)
{
    for (int i = 0; i < length; i++)
        buffer[i] = app_settings[page & 0xFF][(offset + i) & 0xFF];
    return 1;
}

int WriteAppSettings(int page, int offset, int length, const unsigned char *buffer)
{
    for (int i = 0; i < length; i++)
        app_settings[page & 0xFF][(offset + i) & 0xFF] = buffer[i];
    fprintf(stderr, "App settings page %d offset %d: %d byte(s) written\n", page, offset, length);
    return 1;
}
