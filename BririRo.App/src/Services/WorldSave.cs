/*
 * Records for world saves and backup progress, plus CRC-32 helpers for ZIP entries. The checksum
 * starts from Initial, is fed bytes through Append one chunk at a time, and is then checked by
 * Verify. ReadManifest runs these three steps over one small manifest entry.
 */
using System.IO;
using System.IO.Compression;

namespace BririRo.App.Services;

public sealed record WorldSave(string WorldId, string Directory, string InstanceId, DateTime SavedUtc)
{
    public string Label => $"{WorldId} · {SavedUtc.ToLocalTime():yyyy-MM-dd HH:mm}";
}

public sealed record WorldBackupProgress(string Stage, long Bytes, long Total)
{
    /// <summary>
    /// A zero or negative total gives 0. For example, 50 of 200 bytes gives 25, and any overshoot
    /// is clamped to 100.
    /// </summary>
    public double Percent => Total <= 0 ? 0 : Math.Clamp(100.0 * Bytes / Total, 0, 100);
}

public sealed record WorldBackupResult(string Archive, int Files, long SourceBytes);

internal static class ZipIntegrity
{
    private static readonly uint[] Table = CreateTable();
    public const uint Initial = 0xffffffff;

    private static uint[] CreateTable()
    {
        var t = new uint[256];
        for (uint i = 0; i < t.Length; i++)
        {
            var z = i;
            // Reflected CRC-32 polynomial, applied one bit per step over eight steps for each
            // table byte.
            for (var b = 0; b < 8; b++) z = (z & 1) == 1 ? 0xedb88320 ^ (z >> 1) : z >> 1;
            t[i] = z;
        }
        return t;
    }

    public static uint Append(uint crc, byte[] bytes, int count)
    {
        for (var i = 0; i < count; i++) crc = Table[(crc ^ bytes[i]) & 255] ^ (crc >> 8);
        return crc;
    }

    public static void Verify(uint crc, ZipArchiveEntry entry)
    {
        // Append keeps the running value un-inverted, so it is complemented here before the
        // comparison.
        if (~crc != entry.Crc32) throw new InvalidDataException("归档文件 CRC 校验失败：" + entry.FullName);
    }

    public static byte[] ReadManifest(ZipArchiveEntry entry)
    {
        if (entry.Length > 4 * 1024 * 1024) throw new InvalidDataException("整合包清单超过 4 MiB。");
        var bytes = new byte[(int)entry.Length];
        using var stream = entry.Open();
        stream.ReadExactly(bytes);
        // A readable extra byte means the entry holds more than its declared Length.
        if (stream.ReadByte() != -1) throw new InvalidDataException("整合包清单大小不符。");
        Verify(Append(Initial, bytes, bytes.Length), entry);
        // A leading UTF-8 byte order mark is dropped after the checksum passes.
        return bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf ? bytes[3..] : bytes;
    }
}
