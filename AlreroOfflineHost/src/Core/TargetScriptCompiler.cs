/*
 * Compiles a line-oriented target script into a binary image of fixed 20-byte instructions behind
 * a 24-byte header. Compile strips comments, parses each line into an Instruction record
 * (recording labels as it goes), appends a trailing end() when it is missing, resolves forward
 * conditional jumps to relative skip counts, and then encodes the image with a CRC over the
 * instruction bytes. FindFlmAccesses and UsesPowerReset are lighter helpers: the first rescans the
 * source for flash-algorithm calls, and the second scans an already built image. Every source
 * error throws InvalidDataException with a message prefixed by the 1-based source line.
 */
namespace Alrero.Offline.Host.Core;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

public static partial class TargetScriptCompiler
{
    /// <summary>
    /// Written little-endian at image offset 0, ahead of the version byte.
    /// </summary>
    public const uint Magic = 0x31535054; // "TPS1"
    public const byte Version = 1;
    public const int HeaderSize = 24;
    public const int InstructionSize = 20;
    /// <summary>
    /// Counts the instruction that Compile appends, so a script can hold at most 48 statements plus
    /// an implicit end(), or 49 statements when the last one is an explicit end().
    /// </summary>
    public const int MaxInstructions = 49;
    /// <summary>
    /// 24 + 49 * 20 = 1004 bytes, the largest image Compile can produce.
    /// </summary>
    public const int MaxImageSize = HeaderSize + MaxInstructions * InstructionSize;
    public const int MaxSourceLength = 64 * 1024;
    public const uint DefaultInstructionDelayMs = 5;
    /// <summary>
    /// Upper bound for the per-instruction delay stored in header bytes 20..23; Compile throws
    /// before parsing when it is exceeded.
    /// </summary>
    public const uint MaxInstructionDelayMs = 1_000;
    /// <summary>
    /// Upper bound for delay(ms) and for the hold time of nreset/preset.
    /// </summary>
    private const uint MaxDelayMs = 30_000;
    private const uint MaxPollMs = 120_000;
    private const uint MaxReconnectMs = 30_000;

    /// <summary>
    /// Opcode values are stored as byte 0 of each encoded instruction, so changing a number changes
    /// the image format.
    /// </summary>
    private enum InstructionOpcode : byte
    {
        End = 0,
        Move = 1,
        Read = 2,
        Write = 3,
        WriteRegister = 4,
        Rmw = 5,
        Expect = 6,
        Poll = 7,
        Delay = 8,
        ResetPin = 9,
        Reconnect = 10,
        JumpIf = 11,
        Fail = 12,
        FlmWrite = 13,
        RegisterModify = 14,
        RegisterXor = 15,
        RegisterNot = 16,
        RegisterShiftLeft = 17,
        RegisterShiftRight = 18,
        Reset = 19,
        FlmErase = 20,
        FlmWriteRegister = 21,
    }

    /// <summary>
    /// Width is an access size in bytes (1, 2 or 4). BranchLabel is set only on if_eq/if_ne until
    /// Compile converts it into a relative offset in Arg2. Line is used only for error messages.
    /// </summary>
    private sealed record Instruction(
        byte Opcode, byte Width = 0, byte Register = 0, byte Aux = 0,
        uint Arg0 = 0, uint Arg1 = 0, uint Arg2 = 0, uint Arg3 = 0,
        string? BranchLabel = null, int Line = 0);

