using System.Reflection;
using Xunit;
using BririRo.Update;

namespace BririRo.Tests.Update;

public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// Each test gets its own kit, key and temp folder.
    /// </summary>
    private readonly UpdateKit _kit = new();
    public void Dispose() => _kit.Dispose();
    private static string Read(string root, string path) => File.ReadAllText(Path.Combine(root, path));

    /// <summary>The decision Program makes on --recover.</summary>
    private static void Recover(TransactionalInstaller installer)
    {
        // This mirrors the recovery rule: commit only when awaiting health with a report present.
        // Any other unfinished phase rolls back, and a missing, committed or rolled-back journal
        // is left alone.
        var journal = installer.ReadJournal();
        if (journal?.Phase == "AwaitingHealth" && installer.HasHealth(journal)) installer.Commit();
        else if (journal is not null and not { Phase: "Committed" or "RolledBack" }) installer.Rollback("恢复中断的更新");
    }

    [Fact]
    public void ApplyThenAcknowledgeThenCommit()
    {
        var root = _kit.Install();
        var (zip, manifest) = _kit.Pack(UpdateKit.NewFiles);
        var installer = new TransactionalInstaller(root);
        var journal = installer.Apply(zip, manifest);
        // Apply writes the new files at once and leaves the journal awaiting health for the
        // manifest's build.
        Assert.Equal(("AwaitingHealth", 3000L), (journal.Phase, journal.Build));
        Assert.Equal("new exe", Read(root, "BririRo.App.exe"));
        Assert.Equal("new satellite", Read(root, "zh-Hans/BririRo.App.resources.dll"));
        // An acknowledgement for build 2999 rather than the journal's build must not count as
        // health.
        installer.Acknowledge(journal.Nonce, 2999);
        Assert.False(installer.HasHealth(journal));
        installer.Acknowledge(journal.Nonce, journal.Build);
        Assert.True(installer.HasHealth(installer.ReadJournal()!));
        installer.Commit();
        Assert.Equal("Committed", installer.ReadJournal()!.Phase);
        Assert.Equal("new dll", Read(root, "BririRo.App.dll"));
    }

    [Fact]
    public void RollbackRestoresOldBytesAndRemovesAddedFilesRepeatably()
    {
        var root = _kit.Install();
        var (zip, manifest) = _kit.Pack(UpdateKit.NewFiles);
        var installer = new TransactionalInstaller(root);
        installer.Apply(zip, manifest);
        installer.Rollback("新版未完成启动健康确认");
        // A second rollback must succeed and change no files; the journal keeps the latest reason.
        installer.Rollback("再次回滚");
        Assert.Equal(("old exe", "old dll"), (Read(root, "BririRo.App.exe"), Read(root, "BririRo.App.dll")));
        // Files and folders the update added are removed, including the zh-Hans folder.
        Assert.False(File.Exists(Path.Combine(root, "BririRo.Updater.exe")));
        Assert.False(Directory.Exists(Path.Combine(root, "zh-Hans")));
        Assert.Equal(("RolledBack", "再次回滚"), (installer.ReadJournal()!.Phase, installer.ReadJournal()!.Error));
    }

    [Fact]
    public void RecoverCommitsAcknowledgedRollsBackUnfinishedAndLeavesFinished()
    {
        var root = _kit.Install();
        var installer = new TransactionalInstaller(root);
        var (zip, manifest) = _kit.Pack(UpdateKit.NewFiles);
        installer.Apply(zip, manifest);
        // Nothing acknowledged the new build, so recovery rolls back.
        Recover(installer);
        Assert.Equal("RolledBack", installer.ReadJournal()!.Phase);
        Assert.Equal("old exe", Read(root, "BririRo.App.exe"));

        // Applying again over a rolled-back journal must work on the same root.
        var journal = installer.Apply(zip, manifest);
        installer.Acknowledge(journal.Nonce, journal.Build);
        Recover(installer);
        Assert.Equal("Committed", installer.ReadJournal()!.Phase);
        // Recovering an already committed journal changes nothing.
        Recover(installer);
        Assert.Equal("Committed", installer.ReadJournal()!.Phase);
        Assert.Equal("new exe", Read(root, "BririRo.App.exe"));
    }

    [Fact]
    public void ArchiveEntryWithWrongHashLeavesInstallUntouched()
    {
        var root = _kit.Install();
        var (zip, manifest) = _kit.Pack(UpdateKit.NewFiles);
        var bad = manifest with { Files = [.. manifest.Files.Select(f => f.Path == "BririRo.App.dll" ? f with { Sha256 = new string('0', 64) } : f)] };
        var installer = new TransactionalInstaller(root);
        // Apply must throw before it writes a journal or any file.
        Assert.Throws<InvalidDataException>(() => installer.Apply(zip, bad));
        Assert.Null(installer.ReadJournal());
        Assert.Equal(("old exe", "old dll"), (Read(root, "BririRo.App.exe"), Read(root, "BririRo.App.dll")));
    }

    /// <summary>Runs the updater program itself, in this process.</summary>
    private static Task<int> Updater(params string[] args)
        => (Task<int>)Assembly.Load("BririRo.Updater").GetType("Program")!
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [args])!;

    [Fact]
    public async Task FailedRequestLeavesAnotherUpdatersInstallAlone()
    {
        var root = _kit.Install();
        var (zip, manifest) = _kit.Pack(UpdateKit.NewFiles);
        var installer = new TransactionalInstaller(root);
        installer.Apply(zip, manifest);
        var envelope = Path.Combine(_kit.Dir, "manifest.json");
        // The envelope is not a signed manifest, so this request can never be applied.
        File.WriteAllText(envelope, "{}");
        var request = Path.Combine(_kit.Dir, "request.json");
        UpdateJson.WriteDurable(request, new UpdateRequest(root, zip, envelope, 999999, 0, "stable", "1.19.0", 2900, []));
        // The first updater holds the install lock while it waits for the health report.
        using (installer.AcquireInstallLock())
            Assert.Equal(1, await Updater("--request", request));
        // The updater exits with 1 and leaves the other install's journal and new files untouched.
        Assert.Equal("AwaitingHealth", installer.ReadJournal()!.Phase);
        Assert.Equal("new exe", Read(root, "BririRo.App.exe"));
    }
}
