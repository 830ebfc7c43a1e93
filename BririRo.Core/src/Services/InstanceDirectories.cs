namespace BririRo.Core.Services;

/// <summary>
/// Where a version runs: a shared instance uses the game root itself, an isolated one its own
/// folder under instances/, kept apart from versions/&lt;id&gt; which only holds the client files.
/// </summary>
public static class InstanceDirectories
{
    private const string IsolatedFolder = "instances";
    private const string PackMarker = ".bririro-pack.json";

    /// <summary>
    /// Also validates the id, so callers use it to refuse an id that cannot be one folder name.
    /// </summary>
    public static string Resolve(string root, string? versionId, bool isolated)
    {
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (versionId is not null) Validate(versionId);
        if (!isolated) return full;
        if (versionId is null) throw new ArgumentException("独立目录需要选择游戏版本。", nameof(versionId));
        return Path.Combine(full, IsolatedFolder, versionId);
    }

    /// <summary>
    /// A modpack import publishes its run folder with the pack marker, so the marker's presence
    /// identifies the version as an imported pack.
    /// </summary>
    public static bool IsImportedPack(string gameDirectory, string? versionId) =>
        versionId is not null && File.Exists(Path.Combine(Resolve(gameDirectory, versionId, true), PackMarker));

    private static void Validate(string id)
    {
        // Windows drops trailing dots and spaces from folder names, so such an id would name
        // another folder there.
        if (string.IsNullOrWhiteSpace(id) || id.EndsWith('.') || id.EndsWith(' ')
            || id.IndexOfAny(['/', '\\', ':', '*', '?', '"', '<', '>', '|']) >= 0 || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id.Any(char.IsControl))
            throw new ArgumentException("游戏版本编号无效。", "versionId");
    }
}
