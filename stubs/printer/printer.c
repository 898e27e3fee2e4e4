/*
 * Stand-in for Vellevia label printers and their USB stack, built as
 * libusb-1.0.so. It exports the libusb-1.0 functions that the SDK's
 * UsbCtrlFunc/HidUsbCtrlFunc call and answers as plain, ready printers:
 * no faults, and no timing but TP76's buffer 1 (below). It is not a USB
 * stack and not a printer.
 *
 * VELLEVIA_PRINTERS  the printers, separated by ',': PID:KIND:SERIAL
 *                    (PID hex product id, KIND "usb" = vendor interface, "hid")
 * VELLEVIA_CAPTURE   file the printers append what they receive to, a line each:
 *                      open SERIAL                    (the interface claimed to print)
 *                      close SERIAL                   (that handle closed)
 *                      req SERIAL REQUEST VALUE       (hex)
 *                      packed SERIAL HEX              an LZMA-packed transfer as received
 *                      block SERIAL HEX               a print block: USB packets joined,
 *                                                     a raw HID transfer or unpacked
 *
 * Status answer (8 bytes): for the TP76 USB family FSTA(b0-1: Ok, Prting) and
 * MSTA(b2-3: Ok, and B1Full from a buffer-full command up to the next status
 * query, as while the printer prints that buffer); for the others MSTA b0
 * (ChkMatOk), b1 (command done), FSTA b2 (printing bit 0x40), b4-5 pages
 * finished. The printing bit is set by the start command and cleared by the
 * stop/finish command or the block flagged print-end (0x08); a block flagged
 * page-end (0x04) finishes a page. Counts start at open.
 */
#include <lzma.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/types.h>

#define VENDOR_ID 0x3E75
#define BLOCK_MAX 65536

struct libusb_device_descriptor {
    uint8_t bLength, bDescriptorType;
    uint16_t bcdUSB;
    uint8_t bDeviceClass, bDeviceSubClass, bDeviceProtocol, bMaxPacketSize0;
    uint16_t idVendor, idProduct, bcdDevice;
    uint8_t iManufacturer, iProduct, iSerialNumber, bNumConfigurations;
};
struct libusb_interface_descriptor {
    uint8_t bLength, bDescriptorType, bInterfaceNumber, bAlternateSetting, bNumEndpoints,
        bInterfaceClass, bInterfaceSubClass, bInterfaceProtocol, iInterface;
    const void *endpoint;
    const unsigned char *extra;
    int extra_length;
};
struct libusb_interface {
    const struct libusb_interface_descriptor *altsetting;
    int num_altsetting;
};
struct libusb_config_descriptor {
    uint8_t bLength, bDescriptorType;
    uint16_t wTotalLength;
    uint8_t bNumInterfaces, bConfigurationValue, iConfiguration, bmAttributes, MaxPower;
    const struct libusb_interface *interface;
    const unsigned char *extra;
    int extra_length;
};
struct config {
    struct libusb_config_descriptor cfg;
    struct libusb_interface itf;
    struct libusb_interface_descriptor alt;
};

typedef struct device {
    unsigned pid;
    int hid;
    char serial[64];
} libusb_device;

typedef struct handle {
    libusb_device dev;
    int claimed, printing, pages, packed, b1full;
    size_t len;
    unsigned char block[BLOCK_MAX];
} libusb_device_handle;

static int in_list(unsigned pid, const unsigned *pids, size_t n)
{
    for (size_t i = 0; i < n; i++)
        if (pids[i] == pid) return 1;
    return 0;
}

static int is_sp(unsigned pid)
{
    static const unsigned pids[] = {0x2024, 0x2025, 0x2026, 0x2032, 0x2033, 0x2034, 0x2035, 0x2037};
    return in_list(pid, pids, sizeof pids / sizeof *pids);
}

/* TP76 USB family: a TP product id on the vendor interface */
static int is_tp76(const libusb_device *d)
{
    static const unsigned pids[] = {0x0666, 0x2029, 0x202B, 0x202C, 0x2038, 0x2060,
                                    0x3104, 0x202E, 0x202F, 0x2080, 0x2081};
    return !d->hid && in_list(d->pid, pids, sizeof pids / sizeof *pids);
}

