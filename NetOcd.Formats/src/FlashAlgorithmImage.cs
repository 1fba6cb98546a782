/*
 * Result of reading an FLM: the loaded bytes, their link address, entry offsets and device
 * descriptor.
 */
namespace NetOcd.Formats;

public sealed record FlashAlgorithmImage(
    byte[] Image,
    uint LinkAddress,
    uint StaticBaseOffset,
    uint InitOffset,
    uint UnInitOffset,
    uint EraseChipOffset,
    uint EraseSectorOffset,
    uint ProgramPageOffset,
    FlashDeviceDescriptor Device);
