/* STAND-IN: not real hardware. The board behind the pretend CMSIS-DAP v2 probe: an SW-DP, one AHB
 * MEM-AP at AP 0, 64 KiB of flash at 0x08000000 (1 KiB sectors to 0x08003FFF, then 4 KiB ones),
 * 16 KiB of RAM at 0x20000000, the Cortex-M debug registers DHCSR, DCRSR, DCRDR, DFSR, DEMCR and
 * AIRCR, and a tiny CPU that knows MOVS Rd,#imm8, SVC #n (the chip's flash service), BX LR and
 * BKPT, run only from RAM. Released with PC outside RAM the core "runs the firmware": nothing
 * is emulated. Anything else locks the core up. */
#include <string.h>
#include "standin.h"

#define FLASH_BASE 0x08000000u
#define FLASH_SIZE 0x10000u
#define RAM_BASE 0x20000000u
#define RAM_SIZE 0x4000u

#define C_DEBUGEN 0x1u
#define C_HALT 0x2u
#define S_REGRDY (1u << 16)
#define S_HALT (1u << 17)
#define S_LOCKUP (1u << 19)
#define S_RETIRE_ST (1u << 24)
#define S_RESET_ST (1u << 25)
#define DFSR_HALTED 0x1u
#define DFSR_BKPT 0x2u
#define DFSR_VCATCH 0x8u
#define STICKY 0xB0u            /* CTRL/STAT WDATAERR, STICKYERR, STICKYCMP */
#define STICKYERR 0x20u

static int known;               /* a board has been made */
static struct {
    int attached;
    uint8_t flash[FLASH_SIZE], ram[RAM_SIZE];
    uint32_t ctrlstat, select, rdbuff, csw, tar;
    uint32_t r[21];             /* R0-R12, (13 is MSP), LR, PC, xPSR, MSP, PSP, -, special */
    uint32_t dhcsr, dcrdr, dfsr, demcr;   /* dhcsr holds the control bits only */
    int halted, lockup, reset_st, retired;
} t;

static uint32_t get32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

/* Flash service n with R0-R2: 1 erase sector at R0, 2 program R1 bytes from R2 to R0, 3 erase all. */
static uint32_t flash_service(unsigned n)
{
    uint32_t a = t.r[0] - FLASH_BASE, len = t.r[1], b = t.r[2] - RAM_BASE;
    if (n == 3) {
        memset(t.flash, 0xFF, FLASH_SIZE);
        return 0;
    }
    if (n == 1 && a < FLASH_SIZE) {
        uint32_t size = a < 0x4000 ? 0x400 : 0x1000;
        memset(t.flash + (a & ~(size - 1)), 0xFF, size);
        return 0;
    }
    if (n == 2 && a < FLASH_SIZE && len <= FLASH_SIZE - a && b < RAM_SIZE && len <= RAM_SIZE - b) {
        for (uint32_t i = 0; i < len; i++) t.flash[a + i] &= t.ram[b + i];   /* NOR: clears bits only */
        return 0;
    }
    return 1;
}

/* Runs from PC at once until BKPT or lockup, or until PC leaves RAM (firmware, not emulated). */
static void run(void)
{
    for (int steps = 0; steps < 1000000 && !t.halted && !t.lockup; steps++) {
        uint32_t pc = t.r[15] & ~1u;
        if (pc - RAM_BASE > RAM_SIZE - 2) return;
        uint16_t op = t.ram[pc - RAM_BASE] | t.ram[pc - RAM_BASE + 1] << 8;
        t.retired = 1;
        t.r[15] = pc + 2;
        if ((op & 0xF800) == 0x2000) {                    /* MOVS Rd,#imm8 (sets N and Z) */
            t.r[(op >> 8) & 7] = op & 0xFF;
            t.r[16] = (t.r[16] & 0x3FFFFFFFu) | ((op & 0xFF) ? 0 : 0x40000000u);
        } else if ((op & 0xFF00) == 0xDF00) {             /* SVC #n */
            t.r[0] = flash_service(op & 0xFF);
        } else if (op == 0x4770 && (t.r[14] & 1)) {       /* BX LR */
            t.r[15] = t.r[14] & ~1u;
        } else if ((op & 0xFF00) == 0xBE00) {             /* BKPT */
            t.r[15] = pc;
            t.halted = 1;
            t.dhcsr |= C_HALT;
            t.dfsr |= DFSR_BKPT;
        } else {
            t.r[15] = pc;
            t.lockup = 1;
        }
    }
}

/* Core reset: halted with VCATCH when DEMCR.VC_CORERESET is set, else running. */
static void core_reset(void)
{
    memset(t.r, 0, sizeof t.r);
    t.r[17] = get32(t.flash) & ~3u;
    t.r[15] = get32(t.flash + 4) & ~1u;
    t.r[14] = 0xFFFFFFFFu;
    t.r[16] = 0x01000000u;
    t.reset_st = 1;
    t.lockup = 0;
    if ((t.demcr & 1) && (t.dhcsr & C_DEBUGEN)) {
        t.halted = 1;
        t.dhcsr |= C_HALT;
        t.dfsr |= DFSR_VCATCH;
    } else {
        t.halted = 0;
        t.dhcsr &= ~C_HALT;
        run();
    }
}

static void new_board(void)
{
    memset(&t, 0, sizeof t);
    memset(t.flash, 0xFF, sizeof t.flash);
    t.csw = 0x23000042u;
    core_reset();
}

void target_attach(int attached)
{
    if (!known || (attached && !t.attached)) new_board();
    known = 1;
    t.attached = attached;
}

void target_reset(void)
{
    if (t.attached) core_reset();
}

