/* STAND-IN: links the pretend chip's flash algorithm as a CMSIS FLM: position-independent code
   in PrgCode from 0, its data in PrgData right after, and the FlashDevice struct in DevDscr. */
ENTRY(Init)
SECTIONS
{
    PrgCode 0 : { *(PrgCode) }
    PrgData : ALIGN(4) { *(PrgData) }
    DevDscr : ALIGN(4) { *(DevDscr) }
    /DISCARD/ : { *(.text) *(.data) *(.bss) }
}
