/*
 * STAND-IN, not a real driver: a libusb-1.0.so.0 that presents one emulated CMSIS-DAP v2 probe
 * wired to one emulated Cortex-M target board, and one emulated Alrero programmer. No machine here
 * has a probe, a board or a programmer, so runs and tests put this library beside the program in
 * place of Debian's libusb. It exports the libusb calls that the project makes and answers them for
 * its two devices. Behind the probe's bulk endpoints sits a CMSIS-DAP command processor with the
 * commands the project sends, an ADIv5 SW-DP with one AHB MEM-AP, and a Cortex-M core whose Thumb
 * code libunicorn runs.
 *
 * Target memory: 64 KiB flash at 0x08000000 (erased to 0xFF, writable by the core only, as plain
 * memory the pack's FLM programs) and 20 KiB RAM at 0x20000000. While a file named
 * "target-detached" exists beside this library the target gives no SWD ACK; when the file is gone
 * again the board answers as a fresh one.
 *
 * The programmer shares the probe's VID:PID but names Alrero in its product string. It loops back:
 * what is written to bulk OUT 0x03 is what bulk IN 0x83 returns. While a file named
 * "programmer-detached" exists beside this library it is missing from the device list and
 * transfers on its open handles fail with LIBUSB_ERROR_NO_DEVICE.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <libusb-1.0/libusb.h>
#include <unicorn/unicorn.h>

#define EXPORT __attribute__((visibility("default")))

#define FLASH_BASE 0x08000000u
#define FLASH_SIZE 0x10000u
#define RAM_BASE 0x20000000u
#define RAM_SIZE 0x5000u
#define PACKET_SIZE 64
#define STEP_BUDGET 4000000u

#define EP_OUT 0x01
#define EP_IN 0x81
#define PROGRAMMER_EP_OUT 0x03
#define PROGRAMMER_EP_IN 0x83

#define ACK_OK 1
#define ACK_FAULT 4
#define ACK_NONE 7

#define DPIDR_VALUE 0x2BA01477u
#define AP_IDR_VALUE 0x24770011u
#define CPUID_VALUE 0x410FC241u

#define CSYSPWRUPREQ (1u << 30)
#define CDBGPWRUPREQ (1u << 28)
#define STICKYERR (1u << 5)

#define DHCSR 0xE000EDF0u
#define DCRSR 0xE000EDF4u
#define DCRDR 0xE000EDF8u
#define DEMCR 0xE000EDFCu
#define AIRCR 0xE000ED0Cu
#define CPUID 0xE000ED00u

struct libusb_context { int unused; };
struct libusb_device { int programmer; struct libusb_device_handle *claimed_by; };
struct libusb_device_handle { struct libusb_device *device; };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct libusb_device probe_device = { 0, NULL }, programmer_device = { 1, NULL };

/* Board state. */
static uc_engine *uc;
static int board_present;
static uint32_t ctrl_stat, select_reg;
static uint32_t csw, tar;
static uint32_t dhcsr_control, demcr, dcrdr;
static int halted, lockup, reset_seen, regs_ready;

/* Probe state. */
static uint8_t response[PACKET_SIZE];
static int response_length = -1;

/* Programmer state: the bytes written and not yet read back. */
static uint8_t loopback[4096];
static int queued;

static const char *strings[] = { "", "NetOcd stand-in", "Stand-in CMSIS-DAP", "STANDIN0001", "CMSIS-DAP v2", "Stand-in Alrero programmer" };

/* Both devices have one vendor-class interface with a bulk OUT and a bulk IN endpoint. */
#define BULK_ENDPOINT(address) { LIBUSB_DT_ENDPOINT_SIZE, LIBUSB_DT_ENDPOINT, address, LIBUSB_TRANSFER_TYPE_BULK, PACKET_SIZE, 0, 0, 0, NULL, 0 }
#define VENDOR_INTERFACE(name_index, endpoint_list) \
    { LIBUSB_DT_INTERFACE_SIZE, LIBUSB_DT_INTERFACE, 0, 0, 2, 0xFF, 0, 0, name_index, endpoint_list, NULL, 0 }
