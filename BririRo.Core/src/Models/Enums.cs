namespace BririRo.Core.Models;

/// <summary>
/// Stored state only accepts Offline accounts on load.
/// </summary>
public enum AccountKind { Offline, Microsoft }
public enum MinecraftVersionType { Release, Snapshot, OldBeta, OldAlpha }
public enum ModLoaderKind { Fabric, Forge, NeoForge, Quilt }

/// <summary>
/// System follows the operating system theme.
/// </summary>
public enum AppTheme { Light, Dark, System }
