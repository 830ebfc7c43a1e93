/*
 * Holds the launcher's global settings as an immutable record with defaults, plus per-instance
 * overrides layered on top of them. Both records check their values with Validate, which throws
 * InvalidDataException on the first broken rule.
 */
using System.Text.Json.Serialization;

namespace BririRo.Core.Models;

public sealed record LauncherSettings
{
    public int SchemaVersion { get; init; } = 1;
    public AppTheme Theme { get; init; } = AppTheme.System;
    public bool EnableAnimations { get; init; } = true;
    public string UpdateChannel { get; init; } = "stable";
    public bool AddCommunityServerAfterInstall { get; init; }
    public string GameDirectory { get; init; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
    /// <summary>
    /// Excluded from JSON serialization, so settings read from JSON keep this null until code sets
    /// it with a with-expression.
    /// </summary>
    [JsonIgnore]
    public string? RunDirectory { get; init; }
    public string JavaPath { get; init; } = "";
    public int MemoryMiB { get; init; } = 4096;
    public bool AutoMemory { get; init; }
    public int WindowWidth { get; init; } = 1280;
    public int WindowHeight { get; init; } = 720;
    public int DownloadConcurrency { get; init; } = 6;
    public string JvmArguments { get; init; } = "";
    public bool IncludeIncompleteGameVersions { get; init; }
    public bool AlwaysSendTelemetry { get; init; }
    public bool PreferMirrorAlliance { get; init; }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure. Ranges are inclusive: 512 MiB and
    /// a 640×360 window pass, while 511 MiB or a width of 639 throws.
    /// </summary>
    public void Validate()
    {
        if (SchemaVersion != 1)
            throw new InvalidDataException("配置版本不受支持。");
        if (UpdateChannel is not ("stable" or "beta"))
            throw new InvalidDataException("更新通道无效。");
        if (!Enum.IsDefined(Theme))
            throw new InvalidDataException("主题设置无效。");
        if (string.IsNullOrWhiteSpace(GameDirectory) || !Path.IsPathFullyQualified(GameDirectory))
            throw new InvalidDataException("请选择完整的游戏目录路径。");
        if (RunDirectory is not null && !Path.IsPathFullyQualified(RunDirectory))
            throw new InvalidDataException("实例运行目录必须是完整路径。");
        if (MemoryMiB is < 512 or > 65536)
            throw new InvalidDataException("游戏内存应在 512–65536 MiB 之间。");
        if (WindowWidth is < 640 or > 7680 || WindowHeight is < 360 or > 4320)
            throw new InvalidDataException("游戏分辨率超出允许范围。");
        if (DownloadConcurrency is < 1 or > 16)
            throw new InvalidDataException("下载并发数应在 1–16 之间。");
    }
}

public sealed record InstancePreferences(
    string? DisplayName = null,
    string? JavaPath = null,
    int? MemoryMiB = null,
    int? WindowWidth = null,
    int? WindowHeight = null,
    string? JvmArguments = null,
    bool Isolated = false)
{
    /// <summary>
    /// A null override falls back to the global value, and fields not listed here, such as
    /// GameDirectory, come from global unchanged. A memory override turns AutoMemory off: global
    /// 4096 with auto on, plus an override of 2048, gives 2048 with auto off.
    /// </summary>
    public LauncherSettings ApplyTo(LauncherSettings global) => global with
    {
        JavaPath = JavaPath ?? global.JavaPath,
        MemoryMiB = MemoryMiB ?? global.MemoryMiB,
        AutoMemory = MemoryMiB is null && global.AutoMemory,
        WindowWidth = WindowWidth ?? global.WindowWidth,
        WindowHeight = WindowHeight ?? global.WindowHeight,
        JvmArguments = JvmArguments ?? global.JvmArguments
    };

    public void Validate()
    {
        if (DisplayName is { Length: > 64 })
            throw new InvalidDataException("版本名称不能超过 64 个字符。");
        // Overrides are merged onto default settings so their memory and window values face the
        // same range checks as global ones.
        ApplyTo(new LauncherSettings()).Validate();
    }
}