static void capture(const char *what, const char *serial, const unsigned char *data, size_t n, int req, int value)
{
    const char *path = getenv("VELLEVIA_CAPTURE");
    FILE *f = path ? fopen(path, "a") : NULL;
    if (!f) return;
    fprintf(f, "%s %s", what, serial);
    if (data) {
        fputc(' ', f);
        for (size_t i = 0; i < n; i++) fprintf(f, "%02x", data[i]);
    } else if (req >= 0) {
        fprintf(f, " %02x %04x", req, value);
    }
    fputc('\n', f);
    fclose(f);
}

int libusb_init(void **ctx)
{
    static int context;
    if (ctx) *ctx = &context;
    return 0;
}

ssize_t libusb_get_device_list(void *ctx, libusb_device ***list)
{
    (void)ctx;
    const char *env = getenv("VELLEVIA_PRINTERS");
    char *spec = strdup(env ? env : ""), *save = NULL;
    ssize_t n = 0;
    *list = calloc(64, sizeof **list);
    for (char *tok = strtok_r(spec, ",", &save); tok && n < 63; tok = strtok_r(NULL, ",", &save)) {
        libusb_device *d = calloc(1, sizeof *d);
        char kind[8] = "";
        if (sscanf(tok, "%x:%7[^:]:%63s", &d->pid, kind, d->serial) != 3) {
            free(d);
            continue;
        }
        d->hid = strcmp(kind, "hid") == 0;
        (*list)[n++] = d;
    }
    free(spec);
    return n;
}

void libusb_free_device_list(libusb_device **list, int unref)
{
    for (int i = 0; unref && list && list[i]; i++) free(list[i]);
    free(list);
}

int libusb_get_device_descriptor(libusb_device *dev, struct libusb_device_descriptor *desc)
{
    memset(desc, 0, sizeof *desc);
    desc->bLength = sizeof *desc;
    desc->bDescriptorType = 1;
    desc->idVendor = VENDOR_ID;
    desc->idProduct = (uint16_t)dev->pid;
    desc->iSerialNumber = 3;
    desc->bNumConfigurations = 1;
    return 0;
}

int libusb_get_config_descriptor(libusb_device *dev, uint8_t index, struct libusb_config_descriptor **config)
{
    (void)index;
    struct config *c = calloc(1, sizeof *c);
    c->alt.bLength = 9;
    c->alt.bDescriptorType = 4;
    c->alt.bInterfaceClass = dev->hid ? 3 : 0xFF;
    c->itf.altsetting = &c->alt;
    c->itf.num_altsetting = 1;
    c->cfg.bLength = 9;
    c->cfg.bDescriptorType = 2;
    c->cfg.bNumInterfaces = 1;
    c->cfg.interface = &c->itf;
    *config = &c->cfg;
    return 0;
}

void libusb_free_config_descriptor(struct libusb_config_descriptor *config)
{
    free(config);
}

int libusb_open(libusb_device *dev, libusb_device_handle **handle)
{
    *handle = calloc(1, sizeof **handle);
    (*handle)->dev = *dev;
    return 0;
}

void libusb_close(libusb_device_handle *handle)
{
    if (handle->claimed) capture("close", handle->dev.serial, NULL, 0, -1, 0);
    free(handle);
}

int libusb_get_string_descriptor_ascii(libusb_device_handle *h, uint8_t index, unsigned char *data, int length)
{
    (void)index;
    int n = (int)strlen(h->dev.serial);
    if (n > length) n = length;
    memcpy(data, h->dev.serial, n);
    return n;
}

int libusb_set_auto_detach_kernel_driver(libusb_device_handle *h, int enable)
{
    (void)h; (void)enable;
    return 0;
}

int libusb_claim_interface(libusb_device_handle *h, int number)
{
    (void)number;
    h->claimed = 1;
    capture("open", h->dev.serial, NULL, 0, -1, 0);
    return 0;
}

