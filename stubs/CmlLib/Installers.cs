// Stands in for CmlLib.Core's file installer surface (IGameInstaller, ParallelGameInstaller, GameFile, progress types): own code written from BririRo's callers.
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading.Channels;
using CmlLib.Core.Files;

namespace CmlLib.Core
{
    public readonly record struct ByteProgress(long TotalBytes, long ProgressedBytes);
}

namespace CmlLib.Core.Files
{
    /// <summary>One file of a game install: where it goes, where it comes from and what it must hash to.</summary>
    public sealed class GameFile
    {
        public GameFile(string name) => Name = name;
        public string Name { get; }
        public string? Path { get; init; }
        public string? Url { get; init; }
        public long Size { get; init; }
        public string? Sha1 { get; init; }
    }
}

namespace CmlLib.Core.Installers
{
    public sealed class InstallerProgressChangedEventArgs(int totalTasks, int progressedTasks, string? name) : EventArgs
    {
        public int TotalTasks { get; } = totalTasks;
        public int ProgressedTasks { get; } = progressedTasks;
        public string? Name { get; } = name;
    }

    public interface IGameInstaller
    {
        ValueTask Install(IEnumerable<GameFile> files, IProgress<InstallerProgressChangedEventArgs>? fileProgress,
            IProgress<ByteProgress>? byteProgress, CancellationToken cancellationToken);
    }

    /// <summary>Checks files with up to <c>checks</c> workers and downloads the missing or damaged ones with up to <c>downloads</c> workers.</summary>
    public sealed class ParallelGameInstaller(int checks, int downloads, int boundedCapacity, HttpClient http) : IGameInstaller
    {
        public async ValueTask Install(IEnumerable<GameFile> files, IProgress<InstallerProgressChangedEventArgs>? fileProgress,
            IProgress<ByteProgress>? byteProgress, CancellationToken cancellationToken)
        {
            var list = files.Where(f => !string.IsNullOrEmpty(f.Path)).DistinctBy(f => Path.GetFullPath(f.Path!)).ToList();
            int done = 0; long totalBytes = 0, doneBytes = 0;
            void Finished(GameFile f) => fileProgress?.Report(new(list.Count, Interlocked.Increment(ref done), f.Name));
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var channel = Channel.CreateBounded<GameFile>(Math.Max(1, boundedCapacity));
            var producer = Task.Run(async () =>
            {
                try
                {
                    await Parallel.ForEachAsync(list, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, checks), CancellationToken = cts.Token }, async (f, t) =>
                    {
                        if (await IsValidAsync(f, t)) { Finished(f); return; }
                        if (string.IsNullOrEmpty(f.Url)) throw new FileNotFoundException("缺少游戏文件且没有下载地址：" + f.Name, f.Path);
                        Interlocked.Add(ref totalBytes, f.Size);
                        await channel.Writer.WriteAsync(f, t);
                    });
                    channel.Writer.Complete();
                }
                catch (Exception ex) { channel.Writer.TryComplete(ex); cts.Cancel(); throw; }
            });
            var workers = Enumerable.Range(0, Math.Max(1, downloads)).Select(_ => Task.Run(async () =>
            {
                try
                {
                    await foreach (var f in channel.Reader.ReadAllAsync(cts.Token))
                    {
                        await DownloadAsync(f, n => byteProgress?.Report(new(Interlocked.Read(ref totalBytes), Interlocked.Add(ref doneBytes, n))), cts.Token);
                        Finished(f);
                    }
                }
                catch { cts.Cancel(); throw; }
            })).Append(producer).ToArray();
            var all = Task.WhenAll(workers);
            try { await all; }
            catch
            {
                cancellationToken.ThrowIfCancellationRequested();
                var cause = all.Exception?.InnerExceptions.FirstOrDefault(e => e is not OperationCanceledException and not ChannelClosedException);
                if (cause is not null) ExceptionDispatchInfo.Throw(cause);
                throw;
            }
        }

        private static async Task<bool> IsValidAsync(GameFile f, CancellationToken token)
        {
            var info = new FileInfo(f.Path!);
            if (!info.Exists || f.Size > 0 && info.Length != f.Size) return false;
            if (string.IsNullOrEmpty(f.Sha1)) return true;
            await using var stream = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
            return Convert.ToHexString(await SHA1.HashDataAsync(stream, token)).Equals(f.Sha1, StringComparison.OrdinalIgnoreCase);
        }

        private async Task DownloadAsync(GameFile f, Action<long> progress, CancellationToken token)
        {
            string path = Path.GetFullPath(f.Path!), temp = path + ".download-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            try
            {
                using var response = await http.GetAsync(f.Url, HttpCompletionOption.ResponseHeadersRead, token);
                response.EnsureSuccessStatusCode();
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
                long length = 0;
                await using (var input = await response.Content.ReadAsStreamAsync(token))
                await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                {
                    var buffer = new byte[81920];
                    for (int n; (n = await input.ReadAsync(buffer, token)) > 0;)
                    {
                        hash.AppendData(buffer, 0, n);
                        await output.WriteAsync(buffer.AsMemory(0, n), token);
                        length += n; progress(n);
                    }
                }
                if (f.Size > 0 && length != f.Size || !string.IsNullOrEmpty(f.Sha1) && !Convert.ToHexString(hash.GetHashAndReset()).Equals(f.Sha1, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("下载的文件校验失败：" + f.Name);
                File.Move(temp, path, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
