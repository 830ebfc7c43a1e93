/*
 * Lists a launcher instance's Minecraft worlds and the data packs inside them, checks a chosen ZIP
 * data pack, installs it into one world, and backs up a world to a ZIP file. Each world-level call
 * first resolves the world with ValidateWorld, which depends on InstanceRoot to check that the run
 * directory belongs to the instance. Install and backup then hold a lease from Acquire, which
 * keeps exclusive lock files and the world's session.lock open, and run BackupLockedAsync inside
 * that lease, so an install backs the world up before it writes anything. Both writers first fill
 * a uniquely named partial file, flush it to disk, check it, and only then move it into place
 * without overwriting; their finally blocks remove the partial file when any step fails.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BririRo.Core.Models;
using BririRo.Update;

namespace BririRo.App.Services;

public sealed class WorldSaveService(MinecraftGameService game)
{
    /// <summary>
    /// Returns the name and size of each entry directly under the world's datapacks folder; folders
    /// get size 0, and a missing folder gives an empty array. Taking 201 entries is enough to tell
    /// when there are more than 200 without enumerating the whole folder: 201 entries throws, while
    /// exactly 200 are all returned.
    /// </summary>
    public WorldDataPack[] ListDataPacks(LauncherSettings settings, string id, WorldSave world)
    {
        var root = SafePaths.Under(ValidateWorld(settings, id, world), "datapacks");
        if (!Directory.Exists(root)) return [];
        var entries = Directory.EnumerateFileSystemEntries(root).Take(201).ToArray();
        if (entries.Length > 200) throw new InvalidDataException("该存档数据包超过 200 项，请在游戏内管理。");
        return entries.Select(path =>
        {
            SafePaths.NoLinks(path);
            return new WorldDataPack(Path.GetFileName(path), File.Exists(path) ? new FileInfo(path).Length : 0);
        }).ToArray();
    }
    /// <summary>
    /// The run directory is accepted only if it matches, ignoring case, either the shared instance
    /// directory or the isolated directory resolved under it; a null RunDirectory falls back to the
    /// shared one. It also requires versions/{id}/{id}.json under the shared root, so a removed
    /// version fails here before any save is touched. Every world path in this class is built from
    /// this result.
    /// </summary>
    private static string InstanceRoot(LauncherSettings settings, string id)
    {
        var sharedRoot = BririRo.Core.Services.InstanceDirectories.Resolve(settings.GameDirectory, id, isolated: false);
        var root = Path.GetFullPath(settings.RunDirectory ?? sharedRoot);
        if (!root.Equals(sharedRoot, StringComparison.OrdinalIgnoreCase) &&
            !root.Equals(BririRo.Core.Services.InstanceDirectories.Resolve(sharedRoot, id, isolated: true),
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("存档目录不属于当前实例。");
        SafePaths.NoLinks(root);
        if (!File.Exists(SafePaths.Under(sharedRoot, $"versions/{id}/{id}.json")))
            throw new InvalidDataException("当前版本已不存在，请刷新版本列表。");
        return root;
    }
    public string GetWorldDirectory(LauncherSettings settings, string id, WorldSave world) =>
        ValidateWorld(settings, id, world);

    public int DataPackFormat(LauncherSettings settings, string id) =>
        ReadDataPackFormat(settings, id).Major;

    /// <summary>
    /// InstanceRoot is called only for its checks and its result is discarded. The client jar is
    /// found through the Minecraft version reported by DetectInstance rather than through id, and
    /// the version.json inside it must name that same version.
    /// </summary>
    public PackFormatVersion ReadDataPackFormat(LauncherSettings settings, string id)
    {
        InstanceRoot(settings, id);
        var instance = ModrinthService.DetectInstance(settings.GameDirectory, id, settings.RunDirectory);
        var jar = SafePaths.Under(settings.GameDirectory,
            $"versions/{instance.MinecraftVersion}/{instance.MinecraftVersion}.jar");
        if (!File.Exists(jar)) throw new InvalidDataException(
            "缺少原版客户端，请先在下载页修复该游戏版本，再添加数据包。");
        using var fs = new FileStream(jar, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var archive = new ZipArchive(fs, ZipArchiveMode.Read);
        using var document = JsonDocument.Parse(ZipIntegrity.ReadManifest(
            archive.GetEntry("version.json") ??
            throw new InvalidDataException("该游戏版本未提供可识别的数据包格式，暂不支持自动添加。")));
        var root = document.RootElement;
        // GetProperty throws KeyNotFoundException when "id" is missing, and GetString throws when
        // it is not a string or null, so a malformed manifest fails here as well.
        if (root.GetProperty("id").GetString() != instance.MinecraftVersion)
            throw new InvalidDataException("客户端与所选 Minecraft 版本不符。");
        return DataPackFormats.ReadClient(root);
    }

    /// <summary>
    /// Throws through RequireCompatible when the plan does not fit the client; the target format is
    /// returned so the caller can show it.
    /// </summary>
    public PackFormatVersion CheckDataPackCompatibility(LauncherSettings settings, string id, DataPackPlan plan)
    {
        var target = ReadDataPackFormat(settings, id);
        DataPackFormats.RequireCompatible(plan, target);
        return target;
    }
    /// <summary>
    /// Static and read-only: it builds the DataPackPlan that InstallDataPackAsync rebuilds and
    /// compares later, so the SHA-256 and byte count tie the plan to the exact file. The stream is
    /// hashed first and then rewound to position 0 so that ZipArchive reads it from the start.
    /// </summary>
    public static async Task<DataPackPlan> InspectDataPackAsync(string path, CancellationToken token)
    {
        SafePaths.NoLinks(path); path = Path.GetFullPath(path);
        var name = MrpackImportService.ValidatePath(Path.GetFileName(path), false);
        if (!name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("请选择 ZIP 数据包，不接受 JAR 或程序文件。");
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, true);
        // MaximumPackBytes is 134217728, which is 128 MiB; this limit applies to the compressed
        // file.
        if (input.Length > MaximumPackBytes) throw new InvalidDataException("数据包 ZIP 超过 128 MiB。");
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(input, token)); input.Position = 0;
        using var zip = new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: true);
        if (zip.Entries.Count > 10000)
            throw new InvalidDataException("数据包文件数超过 1 万项。");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0; var hasData = false; var buffer = new byte[131072];
        foreach (var entry in zip.Entries)
        {
            token.ThrowIfCancellationRequested();
            // The trailing slash is trimmed so a folder entry and a file with the same name
            // collide, and the case-insensitive set treats "Data/x" and "data/x" as duplicates.
            var full = MrpackImportService.ValidatePath(entry.FullName.TrimEnd('/'), false);
            // The upper 16 bits of ExternalAttributes hold the Unix mode, where file type 0xA000
            // is a symbolic link; 0x400 in the low bits is the Windows reparse-point attribute.
            // Either one, or a repeated path, rejects the whole pack.
            if (!names.Add(full) || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000 ||
                (entry.ExternalAttributes & 0x400) != 0)
                throw new InvalidDataException("数据包包含重复路径或文件链接。");
            // The sum uses each entry's declared uncompressed Length; checked turns an overflow
            // into OverflowException before it can wrap past the 512 MiB limit.
            total = checked(total + entry.Length);
            if (total > 512L * 1024 * 1024) throw new InvalidDataException("数据包解压大小超过 512 MiB。");
            if (!entry.FullName.EndsWith('/'))
            {
                // The match is ordinal, so only lowercase "data/" counts. "data/ns/file.json"
                // splits into 3 segments and passes, while "data/file.json" has only 2 and fails;
                // the namespace may use only lowercase letters, digits, underscore, dot and
                // hyphen.
                if (full.StartsWith("data/", StringComparison.Ordinal))
                {
                    var segments = full.Split('/');
                    if (segments.Length < 3 || !System.Text.RegularExpressions.Regex.IsMatch(segments[1],
                        "^[a-z0-9_.-]+$")) throw new InvalidDataException("数据包命名空间无效。");
                    hasData = true;
                }
                // Every file is read in full and its CRC is built up and checked against the
                // entry; reading stops as soon as the bytes exceed the declared Length, so an
                // understated size fails without decompressing the whole stream.
                await using var content = entry.Open();
                uint crc = ZipIntegrity.Initial; long bytes = 0;
                while (await content.ReadAsync(buffer, token) is > 0 and var read)
                {
                    bytes += read;
                    if (bytes > entry.Length)
                        throw new InvalidDataException("数据包内容大小不符。");
                    crc = ZipIntegrity.Append(crc, buffer, read);
                }
                if (bytes != entry.Length)
                    throw new InvalidDataException("数据包内容不完整。");
                ZipIntegrity.Verify(crc, entry);
            }
        }
        // At least one file must sit under data/<namespace>/, and GetEntry matches the exact name,
        // so pack.mcmeta has to be at the ZIP root and not inside an extra folder.
        if (!hasData) throw new InvalidDataException("未找到根 data/命名空间 内容；暂不支持只有叠加层的包。");
        using var document = JsonDocument.Parse(ZipIntegrity.ReadManifest(zip.GetEntry("pack.mcmeta") ?? throw new InvalidDataException("ZIP 根目录缺少 pack.mcmeta，请勿选择套有额外文件夹的压缩包。")));
        if (document.RootElement.ValueKind != JsonValueKind.Object || !document.RootElement.TryGetProperty("pack", out var pack) || pack.ValueKind != JsonValueKind.Object) throw new InvalidDataException("pack.mcmeta 缺少有效的 pack 对象。");
        var formats = DataPackFormats.ReadPackage(pack);
        // A description that is not a string, such as a text component object, is replaced with
        // fixed text. A 200-character description is cut to 180 characters plus an ellipsis, 181
        // in total.
        var description = pack.TryGetProperty("description", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() ?? "" : "含结构化描述，请在游戏内查看";
        if (description.Length > 180) description = description[..180] + "…";
        return new(path, name, hash, input.Length, formats.Primary, formats.LegacyMinimum, formats.LegacyMaximum, description, formats.Modern);
    }

    /// <summary>
    /// Order matters: validate the world, take the lease, re-inspect the archive under the lease
    /// and require it to equal plan, check the client format again, refuse name clashes and
    /// duplicate content, back up, and only then write. A file that changed after the preview is
    /// therefore rejected before the backup starts.
    /// </summary>
    public async Task<DataPackInstallResult> InstallDataPackAsync(LauncherSettings settings, string id, WorldSave world, DataPackPlan plan, string backupDestination, IProgress<WorldBackupProgress>? progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var worldRoot = ValidateWorld(settings, id, world);
        using var _ = Acquire(settings, id, worldRoot);
        var fresh = await InspectDataPackAsync(plan.Archive, token);
        if (fresh != plan) throw new IOException("数据包在预览后发生变化，请重新选择。");
        CheckDataPackCompatibility(settings, id, plan);
        var packs = SafePaths.Under(worldRoot, "datapacks"); var destination = SafePaths.Under(packs, plan.Filename);
        if (File.Exists(destination) || Directory.Exists(destination))
            throw new IOException("存档中已存在同名数据包，不会覆盖。请先在游戏中确认现有内容。");
        await using var source = new FileStream(plan.Archive, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, true);
        // The size and hash are checked a third time on the very stream that gets copied, and the
        // stream is then rewound for the copy.
        if (source.Length != plan.Bytes || Convert.ToHexString(await SHA256.HashDataAsync(source, token)) != plan.Sha256)
            throw new IOException("数据包已变化。");
        source.Position = 0;
        if (Directory.Exists(packs))
        {
            // Install is refused once 200 or more entries exist, so the folder stays within the
            // 200 that ListDataPacks accepts. Only .zip files with exactly plan.Bytes are hashed,
            // which limits hashing to real duplicate candidates.
            var existing = Directory.EnumerateFileSystemEntries(packs).Take(201).ToArray();
            if (existing.Length >= 200) throw new InvalidDataException("该存档数据包已达 200 项，请在游戏内管理。");
            foreach (var path in existing)
            {
                token.ThrowIfCancellationRequested();
                SafePaths.NoLinks(path);
                if (!File.Exists(path) || !path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ||
                    new FileInfo(path).Length != plan.Bytes) continue;
                await using var other = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, true);
                if (Convert.ToHexString(await SHA256.HashDataAsync(other, token)) == plan.Sha256)
                    throw new IOException("已安装相同内容的数据包，不会重复添加。");
            }
        }
        // The backup runs under the same lease, before anything in datapacks changes; if the
        // backup throws, the install stops with the world untouched.
        await BackupLockedAsync(worldRoot, backupDestination, progress, token);
        token.ThrowIfCancellationRequested();
        SafePaths.NoLinks(packs);
        // The flag is recorded so that the finally block removes the datapacks folder only if this
        // call created it and it is still empty.
        var createdDirectory = !Directory.Exists(packs);
        Directory.CreateDirectory(packs);
        // The partial file sits in the same folder as the destination, so the final Move is a
        // rename within one directory.
        var temporary = SafePaths.Under(packs, $".bririro-{Guid.NewGuid():N}.partial");
        var created = false;
        try
        {
            progress?.Report(new("正在添加已验证的数据包…", 0, plan.Bytes));
            // CreateNew fails if the name already exists, and created is set only after the open
            // succeeds, so finally never deletes a file this call did not create.
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true))
            {
                created = true;
                byte[] buffer = new byte[131072]; long prepared = 0; var reportAt = DateTime.UtcNow;
                for (int read; (read = await source.ReadAsync(buffer, token)) > 0;)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                    prepared += read;
                    // Progress is reported at most about once every 120 ms, after the initial
                    // report of 0 bytes.
                    if (DateTime.UtcNow - reportAt > TimeSpan.FromMilliseconds(120))
                    {
                        progress?.Report(new("正在添加已验证的数据包…", prepared, plan.Bytes));
                        reportAt = DateTime.UtcNow;
                    }
                }
                // FlushAsync empties the stream's buffer to the OS, and Flush(true) also asks the
                // OS to write it to disk before the copy is checked.
                await output.FlushAsync(token); output.Flush(true);
            }
            SafePaths.NoLinks(temporary);
            await using (var verified = new FileStream(temporary, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, true))
            {
                if (verified.Length != plan.Bytes || Convert.ToHexString(await SHA256.HashDataAsync(verified, token)) != plan.Sha256)
                    throw new IOException("写入数据包校验失败。");
            }
            token.ThrowIfCancellationRequested();
            SafePaths.NoLinks(destination);
            // With overwrite false, anything that appeared at the destination after the earlier
            // check makes Move throw instead of being replaced.
            File.Move(temporary, destination, false);
            return new(destination, backupDestination);
        }
        finally
        {
            // After a successful move the partial file no longer exists, so this cleanup runs only
            // on failure.
            if (created && File.Exists(temporary)) { SafePaths.NoLinks(temporary); File.Delete(temporary); }
            if (createdDirectory && Directory.Exists(packs) && !Directory.EnumerateFileSystemEntries(packs).Any()) Directory.Delete(packs);
        }
    }
    /// <summary>
    /// Refuses while the game is running, then opens lock files with FileShare.None: the content
    /// lock in the game directory, a second one in the instance directory when that differs, and
    /// the world's session.lock. The handles stay open until the WorldLease is disposed; if any
    /// open fails, the ones already opened are closed in reverse order.
    /// </summary>
    private WorldLease Acquire(LauncherSettings settings, string id, string world)
    {
        if (game.IsGameRunning) throw new InvalidOperationException("请先保存并关闭 Minecraft，再处理存档。");
        var files = new List<FileStream>();
        try
        {
            var instance = InstanceRoot(settings, id);
            files.Add(new FileStream(SafePaths.Under(settings.GameDirectory, ".bririro-content.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
            if (!instance.Equals(Path.GetFullPath(settings.GameDirectory),
                StringComparison.OrdinalIgnoreCase))
                files.Add(new FileStream(SafePaths.Under(instance, ".bririro-content.lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
            var sessionLock = SafePaths.Under(world, "session.lock");
            if (!File.Exists(sessionLock))
                throw new InvalidDataException("缺少 session.lock，无法确认该存档已正常关闭。请在游戏中保存退出后重试。");
            // The file must already exist; an exclusive open fails while another process keeps a
            // handle on it.
            files.Add(new FileStream(sessionLock, FileMode.Open, FileAccess.ReadWrite, FileShare.None));
            return new(files);
        }
        catch
        {
            foreach (var f in files.AsEnumerable().Reverse()) f.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Scans at most 2000 folders under saves. A folder counts as a world only if it has a
    /// non-empty level.dat; a folder that fails with one of the listed exceptions is skipped and
    /// only signalled through the callback. Results are ordered newest first by the write time of
    /// level.dat.
    /// </summary>
    public WorldSave[] List(LauncherSettings settings, string id, Action? unreadable = null,
        CancellationToken token = default)
    {
        var saves = SafePaths.Under(InstanceRoot(settings, id), "saves");
        if (!Directory.Exists(saves)) return [];
        var ok = new List<WorldSave>();
        foreach (var dir in Directory.EnumerateDirectories(saves).Take(2000))
        {
            token.ThrowIfCancellationRequested();
            try
            {
                SafePaths.NoLinks(dir);
                var level = SafePaths.Under(dir, "level.dat");
                if (File.Exists(level) && new FileInfo(level).Length > 0)
                    ok.Add(new(Path.GetFileName(dir), dir, id, File.GetLastWriteTimeUtc(level)));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                unreadable?.Invoke();
            }
        }
        return [.. ok.OrderByDescending(x => x.SavedUtc)];
    }

    sealed class WorldLease(List<FileStream> files) : IDisposable
    {
        /// <summary>
        /// Closes the handles in the reverse order from how Acquire opened them.
        /// </summary>
        public void Dispose() { foreach (var f in files.AsEnumerable().Reverse()) f.Dispose(); }
    }

    /// <summary>
    /// WorldId must be one plain path segment, so "..", "a/b" and "a\b" are all rejected. The path
    /// is then rebuilt from the instance and must equal world.Directory, ignoring case, and still
    /// contain level.dat.
    /// </summary>
    static string ValidateWorld(LauncherSettings settings, string id, WorldSave world)
    {
        if (world.InstanceId != id || string.IsNullOrWhiteSpace(world.WorldId) ||
            world.WorldId is "." or ".." || Path.GetFileName(world.WorldId) != world.WorldId ||
            world.WorldId.Contains('/') || world.WorldId.Contains('\\'))
            throw new InvalidDataException("请选择当前实例中的存档。");
        var expected = SafePaths.Under(InstanceRoot(settings, id), "saves/" + world.WorldId);
        if (!expected.Equals(world.Directory, StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(SafePaths.Under(expected, "level.dat")))
            throw new InvalidDataException("存档位置已变化，请刷新列表。");
        return expected;
    }

    /// <summary>
    /// Walks the tree with an explicit stack instead of recursion. entries counts folders and
    /// files.Count counts files, each capped at 50000. Each file's size and write time are captured
    /// here for the later Unchanged checks.
    /// </summary>
    static List<BackupFile> Enumerate(string world, CancellationToken token)
    {
        var files = new List<BackupFile>();
        var pending = new Stack<string>(); pending.Push(world);
        int entries = 0; long bytes = 0;
        while (pending.TryPop(out var directory))
        {
            token.ThrowIfCancellationRequested();
            SafePaths.NoLinks(directory);
            if (++entries > MaximumBackupEntries)
                throw new InvalidDataException("存档目录过多，当前备份上限为 5 万项。");
            foreach (var path in Directory.EnumerateFileSystemEntries(directory))
            {
                token.ThrowIfCancellationRequested();
                SafePaths.NoLinks(path);
                if (Directory.Exists(path)) { pending.Push(path); continue; }
                var rel = Path.GetRelativePath(world, path).Replace('\\', '/');
                if (rel is "session.lock") continue; // owned by this process
                // Every relative path must be non-rooted with no empty, "." or ".." segments,
                // because it becomes the ZIP entry name.
                if (Path.IsPathRooted(rel) || rel.Split('/').Any(x => x is "" or "." or ".."))
                    throw new InvalidDataException("存档中包含无效路径。");
                // The running total is checked for overflow and capped at MaximumBackupBytes,
                // which is 8 GiB.
                var info = new FileInfo(path); bytes = checked(bytes + info.Length);
                if (files.Count >= MaximumBackupEntries || bytes > MaximumBackupBytes)
                    throw new InvalidDataException("当前备份支持最多 8 GiB / 5 万个文件，请使用手动备份处理更大的存档。");
                files.Add(new(path, rel, info.Length, info.LastWriteTimeUtc));
            }
        }
        return files;
    }

    /// <summary>
    /// Compares the file's current existence, length and UTC write time with the snapshot taken by
    /// Enumerate; any difference throws IOException, which stops the backup.
    /// </summary>
    static void Unchanged(BackupFile file)
    {
        SafePaths.NoLinks(file.Path);
        var info = new FileInfo(file.Path);
        if (!info.Exists || info.Length != file.Length || info.LastWriteTimeUtc != file.ModifiedUtc)
            throw new IOException("存档文件正在变化，备份已停止。请关闭游戏与存档编辑工具后重试。");
    }

    /// <summary>
    /// The destination must be an absolute .zip path outside the world, must not exist yet, and its
    /// parent folder must exist; these checks come before the slow enumeration.
    /// </summary>
    static async Task<WorldBackupResult> BackupLockedAsync(string world, string destination, IProgress<WorldBackupProgress>? progress, CancellationToken token)
    {
        if (!Path.IsPathFullyQualified(destination) || !destination.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("请选择完整的 ZIP 备份路径。");
        destination = Path.GetFullPath(destination);
        // Refusing destination links prevents the final move from replacing
        // a link's target outside the intended directory.
        SafePaths.NoLinks(destination);
        // The separator is added before the prefix test so that a sibling is not mistaken for a
        // child: with world C:\saves\W, C:\saves\W2.zip passes but C:\saves\W\b.zip is refused.
        if (destination.Equals(world, StringComparison.OrdinalIgnoreCase) || destination.StartsWith(world.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("备份必须保存到所选世界目录之外。");
        if (File.Exists(destination) || Directory.Exists(destination)) throw new IOException("备份目标已存在，请另选文件名。");
        if (!Directory.Exists(Path.GetDirectoryName(destination))) throw new DirectoryNotFoundException("备份目标目录不存在。");
        var files = Enumerate(world, token); long total = files.Sum(x => x.Length); long done = 0; var reportAt = DateTime.UtcNow;
        var temporary = destination + ".partial-" + Guid.NewGuid().ToString("N"); var created = false;
        try
        {
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true))
            {
                created = true;
                // leaveOpen keeps output open, so disposing the archive writes its central
                // directory into output before the flush below.
                using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
                {
                    byte[] buffer = new byte[131072];
                    foreach (var file in files)
                    {
                        token.ThrowIfCancellationRequested();
                        // Each file is checked before and after its copy, and the copied count
                        // must match the snapshot length exactly.
                        Unchanged(file);
                        await using var input = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, true);
                        await using var entry = zip.CreateEntry(file.Relative, CompressionLevel.Fastest).Open();
                        long copied = 0;
                        for (int n; (n = await input.ReadAsync(buffer, token)) > 0;)
                        {
                            copied += n;
                            if (copied > file.Length) throw new IOException("存档文件大小发生变化。");
                            await entry.WriteAsync(buffer.AsMemory(0, n), token);
                            done += n;
                            if (DateTime.UtcNow - reportAt > TimeSpan.FromMilliseconds(120)) { progress?.Report(new("备份 " + file.Relative, done, total)); reportAt = DateTime.UtcNow; }
                        }
                        if (copied != file.Length) throw new IOException("存档文件读取不完整。");
                        Unchanged(file);
                    }
                }
                await output.FlushAsync(token); output.Flush(true);
            }
            // A final pass over all files after the archive is complete catches files that changed
            // after their own copy finished.
            foreach (var file in files) Unchanged(file);
            token.ThrowIfCancellationRequested();
            SafePaths.NoLinks(destination); SafePaths.NoLinks(temporary);
            File.Move(temporary, destination, false);
            progress?.Report(new("备份完成", done, total));
            return new(destination, files.Count, total);
        }
        finally
        {
            if (created && File.Exists(temporary)) { SafePaths.NoLinks(temporary); File.Delete(temporary); }
        }
    }

    /// <summary>
    /// Public entry point: validates the world and holds the lease for the whole backup, which
    /// BackupLockedAsync depends on.
    /// </summary>
    public async Task<WorldBackupResult> BackupAsync(LauncherSettings settings, string id,
        WorldSave world, string destination, IProgress<WorldBackupProgress>? progress,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var worldRoot = ValidateWorld(settings, id, world);
        using var _ = Acquire(settings, id, worldRoot);
        return await BackupLockedAsync(worldRoot, destination, progress, token);
    }

    const long MaximumBackupBytes = 8L * 1024 * 1024 * 1024;
    const int MaximumBackupEntries = 50000;
    const long MaximumPackBytes = 134217728;

    /// <summary>
    /// A snapshot of one world file: its absolute path, its ZIP entry name, and the length and UTC
    /// write time that Unchanged compares against.
    /// </summary>
    sealed record BackupFile(string Path, string Relative, long Length, DateTime ModifiedUtc);
}
