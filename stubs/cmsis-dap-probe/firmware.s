@ STAND-IN firmware for the stand-in target board: a vector table, a reset handler that counts in a
@ loop, and a constant table, spread over several flash pages and two sectors.
    .syntax unified
    .cpu cortex-m4
    .thumb

    .section .vectors, "a"
    .word 0x20005000                    @ initial stack pointer, the top of RAM
    .word Reset + 1                     @ reset handler, Thumb

    .section .text, "ax"
Reset:
    movs r0, #0
1:  adds r0, r0, #1
    b 1b

    .section .rodata, "a"
    .balign 4
table:
    .set value, 0x12345678
    .rept 640                           @ 2560 bytes: the table crosses into the third page
    .word value
    .set value, (value + 0x01010101) & 0xFFFFFFFF
    .endr

    .section .settings, "a"
settings:
    .ascii "stand-in settings block"
    .balign 16, 0xA5
