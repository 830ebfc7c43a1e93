/*
 * Prepares the base game version a modpack needs. It re-inspects the previewed archive and checks
 * the declared Minecraft version against the official list. It then reuses a compatible installed
 * version if one exists, or installs the pack's loader, or installs plain Minecraft. The result
 * holds the version id and whether that version is newly installed. A single-slot semaphore allows
 * only one preparation at a time.
 */
using System.IO;
using BririRo.Core.Models;
using BririRo.Update;

namespace BririRo.App.Services;

public sealed class PackBaseInstaller(
    MinecraftGameService game,
    ModLoaderService loaders,
    MrpackImportService packs) : IPackBaseInstaller
{
    /// <summary>
    /// One slot, held for the whole of PrepareAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public static MrpackPlan ValidatePreview(MrpackPlan preview)
    {
        var plan = MrpackImportService.Inspect(preview.Archive);
        // A different hash means the archive changed after the user previewed it, so the stale
        // plan is rejected.
        if (plan.Sha256 != preview.Sha256)
        {
            throw new InvalidDataException("整合包已发生变化，请重新选择并预览。");
        }

        // A null loader means a vanilla pack, which is allowed here.
        if (plan.Loader is not null and not ("fabric" or "forge" or "neoforge" or "quilt"))
        {
            throw new InvalidDataException("此加载器暂不支持自动安装；可以引用已安装的兼容版本。");
        }

        return plan;
    }

    public async Task<LoaderInstallResult> PrepareAsync(
        MrpackPlan preview,
        LauncherSettings settings,
        IProgress<string>? status,
        IProgress<GameInstallStatus>? progress,
        CancellationToken token)
    {
        // A zero timeout makes a second concurrent call fail at once instead of queuing. Because
        // this throw sits outside the try, Release runs only when the slot was actually taken.
        if (!await _gate.WaitAsync(0, token))
        {
            throw new InvalidOperationException("已有整合包基础版本准备任务。");
        }

        try
        {
            token.ThrowIfCancellationRequested();
            if (game.IsGameRunning)
            {
                throw new InvalidOperationException("请先关闭 Minecraft。");
            }

            var plan = ValidatePreview(preview);

            // The instance profile is not yet loaded on this background thread. A loader installer
            // could observe its stale gameDir=null value and follow the shared .minecraft.
            var shared = settings with { RunDirectory = null, AddCommunityServerAfterInstall = false };
            // Validate runs on the modified copy, so the checks apply to the shared settings
            // actually used below.
            shared.Validate();
            status?.Report("核对 Minecraft 官方版本清单…");
            var versions = await game.GetVersionsAsync(token);
            if (!versions.Any(x => x.Id == plan.Minecraft))
            {
                throw new InvalidDataException("整合包声明的 Minecraft 不在官方版本清单中。");
            }

            // The directory is checked for links before it is created or written to.
            SafePaths.NoLinks(shared.GameDirectory);
            Directory.CreateDirectory(shared.GameDirectory);
            string? existing = null;
            try
            {
                existing = packs.FindParent(plan, shared);
            }
            catch (InvalidDataException)
            {
                // A broken same-version folder must not consume a valid embedded loader installer.
            }

            // An existing compatible version is still passed through InstallAsync, which lets the
            // game service check it. It is reported as not new.
            if (existing is not null)
            {
                status?.Report("校验已安装的兼容基础版本…");
                await game.InstallAsync(existing, shared, progress, token);
                return new LoaderInstallResult(existing, false);
            }

            if (plan.Loader is not null)
            {
                return await loaders.InstallAsync(plan.Loader, plan.Minecraft, plan.LoaderVersion, shared, status, progress, token);
            }

            // This is computed before installing, so it reflects whether the version existed
            // beforehand. Version ids are compared case-insensitively.
            var isNew = !game.GetInstalledVersionIds(shared).Contains(plan.Minecraft, StringComparer.OrdinalIgnoreCase);
            status?.Report($"安装 Minecraft {plan.Minecraft}");
            await game.InstallAsync(plan.Minecraft, shared, progress, token);
            return new LoaderInstallResult(plan.Minecraft, isNew);
        }
        finally
        {
            _gate.Release();
        }
    }
}
