using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using fNbt;
using BririRo.Core.Models;
using BririRo.Update;

namespace BririRo.App.Services;

/// <summary>本地建筑蓝图：Litematica (.litematic) 与 WorldEdit/Sponge (.schem)。只复制文件，不改动世界。</summary>
public sealed class SchematicService(MinecraftGameService game)
{
    private const long MaximumFileBytes = 64L * 1024 * 1024, MaximumNbtBytes = 256L * 1024 * 1024;

    private static string Extension(string format) => format switch
    {
        "litematica" => ".litematic",
        "sponge" => ".schem",
        _ => throw new InvalidDataException("蓝图格式无效。")
    };

    /// <summary>WorldEdit 在 Fabric/Forge 下把蓝图放在 config/worldedit/schematics；Litematica 的目录由其配置决定。</summary>
    private static string Resolve(LauncherSettings settings, string versionId, string format)
    {
        Extension(format);
        var instance = ModrinthService.DetectInstance(settings.GameDirectory, versionId, settings.RunDirectory);
        if (format == "litematica") return LitematicaFormat.DirectoryFor(instance);
        var mods = SafePaths.Under(instance.GameDirectory, "mods");
        if (!Directory.Exists(mods) || !Directory.EnumerateFiles(mods, "*.jar").Take(500).Any(x => ModrinthService.ReadModIds(x).Contains("worldedit")))
            throw new InvalidDataException("当前实例需要 WorldEdit。请从下载中心安装兼容版本后重试。");
        return SafePaths.Under(instance.GameDirectory, "config/worldedit/schematics");
    }

    public string GetDirectory(LauncherSettings settings, string versionId, string format)
    {
        var directory = Resolve(settings, versionId, format);
        SafePaths.NoLinks(directory); Directory.CreateDirectory(directory);
        return directory;
    }

