@ STAND-IN flash algorithm (FLM) for the stand-in target board of probe.c. Its flash is plain
@ memory to the emulated core, so each routine is a few Thumb instructions; every routine returns
@ 0 for success, as the CMSIS-Pack flash algorithm interface asks.
    .syntax unified
    .cpu cortex-m4
    .thumb

    .section PrgCode, "ax"
    .global Init, UnInit, EraseChip, EraseSector, ProgramPage

@ int Init(unsigned long address, unsigned long clock, unsigned long function)
Init:
    ldr r3, =calls
    add r3, r3, r9
    ldr r0, [r3]
    adds r0, r0, #1
    str r0, [r3]
    movs r0, #0
    bx lr

@ int UnInit(unsigned long function)
UnInit:
    movs r0, #0
    bx lr

@ int EraseChip(void)
EraseChip:
    ldr r0, =0x08000000
    ldr r2, =0x08010000
    b fill

@ int EraseSector(unsigned long address): sectors are 4 KiB.
EraseSector:
    add r2, r0, #0x1000
fill:
    movs r3, #0
    mvns r3, r3
1:  str r3, [r0], #4
    cmp r0, r2
    bne 1b
    movs r0, #0
    bx lr

@ int ProgramPage(unsigned long address, unsigned long size, unsigned char *buffer)
ProgramPage:
    cbz r1, 2f
    ldrb r3, [r2], #1
    strb r3, [r0], #1
    subs r1, r1, #1
    b ProgramPage
2:  movs r0, #0
    bx lr
    .ltorg

@ Static data, addressed through the static base in R9: Init counts its calls.
    .section PrgData, "aw"
    .set calls, 0
    .word 0

@ struct FlashDevice
    .section DevDscr, "a"
    .global FlashDevice
FlashDevice:
    .short 0x0101                       @ driver version
    .ascii "Stand-in 64 KiB Flash"
    .space 128 - 21, 0                  @ device name, 128 bytes
    .short 1                            @ on-chip flash
    .word 0x08000000                    @ device start address
    .word 0x00010000                    @ device size
    .word 0x400                         @ programming page size
    .word 0                             @ reserved
    .byte 0xFF, 0, 0, 0                 @ erased value
    .word 100                           @ program page timeout, ms
    .word 3000                          @ erase sector timeout, ms
    .word 0x1000, 0x00000000            @ 4 KiB sectors from offset 0
    .word 0xFFFFFFFF, 0xFFFFFFFF        @ end of the sector table