#define CONFIG(interface_list) \
    { LIBUSB_DT_CONFIG_SIZE, LIBUSB_DT_CONFIG, LIBUSB_DT_CONFIG_SIZE + LIBUSB_DT_INTERFACE_SIZE + 2 * LIBUSB_DT_ENDPOINT_SIZE, \
      1, 1, 0, 0x80, 50, interface_list, NULL, 0 }

static const struct libusb_endpoint_descriptor endpoints[2] = { BULK_ENDPOINT(EP_OUT), BULK_ENDPOINT(EP_IN) };
static const struct libusb_interface_descriptor alt_setting = VENDOR_INTERFACE(4, endpoints);
static const struct libusb_interface interfaces[1] = { { &alt_setting, 1 } };
static const struct libusb_config_descriptor config = CONFIG(interfaces);

/* The programmer's interface has no name, so nothing takes it for a CMSIS-DAP interface. */
static const struct libusb_endpoint_descriptor programmer_endpoints[2] = { BULK_ENDPOINT(PROGRAMMER_EP_OUT), BULK_ENDPOINT(PROGRAMMER_EP_IN) };
static const struct libusb_interface_descriptor programmer_alt_setting = VENDOR_INTERFACE(0, programmer_endpoints);
static const struct libusb_interface programmer_interfaces[1] = { { &programmer_alt_setting, 1 } };
static const struct libusb_config_descriptor programmer_config = CONFIG(programmer_interfaces);

/* ---- target board ---------------------------------------------------------------------- */

static int detached_file_exists(const char *name)
{
    Dl_info info;
    char path[4096];
    if (!dladdr((void *)&detached_file_exists, &info) || !info.dli_fname) return 0;
    snprintf(path, sizeof path, "%s", info.dli_fname);
    char *slash = strrchr(path, '/');
    snprintf(slash ? slash + 1 : path, sizeof path - (slash ? (size_t)(slash + 1 - path) : 0), "%s", name);
    return access(path, F_OK) == 0;
}

static void hook_interrupt(uc_engine *engine, uint32_t number, void *user)
{
    (void)number; (void)user;
    /* A BKPT (or any exception the emulator raises) ends the run with the core halted. */
    halted = 1;
    uc_emu_stop(engine);
}

static void reset_core(void)
{
    uint32_t vectors[2] = { 0, 0 }, zero = 0;
    uc_mem_read(uc, FLASH_BASE, vectors, sizeof vectors);
    for (int reg = UC_ARM_REG_R0; reg <= UC_ARM_REG_R12; reg++) uc_reg_write(uc, reg, &zero);
    uint32_t lr = 0xFFFFFFFFu, xpsr = 1u << 24, pc = vectors[1] & ~1u;
    uc_reg_write(uc, UC_ARM_REG_LR, &lr);
    uc_reg_write(uc, UC_ARM_REG_XPSR, &xpsr);
    uc_reg_write(uc, UC_ARM_REG_MSP, &vectors[0]);
    uc_reg_write(uc, UC_ARM_REG_PC, &pc);
    reset_seen = 1;
    lockup = 0;
}

static void run_core(uint64_t budget)
{
    uint32_t pc;
    halted = 0;
    uc_reg_read(uc, UC_ARM_REG_PC, &pc);
    uc_err error = uc_emu_start(uc, pc | 1u, 0xFFFFFFFEu, 0, budget);
    if (error != UC_ERR_OK && !halted) lockup = 1;
}

