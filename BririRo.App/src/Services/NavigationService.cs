/*
 * Keeps registered pages and exposes the current one, building each page's view model only when it
 * is first opened. Navigate switches CurrentId and CurrentPage and then raises PageChanged. The
 * busy-state properties look only at view models that already exist, so checking them never
 * creates a page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BririRo.App.Models;
using BririRo.App.ViewModels;

namespace BririRo.App.Services;

public sealed class NavigationService
{
    /// <summary>
    /// Lazy runs each page's factory at most once, so revisiting a page reuses the same view model.
    /// </summary>
    private readonly Dictionary<PageId, Lazy<PageViewModel>> _pages = new();

    public PageViewModel CurrentPage { get; private set; } = null!;

    public PageId CurrentId { get; private set; }

    /// <summary>
    /// The IsValueCreated filter keeps these queries from building pages just to ask whether they
    /// are busy.
    /// </summary>
    public bool HasActiveDownload => _pages.Values
        .Where(x => x.IsValueCreated)
        .Any(x => x.Value is DownloadViewModel d && (d.IsInstalling || d.Loader is { IsBusy: true }));

    public bool HasActiveWork => HasActiveDownload || _pages.Values
        .Where(x => x.IsValueCreated)
        .Any(x => x.Value is InstancesViewModel i && (i.IsBusy || i.PackImport is { IsBusy: true } || i.Worlds is { IsBackupWorking: true }));

    /// <summary>
    /// Unlike HasActiveWork, a busy instances page counts here only while it is not importing.
    /// </summary>
    public bool HasGameFileWork => HasActiveDownload || _pages.Values
        .Where(x => x.IsValueCreated)
        .Any(x => x.Value is InstancesViewModel i && ((i.IsBusy && !i.IsImporting) || i.PackImport is { IsBusy: true } ||
            i.Worlds is { IsBackupWorking: true }));

    public event EventHandler? PageChanged;

    public void Register(PageId id, Func<PageViewModel> factory)
    {
        // Dictionary.Add throws on a second registration of the same id.
        _pages.Add(id, new Lazy<PageViewModel>(factory));
    }

    public void OpenWebsite(string? page = null)
    {
        ((WebsiteViewModel)_pages[PageId.Website].Value).Navigate(TorsavexCommunityService.ResolvePage(page));
        Navigate(PageId.Website);
    }

    public void Navigate(PageId id)
    {
        if (!_pages.TryGetValue(id, out var lazy))
        {
            throw new ArgumentOutOfRangeException(nameof(id));
        }

        // CurrentPage is null until the first call. Without this check, the first request for the
        // default PageId would return before anything was shown.
        if (CurrentPage is not null && CurrentId == id)
        {
            return;
        }

        CurrentId = id;
        CurrentPage = lazy.Value;
        PageChanged?.Invoke(this, EventArgs.Empty);
    }
}
