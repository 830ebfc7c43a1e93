/*
 * Keeps accounts, the selected account and version, default and recent account ids, and
 * per-version preferences, and writes them all through LauncherStateStore. Preferences live in a
 * legacy shared bank and in one bank per game directory keyed by RootKey. Each mutating method
 * changes memory first, awaits SaveAsync, and on failure restores the earlier values and rethrows,
 * so observers see what was last saved.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BririRo.Core.Config;
using BririRo.Core.Models;
using BririRo.Core.Services;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;

namespace BririRo.App.ViewModels;

/// <summary>Owns observable launcher state and persists its public invariant: selections and mutations stay behind its methods.</summary>
public partial class LauncherSession : ObservableObject
{
    private readonly LauncherStateStore _store;
    /// <summary>
    /// Directory the legacy bank belongs to; the stored value wins over the constructor argument.
    /// When null, the legacy bank answers for any directory.
    /// </summary>
    private readonly string? _legacyGameDirectory;
    public ObservableCollection<PlayerAccount> Accounts { get; } = [];
    [ObservableProperty] public partial PlayerAccount? SelectedAccount { get; set; }
    [ObservableProperty] public partial string? SelectedVersionId { get; set; }
    [ObservableProperty] public partial Guid? DefaultAccountId { get; set; }
    [ObservableProperty] public partial Guid? RecentAccountId { get; set; }
    /// <summary>Compatibility read of the legacy shared bank; root-aware UI must use GetInstancePreferences.</summary>
    public Dictionary<string, InstancePreferences> InstancePreferences { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// RootKey hash of a game directory mapped to that directory's version-id bank.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, InstancePreferences>> _rootPreferences = new(StringComparer.OrdinalIgnoreCase);

    public LauncherSession(LauncherStateStore store, LauncherState state, string? legacyGameDirectory = null)
    {
        _store = store;
        _legacyGameDirectory = state.LegacyGameDirectory ?? legacyGameDirectory;
        if (state.RootPreferences is not null)
            foreach (var (key, bank) in state.RootPreferences)
                _rootPreferences[key] = new Dictionary<string, InstancePreferences>(bank, StringComparer.OrdinalIgnoreCase);
        foreach (var account in state.Accounts) Accounts.Add(account);
        if (state.InstancePreferences is not null)
            foreach (var (id, preferences) in state.InstancePreferences) InstancePreferences[id] = preferences;
        // Default falls back to the stored selection, then the first account; null when there are
        // no accounts.
        DefaultAccountId = state.DefaultAccountId ?? state.SelectedAccountId ?? Accounts.FirstOrDefault()?.Id;
        RecentAccountId = state.RecentAccountId ?? state.SelectedAccountId;
        // Selection prefers the default, then the stored selection, then the first account.
        SelectedAccount = Accounts.FirstOrDefault(a => a.Id == DefaultAccountId)
            ?? Accounts.FirstOrDefault(a => a.Id == state.SelectedAccountId)
            ?? Accounts.FirstOrDefault();
        SelectedVersionId = state.SelectedVersionId;
    }

    /// <summary>
    /// The full path is trimmed of a trailing separator and upper-cased before hashing, so
    /// C:\Games\mc\ and c:\games\MC give the same hex key.
    /// </summary>
    private static string RootKey(string directory) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant())));

    public InstancePreferences GetInstancePreferences(string? versionId, string? gameDirectory = null)
    {
        if (gameDirectory is not null && _rootPreferences.TryGetValue(RootKey(gameDirectory), out var root) && root.TryGetValue(versionId!, out var value)) return value;
        // Without a root entry, the legacy bank is used only when no directory is given, no legacy
        // directory is known, or the directory hashes equal to it; any other root gets fresh
        // defaults, so legacy settings never spread to a new root.
        return gameDirectory is not null && _legacyGameDirectory is not null && RootKey(gameDirectory) != RootKey(_legacyGameDirectory)
            ? new() : InstancePreferences.GetValueOrDefault(versionId!) ?? new InstancePreferences();
    }
    public LauncherSettings GetEffectiveSettings(string? versionId, LauncherSettings global)
    {
        var preferences = GetInstancePreferences(versionId, global.GameDirectory);
        // The run directory is isolated when the preference asks for it or the version is an
        // imported pack, whatever the stored flag says.
        return preferences.ApplyTo(global) with { RunDirectory = InstanceDirectories.Resolve(global.GameDirectory, versionId, preferences.Isolated || InstanceDirectories.IsImportedPack(global.GameDirectory, versionId)) };
    }
    public async Task SetInstancePreferencesAsync(string? versionId, InstancePreferences value, string? gameDirectory = null)
    {
        // Validation and the imported-pack rule run before any state changes, so a rejected value
        // leaves both banks untouched.
        value.Validate();
        if (gameDirectory is not null && InstanceDirectories.IsImportedPack(gameDirectory, versionId) && !value.Isolated)
            throw new InvalidDataException("整合包必须使用独立目录，以保护已有配置与存档。");
        var bank = InstancePreferences;
        if (gameDirectory is not null)
        {
            var key = RootKey(gameDirectory);
            if (!_rootPreferences.TryGetValue(key, out bank!)) _rootPreferences[key] = bank = new(StringComparer.OrdinalIgnoreCase);
        }
        // Kept so a failed save can restore it, or remove the key if it was new.
        var previous = bank.GetValueOrDefault(versionId!);
        bank[versionId!] = value;
        try
        {
            await SaveAsync();
            // Raised only after the save succeeds, so bound views never show unsaved preferences.
            OnPropertyChanged(nameof(InstancePreferences));
        }
        catch
        {
            if (previous is null) bank.Remove(versionId!);
            else bank[versionId!] = previous;

            throw;
        }
    }

    public async Task AddOfflineAccountAsync(string name)
    {
        name = name.Trim();
        var account = OfflineAccount.Create(name);
        // Duplicates are checked on the name Create produced, ignoring case, before any state
        // changes.
        if (Accounts.Any(a => string.Equals(a.PlayerName, account.PlayerName, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("该玩家名已存在。");
        var previous = SelectedAccount;
        var recent = RecentAccountId;
        Accounts.Add(account);
        SelectedAccount = account;
        RecentAccountId = account.Id;
        // The new account becomes default only when none exists; rollback clears the default only
        // in that case.
        DefaultAccountId ??= account.Id;
        try { await SaveAsync(); }
        catch
        {
            Accounts.Remove(account);
            SelectedAccount = previous;
            RecentAccountId = recent;
            if (DefaultAccountId == account.Id) DefaultAccountId = null;

            throw;
        }
    }

    public async Task SelectAccountAsync(PlayerAccount account)
    {
        if (!Accounts.Contains(account)) throw new InvalidOperationException("账户不存在。");
        var previous = SelectedAccount;
        var recent = RecentAccountId;
        SelectedAccount = account;
        RecentAccountId = account.Id;
        try
        {
            await SaveAsync();
        }
        catch
        {
            SelectedAccount = previous;
            RecentAccountId = recent;

            throw;
        }
    }

    public async Task RenameAccountAsync(PlayerAccount account, string name)
    {
        var index = Accounts.IndexOf(account);
        if (index < 0) throw new InvalidOperationException("账户不存在。");
        // A new account object is built from the trimmed name; every id pointing at the old
        // account is re-pointed to the replacement's.
        var replacement = OfflineAccount.Create(name.Trim());
        // The renamed account is excluded, so changing only the letter case of its own name is
        // allowed.
        if (Accounts.Any(a => a != account && string.Equals(a.PlayerName, replacement.PlayerName, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("该玩家名已存在。");
        var previousSelected = SelectedAccount; var previousDefault = DefaultAccountId; var previousRecent = RecentAccountId;
        Accounts[index] = replacement;
        if (SelectedAccount == account) SelectedAccount = replacement;
        if (DefaultAccountId == account.Id) DefaultAccountId = replacement.Id;
        if (RecentAccountId == account.Id) RecentAccountId = replacement.Id;
        try
        {
            await SaveAsync();
        }
        catch
        {
            Accounts[index] = account;
            SelectedAccount = previousSelected;
            DefaultAccountId = previousDefault;
            RecentAccountId = previousRecent;
            throw;
        }
    }

    public async Task DeleteAccountAsync(PlayerAccount account)
    {
        var index = Accounts.IndexOf(account);
        if (index < 0) throw new InvalidOperationException("账户不存在。");
        var previousSelected = SelectedAccount;
        var previousDefault = DefaultAccountId; var previousRecent = RecentAccountId;
        Accounts.RemoveAt(index);
        // Chosen while DefaultAccountId still holds its old value: if the deleted account was the
        // default, no match remains and the first remaining account is picked.
        if (SelectedAccount == account) SelectedAccount = Accounts.FirstOrDefault(a => a.Id == DefaultAccountId) ?? Accounts.FirstOrDefault();
        // The default moves to the first remaining account and a deleted recent account gives way
        // to the new selection; both become null when the list empties.
        if (DefaultAccountId == account.Id) DefaultAccountId = Accounts.FirstOrDefault()?.Id;
        if (RecentAccountId == account.Id) RecentAccountId = SelectedAccount?.Id;
        try
        {
            await SaveAsync();
        }
        catch
        {
            // Inserting at the old index puts the account back in its original position.
            Accounts.Insert(index, account);
            SelectedAccount = previousSelected;
            DefaultAccountId = previousDefault;
            RecentAccountId = previousRecent;
            throw;
        }
    }

    public async Task SetDefaultAccountAsync(PlayerAccount account)
    {
        if (!Accounts.Contains(account)) throw new InvalidOperationException("账户不存在。");
        var previous = DefaultAccountId;
        DefaultAccountId = account.Id;
        try
        {
            await SaveAsync();
        }
        catch
        {
            DefaultAccountId = previous;

            throw;
        }
    }

    public async Task SelectVersionAsync(string? id)
    {
        var previous = SelectedVersionId;
        // Any id, null included, is accepted without checking that such a version exists.
        SelectedVersionId = id;
        try { await SaveAsync(); }
        catch { SelectedVersionId = previous; throw; }
    }

    /// <summary>
    /// The account list and every bank are copied, so edits after this call do not alter the state
    /// being written; the selection is stored by id.
    /// </summary>
    public Task SaveAsync() => _store.SaveAsync(new LauncherState(
        [.. Accounts],
        SelectedAccount?.Id,
        SelectedVersionId,
        DefaultAccountId,
        RecentAccountId,
        new Dictionary<string, InstancePreferences>(InstancePreferences, StringComparer.OrdinalIgnoreCase),
        _rootPreferences.ToDictionary(x => x.Key, x => new Dictionary<string, InstancePreferences>(x.Value, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase),
        _legacyGameDirectory));
}
