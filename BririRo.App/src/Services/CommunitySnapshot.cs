/*
 * Holds the community server state shown by the launcher and turns it into one status line.
 */
namespace BririRo.App.Services;

/// <summary>启动器读取的社区公开状态、客户端兼容版本与最近公告。</summary>
public sealed record CommunitySnapshot(bool? Online, int? Players, int? Maximum, string Version, string Announcement, string AnnouncementDate, DateTimeOffset CheckedAt)
{
    public bool? Maintenance { get; init; }
    public string MaintenanceMessage { get; init; } = "";
    /// <summary>
    /// Maintenance outranks every other case. A null Online means the state is unknown, and the
    /// player count is shown only when the server is online and the count is known.
    /// </summary>
    public string Status => Maintenance == true ? "服务器维护中" : Online switch { true when Players is int p => $"在线 · {p} 位玩家", true => "在线 · 人数未公开", false => "服务器离线", _ => "状态未知 · 暂时无法查询" };
}
