using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BririRo.Update;
using NSec.Cryptography;

namespace BririRo.Tests.Update;

/// <summary>Makes signed test releases with a key of its own, in a temp folder it deletes.</summary>
internal sealed class UpdateKit : IDisposable
{
    public const string Origin = "https://updates.test.example";
    /// <summary>
    /// Each kit has its own folder, deleted in Dispose.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("bririro-update-").FullName;
    /// <summary>
    /// A fresh Ed25519 key per kit: only Trust from the same kit verifies what its Sign produces.
    /// </summary>
    private readonly Key _key = Key.Create(SignatureAlgorithm.Ed25519);

    public static Dictionary<string, string> NewFiles => new()
    {
        ["BririRo.App.exe"] = "new exe", ["BririRo.App.dll"] = "new dll",
        ["BririRo.Updater.exe"] = "new updater", ["zh-Hans/BririRo.App.resources.dll"] = "new satellite",
    };

    /// <summary>
    /// The key became valid a day ago and by default stays valid a day ahead. A past notAfter makes
    /// it expired.
    /// </summary>
    public UpdateConfiguration Trust(DateTimeOffset? notAfter = null) => new()
    {
        Enabled = true, Origin = Origin,
        Keys = [new TrustedKey("test", Convert.ToBase64String(_key.PublicKey.Export(KeyBlobFormat.RawPublicKey)),
            DateTimeOffset.UtcNow.AddDays(-1), notAfter ?? DateTimeOffset.UtcNow.AddDays(1))],
    };

    /// <summary>An install folder holding the old launcher files.</summary>
    public string Install()
    {
        var root = Path.Combine(Dir, "install");
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "BririRo.App.exe"), "old exe");
        File.WriteAllText(Path.Combine(root, "BririRo.App.dll"), "old dll");
        return root;
    }

    public (string Zip, UpdateManifest Manifest) Pack(Dictionary<string, string> files, long build = 3000,
        string version = "1.20.0", string channel = "stable")
    {
        // The GUID keeps each package path unique even when the build number repeats.
        var zip = Path.Combine(Dir, $"BririRo-{build}-{Guid.NewGuid():N}.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var (path, text) in files)
            {
                // Disposing each entry stream before the next entry is created lets the archive
                // write entries one at a time.
                using var entry = archive.CreateEntry(path).Open();
                entry.Write(Encoding.UTF8.GetBytes(text));
            }
        var now = DateTimeOffset.UtcNow;
        // Published a minute ago and expiring in a week, so the manifest is current whenever a
        // test verifies it.
        return (zip, new UpdateManifest
        {
            Protocol = 1, Product = "BririRo", Runtime = "win-x64-selfcontained", Channel = channel, Build = build,
            MinimumUpdater = 1, Notes = "test", Version = version, PublishedAt = now.AddMinutes(-1), ExpiresAt = now.AddDays(7),
            Size = new FileInfo(zip).Length, Sha256 = SafePaths.Hash(zip), Url = Origin + "/releases/" + Path.GetFileName(zip),
            Files = [.. files.Select(x => new UpdateFile(x.Key, Encoding.UTF8.GetByteCount(x.Value),
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(x.Value)))))],
        });
    }

    /// <summary>The signed envelope; tampered changes the payload after signing.</summary>
    public byte[] Sign(UpdateManifest manifest, bool tampered = false)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(manifest, UpdateJson.Options);
        var signature = SignatureAlgorithm.Ed25519.Sign(_key, payload);
        // When tampered, the signature still covers the original payload, so the changed payload
        // fails verification.
        if (tampered) payload = JsonSerializer.SerializeToUtf8Bytes(manifest with { Notes = "changed" }, UpdateJson.Options);
        return JsonSerializer.SerializeToUtf8Bytes(new SignedManifest("test", Convert.ToBase64String(payload),
            Convert.ToBase64String(signature)), UpdateJson.Options);
    }

    /// <summary>
    /// The key is disposed first, then the whole temp folder is deleted recursively.
    /// </summary>
    public void Dispose() { _key.Dispose(); Directory.Delete(Dir, true); }
}

/// <summary>The update origin as the test answers it; unknown requests get 404.</summary>
internal sealed class FakeOrigin(Func<HttpRequestMessage, HttpResponseMessage?> answer) : HttpMessageHandler
{
    /// <summary>
    /// A null answer becomes 404, so any URL a test did not expect fails the request.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        => Task.FromResult(answer(request) ?? new HttpResponseMessage(HttpStatusCode.NotFound));
}
