namespace BririRo.Core.Models;

/// <summary>
/// An installed version as listed from versions/&lt;id&gt;; Type and JavaMajor stay null when its metadata
/// does not say.
/// </summary>
public sealed record GameInstance(
    string Id,
    string DisplayName,
    string Directory,
    string VersionId,
    MinecraftVersionType? Type,
    int? JavaMajor,
    bool IsModded);
