/*
 * Collects java.exe candidates from the configured path, JAVA_HOME, each PATH entry, the game's
 * runtime folder, vendor folders under Program Files, Microsoft jdk* folders and the user's .jdks
 * folder. It then asks MinecraftGameService.GetJavaMajorAsync for each one's major version and
 * returns only those that report one.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BririRo.App.Services;

/// <summary>Enumerates plausible runtimes and validates each candidate in parallel, without trusting names or limiting discovery to Java 8.</summary>
public static class JavaCatalog
{
    public static Task<JavaInstallation[]> ScanAsync(string? gameDirectory, string? configured, CancellationToken token) =>
        Task.Run(async () =>
        {
            // Keyed by full path ignoring case, so an executable reached through two sources is
            // probed once; TryAdd keeps the first source, which is why the configured path is
            // added before all others.
            var candidates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Add(configured, "");
            var javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
            if (!string.IsNullOrWhiteSpace(javaHome)) Add(Path.Combine(javaHome, "bin", "java.exe"), "JAVA_HOME");
            // A missing PATH gives one empty entry, which the whitespace check skips.
            foreach (var item in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                if (!string.IsNullOrWhiteSpace(item)) Add(Path.Combine(item.Trim('"'), "java.exe"), "PATH");
            if (gameDirectory is not null) Explore(Path.Combine(gameDirectory, "runtime"), "游戏运行时");
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            foreach (var folder in new[] { "Java", "Eclipse Adoptium", "AdoptOpenJDK", "Amazon Corretto", "Zulu", "BellSoft" })
                Explore(Path.Combine(programFiles, folder), "系统安装目录");
            var microsoftFolder = Path.Combine(programFiles, "Microsoft");
            try { if (Directory.Exists(microsoftFolder)) foreach (var dir in Directory.EnumerateDirectories(microsoftFolder, "jdk*")) Explore(dir, "Microsoft JDK"); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            Explore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".jdks"), "用户 JDK");
            var results = new ConcurrentBag<JavaInstallation>();
            // At most 48 candidates are probed, four at a time; the token stops the loop and each
            // probe.
            await Parallel.ForEachAsync(candidates.Take(48), new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = token }, async (candidate, ct) =>
            {
                var major = await MinecraftGameService.GetJavaMajorAsync(candidate.Key, ct);
                // A null major drops the candidate; ConcurrentBag accepts adds from the parallel
                // callbacks.
                if (major is not null) results.Add(new(candidate.Key, major.Value, candidate.Value));
            });
            // For example, majors 8, 21 and 17 come back as 21, 17, 8; equal majors sort by path.
            return results.OrderByDescending(x => x.Major).ThenBy(x => x.Path, StringComparer.OrdinalIgnoreCase).ToArray();
            void Add(string? path, string source)
            {
                // A malformed path makes GetFullPath throw, and that, like an I/O or access error,
                // just skips the entry.
                try { if (!string.IsNullOrWhiteSpace(path) && File.Exists(path = Path.GetFullPath(path.Trim('"')))) candidates.TryAdd(path, source); }
                catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException) { }
            }
            void Explore(string root, string source)
            {
                if (Directory.Exists(root)) try
                {
                    // Depth 6 and 32 matches per root bound the walk; skipping reparse points
                    // keeps junctions and symlinks from leading it elsewhere or in circles.
                    var options = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 6, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
                    foreach (var path in Directory.EnumerateFiles(root, "java.exe", options).Take(32)) { token.ThrowIfCancellationRequested(); Add(path, source); }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
            }
        }, token);
}
