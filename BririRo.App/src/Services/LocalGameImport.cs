/*
 * Takes a directory the user picked and finds the Minecraft root whose "versions" folder holds
 * valid versions. It tries the pick itself and its ".minecraft" child. It also tries the parent
 * when the pick is "versions", or the grandparent when the pick is a folder inside "versions", and
 * in that last case the picked folder becomes the preferred version. The first candidate with at
 * least one valid version wins, and its version IDs are returned sorted in descending order.
 */
using System.IO;
using System.Text.Json;
using BririRo.Core.Services;
using BririRo.Update;

namespace BririRo.App.Services;

public sealed record LocalGameReference(string Root, string[] Versions, string? PreferredVersion);

public static class LocalGameImport {
    public static LocalGameReference Inspect(string selectedDirectory) {
        string selected = Path.TrimEndingDirectorySeparator(Path.GetFullPath(selectedDirectory));
        SafePaths.NoLinks(selected);
        if(!Directory.Exists(selected)) throw new DirectoryNotFoundException("所选目录不存在。");
        var candidates = new List<string> { selected, Path.Combine(selected, ".minecraft") };
        string? preferred = null;
        // Picking ".../versions/1.20.1" adds the folder above "versions" as a root and prefers
        // "1.20.1".
        if(Path.GetFileName(selected).Equals("versions", StringComparison.OrdinalIgnoreCase)) candidates.Add(Path.GetDirectoryName(selected)!);
        else if(string.Equals(Path.GetFileName(Path.GetDirectoryName(selected)), "versions", StringComparison.OrdinalIgnoreCase)) { candidates.Add(Path.GetDirectoryName(Path.GetDirectoryName(selected))!); preferred = Path.GetFileName(selected); }
        // Distinct drops candidates that coincide, ignoring case, so no root is scanned twice.
        foreach(string root in candidates.Distinct(StringComparer.OrdinalIgnoreCase)) {
            string versions = SafePaths.Under(root, "versions");
            if(!Directory.Exists(versions)) continue;
            // Taking 2049 detects "more than 2048" without enumerating every directory.
            string[] raw = Directory.EnumerateDirectories(versions).Take(2049).ToArray();
            if(raw.Length > 2048) throw new InvalidDataException("版本目录过多，请先整理为不超过 2048 个版本。");
            var list = new List<string>();
            foreach(string directory in raw) {
                SafePaths.NoLinks(directory);
                string id = Path.GetFileName(directory), metadata = SafePaths.Under(directory, id + ".json");
                // Folders without a metadata file named after themselves are skipped, while
                // malformed ones abort the whole inspection.
                if(!File.Exists(metadata)) continue;
                if(new FileInfo(metadata).Length > 4L * 1024 * 1024) throw new InvalidDataException("版本元数据过大：" + id);
                using var document = JsonDocument.Parse(File.ReadAllBytes(metadata));
                // The JSON "id" must equal the folder name exactly.
                if(!document.RootElement.TryGetProperty("id", out var value) || value.GetString() != id) throw new InvalidDataException("版本目录与元数据编号不一致：" + id);
                // The result is discarded; any exception it raises aborts the inspection.
                InstanceDirectories.Resolve(root, id, false);
                list.Add(id);
            }
            // The preferred version is kept only when it passed validation.
            if(list.Count > 0) return new(root, list.OrderDescending(StringComparer.OrdinalIgnoreCase).ToArray(), preferred != null && list.Contains(preferred) ? preferred : null);
        }
        // Reached when no candidate held a valid version.
        throw new InvalidDataException("未找到有效版本。请选择 .minecraft、versions、versions/版本名，或包含 .minecraft 的 PCL / HMCL 游戏目录。");
    }
}