static void fresh_board(void)
{
    static uint8_t erased[FLASH_SIZE];
    static uint8_t cleared[RAM_SIZE];
    if (!uc)
    {
        static uc_hook hook;
        uc_open(UC_ARCH_ARM, UC_MODE_THUMB | UC_MODE_MCLASS, &uc);
        uc_ctl_set_cpu_model(uc, UC_CPU_ARM_CORTEX_M4);
        uc_mem_map(uc, FLASH_BASE, FLASH_SIZE, UC_PROT_ALL);
        uc_mem_map(uc, RAM_BASE, RAM_SIZE, UC_PROT_ALL);
        uc_hook_add(uc, &hook, UC_HOOK_INTR, (void *)hook_interrupt, NULL, 1, 0);
    }
    memset(erased, 0xFF, sizeof erased);
    uc_mem_write(uc, FLASH_BASE, erased, sizeof erased);
    uc_mem_write(uc, RAM_BASE, cleared, sizeof cleared);
    ctrl_stat = select_reg = dhcsr_control = demcr = dcrdr = tar = csw = 0;
    halted = regs_ready = 0;
    reset_core();
    /* An erased board has no valid reset vector, so its core locks up at once. */
    lockup = 1;
    board_present = 1;
}

static void update_presence(void)
{
    if (detached_file_exists("target-detached")) board_present = 0;
    else if (!board_present) fresh_board();
}

static int core_register(uint32_t selector)
{
    if (selector <= 12) return UC_ARM_REG_R0 + (int)selector;
    switch (selector)
    {
        case 13: return UC_ARM_REG_SP;
        case 14: return UC_ARM_REG_LR;
        case 15: return UC_ARM_REG_PC;
        case 16: return UC_ARM_REG_XPSR;
        default: return -1;
    }
}

static void write_dhcsr(uint32_t value)
{
    if ((value >> 16) != 0xA05F) return;
    dhcsr_control = value & 3;
    int debug = value & 1, halt = (value >> 1) & 1;
    if (debug && halt) { halted = 1; return; }
    if (!halted && !lockup) return;
    lockup = 0;
    run_core(STEP_BUDGET);
}

/* Returns 0 on success, -1 for a bus error. */
static int bus_read32(uint32_t address, uint32_t *value)
{
    if ((address >= FLASH_BASE && address < FLASH_BASE + FLASH_SIZE) || (address >= RAM_BASE && address < RAM_BASE + RAM_SIZE))
        return uc_mem_read(uc, address & ~3u, value, 4) == UC_ERR_OK ? 0 : -1;
    switch (address & ~3u)
    {
        case CPUID: *value = CPUID_VALUE; return 0;
        case DHCSR:
            *value = dhcsr_control | (regs_ready ? 1u << 16 : 0) | (halted ? 1u << 17 : 0) |
                     (lockup && !halted ? 1u << 19 : 0) | (reset_seen ? 1u << 25 : 0);
            reset_seen = 0;
            return 0;
        case DCRDR: *value = dcrdr; return 0;
        case DEMCR: *value = demcr; return 0;
        default: return -1;
    }
}

/* The project sets only 32-bit accesses in CSW, so every write is one word. */
static int bus_write(uint32_t address, uint32_t value)
{
    if (address >= RAM_BASE && address + 4u <= RAM_BASE + RAM_SIZE)
        return uc_mem_write(uc, address, &value, 4) == UC_ERR_OK ? 0 : -1;
    switch (address)
    {
        case DHCSR: write_dhcsr(value); return 0;
        case DCRDR: dcrdr = value; return 0;
        case DEMCR: demcr = value; return 0;
        case DCRSR:
        {
            int reg = core_register(value & 0x7F);
            if (reg < 0 || !halted) return 0;
            if (value & (1u << 16))
            {
                uint32_t written = dcrdr;
                if (reg == UC_ARM_REG_PC) written &= ~1u;
                uc_reg_write(uc, reg, &written);
            }
            else uc_reg_read(uc, reg, &dcrdr);
            regs_ready = 1;
            return 0;
        }
        case AIRCR:
            if ((value >> 16) == 0x05FA && (value & (1u << 2)))
            {
                reset_core();
                if ((demcr & 1u) && (dhcsr_control & 1u)) halted = 1;
                else { dhcsr_control &= ~2u; run_core(STEP_BUDGET); }
            }
            return 0;
        default: return -1; /* flash is not writable over the bus, and nothing else is mapped */
    }
}

