/*
 * Turns a Prism / MultiMC instance ZIP, identified by a root mmc-pack.json, into an MrpackPlan.
 * Inspect caps and parses the manifest and rejects patches and jarmods. From the enabled
 * components it derives exactly one Minecraft version and at most one supported loader. It then
 * picks the single content folder, counting the files it will import and those it drops. Skip
 * decides which paths are dropped, and ContentPath later uses the plan's ContentPrefix with the
 * same Skip rules to map archive entries to instance-relative paths.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using BririRo.Core.Services;

namespace BririRo.App.Services;

internal static class PrismPackFormat
{
    /// <summary>
    /// Matched only against a path's first segment, so "logs/latest.log" is dropped while
    /// "config/logs/x.txt" is kept.
    /// </summary>
    private static readonly HashSet<string> GeneratedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "logs", "crash-reports", "screenshots", ".cache", "cache", ".fabric", ".mixin.out",
        "assets", "libraries", "versions", "runtime", "profilekeys", "quickPlay", "debug", "reports"
    };

    /// <summary>
    /// The path is relative to the content folder and uses '/' separators. For example,
    /// "saves/W/accounts.json" is dropped anywhere, while "config/usercache.json" is kept because
    /// user caches are dropped only at the root.
    /// </summary>
    private static bool Skip(string path)
    {
        var parts = path.Split('/');
        // Account and profile files are dropped wherever they appear, and user caches and launcher_
        // files only at the root.
        return GeneratedFolders.Contains(parts[0])
            || parts.Any(x => x.Equals(".DS_Store", StringComparison.OrdinalIgnoreCase) ||
                x.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase) || x is ".git" or ".svn")
            || parts[^1].Equals("accounts.json", StringComparison.OrdinalIgnoreCase)
            || parts[^1].Equals("launcher_accounts.json", StringComparison.OrdinalIgnoreCase)
            || parts[^1].Equals("launcher_profiles.json", StringComparison.OrdinalIgnoreCase)
            || (parts.Length == 1 && (path.Equals("usercache.json", StringComparison.OrdinalIgnoreCase) ||
                path.Equals("usernamecache.json", StringComparison.OrdinalIgnoreCase) ||
                path.Equals("realms_persistence.json", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("launcher_", StringComparison.OrdinalIgnoreCase)));
    }

    public static string? ContentPath(MrpackPlan plan, string entry)
    {
        // The prefix match is ordinal and case-sensitive. A plan without a prefix maps no entries.
        if (plan.ContentPrefix is null || !entry.StartsWith(plan.ContentPrefix, StringComparison.Ordinal))
        {
            return null;
        }

        // With prefix "minecraft/", the entry "minecraft/mods/a.jar" yields "mods/a.jar", and
        // "minecraft/logs/x.log" yields null.
        return Skip(entry[plan.ContentPrefix.Length..]) ? null : entry[plan.ContentPrefix.Length..];
    }

    public static MrpackPlan Inspect(string file, string hash, ZipArchive zip)
    {
        var manifest = zip.GetEntry("mmc-pack.json")
            ?? throw new InvalidDataException("支持根目录含 modrinth.index.json 的 MRPack，或含 mmc-pack.json 的普通 Prism / MultiMC ZIP。");
        // ZipArchiveEntry.Length is the uncompressed size, so this caps the manifest at 4 MiB
        // before it is read.
        if (manifest.Length > 4 * 1024 * 1024)
        {
            throw new InvalidDataException("实例清单过大。");
        }

        // Directory entries are ignored, but any file under patches/ or jarmods/ rejects the whole
        // instance.
        if (zip.Entries.Any(x => !x.FullName.EndsWith('/') &&
            (x.FullName.StartsWith("patches/", StringComparison.OrdinalIgnoreCase) ||
             x.FullName.StartsWith("jarmods/", StringComparison.OrdinalIgnoreCase))))
        {
            throw new InvalidDataException("此版不支持带自定义补丁或 JAR 修改的 Prism / MultiMC 实例。");
        }

        using var doc = JsonDocument.Parse(ZipIntegrity.ReadManifest(manifest));
        var root = doc.RootElement;
        if (root.GetProperty("formatVersion").GetInt32() != 1)
        {
            throw new InvalidDataException("Prism / MultiMC 清单版本不受支持。");
        }

        var components = root.GetProperty("components");
        // At most 32 components are accepted.
        if (components.GetArrayLength() > 32)
        {
            throw new InvalidDataException("实例组件数量超限。");
        }

        string? minecraft = null, loader = null, loaderVersion = null, intermediary = null;
        var uids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in components.EnumerateArray())
        {
            var uid = item.GetProperty("uid").GetString();
            // The uid check comes before the disabled check, so duplicate or malformed uids are
            // rejected even on disabled components.
            if (string.IsNullOrWhiteSpace(uid) || uid.Length > 120 || !uids.Add(uid))
            {
                throw new InvalidDataException("实例组件标识缺失或重复。");
            }

            if (item.TryGetProperty("disabled", out var disabled) && disabled.GetBoolean())
            {
                continue;
            }

            // "version" is preferred. "cachedVersion" is used only when "version" is missing or
            // blank.
            var value = item.TryGetProperty("version", out var version) ? version.GetString() : null;
            if (string.IsNullOrWhiteSpace(value))
            {
                value = item.TryGetProperty("cachedVersion", out var cached) ? cached.GetString() : null;
            }

            // These runtime components are skipped before the version check, so they may have no
            // version at all.
            if (uid is "org.lwjgl" or "org.lwjgl3" or "net.minecraft.java" or "net.adoptium.java" or
                "com.azul.java" or "com.ibm.java")
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidDataException($"组件缺少可确定的版本：{uid}");
            }

            // The result is discarded. Only an exception thrown by Resolve for this value affects
            // the import.
            InstanceDirectories.Resolve(Path.GetTempPath(), value, false);
            switch (uid)
            {
                case "net.minecraft":
                    minecraft = value;
                    break;
                case "net.fabricmc.intermediary":
                    intermediary = value;
                    break;
                case "net.fabricmc.fabric-loader" or "net.minecraftforge" or "net.neoforged" or "org.quiltmc.quilt-loader":
                    var nextLoader = uid switch
                    {
                        "net.fabricmc.fabric-loader" => "fabric",
                        "net.minecraftforge" => "forge",
                        "net.neoforged" => "neoforge",
                        _ => "quilt"
                    };
                    // A second enabled loader of any kind rejects the instance. Only the first one
                    // sets loader and loaderVersion.
                    if (loader is not null)
                    {
                        throw new InvalidDataException("不支持同时启用多个模组加载器。");
                    }
                    loader = nextLoader;
                    loaderVersion = value;
                    break;
                default:
                    // Any enabled component not listed above rejects the whole instance.
                    throw new InvalidDataException($"尚不支持的实例组件：{uid}");
            }
        }

        if (minecraft is null)
        {
            throw new InvalidDataException("实例没有启用明确的 Minecraft 版本。");
        }

        // Forge versions may carry the Minecraft version as a prefix. For example, with minecraft
        // "1.20.1", "1.20.1-47.2.0" becomes "47.2.0".
        if (loader == "forge" && loaderVersion?.StartsWith($"{minecraft}-", StringComparison.Ordinal) == true)
        {
            loaderVersion = loaderVersion[(minecraft.Length + 1)..];
        }

        // An intermediary is accepted only when it matches the Minecraft version exactly.
        if (intermediary is not null && intermediary != minecraft)
        {
            throw new InvalidDataException("实例包含不同版本的自定义 intermediary，不导入不兼容运行环境。");
        }

        // The root names are matched case-insensitively but de-duplicated ordinally. An archive
        // with both "minecraft/" and "Minecraft/" therefore yields two roots and is rejected.
        var rootParts = zip.Entries
            .Select(x => x.FullName.Split('/')[0])
            .Where(x => x.Equals(".minecraft", StringComparison.OrdinalIgnoreCase) ||
                x.Equals("minecraft", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (rootParts.Length > 1)
        {
            throw new InvalidDataException("实例存在多个 Minecraft 内容目录，不能确定唯一目标。");
        }

        // When neither folder exists, the prefix defaults to "minecraft/", and no entries are
        // counted as content.
        var prefix = (rootParts.FirstOrDefault() ?? "minecraft") + "/";
        var content = 0;
        var skipped = 0;
        foreach (var entry in zip.Entries.Where(x => !x.FullName.EndsWith('/') && x.FullName.StartsWith(prefix, StringComparison.Ordinal)))
        {
            var relative = entry.FullName[prefix.Length..];
            // Dropped files are counted, not rejected.
            if (Skip(relative))
            {
                skipped++;
                continue;
            }

            // ValidatePath may throw on an unacceptable path, and the mods check below uses its
            // returned form.
            relative = MrpackImportService.ValidatePath(relative, true);
            // Mods without an enabled loader would not load, so such an instance is rejected.
            if (loader is null && relative.StartsWith("mods/", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("实例含模组却没有启用受支持的加载器。");
            }

            content++;
        }

        // The instance name comes from the archive's file name, falls back to a default when
        // blank, and is cut to 64 characters, so an 80-character name keeps its first 64.
        var name = Path.GetFileNameWithoutExtension(file).Trim();
        if (string.IsNullOrEmpty(name))
        {
            name = "导入的实例";
        }

        // The pack has no download list ([]); its content comes from archive entries under the
        // prefix. The plan carries the file and skip counts.
        return new MrpackPlan(Path.GetFullPath(file), hash, name[..Math.Min(name.Length, 64)], minecraft, loader,
            loaderVersion, [], content, "prism", prefix, skipped);
    }
}
