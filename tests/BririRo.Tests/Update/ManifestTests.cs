using Xunit;
using System.Net;
using System.Security.Cryptography;
using BririRo.Update;

namespace BririRo.Tests.Update;

public sealed class ManifestTests : IDisposable
{
    private readonly UpdateKit _kit = new();
    public void Dispose() => _kit.Dispose();

    [Theory]
    [InlineData("none")]
    [InlineData("signature")]
    [InlineData("expired key")]
    [InlineData("stable prerelease")]
    [InlineData("no updater")]
    [InlineData("lower build")]
    public void VerifyRefusesEachFault(string fault)
    {
        // NewFiles builds a fresh dictionary on each read, so removing the updater here does not
        // affect other cases.
        var files = UpdateKit.NewFiles;
        if (fault == "no updater") files.Remove("BririRo.Updater.exe");
        var (_, manifest) = _kit.Pack(files, version: fault == "stable prerelease" ? "1.20.0-beta.1" : "1.20.0");
        // An expired key has a notAfter one minute in the past.
        var verifier = new ManifestVerifier(_kit.Trust(fault == "expired key" ? DateTimeOffset.UtcNow.AddMinutes(-1) : null));
        // A seen build of 3001 is above the packed 3000, so this manifest counts as a lower build.
        var seen = fault == "lower build" ? new SeenRelease(3001, "1.20.0", manifest.Sha256) : null;
        var error = Record.Exception(() => verifier.Verify(_kit.Sign(manifest, fault == "signature"), "stable", DateTimeOffset.UtcNow, seen));
        // Signature and key-validity faults surface as CryptographicException and policy faults as
        // InvalidDataException. The clean case must not throw.
        Assert.Equal(fault switch { "none" => null, "signature" or "expired key" => typeof(CryptographicException), _ => typeof(InvalidDataException) },
            error?.GetType());
    }

    [Fact]
    public async Task CheckOffersNewBuildThenRefusesReplayedOlderBuild()
    {
        byte[] served = _kit.Sign(_kit.Pack(UpdateKit.NewFiles, 3000).Manifest);
        var http = new HttpClient(new FakeOrigin(r => r.RequestUri!.AbsoluteUri == UpdateKit.Origin + "/stable/manifest.json"
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(served) } : null));
        var cache = Path.Combine(_kit.Dir, "cache");
        var offer = await new UpdateClient(http, new ManifestVerifier(_kit.Trust()), cache).CheckAsync("stable", "1.19.0", 2900, true);
        Assert.Equal(3000, offer!.Manifest.Build);
        // The replayed build 2950 is validly signed and above the running 2900, but below the 3000
        // already seen.
        served = _kit.Sign(_kit.Pack(UpdateKit.NewFiles, 2950, "1.19.5").Manifest);
        // A fresh client has no throttle entry, so it fetches again; the seen release on disk refuses the replay.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new UpdateClient(http, new ManifestVerifier(_kit.Trust()), cache).CheckAsync("stable", "1.19.0", 2900, true));
    }

    private (UpdateClient Client, UpdateOffer Offer, byte[] Package) Download(Func<byte[], byte[]> serve, List<long?> ranges)
    {
        var (zip, manifest) = _kit.Pack(UpdateKit.NewFiles);
        var package = File.ReadAllBytes(zip);
        var body = serve(package);
        var http = new HttpClient(new FakeOrigin(r =>
        {
            if (r.RequestUri!.AbsoluteUri != manifest.Url) return null;
            // Only a single open-ended range is expected; its From is the resume offset.
            var from = r.Headers.Range?.Ranges.Single().From;
            ranges.Add(from);
            return from is long start
                ? new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(body[(int)start..]) }
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
        }));
        return (new UpdateClient(http, new ManifestVerifier(_kit.Trust()), Path.Combine(_kit.Dir, "cache")), new UpdateOffer(manifest, []), package);
    }

    [Fact]
    public async Task DownloadResumesPartialFile()
    {
        var ranges = new List<long?>();
        var (client, offer, package) = Download(p => p, ranges);
        Directory.CreateDirectory(client.CacheDirectory);
        // The partial file is named by the lower-case package hash plus ".zip.part", so the client
        // should pick up its 100 bytes.
        File.WriteAllBytes(Path.Combine(client.CacheDirectory, offer.Manifest.Sha256.ToLowerInvariant() + ".zip.part"), package[..100]);
        var path = await client.DownloadAsync(offer, new Progress<UpdateProgress>(), default);
        Assert.Equal(package, File.ReadAllBytes(path));
        // Exactly one request, resuming at offset 100, shows the first 100 bytes were not fetched
        // again.
        Assert.Equal([100L], ranges);
    }

    [Fact]
    public async Task DownloadRejectsWrongHashAndDropsPartialFile()
    {
        // Flipping the last byte keeps the size and breaks only the hash.
        var (client, offer, _) = Download(p => { var copy = p.ToArray(); copy[^1] ^= 0xFF; return copy; }, []);
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(offer, new Progress<UpdateProgress>(), default));
        // The rejected download leaves nothing in the cache, not even the partial file.
        Assert.Empty(Directory.GetFiles(client.CacheDirectory));
    }
}
