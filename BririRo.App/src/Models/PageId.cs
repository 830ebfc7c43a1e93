namespace BririRo.App.Models;

/// <summary>标识启动器主框架中的页面。</summary>
public enum PageId
{
    /// <summary>首页。</summary>
    Home,

    /// <summary>下载页。</summary>
    Download,

    /// <summary>实例页。</summary>
    Instances,

    /// <summary>账户页。</summary>
    Accounts,

    /// <summary>设置页。</summary>
    Settings,

    /// <summary>社区页。</summary>
    Community,

    /// <summary>网站页。</summary>
    Website
}
