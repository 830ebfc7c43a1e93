/*
 * Defines immutable records for content projects, search result pages, target game instances,
 * downloadable files and dependencies; only ContentInstance adds behaviour, a computed display
 * label.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace BririRo.App.Services;

public sealed record ContentProject(
    string Id,
    string Title,
    string Author,
    string Description,
    long Downloads,
    string Icon
);
public sealed record ContentSearchPage(ContentProject[] Items, int Offset, int Total);

/// <summary>需要安装内容的目标实例（版本清单 + 对应游戏目录）。</summary>
public sealed record ContentInstance(string VersionId, string MinecraftVersion, string? Loader, string GameDirectory, string ShaderLoader, string? MetadataDirectory = null, string? LoaderVersion = null)
{
    /// <summary>
    /// A null Loader is shown as the fixed text 原版, so the label always has three dot-separated
    /// parts.
    /// </summary>
    public string Label => $"{VersionId} · {Loader ?? "原版"} · 游戏目录：{GameDirectory}";
}

public sealed record ContentFile(string Filename, string Url, long Size, Dictionary<string, string>? Hashes, bool Primary);
public sealed record ContentDependency(string VersionId, string ProjectId, string FileName, string DependencyType);
