namespace BririRo.Core.Models;

/// <summary>
/// One entry of the version manifest; IsInstalled is set by the caller with a copy.
/// </summary>
public sealed record MinecraftVersion(string Id, MinecraftVersionType Type, DateTimeOffset ReleasedAt, Uri MetadataUrl)
{
    public bool IsInstalled { get; init; }
}