/* One word DRW access at TAR, with CSW's single auto-increment. */
static int drw_access(int read, uint32_t *value)
{
    int result;
    if (read)
    {
        uint32_t word = 0;
        result = bus_read32(tar, &word);
        *value = word;
    }
    else result = bus_write(tar, *value);
    if (result == 0 && ((csw >> 4) & 3) == 1)
        tar = (tar & ~0x3FFu) | ((tar + 4u) & 0x3FFu);
    return result;
}

/* Returns the ACK of one SWD transfer. */
static int swd_transfer(uint8_t request, uint32_t *value)
{
    int ap = request & 1, read = (request >> 1) & 1;
    uint32_t a = request & 0x0C;
    if (!board_present) return ACK_NONE;
    if (!ap)
    {
        if (read)
        {
            *value = a == 0x0 ? DPIDR_VALUE
                   : a == 0x4 ? ctrl_stat | ((ctrl_stat & CSYSPWRUPREQ) << 1) | ((ctrl_stat & CDBGPWRUPREQ) << 1)
                   : 0;
            return ACK_OK;
        }
        switch (a)
        {
            case 0x0:
                if (*value & (1u << 2)) ctrl_stat &= ~STICKYERR;
                return ACK_OK;
            case 0x4:
                if (ctrl_stat & STICKYERR) return ACK_FAULT;
                ctrl_stat = (ctrl_stat & STICKYERR) | (*value & (CSYSPWRUPREQ | CDBGPWRUPREQ));
                return ACK_OK;
            case 0x8:
                if (ctrl_stat & STICKYERR) return ACK_FAULT;
                select_reg = *value;
                return ACK_OK;
            default: return ACK_OK;
        }
    }
    if ((ctrl_stat & STICKYERR) || !(ctrl_stat & CDBGPWRUPREQ))
    {
        ctrl_stat |= STICKYERR;
        return ACK_FAULT;
    }
    uint32_t apsel = select_reg >> 24, reg = (select_reg & 0xF0) | a;
    if (apsel != 0) { if (read) *value = 0; return ACK_OK; }
    int fault = 0;
    switch (reg)
    {
        case 0x00: if (!read) csw = *value; break;
        case 0x04: if (!read) tar = *value; break;
        case 0x0C: fault = drw_access(read, value); break;
        case 0xFC: if (read) *value = AP_IDR_VALUE; break;
        default: if (read) *value = 0; break;
    }
    if (fault)
    {
        ctrl_stat |= STICKYERR;
        return ACK_FAULT;
    }
    return ACK_OK;
}

/* ---- CMSIS-DAP command processor ------------------------------------------------------- */

static uint32_t read_u32(const uint8_t *p) { return p[0] | (p[1] << 8) | (p[2] << 16) | ((uint32_t)p[3] << 24); }
static void write_u32(uint8_t *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }

/* DAP_Info answers the packet size (0xFF), the only id the project asks for. */
static int dap_info(const uint8_t *in, uint8_t *out)
{
    if (in[1] != 0xFF) return 2;
    out[1] = 2; out[2] = PACKET_SIZE; out[3] = 0;
    return 4;
}

static int dap_transfer(const uint8_t *in, int in_length, uint8_t *out)
{
    int count = in[2], done = 0, position = 3, written = 3, ack = ACK_OK;
    update_presence();
    for (; done < count && position < in_length; done++)
    {
        uint8_t request = in[position++];
        uint32_t value = 0;
        int read = (request >> 1) & 1;
        if (!read) { value = read_u32(in + position); position += 4; }
        ack = swd_transfer(request, &value);
        if (ack != ACK_OK) break;
        if (read) { write_u32(out + written, value); written += 4; }
    }
    out[1] = (uint8_t)done;
    out[2] = (uint8_t)ack;
    return written;
}

