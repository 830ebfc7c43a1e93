/*
 * Gives offline players a UUID derived only from the player name, so the same name always maps to
 * the same Id.
 */
namespace BririRo.Core.Models;

public sealed record PlayerAccount(Guid Id, string PlayerName, AccountKind Kind);

public sealed record InstallProgress(
    long CompletedBytes,
    long? TotalBytes,
    int RemainingFiles,
    double BytesPerSecond);

public static class OfflineAccount
{
    /// <summary>
    /// Null fails the pattern without throwing; "Steve" passes, while "ab" or a hyphenated name
    /// fails.
    /// </summary>
    public static bool IsValidName(string name) =>
        name is { Length: >= 3 and <= 16 } &&
        name.All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_');

    /// <summary>Compatible v3 offline UUID: MD5("OfflinePlayer:" + name).</summary>
    public static Guid CreateUuid(string name)
    {
        if (!IsValidName(name))
            throw new ArgumentException("玩家名须为 3–16 位英文字母、数字或下划线。", nameof(name));
        var bytes = System.Security.Cryptography.MD5.HashData(
            System.Text.Encoding.UTF8.GetBytes("OfflinePlayer:" + name));
        // These two lines stamp version 3 and the RFC 4122 variant bits into the hash.
        bytes[6] = (byte)((bytes[6] & 0x0f) | 0x30);
        bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);
        // bigEndian keeps the bytes in RFC order, so the string form matches the hashed bytes.
        return new Guid(bytes, bigEndian: true);
    }

    public static PlayerAccount Create(string name) =>
        new(CreateUuid(name), name, AccountKind.Offline);
}
