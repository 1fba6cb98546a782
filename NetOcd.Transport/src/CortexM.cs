using System.Numerics;

namespace NetOcd.Abstractions;

/// <summary>Cortex-M debug registers and bits, and the access-port choice, shared by the probe clients.</summary>
public static class CortexM
{
    /// <summary>One bit per access port that may be used; bit 0 alone selects AP 0.</summary>
    public const uint ApAccessMask = 1u << 0;

    public const uint Cpuid = 0xE000ED00;
    public const uint Aircr = 0xE000ED0C;
    public const uint Dhcsr = 0xE000EDF0;
    public const uint Dcrsr = 0xE000EDF4;
    public const uint Dcrdr = 0xE000EDF8;
    public const uint Demcr = 0xE000EDFC;

    /// <summary>DBGKEY in the upper half-word makes a DHCSR write take effect.</summary>
    public const uint DhcsrDebugKey = 0xA05F_0000;
    public const uint DhcsrDebugEnable = 1u << 0;
    public const uint DhcsrHalt = 1u << 1;
    public const uint DhcsrRegisterReady = 1u << 16;
    public const uint DhcsrHalted = 1u << 17;
    public const uint DhcsrSleeping = 1u << 18;
    public const uint DhcsrLockedUp = 1u << 19;
    public const uint DhcsrResetSeen = 1u << 25;

    public const uint DcrsrWrite = 1u << 16;
    public const uint DemcrVectorCatchCoreReset = 1u << 0;
    /// <summary>VECTKEY plus SYSRESETREQ.</summary>
    public const uint AircrSystemReset = 0x05FA_0004;

    public const byte RegisterSp = 13;
    public const byte RegisterLr = 14;
    public const byte RegisterPc = 15;
    public const byte RegisterXpsr = 16;
    public const uint XpsrThumb = 1u << 24;

    /// <summary>The lowest access port the mask allows: 0b0100 gives AP 2.</summary>
    public static byte AccessPortNumberFromApAccessMask(uint mask)
    {
        if (mask == 0) throw new ArgumentOutOfRangeException(nameof(mask), "The access-port mask allows no access port.");
        return (byte)BitOperations.TrailingZeroCount(mask);
    }

    /// <summary>Names the core from the CPUID part number; 0x410FC241 gives "Cortex-M4".</summary>
    public static string CoreName(uint cpuid) => ((cpuid >> 4) & 0xFFF) switch
    {
        0xC20 => "Cortex-M0",
        0xC60 => "Cortex-M0+",
        0xC21 => "Cortex-M1",
        0xC23 => "Cortex-M3",
        0xC24 => "Cortex-M4",
        0xC27 => "Cortex-M7",
        0xD20 => "Cortex-M23",
        0xD21 => "Cortex-M33",
        _ => $"Cortex-M (CPUID 0x{cpuid:X8})",
    };
}
