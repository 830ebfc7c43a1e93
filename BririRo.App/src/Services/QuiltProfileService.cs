/*
 * Installs a Quilt client version profile into a launcher directory using the Quilt metadata
 * service. GetVersionsAsync lists the loader versions for a Minecraft version. InstallProfileAsync
 * fetches the loader metadata and the profile JSON, checks both against the chosen versions, and
 * rebuilds a restricted profile whose libraries carry SHA-1 hashes. Every download goes through
 * ReadAsync, which refuses redirects and caps the size. The profile is written to a temporary file
 * and moved into place, unless an identical file already exists.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BririRo.Update;

namespace BririRo.App.Services;

/// <summary>通过官方元数据安装 Quilt 客户端配置。</summary>
public sealed class QuiltProfileService(HttpClient http)
{
    /// <summary>
    /// Throws unless the value is 1 to 100 letters, digits or _.+- and contains no "..". Every
    /// version string passes through this before it reaches a URL or path.
    /// </summary>
    private static void VersionId(string value)
    {
        if (!Regex.IsMatch(value, "^[A-Za-z0-9_.+-]{1,100}$") || value.Contains("..", StringComparison.Ordinal)) throw new InvalidDataException("Quilt 版本标识无效。");
    }

    private async Task<byte[]> ReadAsync(Uri source, int limit, CancellationToken token)
    {
        using var response = await http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // Comparing the final request URI with the requested one rejects any followed redirect.
        // The declared length is only a first check, because it may be absent.
        if (response.RequestMessage?.RequestUri != source || response.Content.Headers.ContentLength > limit) throw new InvalidDataException("Quilt 官方元数据跳转或大小不可信。");
        await using var input = await response.Content.ReadAsStreamAsync(token);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int count;
        while ((count = await input.ReadAsync(buffer, token)) > 0)
        {
            // Bytes are counted as they arrive, so a body with a missing or wrong Content-Length
            // still stops. For example, with limit 256, a 100-byte chunk arriving after 200 bytes
            // makes 300 and throws.
            if (output.Length + count > limit) throw new InvalidDataException("Quilt 元数据超过大小限制。");
            await output.WriteAsync(buffer.AsMemory(0, count), token);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Builds the loader listing URL for a Minecraft version. The suffix appends the escaped loader
    /// version and, optionally, /profile/json.
    /// </summary>
    private static Uri Meta(string minecraft, string suffix = "") => new($"https://meta.quiltmc.org/v3/versions/loader/{Uri.EscapeDataString(minecraft)}{suffix}");

    public async Task<LoaderVersion[]> GetVersionsAsync(string minecraft, CancellationToken token)
    {
        VersionId(minecraft);
        var buffer = await ReadAsync(Meta(minecraft), 4 * 1024 * 1024, token);
        using var document = JsonDocument.Parse(buffer);
        var values = new List<LoaderVersion>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in document.RootElement.EnumerateArray())
        {
            var version = item.GetProperty("loader").GetProperty("version").GetString() ?? "";
            VersionId(version);
            // A duplicate or a 501st entry aborts the whole listing rather than being skipped.
            if (!seen.Add(version) || values.Count >= 500) throw new InvalidDataException("Quilt 版本清单重复或超过上限。");
            values.Add(new(version, version + (Stable(version) ? " · 稳定版" : " · 预览版")));
        }
        // Sorts stable versions first, then by the numeric part before the first '-', then by name
        // in ordinal order, all descending. For example, 0.20.0-beta.1 compares as 0.20.0, and an
        // unparsable part counts as 0.0.
        return [.. values.OrderByDescending(x => Stable(x.Name)).ThenByDescending(x => Version.TryParse(x.Name.Split('-')[0], out var v) ? v : new Version(0, 0)).ThenByDescending(x => x.Name, StringComparer.Ordinal)];
    }

    /// <summary>
    /// Only a plain x.y.z counts as stable; any suffix marks a preview.
    /// </summary>
    private static bool Stable(string version) => Regex.IsMatch(version, "^\\d+\\.\\d+\\.\\d+$");

    private static string ArtifactPath(string coordinate)
    {
        var p = coordinate.Split(':');
        if (p.Length != 3 || p.Any(x => !Regex.IsMatch(x, "^[A-Za-z0-9_.+-]{1,100}$") || x.Contains("..", StringComparison.Ordinal))) throw new InvalidDataException("Quilt 依赖坐标不安全。");
        // Maps group:artifact:version to a Maven path and returns it after ValidatePath. For
        // example, org.quiltmc:hashed:1.20.1 becomes org/quiltmc/hashed/1.20.1/hashed-1.20.1.jar.
        return MrpackImportService.ValidatePath($"{p[0].Replace('.', '/')}/{p[1]}/{p[2]}/{p[1]}-{p[2]}.jar", false);
    }

    public async Task<string> InstallProfileAsync(string minecraft, string loader, string root, CancellationToken token)
    {
        VersionId(minecraft); VersionId(loader);
        var buffer = await ReadAsync(Meta(minecraft, "/" + Uri.EscapeDataString(loader)), 4 * 1024 * 1024, token);
        using var metadataDocument = JsonDocument.Parse(buffer);
        var metadata = metadataDocument.RootElement;
        // The metadata must name exactly the requested loader and hashed coordinates, because its
        // hashes and sizes are used for those libraries below.
        if (metadata.GetProperty("loader").GetProperty("version").GetString() != loader || metadata.GetProperty("loader").GetProperty("maven").GetString() != "org.quiltmc:quilt-loader:" + loader ||
            metadata.GetProperty("hashed").GetProperty("version").GetString() != minecraft || metadata.GetProperty("hashed").GetProperty("maven").GetString() != "org.quiltmc:hashed:" + minecraft) throw new InvalidDataException("Quilt 官方元数据与所选版本不符。");
        buffer = await ReadAsync(Meta(minecraft, "/" + Uri.EscapeDataString(loader) + "/profile/json"), 4 * 1024 * 1024, token);
        using var profileDocument = JsonDocument.Parse(buffer);
        var value = profileDocument.RootElement;
        var id = $"quilt-loader-{loader}-{minecraft}";
        if (value.GetProperty("id").GetString() != id || value.GetProperty("inheritsFrom").GetString() != minecraft || value.GetProperty("mainClass").GetString() != "org.quiltmc.loader.impl.launch.knot.KnotClient") throw new InvalidDataException("Quilt 客户端配置与目标不符。");
        // Profiles with JVM arguments or non-empty game arguments are refused, because the written
        // profile carries only an empty game argument list.
        if (value.TryGetProperty("arguments", out var arguments) && (arguments.TryGetProperty("jvm", out _) || arguments.GetProperty("game").GetArrayLength() != 0)) throw new InvalidDataException("Quilt 配置包含暂不支持的额外运行参数。");
        var libraries = new JsonArray();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var foundLoader = false; var foundHashed = false;
        foreach (var item in value.GetProperty("libraries").EnumerateArray())
        {
            var name = item.GetProperty("name").GetString() ?? "";
            var path = ArtifactPath(name);
            if (!seen.Add(name) || libraries.Count >= 100) throw new InvalidDataException("Quilt 依赖重复或过多。");
            var repository = item.GetProperty("url").GetString();
            if (repository != "https://maven.fabricmc.net/" && repository != "https://maven.quiltmc.org/repository/release/") throw new InvalidDataException("Quilt 依赖来源不属于已知官方 Maven。");
            var artifact = new Uri(repository + path);
            string? hash = null; long? size = null;
            // A library matching the loader or hashed coordinate takes its SHA-1 and size from the
            // checked metadata. Both coordinates must be matched by the end of the outer loop.
            foreach (var coordinate in new[] { "loader", "hashed" })
            {
                var part = metadata.GetProperty(coordinate);
                if (part.GetProperty("maven").GetString() != name) continue;
                hash = part.GetProperty("hashes").GetProperty("sha1").GetString();
                size = part.GetProperty("file_size").GetInt64();
                if (coordinate == "loader") foundLoader = true; else foundHashed = true;
            }
            if (hash is null)
            {
                // Any other library fetches the repository's .sha1 file, capped at 256 bytes. Only
                // its first whitespace-separated token is kept, so "<hash>  name.jar" yields just
                // the hash. Its size stays unset.
                var hashBuffer = await ReadAsync(new Uri(artifact.AbsoluteUri + ".sha1"), 256, token);
                hash = Encoding.ASCII.GetString(hashBuffer).Trim().Split([' ', '\t', '\r', '\n'])[0];
            }
            if (!Regex.IsMatch(hash, "^[A-Fa-f0-9]{40}$") || size is < 1 or > 128 * 1024 * 1024) throw new InvalidDataException("Quilt 依赖缺少可信 SHA-1 或大小无效。");
            var raw = new JsonObject { ["url"] = artifact.AbsoluteUri, ["path"] = path, ["sha1"] = hash.ToLowerInvariant() };
            if (size is not null) raw["size"] = size.Value;
            libraries.Add(new JsonObject { ["name"] = name, ["downloads"] = new JsonObject { ["artifact"] = raw } });
        }
        if (!foundLoader || !foundHashed) throw new InvalidDataException("Quilt 配置缺少所选加载器或映射依赖。");
        // The written profile is rebuilt from fixed values and the checked libraries; no other
        // field of the downloaded profile is kept.
        var profile = new JsonObject { ["id"] = id, ["inheritsFrom"] = minecraft, ["jar"] = minecraft, ["type"] = "release", ["mainClass"] = "org.quiltmc.loader.impl.launch.knot.KnotClient", ["arguments"] = new JsonObject { ["game"] = new JsonArray() }, ["libraries"] = libraries };
        var destination = SafePaths.Under(root, $"versions/{id}/{id}.json");
        // An existing file is accepted only if it is at most 4 MiB and parses to JSON equal to
        // this profile. Otherwise it is left untouched and an IOException is thrown.
        if (File.Exists(destination))
        {
            if (new FileInfo(destination).Length > 4 * 1024 * 1024 || !JsonNode.DeepEquals(JsonNode.Parse(await File.ReadAllTextAsync(destination, token)), profile)) throw new IOException("已有同名 Quilt 配置不同，已保留原文件；请改用现有版本或另选加载器版本。");
            return id;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // A unique temporary name beside the destination lets CreateNew fail rather than reuse an
        // existing file.
        var temporary = destination + ".new-" + Guid.NewGuid().ToString("N");
        // This is set only after CreateNew succeeds, so the finally block deletes only a file this
        // call created. After a successful move, the temporary no longer exists.
        var created = false;
        try
        {
            await using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 8192, true))
            {
                created = true;
                await JsonSerializer.SerializeAsync(file, profile, cancellationToken: token);
                await file.FlushAsync(token);
                // Flush(true) asks the OS to write the data to disk before the move makes the file
                // visible.
                file.Flush(true);
            }
            token.ThrowIfCancellationRequested();
            SafePaths.NoLinks(destination);
            // File.Move without overwrite throws if the destination appeared in the meantime,
            // leaving the temporary file to the finally cleanup.
            File.Move(temporary, destination);
            return id;
        }
        finally { if (created && File.Exists(temporary)) { SafePaths.NoLinks(temporary); File.Delete(temporary); } }
    }
}
