/*
 * Contracts for listing Minecraft versions, signing in an account, installing a game version into
 * a directory with progress reports, and installing a mod loader of a given kind into an instance.
 */
using BririRo.Core.Models;

namespace BririRo.Core.Services;

public interface IVersionCatalog { Task<IReadOnlyList<MinecraftVersion>> GetVersionsAsync(CancellationToken token); }
public interface IAccountAuthenticator { Task<PlayerAccount> SignInAsync(CancellationToken token); }
public interface IGameInstaller { Task InstallAsync(MinecraftVersion version, string gameDirectory, IProgress<InstallProgress> progress, CancellationToken token); }
public interface IModLoaderInstaller {
    ModLoaderKind Kind { get; }
    Task InstallAsync(GameInstance instance, string loaderVersion, CancellationToken token);
}
