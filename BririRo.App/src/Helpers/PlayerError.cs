using System.ComponentModel;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;

namespace BririRo.App.Helpers;

/// <summary>
/// Turns an exception into one short Chinese line for the player. The launcher's own exceptions
/// already carry a Chinese message and pass through; system exceptions get a plain explanation.
/// </summary>
public static class PlayerError
{
    public static string Describe(Exception error)
    {
        if (error is AggregateException { InnerExceptions.Count: 1 } aggregate) return Describe(aggregate.InnerExceptions[0]);
        return error switch
        {
            OperationCanceledException { InnerException: TimeoutException } or TimeoutException => "网络连接超时，请检查网络后重试。",
            OperationCanceledException => "已取消。",
            HttpRequestException { StatusCode: { } status } => $"下载服务器返回错误 {(int)status}，请稍后重试。",
            HttpRequestException { InnerException: AuthenticationException } or AuthenticationException => "无法建立安全连接，请检查系统时间、代理或网络设置。",
            HttpRequestException or SocketException => "网络连接失败，请检查网络或代理后重试。",
            _ when IsChinese(error.Message) => error.Message,
            UnauthorizedAccessException => "没有访问权限，请检查游戏目录权限或关闭占用文件的程序。",
            FileNotFoundException or DirectoryNotFoundException => "找不到所需的文件或目录，请检查游戏目录，或使用“检查并修复”。",
            IOException => "文件读写失败，请确认文件未被其他程序占用且磁盘空间充足。",
            JsonException or InvalidDataException => "文件内容损坏或格式不正确，请重新下载或修复。",
            Win32Exception => "无法启动 Java，请在设置中检测或自动安装 Java。",
            _ => $"发生意外错误（{error.GetType().Name}），详情请查看启动器日志。"
        };
    }

    private static bool IsChinese(string text) => text.Any(c => c is >= '\u4e00' and <= '\u9fff');
}
