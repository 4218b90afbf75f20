@ STAND-IN: the flash algorithm of a pretend chip (not real hardware). Each entry point hands its
@ work to the stand-in chip's flash service through SVC: 1 erase sector, 2 program page,
@ 3 erase chip; the status comes back in R0. Only instructions the stand-in CPU knows are used.
        .syntax unified
        .cpu    cortex-m0
        .thumb

        .section PrgCode, "ax", %progbits
        .global Init, UnInit, EraseChip, EraseSector, ProgramPage

        .type   Init, %function
        .thumb_func
Init:   @ int Init(unsigned long adr, unsigned long clk, unsigned long fnc)
        movs    r0, #0
        bx      lr
        .size   Init, . - Init

        .type   UnInit, %function
        .thumb_func
UnInit: @ int UnInit(unsigned long fnc)
        movs    r0, #0
        bx      lr
        .size   UnInit, . - UnInit

        .type   EraseChip, %function
        .thumb_func
EraseChip:
        svc     #3
        bx      lr
        .size   EraseChip, . - EraseChip

        .type   EraseSector, %function
        .thumb_func
EraseSector:    @ int EraseSector(unsigned long adr)
        svc     #1
        bx      lr
        .size   EraseSector, . - EraseSector

        .type   ProgramPage, %function
        .thumb_func
ProgramPage:    @ int ProgramPage(unsigned long adr, unsigned long sz, unsigned char *buf)
        svc     #2
        bx      lr
        .size   ProgramPage, . - ProgramPage

        .section PrgData, "aw", %progbits
        .word   0

@ struct FlashDevice (CMSIS FlashOS.h)
        .section DevDscr, "a", %progbits
        .global FlashDevice
        .type   FlashDevice, %object
FlashDevice:
        .short  0x0101                  @ Vers: driver version
1:      .asciz  "DemoMCU 64KB Flash (stand-in)"
        .space  128 - (. - 1b)          @ DevName[128]
        .short  1                       @ DevType: on-chip flash
        .word   0x08000000              @ DevAdr
        .word   0x00010000              @ szDev: 64 KiB
        .word   256                     @ szPage
        .word   0                       @ Res
        .byte   0xFF                    @ valEmpty
        .space  3
        .word   100                     @ toProg (ms)
        .word   500                     @ toErase (ms)
        .word   0x00000400, 0x00000000  @ 16 sectors of 1 KiB from 0x08000000
        .word   0x00001000, 0x00004000  @ 12 sectors of 4 KiB from 0x08004000
        .word   0xFFFFFFFF, 0xFFFFFFFF  @ end of the sector list
        .size   FlashDevice, . - FlashDevice
