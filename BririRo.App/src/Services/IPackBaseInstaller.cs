using BririRo.Core.Models;

namespace BririRo.App.Services;

/// <summary>Prepares a Minecraft base before modpack file installation.</summary>
public interface IPackBaseInstaller
{
    /// <summary>Installs or verifies the base Minecraft runtime for a modpack.</summary>
    Task<LoaderInstallResult> PrepareAsync(
        MrpackPlan plan,
        LauncherSettings settings,
        IProgress<string> status,
        IProgress<GameInstallStatus> progress,
        CancellationToken token);
}
