/*
 * Loads and saves launcher settings as indented JSON in settings.json, storing enums by name. One
 * semaphore per store serializes loads and saves. A failed load returns default settings plus a
 * warning instead of throwing. A save writes a temporary file and then swaps it into place.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BririRo.Core.Models;

namespace BririRo.Core.Config;

/// <summary>
/// Warning is null when the settings came from the file or no file existed, and holds a message
/// when defaults replaced an unreadable file.
/// </summary>
public sealed record SettingsLoadResult(LauncherSettings Settings, string? Warning);

public sealed class JsonSettingsStore {
    static readonly JsonSerializerOptions Options = new() {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
    readonly SemaphoreSlim _gate = new(1, 1);

    public JsonSettingsStore(string dataDirectory) {
        DataDirectory = Path.GetFullPath(dataDirectory);
    }

    public string DataDirectory { get; }
    public string FilePath => Path.Combine(DataDirectory, "settings.json");

    public async Task<SettingsLoadResult> LoadAsync(CancellationToken token = default) {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try {
            if (!File.Exists(FilePath)) return new SettingsLoadResult(new LauncherSettings(), null);
            await using var stream = File.OpenRead(FilePath);
            var settings = await JsonSerializer.DeserializeAsync<LauncherSettings>(stream, Options, token).ConfigureAwait(false)
                ?? throw new InvalidDataException("配置文件为空。");
            settings.Validate();
            return new SettingsLoadResult(settings, null);
        } catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException) {
            return new SettingsLoadResult(new LauncherSettings(), "无法读取原配置，已使用默认值。原文件保留：" + ex.Message);
        } finally {
            _gate.Release();
        }
    }

    public async Task SaveAsync(LauncherSettings settings, CancellationToken token = default) {
        // Validating before taking the gate lets invalid settings throw without blocking other
        // callers.
        settings.Validate();
        await _gate.WaitAsync(token).ConfigureAwait(false);
        var temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            Directory.CreateDirectory(DataDirectory);
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, useAsync: true)) {
                await JsonSerializer.SerializeAsync(stream, settings, Options, token).ConfigureAwait(false);
                await stream.FlushAsync(token).ConfigureAwait(false);
            }
            // Replace keeps the previous file as settings.json.bak, and the temporary file sits in
            // the same directory as the target.
            if (File.Exists(FilePath)) File.Replace(temporary, FilePath, FilePath + ".bak", ignoreMetadataErrors: true);
            else File.Move(temporary, FilePath);
        } finally {
            // Removes the temporary file when writing or swapping failed; the nested finally still
            // releases the gate if that delete throws.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            finally { _gate.Release(); }
        }
    }
}
