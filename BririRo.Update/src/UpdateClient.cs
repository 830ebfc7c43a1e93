/*
 * Fetches a signed release manifest for a channel, verifies it and turns it into an update offer,
 * then downloads and checks the package that offer names. CheckAsync runs one check at a time
 * under a semaphore. It limits network use per channel through the in-memory last-check table, and
 * keeps the manifest, its ETag and the last accepted release in the cache directory. DownloadAsync
 * runs under a separate semaphore, so a check and a download may overlap, but two checks or two
 * downloads may not. Both write through temporary files and rename them, so the cache never holds
 * a half-written manifest or package.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace BririRo.Update;

/// <summary>Downloads and verifies release manifests for updates.</summary>
public sealed class UpdateClient
{
    private readonly HttpClient _http;
    private readonly ManifestVerifier _verifier;
    /// <summary>
    /// Guards CheckAsync, and with it _lastChecks, which is only touched while this is held.
    /// </summary>
    private readonly SemaphoreSlim _checkGate = new(1, 1);
    private readonly SemaphoreSlim _downloadGate = new(1, 1);
    /// <summary>
    /// Maps each channel to the time of its last network attempt; it lives only in memory, so a new
    /// instance starts with no throttling.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastChecks = new();

    public string CacheDirectory { get; }

    public ManifestVerifier Verifier => _verifier;

    public UpdateClient(HttpClient http, ManifestVerifier verifier, string cacheDirectory)
    {
        _http = http;
        _verifier = verifier;
        // Made absolute once, so every later Combine and link check works on the same path.
        CacheDirectory = Path.GetFullPath(cacheDirectory);
    }

    /// <summary>Checks for updates without overlapping checks.</summary>
    public async Task<UpdateOffer?> CheckAsync(string channel, string currentVersion, long build,
        bool manual, CancellationToken token = default)
    {
        if (!_verifier.Configuration.Enabled) return null;
        // Only the two known channels reach the URL and the cache file names built from this
        // value.
        if (channel is not ("stable" or "beta")) throw new InvalidDataException("更新通道无效。");
        await _checkGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(CacheDirectory);
            SafePaths.NoLinks(CacheDirectory);
            var cache = Path.Combine(CacheDirectory, channel + "-manifest.json");
            var seenPath = Path.Combine(CacheDirectory, channel + "-seen.json");
            var seen = File.Exists(seenPath) ? UpdateJson.Read<SeenRelease>(seenPath) : null;
            var now = DateTimeOffset.UtcNow;
            byte[] bytes;
            // Example: an automatic check 20 minutes after the last attempt is under 1800 seconds,
            // so the cached manifest is reread; a manual check only has to wait 10 seconds.
            if (_lastChecks.TryGetValue(channel, out var last) &&
                now - last < TimeSpan.FromSeconds(manual ? 10 : 1800))
            {
                // A throttled check with no cached manifest yields no offer rather than a request.
                if (!File.Exists(cache)) return null;
                bytes = await File.ReadAllBytesAsync(cache, token).ConfigureAwait(false);
            }
            else
            {
                // Recorded before the request, so a failed or timed-out attempt still starts the
                // throttle window.
                _lastChecks[channel] = now;
                var url = _verifier.RequireUrl(_verifier.Configuration.Origin.TrimEnd('/') + "/" + channel + "/manifest.json",
                    "/" + channel + "/");
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                var etagPath = cache + ".etag";
                // The ETag is sent only while the cached manifest it belongs to still exists.
                if (File.Exists(cache) && File.Exists(etagPath) &&
                    EntityTagHeaderValue.TryParse(await File.ReadAllTextAsync(etagPath, token).ConfigureAwait(false), out var etag))
                    request.Headers.IfNoneMatch.Add(etag);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                // The eight-second limit covers both headers and body; the caller's token can
                // still cancel sooner.
                timeout.CancelAfter(TimeSpan.FromSeconds(8));
                using var response = await _http.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
                // A 304 with no cached manifest falls through to EnsureSuccessStatusCode, which
                // throws for it.
                if (response.StatusCode == HttpStatusCode.NotModified && File.Exists(cache))
                    bytes = await File.ReadAllBytesAsync(cache, token).ConfigureAwait(false);
                else
                {
                    response.EnsureSuccessStatusCode();
                    // The declared length rejects early; the loop below enforces the same limit
                    // when the header is absent or wrong.
                    if (response.Content.Headers.ContentLength > ManifestVerifier.MaximumManifestBytes)
                        throw new InvalidDataException("更新清单过大。");
                    using var memory = new MemoryStream();
                    await using var input = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
                    var buffer = new byte[8192];
                    int read;
                    while ((read = await input.ReadAsync(buffer, timeout.Token).ConfigureAwait(false)) > 0)
                    {
                        if (memory.Length + read > ManifestVerifier.MaximumManifestBytes) throw new InvalidDataException("更新清单过大。");
                        await memory.WriteAsync(buffer.AsMemory(0, read), timeout.Token).ConfigureAwait(false);
                    }
                    bytes = memory.ToArray();
                    // The fresh manifest is verified before it replaces the cache, so a rejected
                    // download leaves the previous copy and its ETag untouched.
                    _verifier.Verify(bytes, channel, now, seen);
                    WriteBytes(cache, bytes);
                    if (response.Headers.ETag is not null)
                        await File.WriteAllTextAsync(etagPath, response.Headers.ETag.ToString(), token).ConfigureAwait(false);
                    else if (File.Exists(etagPath)) File.Delete(etagPath);
                }
            }

            // Verification runs again here for every source, including cached bytes, with the
            // current time and the last seen release.
            var verified = _verifier.Verify(bytes, channel, now, seen);
            // A manifest older than the running build or version is dropped without updating the
            // seen record.
            if (verified.Build < build || ReleaseVersion.Compare(verified.Version, currentVersion) < 0) return null;
            // Stored durably before the offer decision, so the next check verifies against this
            // release.
            UpdateJson.WriteDurable(seenPath, new SeenRelease(verified.Build, verified.Version, verified.Sha256));
            return ManifestVerifier.IsNew(verified, currentVersion, build) ? new UpdateOffer(verified, bytes) : null;
        }
        finally { _checkGate.Release(); }
    }

    /// <summary>
    /// Downloads the offered package once at a time. An unfinished download is kept as a .part
    /// file and resumed with a range request; a finished, verified package is reused.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateOffer offer, IProgress<UpdateProgress> progress, CancellationToken token)
    {
        var manifest = offer.Manifest;
        // The URL is validated before waiting on the gate, so a bad manifest fails without
        // queueing.
        var url = _verifier.RequireUrl(manifest.Url, "/releases/");
        await _downloadGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(CacheDirectory);
            SafePaths.NoLinks(CacheDirectory);
            // The signed hash names the file, so a package of another release is never reused.
            var path = Path.Combine(CacheDirectory, manifest.Sha256.ToLowerInvariant() + ".zip");
            var partial = path + ".part";
            if (File.Exists(path))
            {
                // A cached package that fails its size or hash check is deleted and downloaded
                // again.
                try { SafePaths.CheckFile(path, manifest.Size, manifest.Sha256); return path; }
                catch (InvalidDataException) { File.Delete(path); }
            }
            long done = File.Exists(partial) ? new FileInfo(partial).Length : 0;
            // A part file larger than the signed size cannot be a prefix of the package, so it is
            // discarded. One of exactly that size skips the request and goes straight to checking.
            if (done > manifest.Size) { File.Delete(partial); done = 0; }
            if (done < manifest.Size)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // Example: with 4194304 bytes already on disk, the request sends Range
                // bytes=4194304- and a 206 reply is appended.
                if (done > 0) request.Headers.Range = new RangeHeaderValue(done, null);
                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                // A server that ignores the range answers with the whole file, which starts over.
                if (response.StatusCode != HttpStatusCode.PartialContent) done = 0;
                long start = done;
                var watch = System.Diagnostics.Stopwatch.StartNew();
                var tick = TimeSpan.Zero;
                // Create truncates the part file when done was reset to zero, so a full response
                // never lands after stale bytes.
                await using (var output = new FileStream(partial, done > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await input.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
                    {
                        // Checked before writing, so the part file never grows past the signed
                        // size.
                        if (done + read > manifest.Size) throw new InvalidDataException("更新包超出签名清单大小。");
                        await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                        done += read;
                        // Progress is reported about every 120 ms. Speed counts only bytes from
                        // this session, divided by elapsed seconds with a floor that avoids
                        // dividing by zero.
                        if (watch.Elapsed - tick > TimeSpan.FromMilliseconds(120))
                        {
                            progress.Report(new UpdateProgress("正在下载更新…", done, manifest.Size, (done - start) / Math.Max(watch.Elapsed.TotalSeconds, .001)));
                            tick = watch.Elapsed;
                        }
                    }
                    // Flushed to disk before the stream closes and the hash is checked.
                    output.Flush(true);
                }
            }
            progress.Report(new UpdateProgress("正在校验更新包…", done, manifest.Size, 0));
            // A wrong size or hash discards the partial file, so the next attempt starts clean.
            try { SafePaths.CheckFile(partial, manifest.Size, manifest.Sha256); }
            catch (InvalidDataException) { File.Delete(partial); throw; }
            // Only a verified part file is renamed to the hash-named path, replacing any file
            // already there.
            File.Move(partial, path, true);
            return path;
        }
        finally { _downloadGate.Release(); }
    }

    /// <summary>
    /// Writes to a .tmp sibling and renames it over the target, so readers see either the old file
    /// or the complete new one. The path must include a directory part.
    /// </summary>
    public static void WriteBytes(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        { output.Write(bytes); output.Flush(true); }
        File.Move(temp, path, true);
    }
}
