/*
 * Wraps another game installer so that a Forge or NeoForge installer jar is fetched only from the
 * two official HTTPS Maven hosts. The jar is written to its temp path only after its SHA-1 matches
 * a 40-hex-digit hash. Install splits the incoming files: the file whose URL equals the source is
 * downloaded here, and temp-directory files outside the game root abort the run. All other files
 * go to the inner installer in one call. ReadOfficialHashAsync can produce the hash passed in as
 * sha1.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using CmlLib.Core;
using CmlLib.Core.Installers;
using BririRo.Update;

namespace BririRo.App.Services;

public sealed class VerifiedLoaderInstaller : IGameInstaller
{
    private readonly IGameInstaller inner;
    private readonly HttpClient http;
    private readonly Uri source;
    private readonly string sha1, gameRoot;
    public VerifiedLoaderInstaller(IGameInstaller inner,HttpClient http,Uri source,string sha1,string gameRoot)
        {this.inner=inner;this.http=http;this.source=source;this.sha1=sha1;this.gameRoot=gameRoot;}
    /// <summary>
    /// Becomes true once a matching installer has been downloaded and moved into place; it stays
    /// false when no file's URL equals the source.
    /// </summary>
    public bool Verified { get; private set; }

    /// <summary>
    /// Throws unless all of these hold: plain HTTPS on port 443, one of the two named hosts, no
    /// user info, no query, no fragment, and a path ending in "-installer.jar" in any case.
    /// </summary>
    public static void RequireOfficial(Uri uri)
    {
        if (uri.Scheme!=Uri.UriSchemeHttps||uri.Port!=443||uri.UserInfo.Length>0||uri.Query.Length>0||uri.Fragment.Length>0
            ||(uri.Host!="maven.minecraftforge.net"&&uri.Host!="maven.neoforged.net")||
            !uri.AbsolutePath.EndsWith("-installer.jar",StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("加载器安装器来源不属于官方 HTTPS Maven。");
    }
    // 锁定的 Forge/NeoForge profile 可以缺少校验和；此时从官方
    // Maven 取得相应 .jar.sha1，取得后仍必须逐字节核验。
    public static async Task<string> ReadOfficialHashAsync(HttpClient http,Uri source,string? hint,CancellationToken token)
    {
        RequireOfficial(source);
        // A hint that is already exactly 40 hex digits is used and no request is made. Any other
        // hint, including null, falls through to the sidecar fetch.
        if(hint!=null&&Regex.IsMatch(hint,"^[A-Fa-f0-9]{40}$"))
            return hint.ToUpperInvariant();
        // Because RequireOfficial rejected queries and fragments, appending to AbsoluteUri extends
        // the path: ".../x-installer.jar" becomes ".../x-installer.jar.sha1".
        var sidecar=new Uri(source.AbsoluteUri+".sha1");
        using var response=await http.GetAsync(sidecar,HttpCompletionOption.ResponseHeadersRead,token);
        response.EnsureSuccessStatusCode();
        // 校验文件自身也必须经官方 HTTPS Maven 取得，不接受跳转。
        if(response.RequestMessage?.RequestUri is null||response.RequestMessage.RequestUri!=sidecar)
            throw new InvalidDataException("官方安装器校验文件发生了不可信跳转。");
        await using var stream=await response.Content.ReadAsStreamAsync(token);
        // Reads at most 256 bytes; the loop ends at end of stream or when the buffer is full.
        var buffer=new byte[256];
        int length=0;
        while(length<buffer.Length)
        {
            int read=await stream.ReadAsync(buffer.AsMemory(length),token);
            if(read==0)break;
            length+=read;
        }
        // 较大的文件可能内嵌伪造哈希，固定 256-byte 缓冲区可 fail-closed 拒绝。
        if(length==buffer.Length)throw new InvalidDataException("安装器校验文件过大。");
        // Trim drops surrounding whitespace, and the first space, tab or newline ends the token.
        // For example, "<40 hex> x-installer.jar\n" yields just the 40 hex digits, which must then
        // match the pattern exactly.
        string text=System.Text.Encoding.ASCII.GetString(buffer,0,length).Trim();
        string candidate=text.Split(new[]{' ','\t','\r','\n'})[0];
        if(!Regex.IsMatch(candidate,"^[A-Fa-f0-9]{40}$"))
            throw new InvalidDataException("无法取得官方安装器 SHA-1，已停止执行。");
        return candidate.ToUpperInvariant();
    }

    /// <summary>
    /// Source and hash are checked before any file is touched. Files are handled in input order, so
    /// a throw on a later file leaves an earlier verified download in place, and the inner
    /// installer then never runs.
    /// </summary>
    public async ValueTask Install(IEnumerable<CmlLib.Core.Files.GameFile> files,
        IProgress<InstallerProgressChangedEventArgs>? fileProgress,IProgress<ByteProgress>? byteProgress,
        CancellationToken cancellationToken)
    {
        RequireOfficial(source);
        if(!Regex.IsMatch(sha1,"^[A-Fa-f0-9]{40}$"))
            throw new InvalidDataException("安装器缺少可信哈希。");
        var remaining=new List<CmlLib.Core.Files.GameFile>();
        foreach(var file in files)
        {
            // Matching uses Uri equality with source; an unparsable URL goes to the other branch.
            if(Uri.TryCreate(file.Url,UriKind.Absolute,out var url)&&url==source)
            {
                if(string.IsNullOrWhiteSpace(file.Path))throw new InvalidDataException("安装器缺少临时路径。");
                await DownloadVerifiedAsync(file.Path,cancellationToken);
                Verified=true;
            }
            else
            {
                // 没有路径的文件交由内层安装器处理；位于临时目录而不在游戏目录中的
                // 文件可能是未经校验的安装器，予以阻止。
                if(string.IsNullOrEmpty(file.Path))
                {
                    remaining.Add(file);continue;
                }
                string full=Path.GetFullPath(file.Path);
                // Both prefixes end in a separator, so a sibling such as "C:\Games2" is not
                // treated as inside the root "C:\Games". A temp file passes only when it also lies
                // under the game root.
                string tempPrefix=Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar)
                    +Path.DirectorySeparatorChar;
                string gamePrefix=Path.GetFullPath(gameRoot).TrimEnd(Path.DirectorySeparatorChar)
                    +Path.DirectorySeparatorChar;
                if(full.StartsWith(tempPrefix,StringComparison.OrdinalIgnoreCase)
                    &&!full.StartsWith(gamePrefix,StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("阻止未经校验的临时安装器。");
                remaining.Add(file);
            }
        }
        if(remaining.Count>0)
            await inner.Install(remaining,fileProgress,byteProgress,cancellationToken);
    }

    private async Task DownloadVerifiedAsync(string destination,CancellationToken token)
    {
        // The destination must resolve inside the temp directory. Bytes go to a unique
        // ".verifying-<guid>" sibling, which is renamed onto the destination only after the hash
        // matches. The finally block deletes that pending file after any failure.
        string path=Path.GetFullPath(destination);
        if(!path.StartsWith(Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("安装器必须使用临时目录。");
        SafePaths.NoLinks(path);
        // An existing file is not overwritten, and File.Move without overwrite also throws if one
        // appears in the meantime.
        if(File.Exists(path))throw new IOException("安装器临时文件已存在，不覆盖。");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string pending=path+".verifying-"+Guid.NewGuid().ToString("N");
        try
        {
        using var response=await http.GetAsync(source,HttpCompletionOption.ResponseHeadersRead,token);
        response.EnsureSuccessStatusCode();
        // The header check applies only when Content-Length is present. The running total in the
        // loop enforces the same 64 MiB (67,108,864 bytes) limit either way.
        if(response.Content.Headers.ContentLength>64L*1024*1024)throw new InvalidDataException("安装器超过大小限制。");
        using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        await using var input=await response.Content.ReadAsStreamAsync(token);
        await using (var output=new FileStream(pending,FileMode.CreateNew,FileAccess.Write,FileShare.None,64*1024,true))
        {
        byte[] buffer=new byte[64*1024];
        long length=0;
        int count;
        while((count=await input.ReadAsync(buffer.AsMemory(),token))>0)
        {
            length+=count;
            if(length>64L*1024*1024)throw new InvalidDataException("安装器超过大小限制。");
            hash.AppendData(buffer,0,count);
            await output.WriteAsync(buffer.AsMemory(0,count),token);
        }
        // Convert.ToHexString gives uppercase, and the comparison ignores case, so a lowercase
        // sha1 also matches.
        if(!Convert.ToHexString(hash.GetHashAndReset()).Equals(sha1,StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("官方安装器 SHA-1 不匹配，未执行。");
        await output.FlushAsync(token);
        // FileStream.Flush(true) 强制写入磁盘。
        output.Flush(true);
        }
        // Checked after the output is closed, so a late cancellation leaves nothing at the
        // destination.
        token.ThrowIfCancellationRequested();
            File.Move(pending,path);
        }
        finally{if(File.Exists(pending))File.Delete(pending);}
    }
}
