/*
 * Target setup options carry explicit uint values, so each number stays fixed if members are
 * reordered.
 */
namespace Alrero.Offline.Host.Core;

public enum TargetPowerMode : uint
{
    SelfPowered = 0,
    V1_8 = 1,
    V3_3 = 2,
    V5 = 3,
}

public enum TargetVerifyMode : uint
{
    None = 0,
    Full = 1,
    Crc = 2,
}

public enum TargetEraseMode : uint
{
    Auto = 0,
    Sector = 1,
    Chip = 2,
}

public enum TargetStartAction : uint
{
    SwdReset = 0,
    NrstReset = 1,
    None = 2,
    PowerReset = 3,
}

/// <summary>
/// Unlike TargetStartAction, zero here means None, so the two enums' numbers don't map across.
/// </summary>
public enum TargetCompletionAction : uint
{
    None = 0,
    SwdReset = 1,
    NrstReset = 2,
    PowerReset = 3,
}

public enum AlreroOtaTarget
{
    Application = 0,
    Bootloader = 1,
}
