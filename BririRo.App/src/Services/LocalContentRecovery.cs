/*
 * Moves a mod, shader or resource pack out of an instance's content folder into a per-instance
 * trash folder, lists what was moved, and puts it back on request. Each removal gets its own
 * directory named by a 32-hex-digit GUID, holding the moved file as "payload" and an "entry.json"
 * record with its length and SHA-256. List and RestoreAsync both read records through Read, which
 * rejects any record that does not match its directory, kind or instance. RemoveAsync and
 * RestoreAsync refuse while the game runs. They hold exclusive lock files for the whole operation,
 * and RestoreAsync re-hashes the payload before moving it.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using BririRo.Core.Models;
using BririRo.Update;

namespace BririRo.App.Services;

/// <summary>
/// Label shows the filename and the removal time in local time, formatted as year-month-day
/// hour:minute.
/// </summary>
public sealed record RemovedContentFile(int SchemaVersion, string EntryId, string VersionId, string Filename, string Kind, long Length, string Sha256, DateTimeOffset RemovedUtc) {
    public string Label => Filename + " · " + RemovedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
}

public sealed class LocalContentRecovery(MinecraftGameService game) {
    /// <summary>
    /// Resolves the directory the instance actually runs in, which may be the shared game directory
    /// or a separate per-version one, so the trash folder follows the instance.
    /// </summary>
    private static string RunDirectory(LauncherSettings settings, string id) => ModrinthService.DetectInstance(settings.GameDirectory, id, settings.RunDirectory).GameDirectory;
    private static string Trash(string run) => SafePaths.Under(run, ".bririro-trash");
    public string GetDirectory(LauncherSettings settings, string id) => Trash(RunDirectory(settings, id));

    private static RemovedContentFile Read(string directory, string? id) {
        string record = SafePaths.Under(directory, "entry.json");
        // Records over 16 KiB are rejected before they are deserialized.
        if(new FileInfo(record).Length > 16 * 1024) throw new InvalidDataException("移出记录过大。");
        RemovedContentFile entry = UpdateJson.Read<RemovedContentFile>(record);
        // Passing a null id (as List does) skips the instance check so the caller can filter.
        // EntryId must equal the directory's own name and parse as a plain 32-digit GUID. Filename
        // must be a bare name with no separators or invalid characters, and Sha256 must be exactly
        // 64 hex digits.
        if(entry.SchemaVersion != 1 || id != null && entry.VersionId != id || string.IsNullOrEmpty(entry.VersionId) || entry.VersionId.Length > 120 || entry.EntryId != Path.GetFileName(directory) || !Guid.TryParseExact(entry.EntryId, "N", out _) || entry.Kind is not ("mod" or "shader" or "resourcepack") || entry.Length < 0 || string.IsNullOrWhiteSpace(entry.Filename) || entry.Filename != Path.GetFileName(entry.Filename) || entry.Filename.Contains('/') || entry.Filename.Contains('\\') || entry.Filename.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !Regex.IsMatch(entry.Sha256 ?? "", "^[A-Fa-f0-9]{64}$")) throw new InvalidDataException("移出记录无效或不属于当前实例。");
        // A mod must end in ".jar" and the other kinds in ".zip", either optionally followed by
        // ".disabled", as in "x.jar.disabled".
        string extension = entry.Kind == "mod" ? ".jar" : ".zip";
        if(!entry.Filename.EndsWith(extension, StringComparison.OrdinalIgnoreCase) && !entry.Filename.EndsWith(extension + ".disabled", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("记录中的文件类型无效。");
        return entry;
    }

    public RemovedContentFile[] List(LauncherSettings settings, string id, Action? unreadable = null) {
        string trash = Trash(RunDirectory(settings, id));
        if(!Directory.Exists(trash)) return [];
        var list = new List<RemovedContentFile>();
        // Scans at most 500 entries, the same cap RemoveAsync enforces.
        foreach(string directory in Directory.EnumerateDirectories(trash).Take(500)) {
            try {
                SafePaths.NoLinks(directory);
                // Directories without a GUID name or a payload are skipped without invoking the
                // callback. This covers an entry whose file was restored but whose record could
                // not be deleted.
                if(!Guid.TryParseExact(Path.GetFileName(directory), "N", out _) || !File.Exists(SafePaths.Under(directory, "payload"))) continue;
                RemovedContentFile entry = Read(directory, null);
                if(entry.VersionId == id) list.Add(entry);
            }
            catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException) { unreadable?.Invoke(); }
        }
        // Newest removals come first.
        return list.OrderByDescending(x => x.RemovedUtc).ToArray();
    }

    public async Task<RemovedContentFile> RemoveAsync(LauncherSettings settings, string id, LocalContentFile selected, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        if(game.IsGameRunning) throw new InvalidOperationException("请先关闭 Minecraft。");
        string run = RunDirectory(settings, id);
        // FileShare.None makes a concurrent remove or restore fail to open the lock instead of
        // interleaving with this one.
        using var root = new FileStream(SafePaths.Under(settings.GameDirectory, ".bririro-content.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // A second lock is taken only when the run directory differs from the game directory (full
        // paths compared case-insensitively). Opening the same lock file twice would conflict with
        // itself.
        using var scoped = string.Equals(run, Path.GetFullPath(settings.GameDirectory), StringComparison.OrdinalIgnoreCase) ? null : new FileStream(SafePaths.Under(run, ".bririro-content.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        LocalContentFile? actual = new LocalContentManager(game).List(settings, id, selected.Kind).FirstOrDefault(x => x.Filename == selected.Filename);
        // Re-lists the folder and compares directory, length and modification time with the
        // caller's snapshot, so a stale selection is refused.
        if(actual == null || selected.VersionId != id || selected.Directory != actual.Directory || selected.Length != actual.Length || selected.ModifiedUtc != actual.ModifiedUtc) throw new IOException("文件已变化或不属于当前实例，请刷新列表。");
        string trash = Trash(run); Directory.CreateDirectory(trash);
        if(Directory.EnumerateDirectories(trash).Take(500).Count() >= 500) throw new IOException("可恢复列表已达 500 项，请先打开移出目录整理。");
        // The entry ID is a new GUID, so the directory name matches what Read and List expect.
        string source = SafePaths.Under(actual.Directory, actual.Filename), entryId = Guid.NewGuid().ToString("N"), directory = SafePaths.Under(trash, entryId);
        if(Directory.Exists(directory)) throw new IOException("移出目录冲突，请重试。");
        Directory.CreateDirectory(directory);
        string payload = SafePaths.Under(directory, "payload"), record = SafePaths.Under(directory, "entry.json");
        // On any failure while the source is still in place and no payload exists, the record and
        // the then-empty directory are removed before rethrowing. Once the move has happened,
        // nothing is undone.
        try {
            // The stream stays open, with delete sharing, through hashing and the move. The length
            // and time are checked again on the opened file.
            await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 65536, true);
            if(input.Length != selected.Length || File.GetLastWriteTimeUtc(source) != selected.ModifiedUtc) throw new IOException("文件已变化，请刷新。");
            string hash = Convert.ToHexString(await SHA256.HashDataAsync(input, token));
            var entry = new RemovedContentFile(1, entryId, id, actual.Filename, actual.Kind, input.Length, hash, DateTimeOffset.UtcNow);
            token.ThrowIfCancellationRequested();
            // The record is written before the file moves. An interruption therefore leaves a
            // record without a payload, which List skips, rather than a payload without a record.
            UpdateJson.WriteDurable(record, entry);
            token.ThrowIfCancellationRequested();
            SafePaths.NoLinks(source); File.Move(source, payload);
            return entry;
        }
        catch { if(File.Exists(source) && !File.Exists(payload)) { SafePaths.NoLinks(record); if(File.Exists(record)) File.Delete(record); if(!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory); } throw; }
    }

    /// <summary>
    /// Puts a removed file back under its original name. Never overwrites, and a mod is not
    /// restored enabled while another enabled jar declares one of its mod ids. Returns false when the
    /// file is back but the trash entry could not be cleared.
    /// </summary>
    public async Task<bool> RestoreAsync(LauncherSettings settings, string id, RemovedContentFile removed, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        if(game.IsGameRunning) throw new InvalidOperationException("请先关闭 Minecraft。");
        string run = RunDirectory(settings, id);
        using var root = new FileStream(SafePaths.Under(settings.GameDirectory, ".bririro-content.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        using var scoped = string.Equals(run, Path.GetFullPath(settings.GameDirectory), StringComparison.OrdinalIgnoreCase) ? null : new FileStream(SafePaths.Under(run, ".bririro-content.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Checks the ID format before it is used as a path segment.
        if(!Guid.TryParseExact(removed.EntryId, "N", out _)) throw new InvalidDataException("移出记录无效或不属于当前实例。");
        string directory = SafePaths.Under(Trash(run), removed.EntryId);
        SafePaths.NoLinks(directory);
        if(!Directory.Exists(directory)) throw new IOException("移出记录已不存在，请刷新列表。");
        RemovedContentFile entry = Read(directory, id);
        // Records compare by value, so any field that changed since the caller listed it fails
        // here.
        if(entry != removed) throw new IOException("移出记录已变化，请刷新列表。");
        string payload = SafePaths.Under(directory, "payload"), record = SafePaths.Under(directory, "entry.json");
        string folder = SafePaths.Under(run, ModrinthService.Folder(entry.Kind)), target = SafePaths.Under(folder, entry.Filename);
        // The payload stays open (sharing only read and delete) from its hash check until the move.
        await using var input = new FileStream(payload, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 65536, true);
        // ToHexString yields upper case while stored hashes may be either case, hence the
        // case-insensitive comparison.
        if(input.Length != entry.Length || !Convert.ToHexString(await SHA256.HashDataAsync(input, token)).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("移出目录中的文件已变化，未恢复。");
        if(File.Exists(target) || Directory.Exists(target)) throw new IOException("目标位置已有同名文件，不覆盖。");
        // 恢复为启用状态前拦截重复模组 ID。
        if(entry.Kind == "mod" && !entry.Filename.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase) && Directory.Exists(folder)) LocalContentManager.RefuseDuplicateModIds(payload, folder);
        token.ThrowIfCancellationRequested();
        Directory.CreateDirectory(folder);
        SafePaths.NoLinks(payload); SafePaths.NoLinks(target);
        // With overwrite false, a file that appeared at the target after the existence check makes
        // the move throw rather than be replaced.
        File.Move(payload, target, false);
        // The handle is released before the trash entry is cleared.
        await input.DisposeAsync();
        // Returning false means the file is back but its record and directory remain. List then
        // hides that entry because its payload is gone.
        try { File.Delete(record); Directory.Delete(directory); return true; }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
