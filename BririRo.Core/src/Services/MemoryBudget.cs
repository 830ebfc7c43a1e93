using System.Runtime.InteropServices;

namespace BririRo.Core.Services;

/// <summary>
/// IsPhysical is false when the operating system gave no figures and the runtime's estimate of
/// usable memory stands in for them.
/// </summary>
public sealed record MemoryAvailability(bool IsPhysical, long TotalMiB, long AvailableMiB);

/// <summary>
/// Suggests the game's heap size from the memory of this machine.
/// </summary>
public static class MemoryBudget
{
    private const int Minimum = 1024, Maximum = 8192;

    public static int ForCurrentMachine()
    {
        var memory = ReadAvailability();
        return Recommend(memory.TotalMiB, memory.AvailableMiB);
    }

    public static MemoryAvailability ReadAvailability()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
                if (GlobalMemoryStatusEx(ref status)) return new(true, (long)(status.TotalPhys >> 20), (long)(status.AvailPhys >> 20));
            }
            else if (OperatingSystem.IsLinux() && File.Exists("/proc/meminfo"))
            {
                long total = -1, available = -1;
                foreach (var line in File.ReadLines("/proc/meminfo"))
                {
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2 || !long.TryParse(parts[1], out long kib)) continue;
                    if (parts[0] == "MemTotal:") total = kib >> 10;
                    else if (parts[0] == "MemAvailable:") available = kib >> 10;
                }
                if (total > 0 && available >= 0) return new(true, total, available);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // The runtime's figure may be a container or job limit; the load of the last collection
        // gives a rough idea of what is in use.
        var gc = GC.GetGCMemoryInfo();
        long limit = gc.TotalAvailableMemoryBytes >> 20;
        return new(false, limit, Math.Max(0, limit - (gc.MemoryLoadBytes >> 20)));
    }

    /// <summary>
    /// Leaves a quarter of the memory (at least 2 GiB) to the system and 1 GiB of what is free right
    /// now, within 1–8 GiB in 256 MiB steps.
    /// </summary>
    public static int Recommend(long totalMiB, long availableMiB)
    {
        long value = totalMiB - Math.Max(2048, totalMiB / 4);
        if (availableMiB > 0) value = Math.Min(value, availableMiB - 1024);
        return (int)Math.Clamp(value / 256 * 256, Minimum, Maximum);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);
}
