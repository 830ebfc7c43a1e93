using System.Collections.Concurrent;
using System.Net;
using BririRo.App.Services;

namespace BririRo.Tests;

/// <summary>Desktop answers chosen by the test; every opened path or address is recorded.</summary>
public sealed class TestDesktop : IDesktopService
{
    public string Directory { get; set; } = "";
    public string Java { get; set; } = "";
    public bool Accept { get; set; } = true;
    /// <summary>Runs while a confirm dialog is open, as the UI thread's other work does.</summary>
    public Action? DuringConfirm { get; set; }
    public List<string> Opened { get; } = [];
    public string ChooseDirectory(string current) => Directory;
    public string ChooseJavaExecutable() => Java;
    public void OpenDirectory(string path) => Opened.Add(path);
    public void OpenWebsite(string url) => Opened.Add(url);
    public bool Confirm(string title, string message, string acceptLabel = "确认") { DuringConfirm?.Invoke(); return Accept; }
}

/// <summary>Answers every request from the test's own function; unknown requests get 404.</summary>
public sealed class TestHandler(Func<HttpRequestMessage, HttpResponseMessage?> answer) : HttpMessageHandler
{
    public List<Uri> Requests { get; } = [];
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        lock (Requests) Requests.Add(request.RequestUri!);
        return Task.FromResult(answer(request) ?? new HttpResponseMessage(HttpStatusCode.NotFound));
    }
    public static HttpResponseMessage Bytes(byte[] body) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
    public static HttpResponseMessage Text(string body) => new(HttpStatusCode.OK) { Content = new StringContent(body) };
}

/// <summary>
/// Runs a view-model command as the UI thread does: one thread runs its continuations and progress
/// reports in the order they were posted, so a report raised before a service returned cannot land
/// after the command's final status.
/// </summary>
public static class UiThread
{
    public static Task Run(Func<Task> start)
    {
        // A null callback, queued when the command's task ends, stops the loop.
        var queue = new BlockingCollection<(SendOrPostCallback?, object?)>();
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new OrderedContext(queue));
        try
        {
            Task task = start();
            task.ContinueWith(_ => queue.Add((null, null)), TaskScheduler.Default);
            foreach (var (callback, state) in queue.GetConsumingEnumerable())
            {
                if (callback is null) break;
                callback(state);
            }
            return task;
        }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
    }

    private sealed class OrderedContext(BlockingCollection<(SendOrPostCallback?, object?)> queue) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state) => queue.Add((callback, state));
    }
}