static uint32_t dhcsr_read(void)
{
    uint32_t v = t.dhcsr | S_REGRDY | (t.halted ? S_HALT : 0) | (t.lockup ? S_LOCKUP : 0)
        | (t.retired || (!t.halted && !t.lockup) ? S_RETIRE_ST : 0) | (t.reset_st ? S_RESET_ST : 0);
    t.retired = t.reset_st = 0;             /* sticky until read */
    return v;
}

static void dhcsr_write(uint32_t v)
{
    if ((v >> 16) != 0xA05Fu) return;       /* writes without the debug key are ignored */
    t.dhcsr = v & 0x2F;
    int halt = (v & C_DEBUGEN) && (v & C_HALT);
    if (halt && !t.halted) {
        t.halted = 1;
        t.lockup = 0;
        t.dfsr |= DFSR_HALTED;
    } else if (!halt && t.halted) {
        t.halted = 0;
        run();
    }
}

static void dcrsr_write(uint32_t v)
{
    uint32_t sel = v & 0x7F;
    if (sel == 13) sel = 17;                /* SP is MSP */
    if (sel > 20 || sel == 19) return;
    if (v & (1u << 16)) t.r[sel] = t.dcrdr;
    else t.dcrdr = t.r[sel];
}

/* One bus access at addr; size 0/1/2 = byte/halfword/word, data on the ADIv5 byte lanes. */
static int bus(uint32_t addr, uint32_t size, int write, uint32_t *data)
{
    uint32_t w = addr & ~3u;
    uint8_t *mem = w - FLASH_BASE < FLASH_SIZE ? t.flash + (w - FLASH_BASE)
                 : w - RAM_BASE < RAM_SIZE ? t.ram + (w - RAM_BASE) : NULL;
    if (mem) {
        uint32_t n = size >= 2 ? 4 : 1u << size, off = addr & 3 & ~(n - 1);
        if (!write) *data = get32(mem);
        else if (mem >= t.ram)              /* flash ignores bus writes */
            for (uint32_t i = off; i < off + n; i++) mem[i] = (uint8_t)(*data >> (8 * i));
        return ACK_OK;
    }
    switch (w) {
    case 0xE000EDF0u: if (write) dhcsr_write(*data); else *data = dhcsr_read(); return ACK_OK;
    case 0xE000EDF4u: if (write) dcrsr_write(*data); else *data = 0; return ACK_OK;
    case 0xE000EDF8u: if (write) t.dcrdr = *data; else *data = t.dcrdr; return ACK_OK;
    case 0xE000ED30u: if (write) t.dfsr &= ~*data; else *data = t.dfsr; return ACK_OK;
    case 0xE000EDFCu: if (write) t.demcr = *data; else *data = t.demcr; return ACK_OK;
    case 0xE000ED0Cu:
        if (!write) *data = 0xFA050000u;
        else if ((*data >> 16) == 0x05FAu && (*data & 4)) core_reset();
        return ACK_OK;
    }
    return ACK_FAULT;
}

static int ap_access(uint32_t reg, int read, uint32_t *data)
{
    if ((t.ctrlstat & 0x50000000u) != 0x50000000u || (t.ctrlstat & STICKY)) {
        t.ctrlstat |= STICKYERR;            /* not powered up, or an error not yet cleared */
        return ACK_FAULT;
    }
    if ((t.select >> 24) != 0) reg = 0x100;  /* no such AP: reads as zero */
    switch (reg) {
    case 0x00: if (read) *data = t.csw; else t.csw = (*data & ~0xC0u) | 0x40u; break;
    case 0x04: if (read) *data = t.tar; else t.tar = *data; break;
    case 0x0C: {
        uint32_t size = t.csw & 7;
        if (bus(t.tar, size, !read, data) != ACK_OK) {
            t.ctrlstat |= STICKYERR;
            return ACK_FAULT;
        }
        if (t.csw & 0x30)                   /* auto-increment, within the 1 KiB TAR wrap */
            t.tar = (t.tar & ~0x3FFu) | ((t.tar + (size >= 2 ? 4 : 1u << size)) & 0x3FFu);
        break;
    }
    case 0xF8: if (read) *data = 0xE00FF003u; break;
    case 0xFC: if (read) *data = 0x04770021u; break;   /* AHB-AP, class MEM-AP */
    default: if (read) *data = 0; break;
    }
    if (read) t.rdbuff = *data;
    return ACK_OK;
}

int swd_transfer(uint8_t req, uint32_t *data)
{
    int read = (req & 2) != 0;
    uint32_t a = req & 0xC;
    if (!t.attached) return ACK_NONE;
    if (req & 1) return ap_access((t.select & 0xF0) | a, read, data);
    if ((t.ctrlstat & STICKY) && !(read && a <= 4) && !(!read && a == 0)) return ACK_FAULT;
    if (read) {
        switch (a) {
        case 0x0: *data = 0x0BB11477u; break;                     /* DPIDR */
        case 0x4: *data = t.ctrlstat | ((t.ctrlstat & 0x50000000u) << 1); break;  /* acks follow reqs */
        default: *data = t.rdbuff; break;                         /* RESEND, RDBUFF */
        }
    } else if (a == 0x0) {                                         /* ABORT */
        if (*data & 0x02) t.ctrlstat &= ~0x10u;
        if (*data & 0x04) t.ctrlstat &= ~0x20u;
        if (*data & 0x08) t.ctrlstat &= ~0x80u;
        if (*data & 0x10) t.ctrlstat &= ~0x02u;
    } else if (a == 0x4) {
        t.ctrlstat = (t.ctrlstat & 0xB2u) | (*data & 0x57FFFF0Du);
    } else if (a == 0x8) {
        t.select = *data;
    }
    return ACK_OK;
}
