// Stand-in for the publisher's release signing: packs a folder of release files into the package zip
// and writes its signed manifest envelope with the stand-in Ed25519 key (standin-release-key.txt, raw
// private key in base64; its public half is the key in BririRo.Update/src/trust.json).
using System.IO.Compression;
using System.Text.Json;
using BririRo.Update;
using NSec.Cryptography;

if(args.Length!=5){Console.WriteLine("Usage: BririRo.ReleaseTool <releaseFolder> <version> <build> <channel> <outDir>");return 2;}
var (folder,version,build,channel,outDir)=(Path.GetFullPath(args[0]),args[1],long.Parse(args[2]),args[3],Path.GetFullPath(args[4]));
var trust=BuiltInTrust.Configuration;
Directory.CreateDirectory(outDir);
var name=$"BririRo-{version}-{build}.zip";
var zip=Path.Combine(outDir,name);
File.Delete(zip);
var files=new List<UpdateFile>();
using(var archive=ZipFile.Open(zip,ZipArchiveMode.Create))
  foreach(var file in Directory.EnumerateFiles(folder,"*",SearchOption.AllDirectories).Order(StringComparer.Ordinal)){
    var relative=Path.GetRelativePath(folder,file).Replace(Path.DirectorySeparatorChar,'/');
    archive.CreateEntryFromFile(file,relative,CompressionLevel.Optimal);
    files.Add(new UpdateFile(relative,new FileInfo(file).Length,SafePaths.Hash(file)));
  }
var now=DateTimeOffset.UtcNow;
var manifest=new UpdateManifest{Protocol=1,Product="BririRo",Runtime="win-x64-selfcontained",Channel=channel,Build=build,
  MinimumUpdater=1,Notes=$"Stand-in release {version}",Version=version,PublishedAt=now,ExpiresAt=now.AddDays(30),
  Size=new FileInfo(zip).Length,Sha256=SafePaths.Hash(zip),Files=[..files],Url=trust.Origin.TrimEnd('/')+"/releases/"+name};
var payload=JsonSerializer.SerializeToUtf8Bytes(manifest,UpdateJson.Options);
using var key=Key.Import(SignatureAlgorithm.Ed25519,
  Convert.FromBase64String(File.ReadAllText(Path.Combine(AppContext.BaseDirectory,"standin-release-key.txt")).Trim()),KeyBlobFormat.RawPrivateKey);
var envelope=new SignedManifest(trust.Keys.Single().Id,Convert.ToBase64String(payload),
  Convert.ToBase64String(SignatureAlgorithm.Ed25519.Sign(key,payload)));
var envelopePath=Path.Combine(outDir,"manifest.json");
UpdateJson.WriteDurable(envelopePath,envelope);
// The result is checked the way the updater checks it, against the built-in trust.
SafePaths.ValidateArchive(zip,new ManifestVerifier(trust).Verify(File.ReadAllBytes(envelopePath),channel,DateTimeOffset.UtcNow));
Console.WriteLine($"package  {zip}\nmanifest {envelopePath}\nurl      {manifest.Url}");
return 0;
