/*
 * Lists installed mods, shader packs and resource packs in an instance folder, and enables or
 * disables one by renaming it. List returns LocalContentFile snapshots, labelled from a
 * ".bririro-content.json" index kept beside the content folder. Toggle accepts only a snapshot
 * taken for the same version and folder whose size and timestamp still match. It holds exclusive
 * lock files during the rename and adds or strips the ".disabled" suffix. Re-enabling a mod is
 * refused if an enabled jar shares one of its mod ids.
 */
using BririRo.Update;

namespace BririRo.App.Services;

/// <summary>一个已安装内容的只读视图。状态由文件名可逆启用或禁用它。</summary>
public sealed record LocalContentFile(string Filename, string Kind, long Length, DateTime ModifiedUtc, string VersionId, string Directory, string? Description = null)
{
    /// <summary>没有禁用后缀的文件视为启用。</summary>
    public bool Enabled => !Filename.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase);
    /// <summary>界面显示标题，并用明确文字标出启用/禁用状态。</summary>
    public string Label => (Description ?? Filename) + (Enabled ? " · 文件可用" : " · 已停用");
}

/// <summary>只管理当前版本/运行配置对应目录内的模组、光影和资源包。</summary>
public sealed class LocalContentManager
{
    private readonly MinecraftGameService _game;
    public LocalContentManager(MinecraftGameService game) => _game = game;
    public LocalContentFile[] List(BririRo.Core.Models.LauncherSettings settings, string versionId, string kind)
    {
        var folder = Folder(settings, versionId, kind);
        if (!Directory.Exists(folder)) return [];
        // The index lives in the parent of the content folder. If the file is missing, no entry
        // receives a title.
        var index = SafePaths.Under(Path.GetDirectoryName(folder)!, ".bririro-content.json");
        var installed = File.Exists(index) ? UpdateJson.Read<List<InstalledContent>>(index)! : [];
        // At most 500 matching files are taken in enumeration order, and only then sorted by name.
        return Directory.EnumerateFiles(folder).Where(x => Allowed(Path.GetFileName(x), kind)).Take(500).Select(x =>
        {
            // Stripping ".disabled" lets a disabled file match its index entry. For example,
            // "sodium.jar.disabled" is looked up as "sodium.jar".
            SafePaths.NoLinks(x); var info = new FileInfo(x); var original = info.Name.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase) ? info.Name[..^".disabled".Length] : info.Name;
            var owner = installed.FirstOrDefault(a => a.Kind == kind && a.Filename.Equals(original, StringComparison.OrdinalIgnoreCase));
            // Files without an index entry get a null description, so Label falls back to the
            // filename.
            return new LocalContentFile(info.Name, kind, info.Length, info.LastWriteTimeUtc, versionId, folder, owner is null ? null : owner.Title + " · " + owner.Version + " · Modrinth");
        }).OrderBy(x => x.Filename, StringComparer.OrdinalIgnoreCase).ToArray();
    }
    /// <summary>
    /// Mods must end in ".jar", and the other kinds in ".zip", either alone or followed by
    /// ".disabled". For example, "pack.zip.disabled" passes for a shader.
    /// </summary>
    private static bool Allowed(string? name, string kind) => name is not null && name.EndsWith(kind is "mod" ? ".jar" : ".zip", StringComparison.OrdinalIgnoreCase) || name is not null && name.EndsWith((kind is "mod" ? ".jar" : ".zip") + ".disabled", StringComparison.OrdinalIgnoreCase);
    private static string Folder(BririRo.Core.Models.LauncherSettings settings, string versionId, string kind)
    {
        if (kind is not ("mod" or "shader" or "resourcepack")) throw new InvalidDataException("内容类型无效。");
        // The kind is checked first, so only these three kinds ever reach ModrinthService.Folder.
        var instance = ModrinthService.DetectInstance(settings.GameDirectory, versionId, settings.RunDirectory); return SafePaths.Under(instance.GameDirectory, ModrinthService.Folder(kind));
    }

    /// <summary>可逆启用/禁用：只重命名本目录条目。</summary>
    public void Toggle(BririRo.Core.Models.LauncherSettings settings, string versionId, LocalContentFile file)
    {
        if (_game.IsGameRunning) throw new InvalidOperationException("先关闭 Minecraft，再更改游戏文件。");
        // The name must be a bare file name with no directory part and an allowed extension.
        if (file.Filename != Path.GetFileName(file.Filename) || file.Filename.Contains('/') || file.Filename.Contains('\\') || !Allowed(file.Filename, file.Kind)) throw new InvalidDataException("内容文件名无效。");
        var folder = Folder(settings, versionId, file.Kind);
        // A snapshot listed for another version, or for a folder that now resolves differently, is
        // refused.
        if (versionId != file.VersionId || !folder.Equals(file.Directory, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("文件不属于当前实例，请重新选择。");
        var gameDirectory = Path.GetFullPath(settings.GameDirectory); var runDirectory = Path.GetFullPath(settings.RunDirectory ?? settings.GameDirectory);
        // FileShare.None holds the lock files open until the method returns. A second Toggle
        // running at the same time fails to open them instead of racing the rename.
        using var rootLock = new FileStream(SafePaths.Under(settings.GameDirectory, ".bririro-content.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // A second lock is taken only when the run directory differs from the game directory.
        using var runLock = runDirectory.Equals(gameDirectory, StringComparison.OrdinalIgnoreCase) ? null : new FileStream(SafePaths.Under(runDirectory, ".bririro-content.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var path = SafePaths.Under(folder, file.Filename); var info = new FileInfo(path);
        // Length and last-write time must equal the listed snapshot, so a file replaced since
        // listing is not renamed.
        if (!info.Exists || info.Length != file.Length || info.LastWriteTimeUtc != file.ModifiedUtc) throw new IOException("文件已改变，请刷新列表后重新选择。");
        // An enabled file gains ".disabled", and a disabled file loses it.
        var target = SafePaths.Under(folder, file.Enabled ? file.Filename + ".disabled" : file.Filename[..^".disabled".Length]);
        // An existing file with the target name is never overwritten.
        if (File.Exists(target)) throw new IOException("目标文件已存在，不覆盖其他版本。");
        if (!file.Enabled && file.Kind == "mod")
        {
            // 重新启用前拦截重复模组 ID。
            RefuseDuplicateModIds(path, folder);
        }
        // The overwrite flag is false, so a target created after the existence check still makes
        // the move fail.
        File.Move(path, target, false);
    }

    /// <summary>Throws when an enabled jar in the folder declares one of the given jar's mod ids.</summary>
    internal static void RefuseDuplicateModIds(string jar, string folder)
    {
        // Only "*.jar" files are compared, so the jar being re-enabled, which still ends in
        // ".disabled", is not checked against itself. The first shared mod id throws.
        var requested = ModrinthService.ReadModIds(jar); foreach (var existing in Directory.EnumerateFiles(folder, "*.jar")) { SafePaths.NoLinks(existing); if (requested.Overlaps(ModrinthService.ReadModIds(existing))) throw new InvalidOperationException("已有相同模组 ID 的启用文件；请先检查版本冲突。"); }
    }
}