static int dap_transfer_block(const uint8_t *in, uint8_t *out)
{
    int count = in[2] | (in[3] << 8), done = 0, written = 4, ack = ACK_OK;
    uint8_t request = in[4];
    int read = (request >> 1) & 1;
    update_presence();
    for (; done < count; done++)
    {
        uint32_t value = read ? 0 : read_u32(in + 5 + done * 4);
        if (read && written + 4 > PACKET_SIZE) break;
        ack = swd_transfer(request, &value);
        if (ack != ACK_OK) break;
        if (read) { write_u32(out + written, value); written += 4; }
    }
    out[1] = (uint8_t)done;
    out[2] = (uint8_t)(done >> 8);
    out[3] = (uint8_t)ack;
    return written;
}

/* Returns the response length; every command the project sends has a response. */
static int process_command(const uint8_t *in, int length, uint8_t *out)
{
    out[0] = in[0];
    out[1] = 0;
    switch (in[0])
    {
        case 0x00: return dap_info(in, out);
        case 0x02: out[1] = in[1] == 1 ? 1 : 0; return 2; /* Connect: SWD only */
        case 0x03: return 2; /* Disconnect */
        case 0x04: return 2; /* TransferConfigure: no value matches are sent, so its retries go unused */
        case 0x05: return dap_transfer(in, length, out);
        case 0x06: return dap_transfer_block(in, out);
        case 0x08: /* WriteABORT */
        {
            uint32_t value = read_u32(in + 2);
            update_presence();
            if (swd_transfer(0x00, &value) != ACK_OK) out[1] = 0xFF;
            return 2;
        }
        case 0x11: return 2; /* SWJ_Clock */
        case 0x12: return 2; /* SWJ_Sequence */
        case 0x13: return 2; /* SWD_Configure */
        default: out[0] = 0xFF; return 1;
    }
}

/* ---- libusb API for the two devices ---------------------------------------------------- */

static void ensure_board(void)
{
    if (!uc) fresh_board();
}

EXPORT int libusb_init(libusb_context **context)
{
    pthread_mutex_lock(&lock);
    ensure_board();
    pthread_mutex_unlock(&lock);
    if (context) *context = calloc(1, sizeof **context);
    return 0;
}

EXPORT void libusb_exit(libusb_context *context) { free(context); }

/* A detached programmer also loses what was queued, so it comes back empty. */
static int programmer_present(void)
{
    if (!detached_file_exists("programmer-detached")) return 1;
    queued = 0;
    return 0;
}

EXPORT ssize_t libusb_get_device_list(libusb_context *context, libusb_device ***list)
{
    (void)context;
    *list = calloc(3, sizeof **list);
    (*list)[0] = &probe_device;
    pthread_mutex_lock(&lock);
    int present = programmer_present();
    pthread_mutex_unlock(&lock);
    if (present) (*list)[1] = &programmer_device;
    return 1 + present;
}

EXPORT void libusb_free_device_list(libusb_device **list, int unref_devices) { (void)unref_devices; free(list); }

EXPORT int libusb_get_device_descriptor(libusb_device *device, struct libusb_device_descriptor *descriptor)
{
    struct libusb_device_descriptor value = {
        LIBUSB_DT_DEVICE_SIZE, LIBUSB_DT_DEVICE, 0x0200, 0xEF, 0x02, 0x01, 64,
        0x0D28, 0x0204, 0x0100, 1, 2, 3, 1,
    };
    /* The programmer names Alrero in its product string and has no serial number. */
    if (device->programmer) { value.iProduct = 5; value.iSerialNumber = 0; }
    *descriptor = value;
    return 0;
}

EXPORT int libusb_get_config_descriptor(libusb_device *device, uint8_t index, struct libusb_config_descriptor **result)
{
    if (index != 0) return LIBUSB_ERROR_NOT_FOUND;
    *result = (struct libusb_config_descriptor *)(device->programmer ? &programmer_config : &config);
    return 0;
}

