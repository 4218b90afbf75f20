/* STAND-IN: not real probe firmware and not real hardware. The CMSIS-DAP commands the project
 * sends, answered as the CMSIS-DAP specification says, over the pretend SWD link of target.c.
 * AP reads return their value in the same transfer, as probe firmware presents them. Vendor
 * command 0x85 (authentication) is always refused: no key exists here. */
#include <string.h>
#include "standin.h"

static int put32(uint8_t *p, uint32_t v)
{
    p[0] = (uint8_t)v; p[1] = (uint8_t)(v >> 8); p[2] = (uint8_t)(v >> 16); p[3] = (uint8_t)(v >> 24);
    return 4;
}

static uint32_t get32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

static int info(uint8_t id, uint8_t *resp)
{
    static const char *const strings[10] = {
        [1] = PROBE_VENDOR, [2] = PROBE_PRODUCT, [3] = PROBE_SERIAL, [4] = "2.1.1", [9] = "1.0.0" };
    const char *s = id < 10 ? strings[id] : NULL;
    resp[1] = 0;
    if (s) {
        resp[1] = (uint8_t)(strlen(s) + 1);    /* the length counts the terminating NUL */
        memcpy(resp + 2, s, resp[1]);
    } else if (id == 0xF0) {
        resp[1] = 1; resp[2] = 0x01;           /* capabilities: SWD only */
    } else if (id == 0xFE) {
        resp[1] = 1; resp[2] = 1;              /* packet count */
    } else if (id == 0xFF) {
        resp[1] = 2; resp[2] = DAP_PACKET; resp[3] = 0;
    }
    return 2 + resp[1];
}

/* DAP_Transfer: [0x05, index, count, {request, data?}...] -> [0x05, done, ack, read data...]. */
static int transfer(const uint8_t *req, int len, uint8_t *resp)
{
    int count = len > 2 ? req[2] : 0, at = 3, out = 3, done = 0, ack = 0;
    for (; done < count && at < len; done++) {
        uint8_t r = req[at++];
        uint32_t value = 0;
        int read = (r & 0x02) != 0, has_data = !read || (r & 0x10);  /* write data or match value */
        if (has_data) {
            if (at + 4 > len) break;
            value = get32(req + at);
            at += 4;
        }
        read = read && !(r & 0x10);             /* a value-match read returns no data */
        if (read && out + 4 > DAP_PACKET) break;
        ack = swd_transfer(r & 0x0F, &value);
        if (ack != ACK_OK) break;
        if (read) out += put32(resp + out, value);
    }
    resp[1] = (uint8_t)done;
    resp[2] = (uint8_t)ack;
    return out;
}

/* DAP_TransferBlock: [0x06, index, count16, request, data...] -> [0x06, done16, ack, read data...]. */
static int transfer_block(const uint8_t *req, int len, uint8_t *resp)
{
    int count = len > 4 ? req[2] | req[3] << 8 : 0, at = 5, out = 4, done = 0, ack = 0;
    uint8_t r = len > 4 ? req[4] : 0;
    for (; done < count; done++) {
        uint32_t value = 0;
        if (r & 0x02) {
            if (out + 4 > DAP_PACKET) break;
        } else {
            if (at + 4 > len) break;
            value = get32(req + at);
            at += 4;
        }
        ack = swd_transfer(r & 0x0F, &value);
        if (ack != ACK_OK) break;
        if (r & 0x02) out += put32(resp + out, value);
    }
    resp[1] = (uint8_t)done;
    resp[2] = (uint8_t)(done >> 8);
    resp[3] = (uint8_t)ack;
    return out;
}

int dap_command(const uint8_t *req, int len, uint8_t *resp)
{
    uint32_t value;
    memset(resp, 0, DAP_PACKET);
    if (len < 1) return 0;
    resp[0] = req[0];
    switch (req[0]) {
    case 0x00: return info(len > 1 ? req[1] : 0, resp);
    case 0x02:                                  /* Connect: 0 default (SWD), 1 SWD; JTAG fails */
        resp[1] = len > 1 && req[1] <= 1 ? 1 : 0;
        return 2;
    case 0x05: return transfer(req, len, resp);
    case 0x06: return transfer_block(req, len, resp);
    case 0x08:                                  /* WriteAbort: DP ABORT write, status only */
        value = len >= 6 ? get32(req + 2) : 0;
        swd_transfer(0x00, &value);
        return 2;
    case 0x0A:                                  /* ResetTarget: the probe pulses nRESET */
        target_reset();
        resp[2] = 1;
        return 3;
    case 0x11:                                  /* SWJ_Clock: 0 Hz is refused */
        resp[1] = len >= 5 && get32(req + 1) ? 0x00 : 0xFF;
        return 2;
    case 0x03: case 0x04: case 0x12: case 0x13: /* Disconnect, TransferConfigure, SWJ_Sequence, SWD_Configure */
        return 2;
    case 0x85:                                  /* vendor authentication: always refused */
        resp[1] = 0xFF;
        resp[2] = 1;
        return 35;
    default:
        resp[0] = 0xFF;                         /* DAP_Invalid */
        return 1;
    }
}
