/*
 * Confines update file names and filesystem paths to the fixed application layout, and checks file
 * and archive contents against the manifest. RequireManaged whitelists relative names, Under
 * resolves a name beneath a root, and NoLinks refuses reparse points along the way. CheckFile and
 * Hash compare size and SHA-256. ValidateArchive combines these: it checks the whole zip, then
 * each entry's name, attributes, length and hash, and optionally writes the entry into a target
 * directory.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace BririRo.Update;

public static class SafePaths{
  private static readonly HashSet<string> Locales=new(["cs","de","es","fr","it","ja","ko","pl","pt-BR","ru","tr","zh-Hans","zh-Hant"],
    StringComparer.Ordinal);
  /// The updater accepts only the fixed BririRo application layout.
  public static void RequireManaged(string name){
    // Each '/'-separated segment needs at least one allowed character and must not end in '.', so
    // "a//b" and trailing slashes fail.
    if(string.IsNullOrEmpty(name)||name.Length>180||name.Contains('\\')||name.Contains(':')||
       name.Contains("..",StringComparison.Ordinal)||name.StartsWith('/')||
       name.Split('/').Any(x=>!Regex.IsMatch(x,@"^[A-Za-z0-9_-][A-Za-z0-9_.-]*$")||x.EndsWith('.')))
      throw new InvalidDataException("更新文件路径不安全。");
    var parts=name.Split('/');
    // At the top level, any .dll or one of the listed names is allowed. For example,
    // "de/BririRo.App.resources.dll" passes as a satellite, but "de/readme.txt" fails.
    bool root=parts.Length==1&&(Path.GetExtension(name)==".dll"||name is
      "BririRo.App.exe" or "BririRo.Updater.exe" or "createdump.exe" or
      "ThirdPartyNotices.txt" or "BririRo.App.deps.json" or "BririRo.App.runtimeconfig.json");
    // Satellite assemblies may sit one level deep, in a known culture directory.
    bool locale=parts.Length==2&&Locales.Contains(parts[0])&&
      parts[1].EndsWith(".resources.dll",StringComparison.Ordinal);
    if(!root&&!locale)
      throw new InvalidDataException("更新包含有程序白名单以外的文件。");
  }

  public static string Under(string root,string relative){
    // Trimming the trailing separator makes the prefix test below behave the same whether or not
    // root ends in one.
    var full=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
    var path=Path.GetFullPath(Path.Combine(full,relative.Replace('/',Path.DirectorySeparatorChar)));
    // The separator after the root rejects sibling directories such as "app2" for root "app", and
    // the root itself.
    if(!path.StartsWith(full+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))
      throw new InvalidDataException("更新路径越界。");
    NoLinks(full);NoLinks(path);return path;
  }

  /// Rejects reparse/symbolic-link components before staging or replacement.
  public static void NoLinks(string path){
    // Walks from the path up to the volume root. Components that do not exist yet are skipped.
    for(var d=new DirectoryInfo(Path.GetFullPath(path));d!=null;d=d.Parent)
      if((Directory.Exists(d.FullName)||File.Exists(d.FullName))&&
        (File.GetAttributes(d.FullName)&FileAttributes.ReparsePoint)!=0)
        throw new InvalidDataException("更新路径不能经过符号链接或目录联接。");
  }

  public static string Hash(string path){using var s=File.OpenRead(path);
    // Produces uppercase hex, so callers compare case-insensitively.
    return Convert.ToHexString(SHA256.HashData(s));}
  public static void CheckFile(string path,long size,string hash){
    if(new FileInfo(path).Length!=size||
      !Hash(path).Equals(hash,StringComparison.OrdinalIgnoreCase))
      throw new InvalidDataException("更新文件大小或 SHA-256 不匹配。");
  }

  /// Validates and optionally extracts the one verified archive. Every entry
  /// is hashed against the signed manifest before it is copied. No path
  /// derived from zip data is written.
  public static void ValidateArchive(string zip,UpdateManifest manifest,string? extractTo=null){
    // The whole archive is hashed before any entry is read.
    CheckFile(zip,manifest.Size,manifest.Sha256);
    using var z=ZipFile.OpenRead(zip);
    // ToDictionary throws ArgumentException on duplicate manifest paths.
    var expected=manifest.Files.ToDictionary(x=>x.Path,StringComparer.OrdinalIgnoreCase);
    var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach(var e in z.Entries){
      RequireManaged(e.FullName);
      const int symbolicLink=0xA000; // POSIX S_IFLNK encoded in ZIP external attrs
      // The DOS reparse-point attribute bit catches Windows-made links that carry no POSIX mode.
      if((e.ExternalAttributes>>16&0xF000)==symbolicLink||
        (e.ExternalAttributes&(int)FileAttributes.ReparsePoint)!=0||
        !seen.Add(e.FullName)||!expected.TryGetValue(e.FullName,out var file)||
        e.Length!=file.Size)
        throw new InvalidDataException("更新压缩包结构不安全或与签名清单不符。");
      // Hashing consumes this stream, so extraction opens the entry again below.
      using var input=e.Open();
      if(!Convert.ToHexString(SHA256.HashData(input)).Equals(file.Sha256,
        StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新压缩包内容损坏。");
      if(extractTo!=null){
        // The destination comes from the manifest path, not the zip entry name.
        var target=Under(extractTo,file.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        using var src=e.Open();using var dst=new FileStream(target,
          FileMode.CreateNew,FileAccess.Write,FileShare.None);
        // Flush(true) forces the bytes through to disk before the next entry.
        src.CopyTo(dst);dst.Flush(true);
      }
    }
    // seen holds only expected names, so equal counts mean every manifest file appeared.
    if(seen.Count!=expected.Count)throw new InvalidDataException("更新包缺失文件。");
  }
}