EXPORT void libusb_free_config_descriptor(struct libusb_config_descriptor *descriptor) { (void)descriptor; }
EXPORT uint8_t libusb_get_bus_number(libusb_device *device) { (void)device; return 1; }
EXPORT uint8_t libusb_get_device_address(libusb_device *device) { return device->programmer ? 8 : 7; }

EXPORT int libusb_open(libusb_device *device, libusb_device_handle **handle)
{
    *handle = calloc(1, sizeof **handle);
    (*handle)->device = device;
    return 0;
}

EXPORT void libusb_close(libusb_device_handle *handle)
{
    pthread_mutex_lock(&lock);
    if (handle->device->claimed_by == handle) handle->device->claimed_by = NULL;
    pthread_mutex_unlock(&lock);
    free(handle);
}

EXPORT libusb_device *libusb_get_device(libusb_device_handle *handle) { return handle->device; }

EXPORT int libusb_get_string_descriptor_ascii(libusb_device_handle *handle, uint8_t index, unsigned char *data, int length)
{
    (void)handle;
    if (index == 0 || index >= sizeof strings / sizeof strings[0]) return LIBUSB_ERROR_INVALID_PARAM;
    int size = (int)strlen(strings[index]);
    if (size > length) size = length;
    memcpy(data, strings[index], (size_t)size);
    return size;
}

EXPORT int libusb_set_auto_detach_kernel_driver(libusb_device_handle *handle, int enable) { (void)handle; (void)enable; return 0; }

EXPORT int libusb_claim_interface(libusb_device_handle *handle, int number)
{
    if (number != 0) return LIBUSB_ERROR_NOT_FOUND;
    pthread_mutex_lock(&lock);
    libusb_device *device = handle->device;
    int result = device->claimed_by && device->claimed_by != handle ? LIBUSB_ERROR_BUSY : 0;
    if (result == 0) device->claimed_by = handle;
    pthread_mutex_unlock(&lock);
    return result;
}

EXPORT int libusb_release_interface(libusb_device_handle *handle, int number)
{
    (void)number;
    pthread_mutex_lock(&lock);
    int result = handle->device->claimed_by == handle ? 0 : LIBUSB_ERROR_NOT_FOUND;
    if (result == 0) handle->device->claimed_by = NULL;
    pthread_mutex_unlock(&lock);
    return result;
}

/* The programmer's loopback; called with the lock held. A read with nothing queued waits out its
 * timeout, as a device that has nothing to send. */
static int programmer_transfer(unsigned char endpoint, unsigned char *data, int length, int *transferred, unsigned int timeout)
{
    if (endpoint == PROGRAMMER_EP_OUT)
    {
        int size = length < (int)sizeof loopback - queued ? length : (int)sizeof loopback - queued;
        memcpy(loopback + queued, data, (size_t)size);
        queued += size;
        *transferred = size;
        return size < length ? LIBUSB_ERROR_TIMEOUT : 0;
    }
    if (endpoint != PROGRAMMER_EP_IN) return LIBUSB_ERROR_NOT_FOUND;
    if (queued == 0)
    {
        pthread_mutex_unlock(&lock);
        usleep((useconds_t)timeout * 1000);
        pthread_mutex_lock(&lock);
        return LIBUSB_ERROR_TIMEOUT;
    }
    int size = length < queued ? length : queued;
    memcpy(data, loopback, (size_t)size);
    memmove(loopback, loopback + size, (size_t)(queued - size));
    queued -= size;
    *transferred = size;
    return 0;
}

