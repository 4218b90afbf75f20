/* STAND-IN: not the real libusb and not real hardware. The libusb-1.0 calls the project makes,
 * with libusb's signatures, return codes and struct layouts, in front of three pretend devices:
 * the Alrero offline programmer (a loopback), a CMSIS-DAP v2 probe (dap.c) and a CMSIS-DAP v1
 * HID probe (listed only). All state is process-wide behind one mutex. The folder named by
 * $LIBUSB_STANDIN_CONTROL plays the bench: files alrero-unplugged and target-detached. */
#include <libusb-1.0/libusb.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <stdio.h>
#include <sys/stat.h>
#include <unistd.h>
#include "standin.h"

enum { DEV_ALRERO, DEV_DAP2, DEV_DAP1, DEV_COUNT };

struct packet { struct packet *next; int len; uint8_t data[]; };

struct libusb_context { int unused; };

struct libusb_device {
    struct libusb_device_descriptor desc;
    const struct libusb_config_descriptor *config;
    const char *strings[5];            /* index 1..4: manufacturer, product, serial, interface */
    uint8_t ep_out, ep_in;             /* bulk endpoints that answer; 0 when none */
    struct packet *head, *tail;        /* packets waiting for the next IN read */
};

struct libusb_device_handle { struct libusb_device *dev; int gone; };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int alrero_unplugged;

#define EP(addr, attr, interval) { LIBUSB_DT_ENDPOINT_SIZE, LIBUSB_DT_ENDPOINT, addr, attr, 64, interval, 0, 0, NULL, 0 }
static const struct libusb_endpoint_descriptor alrero_eps[] = {
    EP(0x03, LIBUSB_TRANSFER_TYPE_BULK, 0), EP(0x83, LIBUSB_TRANSFER_TYPE_BULK, 0) };
static const struct libusb_endpoint_descriptor dap2_eps[] = {
    EP(0x01, LIBUSB_TRANSFER_TYPE_BULK, 0), EP(0x81, LIBUSB_TRANSFER_TYPE_BULK, 0) };
static const struct libusb_endpoint_descriptor dap1_eps[] = {
    EP(0x81, LIBUSB_TRANSFER_TYPE_INTERRUPT, 1), EP(0x02, LIBUSB_TRANSFER_TYPE_INTERRUPT, 1) };
static const unsigned char hid_descriptor[9] = { 9, 0x21, 0x11, 0x01, 0, 1, 0x22, 33, 0 };

#define ALT(cls, istr, eps, extra, extralen) { LIBUSB_DT_INTERFACE_SIZE, LIBUSB_DT_INTERFACE, 0, 0, 2, cls, 0, 0, istr, eps, extra, extralen }
static const struct libusb_interface_descriptor alrero_alt = ALT(0xFF, 0, alrero_eps, NULL, 0);
static const struct libusb_interface_descriptor dap2_alt = ALT(0xFF, 4, dap2_eps, NULL, 0);
static const struct libusb_interface_descriptor dap1_alt = ALT(0x03, 4, dap1_eps, hid_descriptor, 9);
static const struct libusb_interface alrero_if = { &alrero_alt, 1 }, dap2_if = { &dap2_alt, 1 }, dap1_if = { &dap1_alt, 1 };

#define CONFIG(total, iface) { LIBUSB_DT_CONFIG_SIZE, LIBUSB_DT_CONFIG, total, 1, 1, 0, 0x80, 50, iface, NULL, 0 }
static const struct libusb_config_descriptor alrero_config = CONFIG(32, &alrero_if);
static const struct libusb_config_descriptor dap2_config = CONFIG(32, &dap2_if);
static const struct libusb_config_descriptor dap1_config = CONFIG(41, &dap1_if);

#define DESC(vid, pid) { LIBUSB_DT_DEVICE_SIZE, LIBUSB_DT_DEVICE, 0x0200, 0, 0, 0, 64, vid, pid, 0x0100, 1, 2, 3, 1 }
static struct libusb_device devices[DEV_COUNT] = {
    { DESC(0x2E3C, 0x5740), &alrero_config,
      { NULL, "Stand-in", "Stand-in offline programmer", "5354414E44494E30", NULL }, 0x03, 0x83, NULL, NULL },
    { DESC(0x1209, 0xDA42), &dap2_config,
      { NULL, PROBE_VENDOR, PROBE_PRODUCT, PROBE_SERIAL, PROBE_PRODUCT }, 0x01, 0x81, NULL, NULL },
    { DESC(0x1209, 0xDA41), &dap1_config,
      { NULL, "Stand-in", "Stand-in CMSIS-DAP v1", "F0E1D2C3B4A5968778695A4B3C2D1E0FFEDCBA9876543210",
        "Stand-in CMSIS-DAP v1" }, 0, 0, NULL, NULL },
};

static int bench(const char *name)
{
    const char *dir = getenv("LIBUSB_STANDIN_CONTROL");
    char path[4096];
    struct stat st;
    if (!dir || !*dir) return 0;
    snprintf(path, sizeof path, "%s/%s", dir, name);
    return stat(path, &st) == 0;
}

static void drop_packets(struct libusb_device *dev)
{
    while (dev->head) { struct packet *p = dev->head; dev->head = p->next; free(p); }
    dev->tail = NULL;
}

/* Takes the lock and looks at the bench, as every entry point does. */
static void enter(void)
{
    pthread_mutex_lock(&lock);
    alrero_unplugged = bench("alrero-unplugged");
    if (alrero_unplugged) drop_packets(&devices[DEV_ALRERO]);
    target_attach(!bench("target-detached"));
}

static void leave(void) { pthread_mutex_unlock(&lock); }

