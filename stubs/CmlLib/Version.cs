// Stands in for CmlLib.Core's version model: reads Mojang's version JSON format and merges an inheritsFrom chain. Own code written from BririRo's callers.
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CmlLib.Core.Version
{
    /// <summary>A version with its whole inheritsFrom chain merged in (the child wins).</summary>
    public sealed class VersionMetadata
    {
        public string Id { get; }
        /// <summary>The id whose versions/&lt;id&gt;/&lt;id&gt;.jar is the client jar of this version.</summary>
        public string MainJarId { get; private set; }
        internal string? InheritsFrom { get; private set; }
        internal string? MainClass, Type, JavaComponent, LegacyArguments, LoggingArgument;
        internal JsonObject? AssetIndex, Client, LoggingFile;
        internal List<JsonObject> Libraries = [];
        internal List<JsonNode> GameArguments = [], JvmArguments = [];

        private VersionMetadata(string id) { Id = id; MainJarId = id; }

        // The folder id names the version (versions/<id>/<id>.json), whatever the file's own "id" says.
        internal static VersionMetadata Parse(JsonObject json, string id)
        {
            var v = new VersionMetadata(id)
            {
                InheritsFrom = (string?)json["inheritsFrom"], MainClass = (string?)json["mainClass"], Type = (string?)json["type"],
                JavaComponent = (string?)json["javaVersion"]?["component"], LegacyArguments = (string?)json["minecraftArguments"],
                LoggingArgument = (string?)json["logging"]?["client"]?["argument"], LoggingFile = json["logging"]?["client"]?["file"] as JsonObject,
                AssetIndex = json["assetIndex"] as JsonObject, Client = json["downloads"]?["client"] as JsonObject,
            };
            v.MainJarId = (string?)json["jar"] ?? v.Id;
            v.Libraries = json["libraries"]?.AsArray().OfType<JsonObject>().ToList() ?? [];
            v.GameArguments = json["arguments"]?["game"]?.AsArray().OfType<JsonNode>().ToList() ?? [];
            v.JvmArguments = json["arguments"]?["jvm"]?.AsArray().OfType<JsonNode>().ToList() ?? [];
            v.HasOwnJar = json["jar"] is not null || v.Client is not null || v.InheritsFrom is null;
            return v;
        }

        private bool HasOwnJar;

        internal VersionMetadata InheritFrom(VersionMetadata parent)
        {
            var own = Libraries.Select(LibraryKey).ToHashSet();
            return new VersionMetadata(Id)
            {
                InheritsFrom = InheritsFrom, MainJarId = HasOwnJar ? MainJarId : parent.MainJarId, HasOwnJar = true,
                MainClass = MainClass ?? parent.MainClass, Type = Type ?? parent.Type, JavaComponent = JavaComponent ?? parent.JavaComponent,
                LegacyArguments = LegacyArguments ?? parent.LegacyArguments, LoggingArgument = LoggingArgument ?? parent.LoggingArgument,
                LoggingFile = LoggingFile ?? parent.LoggingFile, AssetIndex = AssetIndex ?? parent.AssetIndex, Client = Client ?? parent.Client,
                Libraries = [.. Libraries, .. parent.Libraries.Where(l => !own.Contains(LibraryKey(l)))],
                GameArguments = LegacyArguments is null ? [.. parent.GameArguments, .. GameArguments] : GameArguments, JvmArguments = [.. parent.JvmArguments, .. JvmArguments],
            };
        }

        // group:artifact[:classifier] – a child's library replaces the parent's of the same key whatever its version.
        private static string LibraryKey(JsonObject library)
        {
            var parts = ((string?)library["name"] ?? "").Split(':');
            return parts.Length >= 4 ? $"{parts[0]}:{parts[1]}:{parts[3]}" : parts.Length >= 2 ? $"{parts[0]}:{parts[1]}" : string.Join(':', parts);
        }
    }

    /// <summary>Evaluates Mojang "rules" arrays for this machine.</summary>
    internal static class VersionRules
    {
        public static string OsName => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "osx" : "linux";
        public static string Arch => Environment.Is64BitOperatingSystem ? "64" : "32";

        public static bool Allowed(JsonNode? rules, IReadOnlyDictionary<string, bool>? features = null)
        {
            if (rules is not JsonArray array || array.Count == 0) return true;
            bool allowed = false;
            foreach (var rule in array.OfType<JsonObject>())
                if (Matches(rule, features)) allowed = (string?)rule["action"] == "allow";
            return allowed;
        }

        private static bool Matches(JsonObject rule, IReadOnlyDictionary<string, bool>? features)
        {
            if (rule["os"] is JsonObject os)
            {
                if (os["name"] is JsonNode name && (string?)name != OsName) return false;
                if (os["arch"] is JsonNode arch && (string?)arch == "x86" != (RuntimeInformation.OSArchitecture == Architecture.X86)) return false;
                if ((string?)os["version"] is { } pattern && !Regex.IsMatch(Environment.OSVersion.Version.ToString(), pattern)) return false;
            }
            if (rule["features"] is JsonObject wanted)
                foreach (var (key, value) in wanted)
                    if ((features?.GetValueOrDefault(key) ?? false) != (value?.GetValue<bool>() ?? false)) return false;
            return true;
        }
    }
}
