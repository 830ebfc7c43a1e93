namespace BririRo.Update;

/// <summary>What the launcher hands to the updater: the install, the downloaded package, the signed
/// envelope and the launcher process (id plus UTC start ticks) to wait for.</summary>
public sealed record UpdateRequest(string InstallRoot,string Package,string EnvelopeFile,int ParentPid,
  long ParentStartTicks,string Channel,string CurrentVersion,long CurrentBuild,string[] ProtectedDirectories);
public sealed record UpdateProgress(string Stage,long Bytes,long Total,double BytesPerSecond){
  public double Percent=>Total<=0?0:Math.Clamp(Bytes*100.0/Total,0,100);
}
