using System.Diagnostics;
using System.Security.Cryptography;

namespace BririRo.Update;

/// <summary>
/// Replaces the install's files under a durable journal: Prepared (backups made, nothing replaced
/// yet) -> AwaitingHealth (new files in place) -> Committed after the new launcher's health report,
/// or RolledBack. Control is a dot-folder under Root that no package path can name.
/// </summary>
public sealed class TransactionalInstaller(string root){
  private sealed record Health(string Nonce,long Build);
  public string Root{get;}=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
  public string Control=>Path.Combine(Root,".bririro-update");
  /// Held by the running launcher; it sits in Root itself so its folder exists on first launch.
  public string RunLock=>Path.Combine(Root,".bririro-run.lock");
  public string MarkerPath=>Path.Combine(Control,"installation.json");
  private string JournalPath=>Path.Combine(Control,"journal.json");
  private string HealthPath=>Path.Combine(Control,"health.json");
  private string Backups=>Path.Combine(Control,"backup");
  private string Staging=>Path.Combine(Control,"staging");

  /// Refuses a root that is, holds or sits inside a protected directory, or passes through a link.
  public void ValidateRoot(IEnumerable<string> protectedDirectories){
    SafePaths.NoLinks(Root);
    foreach(var item in protectedDirectories){
      if(string.IsNullOrWhiteSpace(item))continue;
      var p=Path.GetFullPath(item).TrimEnd(Path.DirectorySeparatorChar);
      if(Inside(Root,p)||Inside(p,Root))throw new InvalidDataException("启动器目录不能与游戏或数据目录重叠。");
    }
  }
  private static bool Inside(string path,string dir)=>path.Equals(dir,StringComparison.OrdinalIgnoreCase)||
    path.StartsWith(dir+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);

  /// Only one updater works on an install at a time; a second one fails here.
  public IDisposable AcquireInstallLock(){
    Directory.CreateDirectory(Control);SafePaths.NoLinks(Control);
    return new FileStream(Path.Combine(Control,"install.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
  }

  public InstallJournal? ReadJournal()=>File.Exists(JournalPath)?UpdateJson.Read<InstallJournal>(JournalPath):null;

  public bool HasHealth(InstallJournal journal){
    if(!File.Exists(HealthPath))return false;
    var h=UpdateJson.Read<Health>(HealthPath);
    return h.Nonce==journal.Nonce&&h.Build==journal.Build;
  }

  /// Written by the new launcher once its window has rendered.
  public void Acknowledge(string nonce,long build)=>UpdateJson.WriteDurable(HealthPath,new Health(nonce,build));

  public InstallJournal Apply(string package,UpdateManifest manifest){
    if(ReadJournal() is {Phase:not("Committed" or "RolledBack")})throw new InvalidOperationException("上一次更新尚未完成，请先恢复。");
    Directory.CreateDirectory(Control);SafePaths.NoLinks(Control);
    foreach(var dir in new[]{Staging,Backups})if(Directory.Exists(dir))Directory.Delete(dir,true);
    if(File.Exists(HealthPath))File.Delete(HealthPath);
    var id=Guid.NewGuid().ToString("N");
    var stage=Path.Combine(Staging,id);
    SafePaths.ValidateArchive(package,manifest,extractTo:stage);
    var files=new List<BackupEntry>();
    foreach(var f in manifest.Files){
      var target=SafePaths.Under(Root,f.Path);
      var existed=File.Exists(target);var old="";
      // The backup is hashed after copying, so OldSha256 describes exactly what a rollback restores.
      if(existed){var backup=SafePaths.Under(Backups,f.Path);CopyFlushed(target,backup);old=SafePaths.Hash(backup);}
      files.Add(new BackupEntry(f.Path,existed,old,f.Sha256.ToUpperInvariant()));
    }
    var journal=new InstallJournal{Id=id,Nonce=Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
      InstallationId=File.Exists(MarkerPath)?UpdateJson.Read<InstallationMarker>(MarkerPath).Id:"",
      Build=manifest.Build,Files=[..files]};
    // The journal is on disk before the first file in Root changes, so any crash from here on is
    // rolled back.
    UpdateJson.WriteDurable(JournalPath,journal);
    foreach(var f in manifest.Files){
      var target=SafePaths.Under(Root,f.Path);
      Directory.CreateDirectory(Path.GetDirectoryName(target)!);
      File.Move(SafePaths.Under(stage,f.Path),target,true);
    }
    foreach(var f in manifest.Files)SafePaths.CheckFile(SafePaths.Under(Root,f.Path),f.Size,f.Sha256);
    journal=journal with{Phase="AwaitingHealth"};
    UpdateJson.WriteDurable(JournalPath,journal);
    Directory.Delete(Staging,true);
    return journal;
  }

  public void Commit(){
    var journal=ReadJournal();
    if(journal is not{Phase:"AwaitingHealth"})throw new InvalidOperationException("没有等待确认的更新。");
    UpdateJson.WriteDurable(JournalPath,journal with{Phase="Committed"});
    if(Directory.Exists(Backups))Directory.Delete(Backups,true);
  }

  /// Each file is judged by its hash pair, so a rollback interrupted half-way can simply run again:
  /// a file back at OldSha256 needs nothing, an added file still at NewSha256 is removed.
  public void Rollback(string reason){
    var journal=ReadJournal()??throw new InvalidOperationException("没有可回滚的更新日志。");
    foreach(var e in journal.Files){
      var target=SafePaths.Under(Root,e.Path);
      var current=File.Exists(target)?SafePaths.Hash(target):null;
      if(e.Existed){
        if(Same(current,e.OldSha256))continue;
        var backup=SafePaths.Under(Backups,e.Path);
        if(!File.Exists(backup)||!Same(SafePaths.Hash(backup),e.OldSha256))throw new InvalidDataException("备份文件缺失或损坏，无法回滚："+e.Path);
        CopyFlushed(backup,target);
      }
      else if(Same(current,e.NewSha256)){File.Delete(target);
        // A culture folder the update added goes too once it is empty.
        var dir=Path.GetDirectoryName(target)!;if(dir!=Root&&!Directory.EnumerateFileSystemEntries(dir).Any())Directory.Delete(dir);}
    }
    UpdateJson.WriteDurable(JournalPath,journal with{Phase="RolledBack",Error=reason});
  }
  private static bool Same(string? a,string b)=>a!=null&&a.Equals(b,StringComparison.OrdinalIgnoreCase);

  /// Copies through a flushed temp file moved over the destination, creating its folder.
  public static void CopyFlushed(string source,string destination){
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
    var temp=destination+".tmp";
    using(var input=File.OpenRead(source))using(var output=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){
      input.CopyTo(output);output.Flush(true);}
    File.Move(temp,destination,true);
  }

  public static ProcessStartInfo LauncherStart(string root,IEnumerable<string> args){
    var full=Path.GetFullPath(root);
    var start=new ProcessStartInfo(Path.Combine(full,"BririRo.App.exe")){UseShellExecute=false,WorkingDirectory=full};
    foreach(var arg in args)start.ArgumentList.Add(arg);
    return start;
  }
}
