/*
 * Plain records for installation markers, per-file backups and an install journal. Journal
 * properties default to protocol 1, phase "Prepared", empty strings and no files.
 */
namespace BririRo.Update;

public sealed record InstallationMarker(string Product,string Id);
public sealed record BackupEntry(string Path,bool Existed,string OldSha256,string NewSha256);
public sealed record InstallJournal(){
  public int Protocol{get;init;}=1;
  public string Id{get;init;}="";
  public string InstallationId{get;init;}="";
  public string Nonce{get;init;}="";
  public string Phase{get;init;}="Prepared";
  public long Build{get;init;}
  public BackupEntry[] Files{get;init;}=[];
  public string Error{get;init;}="";
}