static int present(const struct libusb_device *dev)
{
    return !(dev == &devices[DEV_ALRERO] && alrero_unplugged);
}

static void queue_packet(struct libusb_device *dev, const uint8_t *data, int len)
{
    struct packet *p = malloc(sizeof *p + len);
    p->next = NULL;
    p->len = len;
    memcpy(p->data, data, len);
    if (dev->tail) dev->tail->next = p; else dev->head = p;
    dev->tail = p;
}

int libusb_init(libusb_context **ctx)
{
    if (ctx) *ctx = calloc(1, sizeof **ctx);
    return LIBUSB_SUCCESS;
}

void libusb_exit(libusb_context *ctx) { free(ctx); }

ssize_t libusb_get_device_list(libusb_context *ctx, libusb_device ***list)
{
    ssize_t n = 0;
    (void)ctx;
    enter();
    *list = calloc(DEV_COUNT + 1, sizeof **list);
    for (int i = 0; i < DEV_COUNT; i++)
        if (present(&devices[i])) (*list)[n++] = &devices[i];
    leave();
    return n;
}

void libusb_free_device_list(libusb_device **list, int unref_devices)
{
    (void)unref_devices;
    free(list);
}

int libusb_get_device_descriptor(libusb_device *dev, struct libusb_device_descriptor *desc)
{
    *desc = dev->desc;
    return LIBUSB_SUCCESS;
}

int libusb_get_active_config_descriptor(libusb_device *dev, struct libusb_config_descriptor **config)
{
    enter();
    int ok = present(dev);
    leave();
    if (!ok) return LIBUSB_ERROR_NO_DEVICE;
    *config = (struct libusb_config_descriptor *)dev->config;
    return LIBUSB_SUCCESS;
}

/* The descriptors are static, so there is nothing to free. */
void libusb_free_config_descriptor(struct libusb_config_descriptor *config) { (void)config; }

int libusb_open(libusb_device *dev, libusb_device_handle **handle)
{
    enter();
    int ok = present(dev);
    leave();
    if (!ok) return LIBUSB_ERROR_NO_DEVICE;
    *handle = calloc(1, sizeof **handle);
    (*handle)->dev = dev;
    return LIBUSB_SUCCESS;
}

libusb_device_handle *libusb_open_device_with_vid_pid(libusb_context *ctx, uint16_t vendor_id, uint16_t product_id)
{
    libusb_device_handle *handle = NULL;
    (void)ctx;
    for (int i = 0; i < DEV_COUNT; i++)
        if (devices[i].desc.idVendor == vendor_id && devices[i].desc.idProduct == product_id
            && libusb_open(&devices[i], &handle) == 0)
            return handle;
    return NULL;
}

void libusb_close(libusb_device_handle *handle) { free(handle); }

libusb_device *libusb_get_device(libusb_device_handle *handle) { return handle->dev; }

/* Returns non-zero (LIBUSB_ERROR_NO_DEVICE) once the handle's device has gone; call with the lock. */
static int gone(libusb_device_handle *handle)
{
    if (!present(handle->dev)) handle->gone = 1;
    return handle->gone ? LIBUSB_ERROR_NO_DEVICE : 0;
}

int libusb_set_auto_detach_kernel_driver(libusb_device_handle *handle, int enable)
{
    (void)handle; (void)enable;
    return LIBUSB_SUCCESS;
}

int libusb_claim_interface(libusb_device_handle *handle, int interface_number)
{
    enter();
    int rc = gone(handle);
    leave();
    return rc ? rc : interface_number == 0 ? LIBUSB_SUCCESS : LIBUSB_ERROR_NOT_FOUND;
}

int libusb_release_interface(libusb_device_handle *handle, int interface_number)
{
    return libusb_claim_interface(handle, interface_number);
}

int libusb_get_string_descriptor_ascii(libusb_device_handle *handle, uint8_t desc_index, unsigned char *data, int length)
{
    const char *s = desc_index < 5 ? handle->dev->strings[desc_index] : NULL;
    enter();
    int rc = gone(handle);
    leave();
    if (rc) return rc;
    if (desc_index == 0 || length < 0) return LIBUSB_ERROR_INVALID_PARAM;
    if (!s) return LIBUSB_ERROR_PIPE;
    if (length == 0) return 0;
    int n = (int)strlen(s);
    if (n > length - 1) n = length - 1;
    memcpy(data, s, n);
    data[n] = 0;
    return n;
}

int libusb_bulk_transfer(libusb_device_handle *handle, unsigned char endpoint, unsigned char *data, int length,
                         int *transferred, unsigned int timeout)
{
    struct libusb_device *dev = handle->dev;
    uint8_t reply[DAP_PACKET];
    int rc = 0;
    *transferred = 0;
    enter();
    if ((rc = gone(handle)) != 0) {
    } else if (endpoint == dev->ep_out && dev->ep_out) {
        if (dev == &devices[DEV_DAP2]) queue_packet(dev, reply, dap_command(data, length, reply));
        else queue_packet(dev, data, length);
        *transferred = length;
    } else if (endpoint == dev->ep_in && dev->ep_in) {
        struct packet *p = dev->head;
        if (!p) {
            rc = LIBUSB_ERROR_TIMEOUT;
        } else {
            dev->head = p->next;
            if (!dev->head) dev->tail = NULL;
            *transferred = p->len < length ? p->len : length;
            memcpy(data, p->data, *transferred);
            rc = p->len > length ? LIBUSB_ERROR_OVERFLOW : 0;
            free(p);
        }
    } else {
        rc = LIBUSB_ERROR_IO;
    }
    leave();
    if (rc == LIBUSB_ERROR_TIMEOUT) usleep(1000 * (timeout && timeout < 5 ? timeout : 5));
    return rc;
}
