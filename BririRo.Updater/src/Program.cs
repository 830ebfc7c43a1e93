/*
 * Runs one update transaction on an install root, in one of two modes. In request mode it checks
 * the manifest envelope against the built-in trust configuration, applies the package through
 * TransactionalInstaller, starts the new launcher and commits only once that launcher reports
 * health. In recover mode it commits or rolls back an interrupted journal. Both modes take the
 * install lock and then an exclusive run-lock file before reading the journal. Exit code 0 means
 * committed or recovered, 1 a failure or rollback, and 2 no arguments.
 */
using System.Diagnostics;
using BririRo.Update;
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        TransactionalInstaller? installer=null;var leaveForRecovery=false;
        try
        {
            if(args.Length==0){Console.WriteLine("Usage: BririRo.Updater --request request.json | --recover INSTALL [PID START_TICKS]");return 2;}
            // Recovery waits for the parent only when exactly four arguments are given. committed
            // stays false unless the journal is AwaitingHealth with a matching health report. So a
            // missing or already finished journal also restarts the launcher with
            // --update-rolled-back.
            if(args[0]=="--recover"&&args.Length>=2){installer=new TransactionalInstaller(args[1]);installer.ValidateRoot([]);using (installer.AcquireInstallLock()){var committed=false;if(args.Length==4)await WaitParent(int.Parse(args[2]),long.Parse(args[3]),installer.Root);
                using(new FileStream(installer.RunLock,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){var journal=installer.ReadJournal();if(journal?.Phase=="AwaitingHealth"&&installer.HasHealth(journal)){installer.Commit();committed=true;}else if(journal is not null and not{Phase:"Committed" or "RolledBack"})installer.Rollback("恢复中断的更新");}Process.Start(TransactionalInstaller.LauncherStart(installer.Root,committed?[]:["--update-rolled-back"]));return 0;}}
            // A bare "--recover" with no install path falls through to here and is rejected.
            if(args.Length!=2||args[0]!="--request")throw new InvalidDataException("更新器参数无效。");
            SafePaths.NoLinks(args[1]);
            var request=UpdateJson.Read<UpdateRequest>(args[1]);
            installer=new TransactionalInstaller(request.InstallRoot);installer.ValidateRoot(request.ProtectedDirectories);
            var manifest=new ManifestVerifier(BuiltInTrust.Configuration).Verify(await File.ReadAllBytesAsync(request.EnvelopeFile),request.Channel,DateTimeOffset.UtcNow);
            // A manifest that IsNew does not rate above the current version and build stops the
            // update before anything is written.
            if(!ManifestVerifier.IsNew(manifest,request.CurrentVersion,request.CurrentBuild))throw new InvalidDataException("更新不是较新构建。");
            SafePaths.ValidateArchive(request.Package,manifest);
            // An unfinished earlier journal is rolled back under both locks before a new one is
            // applied over it.
            using(installer.AcquireInstallLock()){await WaitParent(request.ParentPid,request.ParentStartTicks,installer.Root);InstallJournal journal;using(new FileStream(installer.RunLock,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){var interrupted=installer.ReadJournal();if(interrupted is not null and not{Phase:"Committed" or "RolledBack"})installer.Rollback("先恢复上一次中断更新");
                // The disk needs three times the total manifest file size free. For example, files
                // summing to 200 MB need 600 MB available.
                var drive=new DriveInfo(Path.GetPathRoot(installer.Root)!);if(drive.AvailableFreeSpace<manifest.Files.Sum(x=>x.Size)*3)throw new IOException("安装磁盘空间不足。");
                // The running updater is copied into the control recovery path before Apply
                // changes the install, so a later --recover run has an executable to use.
                TransactionalInstaller.CopyFlushed(Environment.ProcessPath!,SafePaths.Under(installer.Control,"recovery/BririRo.Updater.exe"));journal=installer.Apply(request.Package,manifest);}
                // The nonce passed here is what HasHealth later matches against this journal.
                using var next=Process.Start(TransactionalInstaller.LauncherStart(installer.Root,["--update-health",journal.Nonce]))??throw new IOException("无法启动新版启动器。");
                // Health is polled every 250 ms for up to 60 seconds, and only a report matching
                // this journal's nonce commits; a launcher that has exited is checked once more.
                var watch=Stopwatch.StartNew();while(watch.Elapsed<TimeSpan.FromSeconds(60)){var exited=next.HasExited;if(installer.HasHealth(journal)){installer.Commit();Console.WriteLine("RESULT update committed");return 0;}if(exited)break;await Task.Delay(250);}
                // If the launcher ignores CloseMainWindow for 10 seconds, leaveForRecovery stops
                // the catch block from rolling back. The backup then stays until a --recover run.
                if(!next.HasExited){next.CloseMainWindow();using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(10));try{await next.WaitForExitAsync(timeout.Token);}catch(OperationCanceledException){leaveForRecovery=true;throw new IOException("新版未能退出，保留备份；关闭启动器后运行恢复程序。");}}
                // The run lock is taken again for the rollback; the install lock is still held
                // from the enclosing block.
                using(new FileStream(installer.RunLock,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))installer.Rollback("新版未完成启动健康确认");
                Process.Start(TransactionalInstaller.LauncherStart(installer.Root,["--update-rolled-back"]));Console.WriteLine("RESULT startup failed; previous version restored");return 1;}
        }
        catch(Exception ex)
        {
            Console.Error.WriteLine("更新未完成："+ex.Message);
            // The rollback after a failure also holds the install and run locks, and is left to a
            // recovery run while the new launcher will not exit; last-error.json is written even
            // when no rollback is needed.
            if(installer is not null)try{var interrupted=installer.ReadJournal();if(!leaveForRecovery&&interrupted is not null and not{Phase:"Committed" or "RolledBack"}){using var installLock=installer.AcquireInstallLock();using var restoreLock=new FileStream(installer.RunLock,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);installer.Rollback(ex.Message);}UpdateJson.WriteDurable(SafePaths.Under(installer.Control,"last-error.json"),new{At=DateTimeOffset.UtcNow,Error=ex.Message});}catch(Exception restore){Console.Error.WriteLine("保留恢复现场："+restore.Message);}
            return 1;
        }
    }
    /// <summary>
    /// Returns at once when the pid is gone. It also returns without waiting when the pid now
    /// belongs to a process with other start ticks.
    /// </summary>
    private static async Task WaitParent(int pid,long ticks,string root)
    {
        Process process;
        try
        {
            process=Process.GetProcessById(pid);
        }
        catch(ArgumentException)
        {
            return;
        }
        // A live process whose main module is not BririRo.App.exe in this root aborts the update.
        // A wait past 45 seconds throws cancellation into Main's catch.
        using(process){if(process.StartTime.ToUniversalTime().Ticks!=ticks)return;var module=process.MainModule?.FileName;if(!string.Equals(module,Path.Combine(root,"BririRo.App.exe"),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("请求进程不属于此启动器。");using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(45));await process.WaitForExitAsync(timeout.Token);}
    }
}