    public string[] List(LauncherSettings settings, string versionId, string format)
    {
        var directory = Resolve(settings, versionId, format);
        if (!Directory.Exists(directory)) return [];
        SafePaths.NoLinks(directory);
        return [.. Directory.EnumerateFiles(directory, "*" + Extension(format)).Take(500).Select(Path.GetFileName).OfType<string>().Order(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>读取 GZip NBT 并逐项校验结构与方块索引；不合格的文件抛出 InvalidDataException。</summary>
    public static async Task<SchematicPlan> InspectAsync(string path, CancellationToken token)
    {
        SafePaths.NoLinks(path); path = Path.GetFullPath(path);
        var filename = MrpackImportService.ValidatePath(Path.GetFileName(path), false);
        var format = filename.EndsWith(".litematic", StringComparison.OrdinalIgnoreCase) ? "litematica" : filename.EndsWith(".schem", StringComparison.OrdinalIgnoreCase) ? "sponge" : throw new InvalidDataException("只支持 .litematic 或 .schem 蓝图文件。");
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, true);
        if (input.Length > MaximumFileBytes) throw new InvalidDataException("蓝图文件超过 64 MiB。");
        long bytes = input.Length;
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(input, token)); input.Position = 0;
        NbtCompound root;
        try
        {
            var expanded = new MemoryStream();
            await using (var gzip = new GZipStream(input, CompressionMode.Decompress, leaveOpen: true))
            {
                var buffer = new byte[131072];
                for (int read; (read = await gzip.ReadAsync(buffer, token)) > 0;)
                {
                    if (expanded.Length + read > MaximumNbtBytes) throw new InvalidDataException("蓝图展开后超过 256 MiB。");
                    expanded.Write(buffer, 0, read);
                }
            }
            expanded.Position = 0;
            var file = new NbtFile(); file.LoadFromStream(expanded, NbtCompression.None);
            if (expanded.Position != expanded.Length) throw new InvalidDataException("NBT 之后还有多余数据。");
            root = file.RootTag;
        }
        catch (Exception ex) when (ex is EndOfStreamException or InvalidDataException or InvalidCastException or IOException)
        {
            throw new InvalidDataException("蓝图不是有效的 GZip NBT 文件：" + ex.Message, ex);
        }
        token.ThrowIfCancellationRequested();
        return format == "litematica" ? LitematicaFormat.Validate(root, path, filename, hash, bytes, token) : Sponge(root, path, filename, hash, bytes, token);
    }

    /// <summary>Sponge v2（字段在根上）与 v3（根下的 Schematic，方块在 Blocks 中）。</summary>
    private static SchematicPlan Sponge(NbtCompound root, string path, string filename, string hash, long bytes, CancellationToken token)
    {
        var schematic = root["Schematic"] as NbtCompound ?? root;
        if (schematic["Version"] is not NbtInt { Value: 2 or 3 } version || schematic["DataVersion"] is not NbtInt { Value: > 0 } data) throw new InvalidDataException("需要带 DataVersion 的 Sponge v2/v3 蓝图。");
        int[] size = new int[3]; int i = 0;
        foreach (var axis in new[] { "Width", "Height", "Length" })
        {
            if (schematic[axis] is not NbtShort raw || (size[i++] = raw.Value & 0xFFFF) == 0) throw new InvalidDataException("Sponge 蓝图尺寸无效。");
        }
        long volume = (long)size[0] * size[1] * size[2];
        if (volume > 8_000_000) throw new InvalidDataException("Sponge 蓝图体积超过 800 万格。");
        var blocks = version.Value == 3 ? schematic["Blocks"] as NbtCompound ?? throw new InvalidDataException("Sponge v3 蓝图缺少方块数据。") : schematic;
        if (blocks["Palette"] is not NbtCompound palette || palette.Count is < 1 or > 32768) throw new InvalidDataException("Sponge 方块调色板无效。");
        var used = new HashSet<int>();
        foreach (var entry in palette)
        {
            if (entry is not NbtInt index || index.Value < 0 || index.Value >= palette.Count || !used.Add(index.Value) || entry.Name is not { Length: <= 512 } name || !Regex.IsMatch(name, "^[a-z0-9_.-]+:[a-z0-9_./-]+(\\[[a-z0-9_]+=[a-z0-9_]+(,[a-z0-9_]+=[a-z0-9_]+)*\\])?$", RegexOptions.NonBacktracking))
                throw new InvalidDataException("Sponge 调色板项无效。");
        }
        if (blocks[version.Value == 3 ? "Data" : "BlockData"] is not NbtByteArray packed) throw new InvalidDataException("Sponge 蓝图缺少方块数组。");
        // Indices are unsigned varints, one per block, with nothing left over.
        int offset = 0;
        for (long block = 0; block < volume; block++)
        {
            if ((block & 4095) == 0) token.ThrowIfCancellationRequested();
            int value = 0, shift = 0;
            while (true)
            {
                if (offset >= packed.Value.Length || shift > 28) throw new InvalidDataException("Sponge 方块数组长度与尺寸不符。");
                byte b = packed.Value[offset++]; value |= (b & 0x7F) << shift; shift += 7;
                if ((b & 0x80) == 0) break;
            }
            if (value < 0 || value >= palette.Count) throw new InvalidDataException("Sponge 存在超出调色板的方块索引。");
        }
        if (offset != packed.Value.Length) throw new InvalidDataException("Sponge 方块数组长度与尺寸不符。");
        return new SchematicPlan(path, filename, hash, bytes, data.Value, size[0], size[1], size[2], "sponge", version.Value, 1);
    }

    /// <summary>复制到实例中对应模组的蓝图目录，从不覆盖同名文件；蓝图的数据版本不能高于实例的游戏版本。</summary>
    public async Task<string> ImportAsync(LauncherSettings settings, string versionId, SchematicPlan plan, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (game.IsGameRunning) throw new InvalidOperationException("请先关闭 Minecraft。");
        var instance = ModrinthService.DetectInstance(settings.GameDirectory, versionId, settings.RunDirectory);
        using var rootLock = new FileStream(SafePaths.Under(settings.GameDirectory, ".bririro-content.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        using var instanceLock = instance.GameDirectory.Equals(Path.GetFullPath(settings.GameDirectory), StringComparison.OrdinalIgnoreCase) ? null : new FileStream(SafePaths.Under(instance.GameDirectory, ".bririro-content.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var fresh = await InspectAsync(plan.Archive, token);
        if (fresh != plan) throw new IOException("蓝图在预览后发生变化，请重新选择。");
        var jar = SafePaths.Under(settings.GameDirectory, $"versions/{instance.MinecraftVersion}/{instance.MinecraftVersion}.jar");
        if (!File.Exists(jar)) throw new InvalidDataException("缺少原版客户端，无法核对蓝图数据版本。请先在下载页修复该游戏版本。");
        using (var archive = ZipFile.OpenRead(jar))
        using (var document = JsonDocument.Parse(ZipIntegrity.ReadManifest(archive.GetEntry("version.json") ?? throw new InvalidDataException("该游戏版本没有数据版本信息，暂不支持导入蓝图。"))))
        {
            if (!document.RootElement.TryGetProperty("world_version", out var world) || !world.TryGetInt32(out var current)) throw new InvalidDataException("该游戏版本没有数据版本信息，暂不支持导入蓝图。");
            if (plan.DataVersion > current) throw new InvalidDataException($"蓝图来自更新的 Minecraft（DataVersion {plan.DataVersion}），当前实例为 {current}，不能导入。");
        }
        var directory = GetDirectory(settings, versionId, plan.Format);
        if (!plan.Filename.EndsWith(Extension(plan.Format), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("蓝图扩展名与格式不符。");
        var destination = SafePaths.Under(directory, MrpackImportService.ValidatePath(plan.Filename, false));
        if (File.Exists(destination) || Directory.Exists(destination)) throw new IOException("蓝图目录中已有同名文件，不覆盖。请重命名后再导入。");
        var temporary = SafePaths.Under(directory, $".bririro-{Guid.NewGuid():N}.partial"); var created = false;
        try
        {
            await using (var source = new FileStream(plan.Archive, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, true))
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true))
            {
                created = true;
                await source.CopyToAsync(output, token);
                await output.FlushAsync(token); output.Flush(true);
            }
            await using (var written = new FileStream(temporary, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, true))
            {
                if (written.Length != plan.Bytes || Convert.ToHexString(await SHA256.HashDataAsync(written, token)) != plan.Sha256) throw new IOException("蓝图复制校验失败。");
            }
            token.ThrowIfCancellationRequested();
            SafePaths.NoLinks(destination);
            File.Move(temporary, destination, false);
            return destination;
        }
        finally { if (created && File.Exists(temporary)) { SafePaths.NoLinks(temporary); File.Delete(temporary); } }
    }
}

public sealed record SchematicPlan(string Archive, string Filename, string Sha256, long Bytes, int DataVersion, int Width, int Height, int Length, string Format = "sponge", int FormatVersion = 3, int RegionCount = 1)
{
    public string FormatLabel => Format == "litematica" ? $"Litematica v{FormatVersion} · {RegionCount} 个区域" : $"Sponge v{FormatVersion}";
    public string Label => $"{Filename} · {Width} × {Height} × {Length} · {FormatLabel} / DataVersion {DataVersion}";
}
