/*
 * Persists the launcher's account list, selections and per-version preferences as indented JSON in
 * launcher-state.json. Unlike the settings store, loading throws InvalidDataException on any
 * inconsistency instead of substituting defaults, and a missing file yields an empty state. Saving
 * uses the same write-temporary-then-replace sequence. A per-store semaphore keeps loads and saves
 * from overlapping.
 */
using System.Text.Json;
using BririRo.Core.Models;

namespace BririRo.Core.Config;

/// <summary>
/// Only Accounts, SelectedAccountId and SelectedVersionId are required; the optional members
/// default to null, which LoadAsync accepts and skips.
/// </summary>
public sealed record LauncherState(
    List<PlayerAccount> Accounts, Guid? SelectedAccountId, string? SelectedVersionId,
    Guid? DefaultAccountId = null, Guid? RecentAccountId = null,
    Dictionary<string, InstancePreferences>? InstancePreferences = null,
    Dictionary<string, Dictionary<string, InstancePreferences>>? RootPreferences = null,
    string? LegacyGameDirectory = null);

public sealed class LauncherStateStore {
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    readonly SemaphoreSlim _gate = new(1, 1);
    public LauncherStateStore(string directory) { FilePath = Path.Combine(Path.GetFullPath(directory), "launcher-state.json"); }
    public string FilePath { get; }

    public async Task<LauncherState> LoadAsync(CancellationToken token = default) {
        await _gate.WaitAsync(token);
        try {
            // A missing file counts as a first run: an empty account list and nothing selected.
            if (!File.Exists(FilePath)) return new LauncherState(new List<PlayerAccount>(), null, null);
            await using var stream = File.OpenRead(FilePath);
            var state = await JsonSerializer.DeserializeAsync<LauncherState>(stream, Options, token) ?? throw new InvalidDataException("账户状态文件为空。");
            // Each account must be offline, carry a valid name, and have exactly the Id that
            // OfflineAccount.CreateUuid derives from that name, so a hand-edited Id is rejected.
            if (state.Accounts is null || state.Accounts.Any(a => a.Kind != AccountKind.Offline || !OfflineAccount.IsValidName(a.PlayerName) || a.Id != OfflineAccount.CreateUuid(a.PlayerName))) {
                throw new InvalidDataException("账户状态文件包含无效数据。");
            }
            // Duplicate Ids are rejected.
            if (state.Accounts.Select(a => a.Id).Distinct().Count() != state.Accounts.Count) throw new InvalidDataException("账户状态文件包含重复玩家。");
            // Names are compared ignoring case, so Steve and steve in the same file are rejected.
            if (state.Accounts.Select(a => a.PlayerName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != state.Accounts.Count)
                throw new InvalidDataException("账户状态文件包含同名玩家。");
            if (state.InstancePreferences is not null) {
                foreach (var (versionId, preferences) in state.InstancePreferences) {
                    // This check matches the one applied to version ids nested under
                    // RootPreferences below.
                    if (string.IsNullOrWhiteSpace(versionId) || versionId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || versionId.Contains("..")) throw new InvalidDataException("版本配置编号无效。");
                    if (preferences is null) throw new InvalidDataException("版本配置不能为空。");
                    preferences.Validate();
                }
            }
            if (state.LegacyGameDirectory is not null && !Path.IsPathFullyQualified(state.LegacyGameDirectory)) throw new InvalidDataException("原游戏目录配置无效。");
            if (state.RootPreferences is not null) {
                foreach (var (hash, items) in state.RootPreferences) {
                    // Each key must be exactly 64 hex digits, so a 63-character key or one
                    // containing 'g' fails. Its inner map must not be null.
                    if (hash.Length != 64 || hash.Any(c => !Uri.IsHexDigit(c)) || items is null) throw new InvalidDataException("实例目录配置无效。");
                    foreach (var (versionId, preferences) in items) {
                        if (string.IsNullOrWhiteSpace(versionId) || versionId.Contains("..", StringComparison.Ordinal) || versionId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || preferences is null) throw new InvalidDataException("实例版本配置无效。");
                        preferences.Validate();
                    }
                }
            }
            // No exception is caught here, so file, JSON and validation errors all reach the
            // caller after the gate is released.
            return state;
        }
        finally { _gate.Release(); }
    }

    public async Task SaveAsync(LauncherState state, CancellationToken token = default) {
        await _gate.WaitAsync(token);
        var temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            // FilePath is built from a full path, so its directory is never null.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, useAsync: true)) {
                await JsonSerializer.SerializeAsync(stream, state, Options, token);
                await stream.FlushAsync(token);
            }
            if (File.Exists(FilePath)) File.Replace(temp, FilePath, FilePath + ".bak", ignoreMetadataErrors: true);
            else File.Move(temp, FilePath);
        }
        finally {
            // Deletes the temporary file left by a failed write or swap; the inner finally still
            // releases the gate if that delete throws.
            try { if (File.Exists(temp)) File.Delete(temp); } finally { _gate.Release(); }
        }
    }
}