    /// <summary>
    /// Returns null when the source is blank or contains only comments and labels. Any syntax,
    /// range or label problem throws InvalidDataException naming the offending line.
    /// </summary>
    public static TargetScriptBuildResult? Compile(
        string? source,
        IReadOnlyList<CmsisAuxiliaryAlgorithmBuildResult>? flashAlgorithms = null,
        uint instructionDelayMs = DefaultInstructionDelayMs)
    {
        if (instructionDelayMs > MaxInstructionDelayMs)
        {
            throw new InvalidDataException(
                $"指令间延迟必须在 0..{MaxInstructionDelayMs} ms。");
        }
        if (string.IsNullOrWhiteSpace(source))
        {
            return null;
        }
        if (source.Length > MaxSourceLength)
        {
            throw new InvalidDataException(
                $"烧录脚本文本不能超过 {MaxSourceLength} 个字符。");
        }

        // Comments are replaced with spaces rather than removed, so newline positions are
        // unchanged and later line numbers match the user's text.
        string normalized = StripComments(source);
        var instructions = new List<Instruction>();
        var labels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Carriage returns are dropped so CRLF and LF sources split into the same lines.
        string[] lines = normalized.Replace("\r", string.Empty, StringComparison.Ordinal).Split('\n');
        for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            int lineNumber = lineIndex + 1;
            string text = lines[lineIndex].Trim();
            if (text.Length == 0)
            {
                continue;
            }
            Match label = LabelRegex().Match(text);
            if (label.Success)
            {
                string name = label.Groups[1].Value;
                // A label maps to the index that the next instruction will take. For example,
                // "skip:" written after three instructions maps to 3. Names compare
                // case-insensitively, so "Skip" and "skip" count as duplicates.
                if (!labels.TryAdd(name, instructions.Count))
                {
                    Error(lineNumber, $"标签 '{name}' 重复。");
                }
                // A label may share its line with a statement, as in "done: end()". A label on its
                // own line moves on to the next line.
                text = text[label.Length..].Trim();
                if (text.Length == 0)
                {
                    continue;
                }
            }

            instructions.Add(ParseInstruction(text, lineNumber, flashAlgorithms));
            // Checked after every add, so an oversized script fails at the first line that goes
            // past the limit.
            if (instructions.Count > MaxInstructions)
            {
                Error(lineNumber, $"指令数量超过 {MaxInstructions} 条。");
            }
        }

        if (instructions.Count == 0)
        {
            return null;
        }
        // An explicit end() must be the final instruction. When it is absent, one is appended and
        // tagged with the last line number for error reporting.
        int endIndex = instructions.FindIndex(x => x.Opcode == (byte)InstructionOpcode.End);
        if (endIndex >= 0 && endIndex != instructions.Count - 1)
        {
            Error(instructions[endIndex].Line, "end() 必须是最后一条指令。");
        }
        if (endIndex < 0)
        {
            instructions.Add(new(
                (byte)InstructionOpcode.End, Line: lines.Length));
        }
        // For example, 49 statements without end() become 50 once end() is appended, and the
        // script is rejected here.
        if (instructions.Count > MaxInstructions)
        {
            Error(lines.Length, $"包含自动添加的 end() 后超过 {MaxInstructions} 条指令。");
        }

        // Jump resolution runs after every label is known, so it can point forward to labels
        // defined later in the source.
        for (int index = 0; index < instructions.Count; index++)
        {
            Instruction item = instructions[index];
            if (item.BranchLabel is null)
            {
                continue;
            }
            if (!labels.TryGetValue(item.BranchLabel, out int target))
            {
                Error(item.Line, $"找不到标签 '{item.BranchLabel}'。");
            }
            // A label defined before the jump, or at the jump itself, is rejected.
            if (target <= index)
            {
                Error(item.Line, "条件跳转只允许跳到后面的标签。");
            }
            // A label that falls after the last statement maps to the index of the appended end(),
            // so this check also catches a trailing label that has nothing after it.
            if (target >= instructions.Count - 1)
            {
                Error(item.Line, "条件跳转不能直接跳到 end() 或脚本末尾。");
            }
            // Arg2 holds the number of instructions skipped. For example, a jump at index 2 to a
            // label at index 5 stores 5 - 2 - 1 = 2.
            instructions[index] = item with
            {
                Arg2 = checked((uint)(target - index - 1)),
                BranchLabel = null,
            };
        }

