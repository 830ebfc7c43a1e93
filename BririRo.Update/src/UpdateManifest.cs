namespace BririRo.Update;

/// <summary>The signed envelope: Payload is the base64 manifest JSON, Signature its 64-byte Ed25519 signature.</summary>
public sealed record SignedManifest(string KeyId,string Payload,string Signature);
public sealed record UpdateManifest{
  public int Protocol{get;init;}
  public string Product{get;init;}="";
  public string Runtime{get;init;}="";
  public string Channel{get;init;}="";
  public long Build{get;init;}
  public int MinimumUpdater{get;init;}
  public string Notes{get;init;}="";
  public string Version{get;init;}="";
  public DateTimeOffset PublishedAt{get;init;}
  public DateTimeOffset ExpiresAt{get;init;}
  public long Size{get;init;}
  public string Sha256{get;init;}="";
  public UpdateFile[] Files{get;init;}=[];
  public string Url{get;init;}="";
  public bool SecurityCritical{get;init;}
}
/// <summary>One file of the package, by its path inside the install folder.</summary>
public sealed record UpdateFile(string Path,long Size,string Sha256);
/// <summary>The newest release a channel has offered, kept as the rollback guard.</summary>
public sealed record SeenRelease(long Build,string Version,string Sha256);
public sealed record UpdateOffer(UpdateManifest Manifest,byte[] Envelope);
