/*
 * Stand-in for the Windows side of ralreVan and for the module it drives: the functions that
 * the library imports from kernel32.dll, hid.dll, cfgmgr32.dll and ST's STDFU.dll, written here
 * so that the library runs under Mono on Linux. It is not the real USB stack nor a real module.
 *
 * The folder named by the environment variable STANDIN_USB is the bus; each subfolder is one
 * attached module, named by its instance, with the files (see README.md):
 *   device     "vid pid product" (hex vid and pid), the module's USB identity
 *   dfu        present while the module is in its DFU bootloader
 *   info       the answer to the deviceInformation request
 *   openshort  the answer to the openShort request
 *   otp        the OTP bytes (absent: blank, 16 bytes 0xFF)
 *   flash      128 KiB of flash from 0x08000000, made on first erase or write
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define TRUE 1
#define FALSE 0
#define INVALID_HANDLE_VALUE ((intptr_t)-1)
#define CR_SUCCESS 0
#define CR_BUFFER_SMALL 0x1A
#define HIDP_STATUS_SUCCESS 0x00110000
#define STDFU_NOERROR 0x12340000u
#define STDFU_FAILURE (STDFU_NOERROR + 1)
#define HID_CLASS 0x4D1E55B2u
#define DFU_CLASS 0x3FE809ABu
#define FEATURE_REPORT_LENGTH 64
#define FLASH_ADDRESS 0x08000000u
#define FLASH_SIZE (128 * 1024)
#define BLOCK_SIZE 2048
#define HANDLES 64

typedef struct
{
    int used;
    char dir[4096];
    unsigned char request_id;
    unsigned char *request;
    size_t request_length;
    unsigned char *answer;
    size_t answer_length;
    size_t answer_position;
    uint32_t pointer;
    int after_set_address;
} Handle;

typedef struct
{
    uint8_t length, descriptorType;
    uint16_t bcdUSB;
    uint8_t deviceClass, deviceSubClass, deviceProtocol, maxPacketSize0;
    uint16_t vid, pid, bcdDevice;
    uint8_t manufacturer, product, serialNumber, configurations;
} DeviceDescriptor;

static Handle handles[HANDLES];

static const char *bus(void)
{
    const char *folder = getenv("STANDIN_USB");
    return folder ? folder : "";
}

static unsigned char *read_file(const char *dir, const char *name, size_t *size)
{
    char path[4352];
    snprintf(path, sizeof path, "%s/%s", dir, name);
    FILE *file = fopen(path, "rb");
    if (!file)
    {
        return NULL;
    }
    fseek(file, 0, SEEK_END);
    long length = ftell(file);
    rewind(file);
    unsigned char *bytes = malloc(length + 1);
    *size = fread(bytes, 1, length, file);
    fclose(file);
    return bytes;
}

static void write_file(const char *dir, const char *name, const void *bytes, size_t size)
{
    char path[4352];
    snprintf(path, sizeof path, "%s/%s", dir, name);
    FILE *file = fopen(path, "wb");
    if (file)
    {
        fwrite(bytes, 1, size, file);
        fclose(file);
    }
}

static int in_dfu(const char *dir)
{
    char path[4352];
    snprintf(path, sizeof path, "%s/dfu", dir);
    return access(path, F_OK) == 0;
}

/* Reads the module's device file; 0 when it has none. */
static int read_device(const char *dir, unsigned *vid, unsigned *pid, char *product, size_t size)
{
    size_t length;
    char *text = (char *)read_file(dir, "device", &length);
    int fields = 0, end = 0;
    if (text)
    {
        text[length] = 0;
        fields = sscanf(text, "%x %x %n", vid, pid, &end);
        snprintf(product, size, "%s", text + end);
        product[strcspn(product, "\r\n")] = 0;
        free(text);
    }
    return fields == 2;
}

