/*
 * Lays out a packed flash algorithm in one RAM region and records the absolute addresses used to
 * download and call it. Create puts the image at the region start, then the stack, one or two page
 * buffers and a breakpoint word, and relocates each entry-point offset against the load address.
 */
namespace NetOcd.Formats;

/// <summary>Durable layout for downloading and executing a packed FLM program.</summary>
public sealed record FlashAlgorithmLoadPlan(
    uint LoadAddress,
    uint StaticBase,
    uint StackPointer,
    uint PageBufferAddress,
    uint BreakpointAddress,
    uint InitAddress,
    uint UnInitAddress,
    uint EraseChipAddress,
    uint EraseSectorAddress,
    uint ProgramPageAddress,
    FlashAlgorithmImage Algorithm)
{
    public uint SecondPageBufferAddress { get; init; }

    public static FlashAlgorithmLoadPlan Create(FlashAlgorithmImage algorithm, PackMemory ram, uint stackSize = 1024)
    {
        ArgumentNullException.ThrowIfNull(algorithm);
        ArgumentNullException.ThrowIfNull(ram);
        if (!ram.IsRam) throw new ArgumentException("The algorithm must be placed in an IRAM memory region.", nameof(ram));

        ulong load = ram.Start;
        // Throws OverflowException when a relocated entry point would exceed the 32-bit address
        // space.
        uint Relocate(uint offset) => checked((uint)(load + offset));
        // Example: load 0x20000000, a 0x123-byte image and a 1024-byte stack give 0x20000128 after
        // the image, then 0x20000528 as stack top and first page buffer.
        ulong staticBase = Align(Align(load + (uint)algorithm.Image.Length, 8) + stackSize, 8);
        ulong pageBuffer = Align(staticBase, 4);
        ulong secondPageBuffer = Align(pageBuffer + algorithm.Device.PageSize, 4);
        ulong breakpoint = Align(secondPageBuffer + algorithm.Device.PageSize, 4);
        ulong ramEnd = (ulong)ram.Start + ram.Size;
        // A second page buffer is used only when it fits together with the breakpoint word;
        // otherwise the single page buffer is shared and the breakpoint follows it.
        ulong secondPageBase = breakpoint + sizeof(uint) <= ramEnd ? secondPageBuffer : pageBuffer;
        ulong breakpointBase = secondPageBase == pageBuffer ? secondPageBuffer : breakpoint;
        // Even the single-buffer layout must fit; otherwise creation fails.
        ulong required = breakpointBase + sizeof(uint);
        if (required > ramEnd)
        {
            throw new InvalidOperationException($"FLM image, stack, and page buffer require {required - load} bytes, but {ram.Id} contains {ram.Size} bytes.");
        }
        // SecondPageBufferAddress equals PageBufferAddress when only one buffer fits.
        return new FlashAlgorithmLoadPlan((uint)load, Relocate(algorithm.StaticBaseOffset), (uint)staticBase, (uint)pageBuffer, (uint)breakpointBase, Relocate(algorithm.InitOffset), Relocate(algorithm.UnInitOffset), Relocate(algorithm.EraseChipOffset), Relocate(algorithm.EraseSectorOffset), Relocate(algorithm.ProgramPageOffset), algorithm)
        {
            SecondPageBufferAddress = (uint)secondPageBase,
        };
    }

    /// <summary>
    /// Rounds up to a multiple of a power-of-two alignment, e.g. Align(0x123, 8) = 0x128.
    /// </summary>
    private static ulong Align(ulong value, uint alignment) => (value + alignment - 1) & ~(ulong)(alignment - 1);
}
