using System.Text.RegularExpressions;

namespace Alrero.Offline.Core.Programming;

public static partial class ScriptPatcher
{
    // `name:` at line start
    [GeneratedRegex(@"^([A-Za-z_][A-Za-z0-9_]*):")]
    private static partial Regex LabelDefinitionRegex();

    // a bare identifier filling the whole line
    [GeneratedRegex(@"^([A-Za-z_][A-Za-z0-9_]*)$")]
    private static partial Regex IdentifierOnlyRegex();

    // `rN = read8/16/32 ( base )`
    [GeneratedRegex(@"^(r[0-7])\s*=\s*read(8|16|32)\s*\((.*)\)\s*;?$", RegexOptions.IgnoreCase)]
    private static partial Regex ReadInstructionRegex();

    // `rN = expression`
    [GeneratedRegex(@"^(r[0-7])\s*=\s*(.*?)\s*;?$", RegexOptions.IgnoreCase)]
    private static partial Regex RegisterAssignmentRegex();

    // `( rN & mask ) | bits`
    [GeneratedRegex(@"^\(?\s*(r[0-7])\s*&\s*([0-9A-Fa-f_xX]+)\s*\)?\s*\|\s*([0-9A-Fa-f_xX]+)$", RegexOptions.IgnoreCase)]
    private static partial Regex BitMaskOperandRegex();

    // `~ rN`
    [GeneratedRegex(@"^~\s*(r[0-7])$", RegexOptions.IgnoreCase)]
    private static partial Regex RegisterComplementRegex();

    // `rN op imm` (and/or/xor/shift)
    [GeneratedRegex(@"^(r[0-7])\s*(&|\||\^|<<|>>)\s*([0-9A-Fa-f_xX]+)$", RegexOptions.IgnoreCase)]
    private static partial Regex BinaryOperatorRegex();
}