/* Formats the path of module `name` on the DFU list (dfu != 0) or on the HID list; 0 when it is not on that list. */
static int module_path(const char *name, int dfu, char *path, size_t size)
{
    char dir[4096], product[256];
    unsigned vid, pid;
    snprintf(dir, sizeof dir, "%s/%s", bus(), name);
    if (name[0] == '.' || !read_device(dir, &vid, &pid, product, sizeof product) || in_dfu(dir) != dfu)
    {
        return 0;
    }
    if (dfu)
    {
        snprintf(path, size, "\\\\?\\usb#vid_0483&pid_df11#%s#{3fe809ab-fb91-4cb5-a643-69670d52366e}", name);
    }
    else
    {
        snprintf(path, size, "\\\\?\\hid#vid_%04x&pid_%04x#%s#{4d1e55b2-f16f-11cf-88cb-001111000030}", vid, pid, name);
    }
    return 1;
}

/* Builds the multi-string of the paths of an interface class; returns its length in characters. */
static size_t interface_list(const void *guid, char **list)
{
    uint32_t interface_class;
    char path[4352];
    size_t count = 0;
    memcpy(&interface_class, guid, sizeof interface_class);
    *list = malloc(1);
    DIR *dir = opendir(bus());
    struct dirent *entry;
    while (dir && (interface_class == HID_CLASS || interface_class == DFU_CLASS) && (entry = readdir(dir)))
    {
        if (module_path(entry->d_name, interface_class == DFU_CLASS, path, sizeof path))
        {
            size_t length = strlen(path) + 1;
            *list = realloc(*list, count + length + 1);
            memcpy(*list + count, path, length);
            count += length;
        }
    }
    if (dir)
    {
        closedir(dir);
    }
    (*list)[count++] = 0;
    return count;
}

/* Opens the module whose path on the DFU list (dfu != 0) or on the HID list is `path`. */
static intptr_t open_path(const char *path, int dfu)
{
    char name[256], expected[4352];
    const char *start = strchr(path, '#'), *end;
    start = start ? strchr(start + 1, '#') : NULL;
    end = start ? strchr(++start, '#') : NULL;
    if (!end || end - start >= (long)sizeof name)
    {
        return INVALID_HANDLE_VALUE;
    }
    memcpy(name, start, end - start);
    name[end - start] = 0;
    if (!module_path(name, dfu, expected, sizeof expected) || strcasecmp(expected, path) != 0)
    {
        return INVALID_HANDLE_VALUE;
    }
    for (intptr_t handle = 1; handle < HANDLES; handle++)
    {
        if (!__sync_lock_test_and_set(&handles[handle].used, 1))
        {
            snprintf(handles[handle].dir, sizeof handles[handle].dir, "%s/%s", bus(), name);
            return handle;
        }
    }
    return INVALID_HANDLE_VALUE;
}

static Handle *get(intptr_t handle)
{
    return handle > 0 && handle < HANDLES && handles[handle].used ? &handles[handle] : NULL;
}

static int close_handle(intptr_t handle)
{
    Handle *h = get(handle);
    if (!h)
    {
        return FALSE;
    }
    free(h->request);
    free(h->answer);
    memset((char *)h + sizeof h->used, 0, sizeof *h - sizeof h->used);
    __sync_lock_release(&h->used);
    return TRUE;
}

/* The module acts on the request written since the last read. */
static void answer(Handle *h)
{
    static const unsigned char device_information[] = { 0xEE, 0x06, 0x40, 0x02, 0x00, 0x00, 0x6C, 0x00 };
    static const unsigned char open_short[] = { 0xEE, 0x06, 0x40, 0x02, 0x00, 0x00, 0x6A, 0x00 };
    free(h->answer);
    h->answer = NULL;
    h->answer_length = h->answer_position = 0;
    if (h->request_id == 0x01 && h->request_length == sizeof device_information)
    {
        if (memcmp(h->request, device_information, sizeof device_information) == 0)
        {
            h->answer = read_file(h->dir, "info", &h->answer_length);
        }
        else if (memcmp(h->request, open_short, sizeof open_short) == 0)
        {
            h->answer = read_file(h->dir, "openshort", &h->answer_length);
        }
    }
    else if (h->request_id == 0x03 || h->request_id == 0x04)
    {
        if (h->request_id == 0x04)
        {
            write_file(h->dir, "otp", h->request, h->request_length);
        }
        h->answer = read_file(h->dir, "otp", &h->answer_length);
        if (!h->answer)
        {
            h->answer_length = 16;
            h->answer = malloc(h->answer_length);
            memset(h->answer, 0xFF, h->answer_length);
        }
    }
    h->request_id = 0;
    h->request_length = 0;
}

