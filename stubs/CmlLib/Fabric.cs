// Stands in for CmlLib.Core's Fabric installer (FabricInstaller, FabricLoader): own code written from BririRo's callers, using Fabric's meta service.
using System.Text.Json.Nodes;

namespace CmlLib.Core.ModLoaders.FabricMC;

public sealed record FabricLoader(string? Version, bool Stable);

public sealed class FabricInstaller(HttpClient http)
{
    private const string Meta = "https://meta.fabricmc.net/v2/versions/loader/";

    public static string GetVersionName(string gameVersion, string loaderVersion) => $"fabric-loader-{loaderVersion}-{gameVersion}";

    /// <summary>Loader builds Fabric lists for this Minecraft version, newest first as the meta service gives them.</summary>
    public async Task<IReadOnlyList<FabricLoader>> GetLoaders(string gameVersion, CancellationToken cancellationToken = default)
    {
        var json = JsonNode.Parse(await http.GetStringAsync(Meta + Uri.EscapeDataString(gameVersion), cancellationToken))?.AsArray() ?? [];
        return json.Select(x => x?["loader"]).OfType<JsonNode>()
            .Select(l => new FabricLoader((string?)l["version"], (bool?)l["stable"] ?? false)).ToList();
    }

    /// <summary>Writes Fabric's launcher profile as versions/&lt;id&gt;/&lt;id&gt;.json and returns the id.</summary>
    public async Task<string> Install(string gameVersion, string loaderVersion, MinecraftPath path, CancellationToken cancellationToken = default)
    {
        string text = await http.GetStringAsync($"{Meta}{Uri.EscapeDataString(gameVersion)}/{Uri.EscapeDataString(loaderVersion)}/profile/json", cancellationToken);
        var profile = JsonNode.Parse(text) as JsonObject ?? throw new InvalidDataException("Fabric 返回的版本配置无效。");
        string id = (string?)profile["id"] ?? GetVersionName(gameVersion, loaderVersion);
        if (id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id is "." or "..") throw new InvalidDataException("Fabric 返回的版本编号无效。");
        string file = path.VersionJson(id);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await File.WriteAllTextAsync(file, text, cancellationToken);
        return id;
    }
}
