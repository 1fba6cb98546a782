/* Link layout of the stand-in FLM: code at address 0, then its static data, then the descriptor. */
ENTRY(Init)
SECTIONS
{
    PrgCode 0x00000000 : { *(PrgCode) }
    PrgData : { *(PrgData) }
    DevDscr : { *(DevDscr) }
    /DISCARD/ : { *(.text) *(.data) *(.bss) }
}