static uint32_t write_flash(Handle *h, uint32_t address, const unsigned char *bytes, uint32_t length)
{
    size_t size = 0;
    if (address < FLASH_ADDRESS || (uint64_t)address - FLASH_ADDRESS + length > FLASH_SIZE)
    {
        return STDFU_FAILURE;
    }
    unsigned char *flash = read_file(h->dir, "flash", &size);
    if (!flash || size != FLASH_SIZE)
    {
        free(flash);
        flash = malloc(FLASH_SIZE);
        memset(flash, 0xFF, FLASH_SIZE);
    }
    if (bytes)
    {
        memcpy(flash + (address - FLASH_ADDRESS), bytes, length);
    }
    else
    {
        memset(flash + (address - FLASH_ADDRESS), 0xFF, length);
    }
    write_file(h->dir, "flash", flash, FLASH_SIZE);
    free(flash);
    return STDFU_NOERROR;
}

/* cfgmgr32.dll */

int CM_Get_Device_Interface_List_Size(uint32_t *length, const void *guid, const uint16_t *device, uint32_t flags)
{
    char *list;
    *length = interface_list(guid, &list);
    free(list);
    return CR_SUCCESS;
}

int CM_Get_Device_Interface_List(const void *guid, const uint16_t *device, uint16_t *buffer, uint32_t length, uint32_t flags)
{
    char *list;
    size_t count = interface_list(guid, &list);
    for (size_t i = 0; i < count && count <= length; i++)
    {
        buffer[i] = (unsigned char)list[i];
    }
    free(list);
    return count <= length ? CR_SUCCESS : CR_BUFFER_SMALL;
}

/* kernel32.dll */

intptr_t CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template)
{
    char path[4352];
    size_t i = 0;
    for (; name[i] && i < sizeof path - 1; i++)
    {
        path[i] = (char)name[i];
    }
    path[i] = 0;
    return open_path(path, 0);
}

int CloseHandle(intptr_t handle)
{
    return close_handle(handle);
}

/* hid.dll: a feature report is [id][count][data], FEATURE_REPORT_LENGTH bytes. */

int HidD_GetPreparsedData(intptr_t handle, intptr_t *data)
{
    *data = handle;
    return get(handle) != NULL;
}

int HidD_FreePreparsedData(intptr_t data)
{
    return TRUE;
}

int HidP_GetCaps(intptr_t data, int16_t *caps)
{
    caps[4] = FEATURE_REPORT_LENGTH;
    return HIDP_STATUS_SUCCESS;
}

int HidD_SetFeature(intptr_t handle, const unsigned char *buffer, uint32_t length)
{
    Handle *h = get(handle);
    if (!h || length < 2 || buffer[1] > length - 2)
    {
        return FALSE;
    }
    if (buffer[0] == 0x05)
    {
        write_file(h->dir, "dfu", "", 0);
        return TRUE;
    }
    if (buffer[0] != h->request_id)
    {
        h->request_length = 0;
    }
    h->request_id = buffer[0];
    h->request = realloc(h->request, h->request_length + buffer[1] + 1);
    memcpy(h->request + h->request_length, buffer + 2, buffer[1]);
    h->request_length += buffer[1];
    return TRUE;
}