/* one print block: page-end and print-end flags in its byte 2 */
static void take_block(libusb_device_handle *h, const unsigned char *blk, size_t n)
{
    capture("block", h->dev.serial, blk, n, -1, 0);
    if (is_tp76(&h->dev) || n < 3) return;
    if (blk[2] & 0x04) h->pages++;
    if (blk[2] & 0x08) h->printing = 0;
}

/* the blocks gathered since the last buffer-full command */
static void take_blocks(libusb_device_handle *h)
{
    if (!h->packed) {
        take_block(h, h->block, h->len);
    } else {
        static unsigned char out[BLOCK_MAX];
        lzma_stream s = LZMA_STREAM_INIT;
        size_t n = 0;
        capture("packed", h->dev.serial, h->block, h->len, -1, 0);
        if (lzma_alone_decoder(&s, UINT64_MAX) == LZMA_OK) {
            s.next_in = h->block;
            s.avail_in = h->len;
            s.next_out = out;
            s.avail_out = sizeof out;
            if (lzma_code(&s, LZMA_FINISH) == LZMA_STREAM_END) n = sizeof out - s.avail_out;
            lzma_end(&s);
        }
        /* SP packs one 16 KiB block, TP8.6 several 4 KiB blocks */
        size_t size = is_sp(h->dev.pid) ? n : 4096;
        for (size_t at = 0; size && at < n; at += size)
            take_block(h, out + at, n - at < size ? n - at : size);
    }
    h->len = 0;
    h->packed = 0;
}

int libusb_control_transfer(libusb_device_handle *h, uint8_t type, uint8_t req, uint16_t value, uint16_t index,
                            unsigned char *data, uint16_t length, unsigned int timeout)
{
    (void)type; (void)index; (void)timeout;
    int tp76 = is_tp76(&h->dev);
    capture("req", h->dev.serial, NULL, 0, req, value);
    if (tp76) {
        if (req == 0x10) h->printing = 1;                   /* start */
        if (req == 0x11 || req == 0x12) h->printing = 0;    /* finish, stop */
        if (req == 0x16) {                                  /* buffer full */
            take_blocks(h);
            h->b1full = 1;
        }
    } else {
        if (req == 0x13) h->printing = 1;                   /* start */
        if (req == 0x14) h->printing = 0;                   /* stop */
        if (req == 0x10) take_blocks(h);                    /* buffer full */
        if (req == 0x5C) h->packed = 1;                     /* LZMA-packed data follows */
    }
    unsigned char sta[8] = {0};
    if (tp76) {
        sta[1] = 0x08 | (h->printing ? 0x04 : 0);
        sta[2] = 0x40 | h->b1full;
        if (req == 0x13) h->b1full = 0;                     /* status query */
    } else {
        sta[0] = 0x80;
        sta[2] = h->printing ? 0x40 : 0;
        sta[4] = (unsigned char)h->pages;
        sta[5] = (unsigned char)(h->pages >> 8);
    }
    int n = length < 8 ? length : 8;
    memcpy(data, sta, n);
    return n;
}

int libusb_bulk_transfer(libusb_device_handle *h, unsigned char endpoint, unsigned char *data, int length,
                         int *transferred, unsigned int timeout)
{
    (void)timeout;
    if (endpoint & 0x80) {
        memset(data, 0, length);
    } else if (h->dev.hid) {
        /* HID: a whole block (or packed blocks) in one transfer */
        if (length > BLOCK_MAX) return -1;
        memcpy(h->block, data, length);
        h->len = length;
    } else if (length >= 4) {
        /* USB packets: [0]=1, [1]=sequence, [2-3]=offset, then data */
        size_t at = data[2] | (data[3] << 8);
        if (at + length - 4 > BLOCK_MAX) return -1;
        memcpy(h->block + at, data + 4, length - 4);
        if (at + length - 4 > h->len) h->len = at + length - 4;
    }
    *transferred = length;
    return 0;
}
