/*
 * Validates an already parsed Litematica NBT root and separately resolves the folder where that
 * schematic should be stored for an instance. Validate checks the version tags. It then walks
 * every region once, summing block volumes, widening a shared per-axis bounding box, and checking
 * each palette and its bit-packed block-state array. It returns a SchematicPlan whose size is the
 * span of that box across all regions. DirectoryFor requires litematica and malilib mod ids among
 * the instance's jars. It then honours an enabled custom directory in config/litematica.json only
 * when that directory resolves inside the game directory, and otherwise uses "schematics".
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using fNbt;
using BririRo.Update;

namespace BririRo.App.Services;

/// <summary>逐项验证 Litematic 蓝图，并定位官方使用的蓝图目录。</summary>
internal static class LitematicaFormat
{
    /// <summary>按 Litematica 规范验证 v6/v7 完整结构，拒绝会被模组忽略或造成不稳定的文件。</summary>
    public static SchematicPlan Validate(NbtCompound root, string path, string filename, string hash, long bytes, CancellationToken token)
    {
        // Version must be 6 or 7, and MinecraftDataVersion must be a positive int. A missing tag
        // or one of another type fails the `as` cast and is rejected.
        var version = root["Version"] as NbtInt;
        var dataVersion = root["MinecraftDataVersion"] as NbtInt;
        if (version is not { Value: 6 or 7 } || dataVersion is not { Value: > 0 } || root["Metadata"] is not NbtCompound) throw new InvalidDataException("需要带 MinecraftDataVersion 的 Litematica v6/v7 蓝图。");
        // SubVersion is optional, but when present it must be an int of 0 or 1.
        if (root["SubVersion"] is not null && root["SubVersion"] as NbtInt is not { Value: >= 0 and <= 1 }) throw new InvalidDataException("Litematica 子版本暂不支持。");
        if (root["Regions"] is not NbtCompound regions || regions.Count is < 1 or > 1024) throw new InvalidDataException("Litematica 区域数量必须在 1–1024 之间。");
        long total = 0;
        // Per-axis bounding box of all regions together: index 0, 1 and 2 hold x, y and z, filled
        // by the axis loop below.
        long[] minimum = [long.MaxValue, long.MaxValue, long.MaxValue], maximum = [long.MinValue, long.MinValue, long.MinValue];
        foreach (NbtTag value in regions)
        {
            token.ThrowIfCancellationRequested();
            if (value is not NbtCompound r || r["Size"] is not NbtCompound size || r["Position"] is not NbtCompound pos) throw new InvalidDataException("Litematica 区域缺少位置或尺寸。");
            long volume = 1; int i = 0;
            foreach (string axis in new[] { "x", "y", "z" })
            {
                if (size[axis] is not NbtInt raw || pos[axis] is not NbtInt start) throw new InvalidDataException("Litematica 坐标与尺寸必须为整数。");
                // Sizes may be negative, meaning the region extends toward lower coordinates, so
                // only the magnitude counts toward volume.
                long length = Math.Abs((long)raw.Value);
                // Dividing before multiplying keeps the volume from overflowing. For example,
                // x=200 and y=200 give a volume of 40000, so z may be at most 8000000/40000 = 200,
                // and z=201 is rejected.
                if (length == 0 || length > 8_000_000 / volume) throw new InvalidDataException("Litematica 区域体积无效或超过 800 万格。");
                volume *= length;
                // Last occupied coordinate on this axis. Start 10 with size 3 gives 12 (covering
                // 10..12), and start 10 with size -3 gives 8 (covering 8..10).
                long end = (long)start.Value + raw.Value - Math.Sign(raw.Value);
                if (end is < int.MinValue or > int.MaxValue) throw new InvalidDataException("Litematica 区域坐标溢出。");
                minimum[i] = Math.Min(minimum[i], Math.Min(start.Value, end));
                maximum[i] = Math.Max(maximum[i], Math.Max(start.Value, end));
                i++;
            }
            // The same 8 million cap also applies to the sum of all region volumes.
            total += volume; if (total > 8_000_000) throw new InvalidDataException("Litematica 所有区域总计超过 800 万格。");
            if (r["BlockStatePalette"] is not NbtList palette || palette.ListType != NbtTagType.Compound || palette.Count is < 1 or > 32768) throw new InvalidDataException("Litematica 方块调色板无效。");
            for (int p = 0; p < palette.Count; p++)
            {
                // Each entry needs a lowercase namespaced id such as "namespace:path", at most 256
                // characters. The non-backtracking regex bounds matching time.
                if (palette[p] is not NbtCompound state || state["Name"] is not NbtString name || name.Value.Length > 256 || !Regex.IsMatch(name.Value, "^[a-z0-9_.-]+:[a-z0-9_./-]+$", RegexOptions.NonBacktracking)) throw new InvalidDataException("Litematica 调色板缺少有效方块名称。");
                if (p == 0 && name.Value != "minecraft:air") throw new InvalidDataException("Litematica 调色板首项应为空气，请在模组内另存修复。");
                // Properties may be absent, but if present it must be a compound whose values are
                // all strings.
                if (state["Properties"] is not null && (state["Properties"] as NbtCompound is not { } properties || properties.Any(x => x is not NbtString))) throw new InvalidDataException("Litematica 方块属性无效。");
            }
            // Bits per entry start at 2 and grow until 2^bits covers the palette. A palette of 5
            // needs 3 bits, and a palette of 1 still uses 2.
            int bits = 2; while ((1 << bits) < palette.Count) bits++;
            // The array must hold exactly ceil(volume*bits/64) longs. For example, volume 100 at 3
            // bits is 300 bits, which needs 5 longs.
            if (r["BlockStates"] is not NbtLongArray packed || packed.Value.Length != (volume * bits + 63) / 64) throw new InvalidDataException("Litematica 方块数组长度与区域体积不符。");
            ulong mask = (1UL << bits) - 1;
            // Entries are packed back to back, so one can straddle two longs. When bit+bits
            // exceeds 64, the high part comes from the next word. Cancellation is polled every
            // 4096 entries.
            for (long index = 0; index < volume; index++) { if ((index & 4095) == 0) token.ThrowIfCancellationRequested(); long offset = index * bits; int word = (int)(offset / 64), bit = (int)(offset % 64); ulong id = (ulong)packed.Value[word] >>> bit; if (bit + bits > 64) id |= (ulong)packed.Value[word + 1] << 64 - bit; if ((id & mask) >= (ulong)palette.Count) throw new InvalidDataException("Litematica 存在超出调色板的方块索引，请在模组内另存修复。"); }
        }
        // Overall span per axis is max-min+1. Regions far apart can produce a span larger than int
        // even when each region is valid.
        var spans = minimum.Select((value, i) => maximum[i] - value + 1).ToArray();
        if (spans.Any(x => x > int.MaxValue)) throw new InvalidDataException("Litematica 多区域跨度过大。");
        return new SchematicPlan(path, filename, hash, bytes, dataVersion.Value, (int)spans[0], (int)spans[1], (int)spans[2], "litematica", version.Value, regions.Count);
    }

    /// <summary>只在实例内已有 Litematica 与 malilib 时返回官方默认蓝图目录。</summary>
    public static string DirectoryFor(ContentInstance instance)
    {
        var modsPath = SafePaths.Under(instance.GameDirectory, "mods"); var mods = new HashSet<string>(StringComparer.Ordinal);
        // Only the first 500 files matching "*.jar" are read, so renamed ".disabled" jars do not
        // count as installed.
        if (Directory.Exists(modsPath)) foreach (var file in Directory.EnumerateFiles(modsPath, "*.jar").Take(500)) foreach (var id in ModrinthService.ReadModIds(file)) mods.Add(id);
        if (!mods.Contains("litematica") || !mods.Contains("malilib")) throw new InvalidDataException("当前实例需要 Litematica 和 malilib。请从下载中心安装兼容版本后重试。");
        var configFile = SafePaths.Under(instance.GameDirectory, "config/litematica.json");
        if (File.Exists(configFile))
        {
            // The config is refused above 1 MiB before it is read into memory.
            if (new FileInfo(configFile).Length > 1 << 20) throw new InvalidDataException("Litematica 配置过大，请在模组内管理蓝图目录。");
            using var doc = JsonDocument.Parse(File.ReadAllBytes(configFile), new JsonDocumentOptions { MaxDepth = 24 });
            if (doc.RootElement.TryGetProperty("Generic", out var generic))
            {
                if (generic.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Litematica Generic 配置无效。");
                if (generic.TryGetProperty("customSchematicBaseDirectoryEnabled", out var enabled))
                {
                    if (enabled.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw new InvalidDataException("Litematica 自定义目录开关无效。");
                    if (enabled.GetBoolean())
                    {
                        if (!generic.TryGetProperty("customSchematicBaseDirectory", out var custom) || custom.ValueKind is not JsonValueKind.String || string.IsNullOrWhiteSpace(custom.GetString())) throw new InvalidDataException("Litematica 已启用自定义目录，但路径为空。");
                        // Any "." or ".." segment is refused, with both slash styles treated as
                        // separators.
                        var raw = custom.GetString()!; if (raw.Replace('\\', '/').Split('/').Any(x => x is "." or "..")) throw new InvalidDataException("Litematica 自定义目录包含含糊的相对路径，请在模组内管理。");
                        // A relative setting resolves against the game directory. The root's
                        // trailing separator is trimmed so the prefix test below is consistent.
                        var configured = Path.GetFullPath(raw, instance.GameDirectory); var root = Path.GetFullPath(instance.GameDirectory).TrimEnd(Path.DirectorySeparatorChar);
                        // Appending the separator stops a sibling such as "game2" from passing as
                        // inside "game". The comparison ignores case.
                        if (!configured.Equals(root, StringComparison.OrdinalIgnoreCase) && !configured.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Litematica 自定义目录不属于所选实例，请在模组内管理，启动器不会写入其他位置。");
                        SafePaths.NoLinks(configured); return configured;
                    }
                }
            }
        }
        // Used when the config file, the Generic object or the switch is absent, or when the
        // switch is false.
        return SafePaths.Under(instance.GameDirectory, "schematics");
    }
}