int HidD_GetFeature(intptr_t handle, unsigned char *buffer, uint32_t length)
{
    Handle *h = get(handle);
    if (!h || length < 2 || buffer[0] != 0x02)
    {
        return FALSE;
    }
    if (h->request_id)
    {
        answer(h);
    }
    size_t count = h->answer_length - h->answer_position;
    if (count == 0)
    {
        return FALSE;
    }
    count = count < length - 2 ? count : length - 2;
    buffer[1] = (unsigned char)count;
    memcpy(buffer + 2, h->answer + h->answer_position, count);
    h->answer_position += count;
    return TRUE;
}

int HidD_GetProductString(intptr_t handle, uint16_t *buffer, uint32_t length)
{
    Handle *h = get(handle);
    char product[256];
    unsigned vid, pid;
    size_t i = 0;
    if (!h || length < 2 || !read_device(h->dir, &vid, &pid, product, sizeof product))
    {
        return FALSE;
    }
    for (; product[i] && i < length / 2 - 1; i++)
    {
        buffer[i] = (unsigned char)product[i];
    }
    buffer[i] = 0;
    return TRUE;
}

/* STDFU.dll (DfuSe: 0x21 sets the address pointer, 0x41 erases a page, block n >= 2 lands at pointer + (n - 2) * 2048) */

uint32_t STDFU_Open(const char *path, intptr_t *handle)
{
    *handle = open_path(path, 1);
    return *handle != INVALID_HANDLE_VALUE ? STDFU_NOERROR : STDFU_FAILURE;
}

uint32_t STDFU_Close(intptr_t handle)
{
    return close_handle(handle) ? STDFU_NOERROR : STDFU_FAILURE;
}

uint32_t STDFU_Getstatus(intptr_t *handle, unsigned char *status)
{
    Handle *h = get(*handle);
    int dfu = h && in_dfu(h->dir);
    memset(status, 0, 6);
    status[4] = dfu ? 2 : 0;
    return dfu ? STDFU_NOERROR : STDFU_FAILURE;
}

uint32_t STDFU_Clrstatus(intptr_t *handle)
{
    return get(*handle) ? STDFU_NOERROR : STDFU_FAILURE;
}

uint32_t STDFU_Dnload(intptr_t *handle, const unsigned char *buffer, uint32_t length, uint16_t block)
{
    Handle *h = get(*handle);
    int after_set_address = h && h->after_set_address;
    if (!h || !in_dfu(h->dir))
    {
        return STDFU_FAILURE;
    }
    h->after_set_address = 0;
    if (block >= 2)
    {
        return write_flash(h, h->pointer + (block - 2) * BLOCK_SIZE, buffer, length);
    }
    if (length == 0 && after_set_address)
    {
        char path[4352];
        snprintf(path, sizeof path, "%s/dfu", h->dir);
        unlink(path);
        return STDFU_NOERROR;
    }
    if (block != 0 || length != 5)
    {
        return STDFU_FAILURE;
    }
    uint32_t address = buffer[1] | buffer[2] << 8 | buffer[3] << 16 | (uint32_t)buffer[4] << 24;
    if (buffer[0] == 0x21)
    {
        h->pointer = address;
        h->after_set_address = 1;
        return STDFU_NOERROR;
    }
    return buffer[0] == 0x41 ? write_flash(h, address, NULL, BLOCK_SIZE) : STDFU_FAILURE;
}

uint32_t STDFU_GetDeviceDescriptor(intptr_t *handle, DeviceDescriptor *descriptor)
{
    if (!get(*handle))
    {
        return STDFU_FAILURE;
    }
    memset(descriptor, 0, sizeof *descriptor);
    descriptor->length = sizeof *descriptor;
    descriptor->descriptorType = 1;
    descriptor->vid = 0x0483;
    descriptor->pid = 0xDF11;
    descriptor->product = 2;
    return STDFU_NOERROR;
}

uint32_t STDFU_GetStringDescriptor(intptr_t *handle, uint32_t index, char *buffer, uint32_t size)
{
    if (!get(*handle) || index != 2)
    {
        return STDFU_FAILURE;
    }
    snprintf(buffer, size, "STM32 BOOTLOADER");
    return STDFU_NOERROR;
}
