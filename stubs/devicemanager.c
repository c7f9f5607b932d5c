/* Stand-in for the Windows device manager (setupapi.dll, cfgmgr32.dll), for running cc30util off Windows.
 * Built as libsetupapi.so, with libcfgmgr32.so and libCfgMgr32.so linked to it, so that all share one device table.
 * Only the calls that cc30util makes. The device table is the text file named by CC30_DEVICES, one device a line:
 *   {class guid} status-flags(hex) problem hardware-id
 * Status flags 0 mean a removed device: it has no devnode and is not enumerated until a scan brings it back.
 * Each change is written back to the file and printed as one line on standard error.
 * Errors are set in errno, where Mono reads Marshal.GetLastWin32Error() from. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_NO_SUCH_DEVINST 0xE000020B
#define CR_SUCCESS 0
#define CR_NO_SUCH_DEVINST 0x0D
#define SPDRP_HARDWAREID 1
#define DIF_PROPERTYCHANGE 0x12
#define DICS_ENABLE 1
#define DN_STARTED 0x8
#define DN_HAS_PROBLEM 0x400
#define CM_PROB_DISABLED 22
#define MAX_DEVICES 64

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID ClassGuid; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { uint32_t cbSize; uint32_t InstallFunction; } SP_CLASSINSTALL_HEADER;
typedef struct { SP_CLASSINSTALL_HEADER ClassInstallHeader; uint32_t StateChange, Scope, HwProfile; } SP_PROPCHANGE_PARAMS;

struct device { GUID guid; uint32_t status, problem; char hwid[256]; };
static struct device devices[MAX_DEVICES];
static int device_count;

/* A device information set: the devices present when it was made, and the class-install params set on it. */
struct devinfo_set { int count; uint32_t devinst[MAX_DEVICES]; uint32_t params_devinst; SP_PROPCHANGE_PARAMS params; };

/* DevInst n is line n of the file; 0 is the root devnode. */
static struct device *device_of(uint32_t devinst)
{
    return devinst >= 1 && devinst <= (uint32_t)device_count ? &devices[devinst - 1] : NULL;
}

/* The device of that DevInst, unless there is none or it is removed. */
static struct device *present_device(uint32_t devinst)
{
    struct device *dev = device_of(devinst);
    return dev != NULL && dev->status != 0 ? dev : NULL;
}

static int load_devices(void)
{
    const char *path = getenv("CC30_DEVICES");
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f)
        return 0;
    device_count = 0;
    unsigned d[11];
    struct device *dev = devices;
    while (device_count < MAX_DEVICES &&
           fscanf(f, " {%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x} %x %u %255s", &d[0], &d[1], &d[2], &d[3], &d[4],
                  &d[5], &d[6], &d[7], &d[8], &d[9], &d[10], &dev->status, &dev->problem, dev->hwid) == 14) {
        dev->guid.Data1 = d[0];
        dev->guid.Data2 = d[1];
        dev->guid.Data3 = d[2];
        for (int i = 0; i < 8; i++)
            dev->guid.Data4[i] = d[3 + i];
        dev = &devices[++device_count];
    }
    fclose(f);
    return 1;
}

static void save_change(const char *change, struct device *changed)
{
    FILE *f = fopen(getenv("CC30_DEVICES"), "w");
    for (struct device *dev = devices; f && dev < devices + device_count; dev++) {
        const GUID *g = &dev->guid;
        fprintf(f, "{%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x} 0x%x %u %s\n", g->Data1, g->Data2, g->Data3,
                g->Data4[0], g->Data4[1], g->Data4[2], g->Data4[3], g->Data4[4], g->Data4[5], g->Data4[6],
                g->Data4[7], dev->status, dev->problem, dev->hwid);
    }
    if (f)
        fclose(f);
    fprintf(stderr, "%s %s\n", change, changed->hwid);
}

static void set_started(struct device *dev, int started)
{
    uint32_t status = started ? (dev->status | DN_STARTED) & ~DN_HAS_PROBLEM : (dev->status & ~DN_STARTED) | DN_HAS_PROBLEM;
    uint32_t problem = started ? 0 : CM_PROB_DISABLED;
    if (status == dev->status && problem == dev->problem)
        return;
    dev->status = status;
    dev->problem = problem;
    save_change(started ? "enabled" : "disabled", dev);
}

static int fail(int error)
{
    errno = error;
    return 0;
}

