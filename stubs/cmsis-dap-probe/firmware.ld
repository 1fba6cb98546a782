/* Places the stand-in firmware in the stand-in board's flash; the settings block sits in sector 1. */
SECTIONS
{
    .vectors 0x08000000 : { *(.vectors) }
    .text : { *(.text) }
    .rodata : { *(.rodata) }
    .settings 0x08001800 : { *(.settings) }
    /DISCARD/ : { *(.data) *(.bss) *(.ARM.attributes) }
}
