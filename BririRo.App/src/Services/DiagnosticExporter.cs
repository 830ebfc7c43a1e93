/*
 * Builds a support ZIP holding a summary of launcher and setting values, the version diagnostics
 * text and, optionally, the tail of each daily log. Log text passes through Redact first. Redact
 * removes credential-like lines and masks URLs, local paths, player names, the Windows user name,
 * long identifiers and IPv4 addresses.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BririRo.Core.Models;
namespace BririRo.App.Services;
public sealed class DiagnosticExporter(MinecraftGameService game)
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking;
    public static string Redact(string input, IEnumerable<string>? playerNames = null)
    {
        // Blanks are dropped and duplicates merged, keeping at most 30 names cut to 64 characters.
        // Each is regex-escaped so dots or brackets in a name match literally.
        string[] identities = (playerNames ?? [])
            .Append(Environment.UserName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(30)
            .Select(x => Regex.Escape(x[..Math.Min(64, x.Length)]))
            .ToArray();
        var output = new StringBuilder();
        foreach (string rawLine in input.Split('\n'))
        {
            if (rawLine.Length > 16 * 1024) { output.AppendLine("[long log line omitted]"); continue; }
            // The keyword test runs on the raw line, so a credential word anywhere, even inside a
            // URL, drops the whole line.
            if (Regex.IsMatch(rawLine, "token|password|secret|authorization|cookie|api[-_ ]?key|bearer\\s|sk-|eyJ[A-Za-z0-9_-]{8,}\\.|密码|令牌|密钥", Options)) { output.AppendLine("[credential-related log line omitted]"); continue; }
            string line = Regex.Replace(rawLine, "https?://[^\\s<>\"]+", "[URL]", Options);
            // A path match runs from a drive letter or a double-backslash prefix to line end,
            // stopping only at quotes, angle brackets or a pipe, so text after a path is masked
            // too.
            line = Regex.Replace(line, "[a-z]:[\\\\/][^\\r\\n\"<>|]*|\\\\\\\\[^\\r\\n\"<>|]+", "[local path]", Options);
            if (identities.Length > 0) line = Regex.Replace(line, string.Join("|", identities), "[player]", Options);
            // Runs of 32 or more letters, digits, underscores or hyphens and dotted quads are
            // masked after names, so a name is reported as [player].
            line = Regex.Replace(line, "[a-z0-9_-]{32,}|(?:[0-9]{1,3}\\.){3}[0-9]{1,3}", "[identifier]", Options);
            output.AppendLine(line.TrimEnd('\r'));
        }
        return output.ToString();
    }
    public Task ExportAsync(LauncherSettings settings, string? selectedId, string dataDirectory, string destination, bool includeLogs, IEnumerable<string>? playerNames, CancellationToken token)
    {
        string[] identities = playerNames?.ToArray() ?? [];
        return Task.Run(async () =>
        {
            token.ThrowIfCancellationRequested();
            // Create mode opens the destination with CreateNew, so an existing file makes this
            // throw. Entries are finalised when the archive is disposed.
            await using var zip = ZipFile.Open(destination, ZipArchiveMode.Create); // always a new selected file
            async Task Text(string name, string value)
            {
                token.ThrowIfCancellationRequested();
                await using Stream s = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
                byte[] data = Encoding.UTF8.GetBytes(value);
                await s.WriteAsync(data, token);
            }
            string version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
            await Text("summary.txt",
                $"BririRo diagnostics\nlauncher-version={version}\nos={Environment.OSVersion?.ToString() ?? "windows"}\nclr={Environment.Version}\ngeneratedUtc={DateTimeOffset.UtcNow:O}\n" +
                $"selectedVersion={selectedId ?? "unknown"}\nincludeIncomplete={settings.IncludeIncompleteGameVersions}\nincludeLogs={includeLogs}\nalwaysSendTelemetry={settings.AlwaysSendTelemetry}\nmirrorAlliance={settings.PreferMirrorAlliance}\n");
            await Text("version-diagnostics.json", game.GetDiagnosticsText(settings, selectedId, dataDirectory));
            if (includeLogs)
            {
                string folder = Path.Combine(dataDirectory, "logs");
                if (Directory.Exists(folder))
                {
                    // Only files named bririro-yyyy-MM-dd.log are included. Ordinal sort on that
                    // name puts them in date order.
                    IEnumerable<string> logs = Directory.EnumerateFiles(folder)
                        .Where(x => Regex.IsMatch(Path.GetFileName(x), "^bririro-[0-9]{4}-[0-9]{2}-[0-9]{2}\\.log$", Options))
                        .OrderBy(x => x, StringComparer.Ordinal);
                    foreach (string path in logs)
                    {
                        token.ThrowIfCancellationRequested();
                        await using FileStream input = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        // Only the last 2 MiB of each log is read, so a 5 MiB file starts at byte
                        // 3,145,728. The cut may split a UTF-8 sequence, which decodes to a
                        // replacement character.
                        long start = Math.Max(0, input.Length - 2L * 1024 * 1024);
                        input.Seek(start, SeekOrigin.Begin);
                        byte[] buffer = new byte[input.Length - start];
                        int read = 0;
                        while (read < buffer.Length)
                        {
                            int count = await input.ReadAsync(buffer.AsMemory(read), token);
                            // If the file shrank after the buffer was sized, the loop ends early
                            // and only the bytes read are decoded.
                            if (count == 0) break;
                            read += count;
                        }
                        await Text("logs/" + Path.GetFileName(path), Redact(Encoding.UTF8.GetString(buffer, 0, read), identities));
                    }
                }
            }
        }, token);
    }
}