void *SetupDiGetClassDevsW(const GUID *class_guid, const uint16_t *enumerator, void *parent, uint32_t flags)
{
    if (!load_devices()) {
        errno = ENOENT;
        return (void *)-1;
    }
    struct devinfo_set *set = calloc(1, sizeof *set);
    for (int i = 0; i < device_count; i++)
        if (devices[i].status != 0)
            set->devinst[set->count++] = i + 1;
    errno = 0;
    return set;
}

int SetupDiEnumDeviceInfo(struct devinfo_set *set, uint32_t index, SP_DEVINFO_DATA *data)
{
    if (index >= (uint32_t)set->count)
        return fail(ERROR_NO_MORE_ITEMS);
    data->ClassGuid = device_of(set->devinst[index])->guid;
    data->DevInst = set->devinst[index];
    errno = 0;
    return 1;
}

int SetupDiGetDeviceRegistryPropertyW(struct devinfo_set *set, SP_DEVINFO_DATA *data, uint32_t property,
                                      uint32_t *reg_type, uint8_t *buffer, uint32_t buffer_size, uint32_t *required)
{
    struct device *dev = device_of(data->DevInst);
    if (property != SPDRP_HARDWAREID)
        return fail(ERROR_INVALID_DATA);
    /* REG_MULTI_SZ in UTF-16LE: the ID, its terminator and the list's terminator. */
    size_t length = strlen(dev->hwid);
    *reg_type = 7;
    *required = (length + 2) * 2;
    if (buffer_size < *required)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    memset(buffer, 0, *required);
    for (size_t i = 0; i < length; i++)
        buffer[2 * i] = dev->hwid[i];
    errno = 0;
    return 1;
}

int SetupDiDestroyDeviceInfoList(struct devinfo_set *set)
{
    if (set == NULL || set == (void *)-1)
        return fail(ERROR_INVALID_HANDLE);
    free(set);
    errno = 0;
    return 1;
}

int SetupDiSetClassInstallParams(struct devinfo_set *set, SP_DEVINFO_DATA *data, SP_PROPCHANGE_PARAMS *params,
                                 uint32_t size)
{
    set->params_devinst = data->DevInst;
    set->params = *params;
    errno = 0;
    return 1;
}

int SetupDiChangeState(struct devinfo_set *set, SP_DEVINFO_DATA *data)
{
    struct device *dev = present_device(data->DevInst);
    if (dev == NULL)
        return fail(ERROR_NO_SUCH_DEVINST);
    if (set->params_devinst != data->DevInst || set->params.ClassInstallHeader.InstallFunction != DIF_PROPERTYCHANGE)
        return fail(ERROR_INVALID_PARAMETER);
    set_started(dev, set->params.StateChange == DICS_ENABLE);
    errno = 0;
    return 1;
}

int SetupDiRemoveDevice(struct devinfo_set *set, SP_DEVINFO_DATA *data)
{
    struct device *dev = present_device(data->DevInst);
    if (dev == NULL)
        return fail(ERROR_NO_SUCH_DEVINST);
    dev->status = 0;
    dev->problem = 0;
    save_change("removed", dev);
    errno = 0;
    return 1;
}

int CM_Get_DevNode_Status(int32_t *status, int32_t *problem, uint32_t devinst, int32_t flags)
{
    struct device *dev = present_device(devinst);
    errno = 0;
    if (dev == NULL)
        return CR_NO_SUCH_DEVINST;
    *status = dev->status;
    *problem = dev->problem;
    return CR_SUCCESS;
}

uint32_t CM_Locate_DevNode(uint32_t *devinst, const char *device_id, uint32_t flags)
{
    load_devices();
    *devinst = 0;
    return CR_SUCCESS;
}

/* A scan for hardware changes from the root brings back each removed device, started. */
uint32_t CM_Reenumerate_DevNode(uint32_t devinst, uint32_t flags)
{
    errno = 0;
    for (struct device *dev = devices; dev < devices + device_count; dev++)
        if (dev->status == 0) {
            dev->status = DN_STARTED;
            save_change("found", dev);
        }
    return CR_SUCCESS;
}

static int set_devnode(uint32_t devinst, int started)
{
    struct device *dev = present_device(devinst);
    errno = 0;
    if (dev == NULL)
        return CR_NO_SUCH_DEVINST;
    set_started(dev, started);
    return CR_SUCCESS;
}

int CM_Disable_DevNode(uint32_t devinst, uint32_t flags)
{
    return set_devnode(devinst, 0);
}

int CM_Enable_DevNode(uint32_t devinst, uint32_t flags)
{
    return set_devnode(devinst, 1);
}
