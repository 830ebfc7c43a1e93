/*
 * Authenticates and validates a signed release manifest against the configured trust keys and
 * origin. Verify decodes the envelope, picks the key whose Id matches, checks that key's validity
 * window and the Ed25519 signature over the raw payload bytes, and only then parses and checks the
 * manifest fields. It also runs the download URL through RequireUrl, each file path through
 * SafePaths.RequireManaged, and an optional rollback check. IsNew then decides whether a verified
 * manifest is newer than the running build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using NSec.Cryptography;

namespace BririRo.Update;

public sealed class ManifestVerifier(UpdateConfiguration configuration){
  // 1 MiB is a conservative upper bound for the signed release manifest.
  public const int MaximumManifestBytes=1024*1024;
  public UpdateConfiguration Configuration=>configuration;

  /// Enforces the configured HTTPS origin and distribution path prefix.
  public Uri RequireUrl(string value,string prefix){
    var origin=new Uri(configuration.Origin,UriKind.Absolute);
    var basePath=origin.AbsolutePath.TrimEnd('/')+prefix;
    // An omitted port on an https URI reports 443, so only explicit other ports fail. Paths
    // containing '%' or '//' are refused, so the prefix check sees the path as written.
    if(!Uri.TryCreate(value,UriKind.Absolute,out var uri)||
       uri.Scheme!=Uri.UriSchemeHttps||origin.Scheme!=Uri.UriSchemeHttps||
       uri.Host!=origin.Host||uri.Port!=443||uri.UserInfo.Length!=0||
       uri.Query.Length!=0||uri.Fragment.Length!=0||
       !uri.AbsolutePath.StartsWith(basePath,StringComparison.Ordinal)||
       uri.AbsolutePath.Contains('%')||uri.AbsolutePath.Contains("//",StringComparison.Ordinal))
      throw new InvalidDataException("更新地址不属于受信任的 HTTPS 分发目录。");
    return uri;
  }

  public UpdateManifest Verify(ReadOnlySpan<byte> envelopeBytes,string channel,
      DateTimeOffset now,SeenRelease? seen=null){
    // Empty or oversized input is rejected before any parsing, and only the "stable" and "beta"
    // channels are accepted.
    if(envelopeBytes.Length is 0 or >MaximumManifestBytes||(channel!="stable"&&channel!="beta"))
      throw new InvalidDataException("更新清单大小或通道无效。");
    var envelope=JsonSerializer.Deserialize<SignedManifest>(envelopeBytes,UpdateJson.Options)
      ?? throw new InvalidDataException("更新清单无效。");
    // If the configuration has two keys with the same Id, SingleOrDefault throws
    // InvalidOperationException instead of choosing one.
    var key=configuration.Keys.SingleOrDefault(x=>x.Id==envelope.KeyId)
      ?? throw new CryptographicException("更新签名密钥不受信任。");
    // Both window bounds are inclusive.
    if(now<key.NotBefore||now>key.NotAfter)
      throw new CryptographicException("更新签名密钥已过期或尚未生效。");
    var payload=Convert.FromBase64String(envelope.Payload);
    var signature=Convert.FromBase64String(envelope.Signature);
    var trusted=PublicKey.Import(SignatureAlgorithm.Ed25519,Convert.FromBase64String(key.PublicKey),KeyBlobFormat.RawPublicKey);
    // SHA-256 only detects transport corruption; this release-key
    // signature is the actual publisher authentication boundary.
    if(signature.Length!=64||!SignatureAlgorithm.Ed25519.Verify(trusted,payload,signature))
      throw new CryptographicException("更新清单数字签名不正确。");
    var m=JsonSerializer.Deserialize<UpdateManifest>(payload,UpdateJson.Options)
      ?? throw new InvalidDataException("更新清单无效。");
    if(m.Protocol!=1||m.Product!="BririRo"||m.Runtime!="win-x64-selfcontained"||
       m.Channel!=channel||m.Build<=0||
      m.MinimumUpdater<1||m.MinimumUpdater>ProductVersion.Updater||m.Notes.Length>12000) throw new InvalidDataException("更新协议、通道或更新器版本不兼容。");
    // Comparing the version with itself only runs its parser, which throws on a malformed version
    // string.
    _=ReleaseVersion.Compare(m.Version,m.Version);
    if(channel=="stable"&&m.Version.Contains('-'))throw new InvalidDataException("稳定通道不能发布预览版本。");
    // A publish time up to five minutes after now is tolerated. The manifest must still be
    // unexpired, and its lifetime must be at most 31 days.
    if(m.PublishedAt>now.AddMinutes(5)||m.ExpiresAt<=now||m.ExpiresAt<=m.PublishedAt||
       m.ExpiresAt-m.PublishedAt>TimeSpan.FromDays(31))
      throw new InvalidDataException("更新清单已过期或发布时间异常。");
    if(m.Size is <1 or >512*1024*1024||!IsHash(m.Sha256)||m.Files.Length is <3 or >3000)
      throw new InvalidDataException("更新包大小、哈希或文件清单无效。");
    RequireUrl(m.Url,"/releases/");
    // The set is case-insensitive, so "A.dll" and "a.dll" count as duplicates.
    var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    long total=0;
    foreach(var file in m.Files){
      SafePaths.RequireManaged(file.Path);
      if(!paths.Add(file.Path)||file.Size is <0 or >256*1024*1024||!IsHash(file.Sha256))
        throw new InvalidDataException("更新文件重复或无效。");
      // checked makes an overflowing sum throw OverflowException.
      total=checked(total+file.Size);
    }
    if(total>2L*1024*1024*1024||!paths.Contains("BririRo.App.exe")
       ||!paths.Contains("BririRo.App.dll")||!paths.Contains("BririRo.Updater.exe"))
      throw new InvalidDataException("更新包缺少启动器或独立更新器。");
    // Rollback guard: a lower build or version is refused, as is the same build with a different
    // package hash. The same build with the same hash passes.
    if(seen!=null&&(m.Build<seen.Build||ReleaseVersion.Compare(m.Version,seen.Version)<0||
       (m.Build==seen.Build&&!m.Sha256.Equals(seen.Sha256,StringComparison.OrdinalIgnoreCase))))
      throw new InvalidDataException("拒绝旧版本或同构建号的不同安装包。");
    return m;
  }

  /// <summary>
  /// Requires a strictly higher build and a version that is not lower. For example, build 12
  /// against 11 with the same version returns true.
  /// </summary>
  public static bool IsNew(UpdateManifest m,string version,long build)
    =>m.Build>build&&ReleaseVersion.Compare(m.Version,version)>=0;
  public static bool IsHash(string? hash)=>hash!=null
    &&Regex.IsMatch(hash,"^[A-Fa-f0-9]{64}$");
}
