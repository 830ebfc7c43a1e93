using System.Net.Http;
using BririRo.Update;

namespace BririRo.App.Services;

/// <summary>
/// Represents a published version of a content entry, including its files and dependencies.
/// </summary>
/// <param name="Id">Unique identifier of the version.</param>
/// <param name="ProjectId">Identifier of the project this version belongs to.</param>
/// <param name="Name">Display name of the version.</param>
/// <param name="VersionNumber">Version string.</param>
/// <param name="GameVersions">Game versions the version is compatible with.</param>
/// <param name="Loaders">Mod loaders the version supports.</param>
/// <param name="Files">Files included in this version.</param>
/// <param name="Dependencies">Dependencies of this version.</param>
public sealed record ContentVersion(
    string Id,
    string ProjectId,
    string Name,
    string VersionNumber,
    string[] GameVersions,
    string[] Loaders,
    ContentFile[] Files,
    ContentDependency[] Dependencies);

/// <summary>
/// Represents a content entry installed in an instance.
/// </summary>
/// <param name="ProjectId">Identifier of the content project.</param>
/// <param name="VersionId">Identifier of the installed version.</param>
/// <param name="Title">Human-readable title of the content.</param>
/// <param name="Version">Version string of the installed content.</param>
/// <param name="Kind">Kind of content.</param>
/// <param name="Filename">Local filename of the content file.</param>
/// <param name="Sha512">SHA-512 hash of the installed content file.</param>
public sealed record InstalledContent(
    string ProjectId,
    string VersionId,
    string Title,
    string Version,
    string Kind,
    string Filename,
    string Sha512);

/// <summary>
/// A plan describing the content versions to install for a kind of content in an instance.
/// </summary>
/// <param name="Instance">The instance the plan targets.</param>
/// <param name="Kind">Kind of content the plan deals with.</param>
/// <param name="Versions">Content versions to install.</param>
/// <param name="Title">Display title for the plan.</param>
public sealed record ContentPlan(
    ContentInstance Instance,
    string Kind,
    ContentVersion[] Versions,
    string Title);