        // Each instruction is encoded into its own 20-byte slice, in source order.
        byte[] instructionBytes = new byte[instructions.Count * InstructionSize];
        for (int index = 0; index < instructions.Count; index++)
        {
            WriteInstruction(instructionBytes.AsSpan(index * InstructionSize), instructions[index]);
        }
        // The CRC is computed over the instruction bytes only, so the header fields are not
        // covered by it.
        uint crc = Crc.Ieee32(instructionBytes);
        byte[] image = new byte[HeaderSize + instructionBytes.Length];
        // Header layout, all little-endian: magic at 0, version at 4, instruction size at 5,
        // instruction count as u16 at 6, instruction byte length at 8, CRC at 12, and delay at 20.
        // Bytes 16..19 are never written and stay zero.
        BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(0), Magic);
        image[4] = Version;
        image[5] = InstructionSize;
        BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(6), checked((ushort)instructions.Count));
        BinaryPrimitives.WriteUInt32LittleEndian(
            image.AsSpan(8), checked((uint)instructionBytes.Length));
        BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(12), crc);
        // The inter-instruction delay goes at byte 20, the last four bytes of the 24-byte header.
        BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(20), instructionDelayMs);
        instructionBytes.CopyTo(image, HeaderSize);
        return new TargetScriptBuildResult(image, instructions.Count, crc, instructionDelayMs);
    }

    /// <summary>
    /// Lists the address and access width of each flm_erase and flm_write8/16/32 call without
    /// compiling, so callers can inspect flash targets before algorithms are chosen. Erase entries
    /// report width 1. Argument counts are checked here, but alignment and algorithm matching are
    /// not.
    /// </summary>
    public static IReadOnlyList<TargetScriptMemoryWrite> FindFlmAccesses(string? source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return Array.Empty<TargetScriptMemoryWrite>();
        }

        var accesses = new List<TargetScriptMemoryWrite>();
        string[] lines = StripComments(source)
            .Replace("\r", string.Empty, StringComparison.Ordinal)
            .Split('\n');
        for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            string text = lines[lineIndex].Trim();
            // Labels are stripped the same way Compile strips them, so "lbl: flm_erase(0x0)" is
            // still found.
            Match label = LabelRegex().Match(text);
            if (label.Success)
            {
                text = text[label.Length..].Trim();
            }
            Match call = CallRegex().Match(text);
            if (!call.Success)
            {
                continue;
            }
            string name = call.Groups[1].Value.ToLowerInvariant();
            if (name is not ("flm_erase" or "flm_write8" or "flm_write16" or "flm_write32"))
            {
                continue;
            }
            string[] args = SplitArguments(call.Groups[2].Value, lineIndex + 1);
            // flm_erase takes exactly one argument (the address), and the write forms take exactly
            // two (address and value).
            RequireCount(args, name == "flm_erase" ? 1 : 2, name == "flm_erase" ? 1 : 2, lineIndex + 1);
            // name[9..] drops the "flm_write" prefix, so "flm_write16" yields "16" and a width of
            // 2.
            accesses.Add(new(
                ParseNumber(args[0], lineIndex + 1),
                name == "flm_erase" ? (byte)1 : ParseWidth(name[9..], lineIndex + 1)));
        }
        return accesses;
    }

    /// <summary>
    /// Walks the encoded instructions after the header and reports whether any of them is a
    /// preset(ms). That is the Reset opcode with byte 3 (Aux) equal to 2.
    /// </summary>
    public static bool UsesPowerReset(TargetScriptBuildResult script)
    {
        for (int offset = HeaderSize;
             offset + InstructionSize <= script.Image.Length;
             offset += InstructionSize)
        {
            // Byte 3 is the Aux field, where ParseInstruction stores 0 for nreset, 1 for sreset
            // and 2 for preset.
            if (script.Image[offset] == (byte)InstructionOpcode.Reset &&
                script.Image[offset + 3] == 2)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Tries the statement shapes in order: register read, register assignment, then name(args)
    /// calls. Flash-algorithm calls need the algorithm list to pick an index. Every failure throws.
    /// </summary>
    private static Instruction ParseInstruction(
        string line, int lineNumber,
        IReadOnlyList<CmsisAuxiliaryAlgorithmBuildResult>? flashAlgorithms)
    {
        // Must be tried before the generic register assignment, which would also match "r0 =
        // read32(...)" and then reject it as an unknown expression.
        Match read = ReadAssignmentRegex().Match(line);
        if (read.Success)
        {
            byte register = ParseRegister(read.Groups[1].Value, lineNumber);
            byte width = ParseWidth(read.Groups[2].Value, lineNumber);
            string[] readArgs = SplitArguments(read.Groups[3].Value, lineNumber);
            // Arguments are the address and an optional APSEL. The APSEL defaults to 0 when
            // omitted.
            RequireCount(readArgs, 1, 2, lineNumber);
            uint address = ParseNumber(readArgs[0], lineNumber);
            RequireAligned(address, width, lineNumber);
            return new(
                (byte)InstructionOpcode.Read, width, register,
                ParseApsel(readArgs, 1, lineNumber), address, Line: lineNumber);
        }

        Match registerAssignment = RegisterAssignmentRegex().Match(line);
        if (registerAssignment.Success)
        {
            return ParseRegisterExpression(
                ParseRegister(registerAssignment.Groups[1].Value, lineNumber),
                registerAssignment.Groups[2].Value.Trim(),
                lineNumber);
        }

        Match call = CallRegex().Match(line);
        if (!call.Success)
        {
            Error(lineNumber, "无法识别该语句。");
        }
        // Call names are matched case-insensitively by lowering them once here.
        string name = call.Groups[1].Value.ToLowerInvariant();
        string[] args = SplitArguments(call.Groups[2].Value, lineNumber);
        if (name == "end")
        {
            RequireCount(args, 0, 0, lineNumber);
            return new((byte)InstructionOpcode.End, Line: lineNumber);
        }
        if (name == "mov")
        {
            RequireCount(args, 2, 2, lineNumber);
            return new(
                (byte)InstructionOpcode.Move, Register: ParseRegister(args[0], lineNumber),
                Arg0: ParseNumber(args[1], lineNumber), Line: lineNumber);
        }
        // Plain "write" is a 32-bit write. The value may be a register, giving WriteRegister with
        // no immediate, or a number that must fit the access width.
        if (name is "write" or "write8" or "write16" or "write32")
        {
            RequireCount(args, 2, 3, lineNumber);
            // name[5..] strips "write", so "write8" gives "8" and a width of 1.
            byte width = name == "write" ? (byte)4 : ParseWidth(name[5..], lineNumber);
            uint address = ParseNumber(args[0], lineNumber);
            RequireAligned(address, width, lineNumber);
            byte apsel = ParseApsel(args, 2, lineNumber);
            if (!TryParseRegister(args[1], out _))
            {
                RequireFitsWidth(ParseNumber(args[1], lineNumber), width, lineNumber);
            }
            return TryParseRegister(args[1], out byte source)
                ? new((byte)InstructionOpcode.WriteRegister,
                      width, source, apsel, address, Line: lineNumber)
                : new((byte)InstructionOpcode.Write,
                      width, 0, apsel, address, ParseNumber(args[1], lineNumber), Line: lineNumber);
        }
        if (name is "flm_erase" or "flm_write8" or "flm_write16" or "flm_write32")
        {
            bool erase = name == "flm_erase";
            RequireCount(args, erase ? 1 : 2, erase ? 1 : 2, lineNumber);
            // An erase is matched to an algorithm as a 1-byte range at its address and skips the
            // alignment check. A write is matched over its whole width.
            byte width = erase ? (byte)1 : ParseWidth(name[9..], lineNumber);
            uint address = ParseNumber(args[0], lineNumber);
            if (!erase)
            {
                RequireAligned(address, width, lineNumber);
            }
            // The algorithm's list index is stored in Aux. The checked cast throws
            // OverflowException when the index is above 255.
            int algorithm = FindFlashAlgorithm(flashAlgorithms, address, width);
            if (algorithm < 0)
            {
                Error(lineNumber, $"地址 0x{address:X8} 没有匹配的 FLM；请选择目标芯片并导入对应 Pack。");
            }
            if (erase)
            {
                return new(
                    (byte)InstructionOpcode.FlmErase,
                    Aux: checked((byte)algorithm), Arg0: address, Line: lineNumber);
            }
            return TryParseRegister(args[1], out byte sourceRegister)
                ? new(
                    (byte)InstructionOpcode.FlmWriteRegister,
                    width, sourceRegister,
                    checked((byte)algorithm), address, Line: lineNumber)
                : WithFlmValue();

            // Handles the immediate-value form, which must fit the access width. The register form
            // carries no value.
            Instruction WithFlmValue()
            {
                uint value = ParseNumber(args[1], lineNumber);
                RequireFitsWidth(value, width, lineNumber);
                return new(
                    (byte)InstructionOpcode.FlmWrite,
                    width, Aux: checked((byte)algorithm),
                    Arg0: address, Arg1: value, Line: lineNumber);
            }
        }
        if (name == "rmw32")
        {
            // Arguments are an aligned 32-bit address, two numbers stored in Arg1 and Arg2, and an
            // optional APSEL. The two numbers are not range-checked because the access is 32-bit.
            RequireCount(args, 3, 4, lineNumber);
            uint address = ParseNumber(args[0], lineNumber);
            RequireAligned(address, 4, lineNumber);
            return new(
                (byte)InstructionOpcode.Rmw, 4, Aux: ParseApsel(args, 3, lineNumber),
                Arg0: address, Arg1: ParseNumber(args[1], lineNumber),
                Arg2: ParseNumber(args[2], lineNumber), Line: lineNumber);
        }
        if (name is "expect8" or "expect16" or "expect32" or "poll8" or "poll16" or "poll32")
        {
            bool poll = name.StartsWith("poll", StringComparison.Ordinal);
            // expect takes address, mask and value, plus an optional APSEL. poll also takes a
            // timeout before the APSEL.
            RequireCount(args, poll ? 4 : 3, poll ? 5 : 4, lineNumber);
            // Removes the "poll" or "expect" prefix to leave the width digits, so "expect16" gives
            // "16".
            byte width = ParseWidth(name[(poll ? 4 : 6)..], lineNumber);
            uint address = ParseNumber(args[0], lineNumber);
            RequireAligned(address, width, lineNumber);
            uint mask = ParseNumber(args[1], lineNumber);
            RequireFitsWidth(mask, width, lineNumber);
            uint value = ParseNumber(args[2], lineNumber);
            RequireFitsWidth(value, width, lineNumber);
            // expect leaves Arg3 at 0. poll requires a timeout in 1..120000 ms.
            uint timeout = poll ? ParseNumber(args[3], lineNumber) : 0;
            if (poll && (timeout == 0 || timeout > MaxPollMs))
            {
                Error(lineNumber, $"poll 超时必须在 1..{MaxPollMs} ms。");
            }
            return new(
                (byte)(poll ? InstructionOpcode.Poll : InstructionOpcode.Expect),
                width, Aux: ParseApsel(args, poll ? 4 : 3, lineNumber),
                Arg0: address, Arg1: mask, Arg2: value, Arg3: timeout, Line: lineNumber);
        }
        if (name == "delay")
        {
            RequireCount(args, 1, 1, lineNumber);
            uint delayMs = ParseNumber(args[0], lineNumber);
            if (delayMs > MaxDelayMs)
            {
                Error(lineNumber, $"delay 最大为 {MaxDelayMs} ms。");
            }
            return new((byte)InstructionOpcode.Delay, Arg0: delayMs, Line: lineNumber);
        }
        if (name is "nreset" or "sreset" or "preset")
        {
            // sreset takes no argument and stores a hold time of 0. nreset and preset require a
            // hold time in 1..30000 ms.
            RequireCount(args, name == "sreset" ? 0 : 1, name == "sreset" ? 0 : 1, lineNumber);
            uint holdMs = name == "sreset" ? 0 : ParseNumber(args[0], lineNumber);
            if (name != "sreset" && (holdMs == 0 || holdMs > MaxDelayMs))
            {
                Error(lineNumber, $"复位保持时间必须在 1..{MaxDelayMs} ms。");
            }
            // Aux selects the reset kind: 0 for nreset, 1 for sreset, 2 for preset. UsesPowerReset
            // depends on the value 2.
            return new((byte)InstructionOpcode.Reset,
                Aux: name == "nreset" ? (byte)0 : name == "sreset" ? (byte)1 : (byte)2,
                Arg0: holdMs, Line: lineNumber);
        }
        if (name == "reset")
        {
            RequireCount(args, 1, 1, lineNumber);
            string mode = args[0].ToLowerInvariant();
            // Accepts assert, release or any numeric literal here. The value check below then
            // limits numbers to 0 or 1, so "0x1" is allowed but "2" is not.
            if (mode is not ("assert" or "release") && !NumberRegex().IsMatch(mode))
            {
                Error(lineNumber, "reset 方式支持 assert、release 或 1/0；完整复位请使用 nreset(ms)、sreset() 或 preset(ms)。");
            }
            uint value = mode switch
            {
                "assert" => 1,
                "release" => 0,
                _ => ParseNumber(args[0], lineNumber),
            };
            if (value > 1)
            {
                Error(lineNumber, "reset 参数只能是 assert/release 或 1/0。");
            }
            return new((byte)InstructionOpcode.ResetPin, Arg0: value, Line: lineNumber);
        }
        if (name == "reconnect")
        {
            RequireCount(args, 1, 2, lineNumber);
            uint timeout = ParseNumber(args[0], lineNumber);
            if (timeout == 0 || timeout > MaxReconnectMs)
            {
                Error(lineNumber, $"reconnect 超时必须在 1..{MaxReconnectMs} ms。");
            }
            // Unlike the memory operations, reconnect keeps its optional APSEL in Arg1 rather than
            // in Aux.
            return new(
                (byte)InstructionOpcode.Reconnect,
                Arg0: timeout,
                Arg1: ParseApsel(args, 1, lineNumber),
                Line: lineNumber);
        }
        if (name is "if_eq" or "if_ne")
        {
            // Arguments are a register, two numbers stored in Arg0 and Arg1, and a label name. Aux
            // is 1 for if_ne and 0 for if_eq. The label is resolved later in Compile.
            RequireCount(args, 4, 4, lineNumber);
            if (!LabelNameRegex().IsMatch(args[3]))
            {
                Error(lineNumber, "跳转目标必须是合法标签名。");
            }
            return new(
                (byte)InstructionOpcode.JumpIf,
                Register: ParseRegister(args[0], lineNumber), Aux: name == "if_ne" ? (byte)1 : (byte)0,
                Arg0: ParseNumber(args[1], lineNumber), Arg1: ParseNumber(args[2], lineNumber),
                BranchLabel: args[3], Line: lineNumber);
        }
        if (name == "fail")
        {
            RequireCount(args, 1, 1, lineNumber);
            uint errorCode = ParseNumber(args[0], lineNumber);
            if (errorCode == 0)
            {
                Error(lineNumber, "fail 错误码不能为 0。");
            }
            return new((byte)InstructionOpcode.Fail, Arg0: errorCode, Line: lineNumber);
        }
        // Error always throws. The following throw exists only so the compiler sees that every
        // path either returns or throws.
        Error(lineNumber, $"未知操作 '{name}'。");
        throw new InvalidOperationException();
    }

    /// <summary>
    /// Turns the right-hand side of "rN = ..." into a single instruction. Masked, &amp;, | and
    /// plain copies are all encoded as RegisterModify, with a mask in Arg0 and an OR value in Arg1.
    /// For example, "r1 = r2 | 0x10" becomes mask 0xFFFFFFFF with value 0x10, and "r1 = r2" becomes
    /// mask 0xFFFFFFFF with value 0.
    /// </summary>
    private static Instruction ParseRegisterExpression(
        byte destination, string expression, int line)
    {
        // Matches "(rS & mask) | value", with the parentheses optional. The regex admits any
        // hex-like characters, and ParseNumber then rejects malformed literals.
        Match masked = RegisterMaskOrRegex().Match(expression);
        if (masked.Success)
        {
            return new(
                (byte)InstructionOpcode.RegisterModify, Register: destination,
                Aux: ParseRegister(masked.Groups[1].Value, line),
                Arg0: ParseNumber(masked.Groups[2].Value, line),
                Arg1: ParseNumber(masked.Groups[3].Value, line),
                Line: line);
        }
        Match not = RegisterNotRegex().Match(expression);
        if (not.Success)
        {
            return new(
                (byte)InstructionOpcode.RegisterNot, Register: destination,
                Aux: ParseRegister(not.Groups[1].Value, line), Line: line);
        }
        Match binary = RegisterBinaryRegex().Match(expression);
        if (binary.Success)
        {
            byte source = ParseRegister(binary.Groups[1].Value, line);
            uint argument = ParseNumber(binary.Groups[3].Value, line);
            return binary.Groups[2].Value switch
            {
                "&" => new((byte)InstructionOpcode.RegisterModify, Register: destination,
                    Aux: source, Arg0: argument, Line: line),
                "|" => new((byte)InstructionOpcode.RegisterModify, Register: destination,
                    Aux: source, Arg0: uint.MaxValue, Arg1: argument, Line: line),
                "^" => new((byte)InstructionOpcode.RegisterXor, Register: destination,
                    Aux: source, Arg0: argument, Line: line),
                "<<" when argument < 32 => new((byte)InstructionOpcode.RegisterShiftLeft,
                    Register: destination, Aux: source, Arg0: argument, Line: line),
                ">>" when argument < 32 => new((byte)InstructionOpcode.RegisterShiftRight,
                    Register: destination, Aux: source, Arg0: argument, Line: line),
                "<<" or ">>" => throw Syntax(line, "移位位数必须在 0..31 范围内。"),
                _ => throw Syntax(line, "不支持的寄存器运算。"),
            };
        }
        if (TryParseRegister(expression, out byte sourceRegister))
        {
            return new(
                (byte)InstructionOpcode.RegisterModify, Register: destination,
                Aux: sourceRegister, Arg0: uint.MaxValue, Line: line);
        }
        // A bare number is treated like mov(rN, value) and encoded as a Move.
        if (NumberRegex().IsMatch(expression))
        {
            return new(
                (byte)InstructionOpcode.Move, Register: destination,
                Arg0: ParseNumber(expression, line), Line: line);
        }
        throw Syntax(line, "寄存器表达式仅支持复制、&、|、^、~、<<、>> 和 '(寄存器 & 掩码) | 值'。");
    }

    /// <summary>
    /// Returns the index of the first algorithm whose [FlashStart, FlashStart + FlashSize) range
    /// holds every byte of the access, or -1 when none does. The sums use ulong so ranges ending at
    /// 0xFFFFFFFF do not wrap.
    /// </summary>
    private static int FindFlashAlgorithm(
        IReadOnlyList<CmsisAuxiliaryAlgorithmBuildResult>? algorithms,
        uint address, byte width)
    {
        if (algorithms is null)
        {
            return -1;
        }
        ulong end = (ulong)address + width;
        for (int index = 0; index < algorithms.Count; index++)
        {
            var algorithm = algorithms[index];
            if (address >= algorithm.FlashStart &&
                end <= (ulong)algorithm.FlashStart + algorithm.FlashSize)
            {
                return index;
            }
        }
        return -1;
    }

    private static string StripComments(string source)
    {
        char[] chars = source.ToCharArray();
        bool inBlock = false;
        int blockStart = 0;
        int line = 1;
        for (int index = 0; index < source.Length; index++)
        {
            // Newlines are counted and kept even inside block comments.
            if (source[index] == '\n')
            {
                line++;
                continue;
            }
            if (inBlock)
            {
                if (source[index] == '*' && index + 1 < source.Length &&
                    source[index + 1] == '/')
                {
                    chars[index] = chars[index + 1] = ' ';
                    index++;
                    inBlock = false;
                }
                else
                {
                    if (source[index] != '\r')
                    {
                        chars[index] = ' ';
                    }
                }
                continue;
            }
            if (source[index] == '/' && index + 1 < source.Length && source[index + 1] == '*')
            {
                blockStart = line;
                chars[index] = chars[index + 1] = ' ';
                index++;
                inBlock = true;
                continue;
            }
            if (source[index] != '#' &&
                !(source[index] == '/' && index + 1 < source.Length && source[index + 1] == '/'))
            {
                continue;
            }
            // Blanks the rest of the line up to, but not including, the line break.
            while (index < source.Length && source[index] is not '\n' and not '\r')
            {
                chars[index++] = ' ';
            }
            // Steps back so that the loop's increment lands on the newline, which then increments
            // the line count. Without it, the newline would be skipped and later line numbers
            // would be off by one.
            index--;
        }
        if (inBlock)
        {
            Error(blockStart, "块注释未闭合，缺少 */。");
        }
        return new string(chars);
    }

    /// <summary>
    /// Splits on every comma with no nesting. Whitespace-only text means zero arguments. An empty
    /// piece, such as in "a,,b" or "a,", is an error.
    /// </summary>
    private static string[] SplitArguments(string text, int line)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }
        string[] args = text.Split(',').Select(x => x.Trim()).ToArray();
        if (args.Any(string.IsNullOrEmpty))
        {
            Error(line, "参数不能为空。");
        }
        return args;
    }

    private static void RequireCount(string[] args, int min, int max, int line)
    {
        if (args.Length < min || args.Length > max)
        {
            Error(line, min == max ? $"需要 {min} 个参数。" : $"需要 {min}..{max} 个参数。");
        }
    }

    /// <summary>
    /// Maps bit-width text to a byte count: "8" gives 1, "16" gives 2 and "32" gives 4.
    /// </summary>
    private static byte ParseWidth(string value, int line) => value switch
    {
        "8" => 1,
        "16" => 2,
        "32" => 4,
        _ => throw Syntax(line, "访问宽度只能是 8、16 或 32。"),
    };

    private static byte ParseRegister(string value, int line)
        => TryParseRegister(value, out byte register) ? register : throw Syntax(line, "寄存器必须是 r0..r7。");

    /// <summary>
    /// Accepts exactly two characters: "r" or "R" followed by a digit 0..7. On failure the out
    /// value is 0.
    /// </summary>
    private static bool TryParseRegister(string value, out byte register)
    {
        register = 0;
        return value.Length == 2 && value[0] is 'R' or 'r' && value[1] is >= '0' and <= '7'
            ? (register = (byte)(value[1] - '0')) <= 7
            : false;
    }

    /// <summary>
    /// An optional APSEL at the given index. It defaults to 0 when the argument is absent and must
    /// fit in a byte.
    /// </summary>
    private static byte ParseApsel(string[] args, int index, int line)
    {
        if (args.Length <= index)
        {
            return 0;
        }
        uint value = ParseNumber(args[index], line);
        if (value > byte.MaxValue)
        {
            Error(line, "APSEL 必须在 0..255 范围内。");
        }
        return (byte)value;
    }

    /// <summary>
    /// Underscores are removed anywhere first, so "1_000" gives 1000 and "0x_FF" gives 255. After
    /// that, only "0x" hex or plain decimal is accepted. Signs, whitespace inside the number and
    /// values above uint.MaxValue are errors.
    /// </summary>
    private static uint ParseNumber(string text, int line)
    {
        text = text.Replace("_", string.Empty, StringComparison.Ordinal).Trim();
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
            uint.TryParse(text[2..], NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture, out uint hex))
        {
            return hex;
        }
        return uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out uint value)
            ? value
            : throw Syntax(line, $"'{text}' 不是有效的 uint32 数值。");
    }

    private static void RequireAligned(uint address, byte width, int line)
    {
        // Width 1 never needs alignment. Width 2 needs an even address and width 4 a multiple of
        // 4, so 0x1002 passes for width 2 but fails for width 4.
        if (width == 2 && (address & 1) != 0 || width == 4 && (address & 3) != 0)
        {
            Error(line, $"地址 0x{address:X8} 未按 {width} 字节对齐。");
        }
    }

    private static void RequireFitsWidth(uint value, byte width, int line)
    {
        // Any width other than 1 or 2 is treated as 32-bit, so every uint passes.
        uint max = width switch { 1 => 0xFF, 2 => 0xFFFF, _ => uint.MaxValue };
        if (value > max)
        {
            Error(line, $"数值 0x{value:X} 超出 {width * 8} 位访问范围。");
        }
    }

    /// <summary>
    /// Encoding: byte 0 is the opcode, 1 the width, 2 the register and 3 Aux, followed by
    /// Arg0..Arg3 as little-endian uints at offsets 4, 8, 12 and 16, which fills all 20 bytes.
    /// </summary>
    private static void WriteInstruction(Span<byte> output, Instruction instruction)
    {
        output[0] = instruction.Opcode;
        output[1] = instruction.Width;
        output[2] = instruction.Register;
        output[3] = instruction.Aux;
        BinaryPrimitives.WriteUInt32LittleEndian(output[4..], instruction.Arg0);
        BinaryPrimitives.WriteUInt32LittleEndian(output[8..], instruction.Arg1);
        BinaryPrimitives.WriteUInt32LittleEndian(output[12..], instruction.Arg2);
        BinaryPrimitives.WriteUInt32LittleEndian(output[16..], instruction.Arg3);
    }

    private static InvalidDataException Syntax(int line, string message)
        => new($"烧录脚本第 {line} 行：{message}");

    private static void Error(int line, string message) => throw Syntax(line, message);

    /// <summary>
    /// Matches a leading identifier followed by a colon. Group 1 is the label name.
    /// </summary>
    [GeneratedRegex(@"^([A-Za-z_][A-Za-z0-9_]*):")]
    private static partial Regex LabelRegex();

    [GeneratedRegex(@"^([A-Za-z_][A-Za-z0-9_]*)$")]
    private static partial Regex LabelNameRegex();

    [GeneratedRegex(@"^(r[0-7])\s*=\s*read(8|16|32)\s*\((.*)\)\s*;?$",
        RegexOptions.IgnoreCase)]
    private static partial Regex ReadAssignmentRegex();

    /// <summary>
    /// Matches any "rN = expression" with an optional trailing semicolon. The expression is
    /// captured lazily so trailing spaces are excluded.
    /// </summary>
    [GeneratedRegex(@"^(r[0-7])\s*=\s*(.*?)\s*;?$", RegexOptions.IgnoreCase)]
    private static partial Regex RegisterAssignmentRegex();

    [GeneratedRegex(@"^\(?\s*(r[0-7])\s*&\s*([0-9A-Fa-f_xX]+)\s*\)?\s*\|\s*([0-9A-Fa-f_xX]+)$",
        RegexOptions.IgnoreCase)]
    private static partial Regex RegisterMaskOrRegex();

    [GeneratedRegex(@"^~\s*(r[0-7])$", RegexOptions.IgnoreCase)]
    private static partial Regex RegisterNotRegex();

    [GeneratedRegex(@"^(r[0-7])\s*(&|\||\^|<<|>>)\s*([0-9A-Fa-f_xX]+)$",
        RegexOptions.IgnoreCase)]
    private static partial Regex RegisterBinaryRegex();

    [GeneratedRegex(@"^(?:0[xX][0-9A-Fa-f_]+|[0-9][0-9_]*)$")]
    private static partial Regex NumberRegex();

    /// <summary>
    /// Matches "name(args)" with an optional semicolon. The greedy group captures up to the last
    /// closing parenthesis on the line.
    /// </summary>
    [GeneratedRegex(@"^([A-Za-z_][A-Za-z0-9_]*)\s*\((.*)\)\s*;?$")]
    private static partial Regex CallRegex();
}
