using fNbt;

namespace BririRo.Core.Services;

/// <summary>
/// Puts the community server into the game's multiplayer list (servers.dat, uncompressed NBT).
/// </summary>
public static class ServerListPreset
{
    private const string Name = "Harbor";
    private const string Address = "community.example";

    /// <summary>
    /// An entry with the same address (with or without the default port) counts as present; every
    /// other entry is written back unchanged. An unreadable file is left alone and the error
    /// passes to the caller.
    /// </summary>
    public static Task<ServerPresetResult> EnsureAsync(string gameDirectory, CancellationToken token) => Task.Run(() =>
    {
        string path = Path.Combine(Path.GetFullPath(gameDirectory), "servers.dat");
        var file = new NbtFile();
        if (File.Exists(path)) file.LoadFromFile(path, NbtCompression.AutoDetect);
        var servers = file.RootTag["servers"] switch
        {
            null => new NbtList("servers", NbtTagType.Compound),
            NbtList list when list.ListType is NbtTagType.Compound or NbtTagType.End or NbtTagType.Unknown => list,
            _ => throw new InvalidDataException("servers.dat 的服务器列表格式无效。")
        };
        if (servers.Any(x => x is NbtCompound entry && entry["ip"] is NbtString ip && IsCommunity(ip.Value))) return ServerPresetResult.AlreadyPresent;
        token.ThrowIfCancellationRequested();
        if (servers.Parent is null) file.RootTag.Add(servers);
        servers.Add(new NbtCompound { new NbtString("name", Name), new NbtString("ip", Address) });
        // Written beside the list first, then moved over it, so an interrupted write never
        // leaves a half-written servers.dat.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + ".bririro.tmp";
        file.SaveToFile(temp, NbtCompression.None);
        File.Move(temp, path, overwrite: true);
        return ServerPresetResult.Added;
    }, token);

    private static bool IsCommunity(string ip)
    {
        string host = ip.Trim();
        if (host.EndsWith(":25565", StringComparison.Ordinal)) host = host[..^6];
        return host.TrimEnd('.').Equals(Address, StringComparison.OrdinalIgnoreCase);
    }
}
