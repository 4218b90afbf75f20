/* STAND-IN: not the real libusb and not real hardware. Shared declarations of the stand-in's
 * parts: usb.c (libusb entry points, devices, bench), dap.c (CMSIS-DAP commands) and
 * target.c (SW-DP, MEM-AP, memory, Cortex-M debug registers and a tiny CPU). */
#ifndef STANDIN_H
#define STANDIN_H
#include <stdint.h>

#define PROBE_VENDOR "Stand-in"
#define PROBE_PRODUCT "Stand-in CMSIS-DAP v2"
#define PROBE_SERIAL "0A1B2C3D4E5F60718293A4B5C6D7E8F90123456789ABCDEF"
#define DAP_PACKET 64

enum { ACK_OK = 1, ACK_WAIT = 2, ACK_FAULT = 4, ACK_NONE = 7 };

/* Handles one CMSIS-DAP command; writes the reply (at most DAP_PACKET bytes), returns its length. */
int dap_command(const uint8_t *req, int len, uint8_t *resp);
/* Tells the target whether the board is on the probe; attaching again presents a new board. */
void target_attach(int attached);
/* One SWD transfer: req bit 0 APnDP, bit 1 RnW, bits 3:2 A[3:2]. Returns the SWD acknowledge. */
int swd_transfer(uint8_t req, uint32_t *data);
/* The probe's nRESET pulse. */
void target_reset(void);
#endif
