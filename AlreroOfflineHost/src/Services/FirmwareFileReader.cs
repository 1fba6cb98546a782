/*
 * Reads a firmware HEX file fully into memory after checking that its path is absolute, its
 * extension is `.hex` and its size is between one byte and maxSize.
 */
namespace Alrero.Offline.Host.Services;

public sealed record FirmwareInput(string FileName, byte[] Data);
public static class FirmwareFileReader
{
    public static async Task<byte[]> ReadHexAsync(string path, int maxSize, CancellationToken cancellationToken)
    {
        if (!Path.IsPathFullyQualified(path))
            throw new InvalidDataException("固件路径必须是绝对路径，请重新选择 HEX 文件。");
        if (!string.Equals(Path.GetExtension(path), ".hex", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("请选择 .hex 固件文件。");
        // Sharing lets other processes keep writing or deleting the file while it is open, so the
        // size is checked again after reading.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 4096, FileOptions.Asynchronous);
        if (stream.Length == 0 || stream.Length > maxSize)
            throw new InvalidDataException($"请选择非空且不超过 {maxSize / (1024 * 1024)} MiB 的 HEX 文件。");
        var bytes = new byte[checked((int)stream.Length)];
        await stream.ReadExactlyAsync(bytes, cancellationToken);
        // Length is queried again here; a value different from the buffer size means the file
        // changed during the read.
        if (stream.Length != bytes.Length) throw new IOException("读取时固件文件发生变化，请等待文件更新完成后再次写入。");
        return bytes;
    }
}
