namespace BririRo.Update;

/// <summary>Update trust: the HTTPS origin and the Ed25519 release keys with their validity window.</summary>
public sealed record UpdateConfiguration{
  public bool Enabled{get;init;}
  public string Origin{get;init;}="";
  public TrustedKey[] Keys{get;init;}=[];
}
/// <summary>PublicKey is the raw 32-byte Ed25519 public key in base64.</summary>
public sealed record TrustedKey(string Id,string PublicKey,DateTimeOffset NotBefore,DateTimeOffset NotAfter);