EXPORT int libusb_bulk_transfer(libusb_device_handle *handle, unsigned char endpoint, unsigned char *data, int length, int *transferred, unsigned int timeout)
{
    *transferred = 0;
    pthread_mutex_lock(&lock);
    int result = 0;
    if (handle->device->programmer && !programmer_present()) result = LIBUSB_ERROR_NO_DEVICE;
    else if (handle->device->claimed_by != handle) result = LIBUSB_ERROR_IO;
    else if (handle->device->programmer) result = programmer_transfer(endpoint, data, length, transferred, timeout);
    else if (endpoint == EP_OUT)
    {
        uint8_t request[PACKET_SIZE] = { 0 };
        int size = length < PACKET_SIZE ? length : PACKET_SIZE;
        memcpy(request, data, (size_t)size);
        response_length = size > 0 ? process_command(request, size, response) : -1;
        *transferred = length;
    }
    else if (endpoint == EP_IN)
    {
        if (response_length < 0) result = LIBUSB_ERROR_TIMEOUT;
        else
        {
            /* A bulk IN endpoint sends the whole packet the firmware prepared. */
            int size = length < PACKET_SIZE ? length : PACKET_SIZE;
            memset(response + response_length, 0, (size_t)(PACKET_SIZE - response_length));
            memcpy(data, response, (size_t)size);
            *transferred = size;
            response_length = -1;
        }
    }
    else result = LIBUSB_ERROR_NOT_FOUND;
    pthread_mutex_unlock(&lock);
    return result;
}

EXPORT int libusb_interrupt_transfer(libusb_device_handle *handle, unsigned char endpoint, unsigned char *data, int length, int *transferred, unsigned int timeout)
{
    (void)handle; (void)endpoint; (void)data; (void)length; (void)timeout;
    *transferred = 0;
    return LIBUSB_ERROR_NOT_SUPPORTED; /* the probe has bulk endpoints only */
}

EXPORT const char *libusb_error_name(int code)
{
    switch (code)
    {
        case LIBUSB_SUCCESS: return "LIBUSB_SUCCESS";
        case LIBUSB_ERROR_IO: return "LIBUSB_ERROR_IO";
        case LIBUSB_ERROR_INVALID_PARAM: return "LIBUSB_ERROR_INVALID_PARAM";
        case LIBUSB_ERROR_ACCESS: return "LIBUSB_ERROR_ACCESS";
        case LIBUSB_ERROR_NO_DEVICE: return "LIBUSB_ERROR_NO_DEVICE";
        case LIBUSB_ERROR_NOT_FOUND: return "LIBUSB_ERROR_NOT_FOUND";
        case LIBUSB_ERROR_BUSY: return "LIBUSB_ERROR_BUSY";
        case LIBUSB_ERROR_TIMEOUT: return "LIBUSB_ERROR_TIMEOUT";
        case LIBUSB_ERROR_NOT_SUPPORTED: return "LIBUSB_ERROR_NOT_SUPPORTED";
        default: return "LIBUSB_ERROR_OTHER";
    }
}

/* Hotplug is not offered, as on a libusb built without it; callers fall back to polling. */
EXPORT int libusb_has_capability(uint32_t capability) { return capability == LIBUSB_CAP_HAS_CAPABILITY; }

EXPORT int libusb_hotplug_register_callback(libusb_context *context, int events, int flags, int vendor_id, int product_id,
                                            int device_class, libusb_hotplug_callback_fn callback, void *user_data,
                                            libusb_hotplug_callback_handle *handle)
{
    (void)context; (void)events; (void)flags; (void)vendor_id; (void)product_id; (void)device_class;
    (void)callback; (void)user_data; (void)handle;
    return LIBUSB_ERROR_NOT_SUPPORTED;
}

EXPORT void libusb_hotplug_deregister_callback(libusb_context *context, libusb_hotplug_callback_handle handle) { (void)context; (void)handle; }

EXPORT int libusb_handle_events_timeout_completed(libusb_context *context, struct timeval *timeout, int *completed)
{
    (void)context; (void)completed;
    if (timeout) usleep((useconds_t)(timeout->tv_sec * 1000000 + timeout->tv_usec));
    return 0;
}
