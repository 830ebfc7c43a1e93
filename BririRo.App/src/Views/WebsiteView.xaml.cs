/*
 * Hosts an embedded WebView2 browser for a WebsiteViewModel, creating it on Loaded and disposing
 * it on Unloaded. The model drives the browser by raising NavigationRequested and
 * BrowserActionRequested. Browser events write status, address, loading and history flags back to
 * the model. WebsiteNavigationPolicy.CanEmbed gates navigations, and rejected addresses go to
 * model.OpenExternal. A generation counter, bumped on every load and unload, lets an async setup
 * that finishes after unload abandon its work.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using BririRo.App.Services;
using BririRo.App.ViewModels;

namespace BririRo.App.Views;

public partial class WebsiteView : UserControl
{
    private WebView2? _browser;
    private WebsiteViewModel? _model;
    /// <summary>
    /// OnLoaded captures a copy of this counter, and a later mismatch means the view was unloaded
    /// while setup was awaiting.
    /// </summary>
    private int _generation;

    public WebsiteView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Repeated Loaded events return here while a browser already exists, so a second browser
        // is never built.
        if (_browser is not null || DataContext is not WebsiteViewModel model) return;
        _model = model;
        model.NavigationRequested += Navigate;
        model.BrowserActionRequested += Act;
        model.NeedsRuntime = false;
        model.IsLoading = true;
        var generation = ++_generation;
        var browser = new WebView2();
        _browser = browser;
        BrowserHost.Content = browser;
        try
        {
            Directory.CreateDirectory(model.ProfileDirectory);
            // The profile directory is passed as the user data folder, so cookies and login state
            // persist between runs.
            var environment = await CoreWebView2Environment.CreateAsync(null, model.ProfileDirectory);
            // A mismatch after each await means OnUnloaded has run and disposed this browser, so
            // setup stops.
            if (generation != _generation) return;
            await browser.EnsureCoreWebView2Async(environment);
            if (generation != _generation) return;
            var core = browser.CoreWebView2;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // Navigations the policy rejects are cancelled and opened in the system browser
            // instead of loading in place.
            core.NavigationStarting += (_, args) =>
            {
                if (!WebsiteNavigationPolicy.CanEmbed(args.Uri))
                {
                    args.Cancel = true;
                    model.OpenExternal(args.Uri);
                    model.Status = "外部链接已交给系统浏览器";
                }
                else
                {
                    model.IsLoading = true;
                    model.Status = "正在加载官网…";
                }
            };
            core.NewWindowRequested += (_, args) =>
            {
                // Every popup is marked handled, so WebView2 never opens its own window. Only
                // user-initiated popups are followed, either in place or externally.
                args.Handled = true;
                if (!args.IsUserInitiated) { return; }
                if (WebsiteNavigationPolicy.CanEmbed(args.Uri)) { Navigate(args.Uri); }
                else { model.OpenExternal(args.Uri); }
            };
            core.PermissionRequested += (_, args) =>
            {
                args.State = CoreWebView2PermissionState.Deny;
                args.Handled = true;
            };
            core.ServerCertificateErrorDetected += (_, args) =>
            {
                args.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
                model.Status = "官网证书验证失败，请检查网络与系统时间。";
            };
            // Downloads are never saved by the embedded browser; their URI is handed to the system
            // browser.
            core.DownloadStarting += (_, args) =>
            {
                args.Cancel = true;
                model.OpenExternal(args.DownloadOperation.Uri);
                model.Status = "下载已交给系统浏览器，请在浏览器中确认保存。";
            };
            core.SourceChanged += (_, _) =>
            {
                // Only embeddable addresses are copied back, so the model's address always stays
                // one that Navigate accepts.
                if (WebsiteNavigationPolicy.CanEmbed(core.Source)) model.Address = core.Source;
            };
            core.HistoryChanged += (_, _) =>
            {
                model.CanGoBack = core.CanGoBack;
                model.CanGoForward = core.CanGoForward;
            };
            core.NavigationCompleted += (_, args) =>
            {
                model.IsLoading = false;
                model.Status = args.IsSuccess
                    ? "官网账户与本地离线账户独立 · 登录状态保存在此设备"
                    : "网页加载失败：" + args.WebErrorStatus + "。可刷新或在浏览器中打开。";
            };
            core.ProcessFailed += (_, _) =>
            {
                model.IsLoading = false;
                model.Status = "网页进程意外退出，请离开此页后重新打开。";
            };
            Navigate(model.Address);
        }
        catch (WebView2RuntimeNotFoundException) when (generation == _generation)
        {
            // The when filters show errors only for the current load. A stale load's exception
            // falls through to the final empty catch and is dropped.
            model.NeedsRuntime = true;
            model.IsLoading = false;
            model.Status = "缺少 Microsoft WebView2 运行时。安装后重新打开此页，或使用系统浏览器。";
            BrowserHost.Content = null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && generation == _generation)
        {
            // OutOfMemoryException from a current load matches no clause and propagates out of
            // this async void handler.
            model.IsLoading = false;
            model.Status = "无法打开内嵌官网：" + ex.Message;
            BrowserHost.Content = null;
        }
        catch when (generation != _generation) { }
    }

    private void Navigate(string address)
    {
        // Calls are ignored if the policy rejects the address, or if the core is not ready or the
        // view has been unloaded.
        if (WebsiteNavigationPolicy.CanEmbed(address)) { _browser?.CoreWebView2?.Navigate(address); }
    }

    private void Act(string action)
    {
        var core = _browser?.CoreWebView2;
        if (core is null) return;
        // Unknown action strings, and back or forward with no history in that direction, do
        // nothing.
        if (action == "back" && core.CanGoBack) core.GoBack();
        else if (action == "forward" && core.CanGoForward) core.GoForward();
        else if (action == "reload") core.Reload();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // The generation is bumped before disposing, so an in-flight OnLoaded stops at its next
        // check.
        _generation++;
        if (_model is not null)
        {
            _model.NavigationRequested -= Navigate;
            _model.BrowserActionRequested -= Act;
            // These flags are reset because no browser remains to update them.
            _model.CanGoBack = _model.CanGoForward = _model.IsLoading = false;
        }
        BrowserHost.Content = null;
        _browser?.Dispose();
        // Clearing the field lets the next Loaded pass the guard and build a fresh browser.
        _browser = null;
        _model = null;
    }
}
