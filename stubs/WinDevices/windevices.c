/*
 * Stand-in for the Windows device calls that AlviRo.USBTools makes (setupapi.dll, user32.dll,
 * advapi32.dll), which Mono loads in their place through AlviRo.USBTools.dll.config. It plays the
 * phone and Windows' list of present devices: the devices come from the file that the environment
 * variable ALVIRO_USB_DEVICES names, one device a line, its fields separated by '|':
 *   hardware id|friendly name|device type|class|manufacturer|location|location paths|
 *   physical device object name|description|COM port
 * An empty or missing field is a property the device does not have. Strings travel as UTF-8, the
 * way Mono passes CharSet.Auto on Linux; the registry value is UTF-16. Errors are set in errno,
 * where Mono reads SetLastError.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define FIELDS 10
#define SLOTS 16
#define ERROR_INVALID_HANDLE 6
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_DATA 13
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259

typedef struct __attribute__((packed))
{
    uint32_t size;
    uint8_t class_guid[16];
    uint32_t dev_inst;
    void *reserved;
} device_info_data;

typedef struct
{
    int used;
    int count;
    char *(*devices)[FIELDS];
} device_set;

static device_set sets[SLOTS];
static char *keys[SLOTS];
static int notifications[SLOTS];

/* Handles stay small numbers, as no caller needs them to be real addresses. */
#define SET_HANDLE(i) ((intptr_t)(i) + 1)
#define KEY_HANDLE(i) ((intptr_t)(i) + 0x100)
#define NOTIFICATION_HANDLE(i) ((intptr_t)(i) + 0x200)

static device_set *find_set(intptr_t handle)
{
    intptr_t i = handle - 1;
    return i >= 0 && i < SLOTS && sets[i].used ? &sets[i] : NULL;
}

/* The property ids (SPDRP_*) in the order of the fields of a line. */
static const uint32_t property_ids[FIELDS - 1] = { 1, 12, 25, 7, 11, 13, 35, 14, 0 };

static const char *field_of(intptr_t set_handle, device_info_data *info, int field)
{
    device_set *set = find_set(set_handle);
    if (!set || info->dev_inst >= (uint32_t)set->count)
        return NULL;
    const char *value = set->devices[info->dev_inst][field];
    return value && *value ? value : NULL;
}

intptr_t SetupDiGetClassDevs(const void *class_guid, const char *enumerator, intptr_t parent, uint32_t flags)
{
    int slot;
    for (slot = 0; slot < SLOTS && sets[slot].used; slot++)
        ;
    if (slot == SLOTS)
        return -1;
    device_set *set = &sets[slot];
    set->used = 1;
    set->count = 0;
    set->devices = NULL;

    const char *path = getenv("ALVIRO_USB_DEVICES");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[4096];
    size_t prefix = enumerator ? strlen(enumerator) : 0;
    while (file && fgets(line, sizeof line, file))
    {
        line[strcspn(line, "\r\n")] = 0;
        /* Only the devices on the enumerator's bus: hardware ids such as USB\VID_045E&PID_04EC. */
        if (!*line || (enumerator && (strncasecmp(line, enumerator, prefix) || line[prefix] != '\\')))
            continue;
        set->devices = realloc(set->devices, (set->count + 1) * sizeof *set->devices);
        char *rest = line;
        for (int f = 0; f < FIELDS; f++)
            set->devices[set->count][f] = rest ? strdup(strsep(&rest, "|")) : NULL;
        set->count++;
    }
    if (file)
        fclose(file);
    return SET_HANDLE(slot);
}

int SetupDiEnumDeviceInfo(intptr_t set_handle, uint32_t index, device_info_data *info)
{
    device_set *set = find_set(set_handle);
    if (!set)
    {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (index >= (uint32_t)set->count)
    {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    info->dev_inst = index;
    return 1;
}

int SetupDiGetDeviceRegistryProperty(intptr_t set_handle, device_info_data *info, uint32_t property,
                                     uint32_t *type, char *buffer, uint32_t size, uint32_t *required)
{
    const char *value = NULL;
    for (int f = 0; f < FIELDS - 1; f++)
        if (property_ids[f] == property)
            value = field_of(set_handle, info, f);
    if (!value)
    {
        errno = ERROR_INVALID_DATA;
        return 0;
    }
    /* The hardware id is a string list (REG_MULTI_SZ), ended by a second NUL. */
    uint32_t length = strlen(value) + (property == 1 ? 2 : 1);
    *type = property == 1 ? 7 : 1;
    *required = length;
    if (size < length)
    {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memset(buffer, 0, length);
    memcpy(buffer, value, strlen(value));
    return 1;
}

intptr_t SetupDiOpenDevRegKey(intptr_t set_handle, device_info_data *info, uint32_t scope, uint32_t profile,
                              uint32_t key_type, uint32_t access)
{
    int slot;
    for (slot = 0; slot < SLOTS && keys[slot]; slot++)
        ;
    device_set *set = find_set(set_handle);
    if (!set || info->dev_inst >= (uint32_t)set->count || slot == SLOTS)
    {
        errno = ERROR_INVALID_HANDLE;
        return -1;
    }
    const char *port = field_of(set_handle, info, FIELDS - 1);
    keys[slot] = strdup(port ? port : "");
    return KEY_HANDLE(slot);
}

int SetupDiDestroyDeviceInfoList(intptr_t set_handle)
{
    device_set *set = find_set(set_handle);
    if (!set)
    {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    for (int d = 0; d < set->count; d++)
        for (int f = 0; f < FIELDS; f++)
            free(set->devices[d][f]);
    free(set->devices);
    set->used = 0;
    return 1;
}

/* Only the PortName value of a device key; COM port names are ASCII, so each byte widens to a UTF-16 unit. */
int RegQueryValueExW(intptr_t key, const uint16_t *name, uint32_t reserved, uint32_t *type, uint16_t *data, uint32_t *size)
{
    intptr_t slot = key - KEY_HANDLE(0);
    if (slot < 0 || slot >= SLOTS || !keys[slot])
        return ERROR_INVALID_HANDLE;
    const char *wanted = "PortName";
    int i;
    for (i = 0; wanted[i] && name[i] == (uint16_t)wanted[i]; i++)
        ;
    const char *port = keys[slot];
    if (wanted[i] || name[i] || !*port)
        return ERROR_FILE_NOT_FOUND;
    uint32_t needed = (strlen(port) + 1) * 2;
    *type = 1;
    if (data && *size < needed)
    {
        *size = needed;
        return ERROR_MORE_DATA;
    }
    *size = needed;
    for (i = 0; data && i <= (int)strlen(port); i++)
        data[i] = (unsigned char)port[i];
    return 0;
}

int RegCloseKey(intptr_t key)
{
    intptr_t slot = key - KEY_HANDLE(0);
    if (slot < 0 || slot >= SLOTS || !keys[slot])
        return ERROR_INVALID_HANDLE;
    free(keys[slot]);
    keys[slot] = NULL;
    return 0;
}

intptr_t RegisterDeviceNotification(intptr_t recipient, const void *filter, int flags)
{
    for (int i = 0; i < SLOTS; i++)
        if (!notifications[i])
        {
            notifications[i] = 1;
            return NOTIFICATION_HANDLE(i);
        }
    errno = ERROR_INVALID_HANDLE;
    return 0;
}

int UnregisterDeviceNotification(intptr_t handle)
{
    intptr_t i = handle - NOTIFICATION_HANDLE(0);
    if (i < 0 || i >= SLOTS || !notifications[i])
    {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    notifications[i] = 0;
    return 1;
}
