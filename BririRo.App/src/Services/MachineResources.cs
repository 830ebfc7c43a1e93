/*
 * Builds a one-off snapshot of memory, launcher process usage, processor count, architecture and
 * game-disk capacity, and formats each as display text. ReadAsync runs every query inside one
 * thread-pool task, and the memory recommendation comes from the same availability reading that
 * MemoryText shows.
 */
using System.Diagnostics;
using System.IO;
using BririRo.Core.Services;

namespace BririRo.App.Services;

public sealed record MachineResources(
    DateTimeOffset CapturedAt,
    MemoryAvailability Memory,
    int RecommendedMiB,
    long WorkingSetMiB,
    int Processors,
    string Architecture,
    string DiskText)
{
    public string MemoryText => Memory.IsPhysical
        ? $"物理内存 {Memory.TotalMiB / 1024.0:F1} GiB · 当前可用 {Memory.AvailableMiB / 1024.0:F1} GiB"
        : $"无法读取物理内存；运行时容量估算 {Memory.TotalMiB / 1024.0:F1} GiB";

    public string ProcessText => $"启动器占用 {WorkingSetMiB} MiB · {Processors} 个可用逻辑处理器 · {Architecture}";
    public string RecommendationText => $"此刻自动内存建议 {RecommendedMiB} MiB；仅供参考，不会改动已保存设置。";

    public static Task<MachineResources> ReadAsync(string gameDirectory) => Task.Run(() =>
    {
        var availability = MemoryBudget.ReadAvailability();
        string disk = "游戏目录不是本机磁盘路径，未查询容量。";
        // Relative and UNC paths skip the drive query and keep the default message.
        if (Path.IsPathFullyQualified(gameDirectory) && !gameDirectory.StartsWith("\\\\", StringComparison.Ordinal))
        {
            try
            {
                // A fully qualified path always has a root, so the null-forgiving operator holds
                // here.
                var drive = new DriveInfo(Path.GetPathRoot(gameDirectory)!);
                disk = drive.DriveType == DriveType.Network
                    ? "游戏目录位于网络磁盘，未查询容量。"
                    : drive.IsReady
                        ? $"游戏磁盘 {drive.Name} · 可用 {drive.AvailableFreeSpace / 1024.0 / 1024 / 1024:F1} / {drive.TotalSize / 1024.0 / 1024 / 1024:F1} GiB"
                        : "游戏磁盘尚未就绪。";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // Invalid roots or unreadable devices fall back to this message instead of
                // faulting the task.
                disk = "无法读取游戏磁盘容量，请检查目录或设备。";
            }
        }
        // The Process handle is disposed when the lambda returns.
        using var process = Process.GetCurrentProcess();
        // The working set is integer-divided twice, so 157,286,400 bytes becomes 150 MiB.
        return new MachineResources(
            DateTimeOffset.Now, availability, MemoryBudget.Recommend(availability.TotalMiB, availability.AvailableMiB),
            process.WorkingSet64 / 1024 / 1024, Environment.ProcessorCount,
            System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(), disk);
    });
}
