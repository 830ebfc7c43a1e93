/*
 * Immutable install progress snapshot; the percentage favours byte counts over file counts.
 */
namespace BririRo.App.Services;

public sealed record GameInstallStatus(
    string Message,
    int CompletedFiles,
    int TotalFiles,
    long CompletedBytes,
    long TotalBytes,
    double BytesPerSecond)
{
    /// <summary>
    /// Zero totals yield 0, and otherwise the ratio is clamped; for example, 30 of 120 bytes gives
    /// 25.
    /// </summary>
    public double Percent => TotalBytes > 0
        ? Math.Clamp(100.0 * CompletedBytes / TotalBytes, 0, 100)
        : TotalFiles <= 0 ? 0 : Math.Clamp(100.0 * CompletedFiles / TotalFiles, 0, 100);
}
