/*
 * Immutable records for a modpack install: MrpackPlan holds the archive, its SHA-256 string, game
 * and loader versions, and files with URLs and SHA-512 strings; MrpackResult reports the installed
 * version.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using BririRo.Core;
namespace BririRo.App.Services;
public sealed record MrpackFile(string Path, string Url, long Size, string Sha512, bool Optional);
public sealed record MrpackPlan(string Archive, string Sha256, string Name, string Minecraft, string Loader, string LoaderVersion, MrpackFile[] Files, int Overrides, string Format = "mrpack", string? ContentPrefix = null, int SkippedFiles = 0);
public sealed record MrpackResult(string VersionId, string Name, string RunDirectory, int Files);
