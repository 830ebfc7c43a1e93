/*
 * Loggers push formatted entries into an unbounded channel, and one background task appends them
 * to a per-day file. The name uses the date when the provider is built, so a session past midnight
 * keeps writing to that day's file. Dispose closes the channel and waits for the writer.
 */
using System.IO;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
namespace BririRo.App.Services;
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly Channel<string> _entries = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
    private readonly Task _writer;
    public FileLoggerProvider(string logDirectory)
    {
        _writer = Task.Run(async () =>
        {
            try
            {
                Directory.CreateDirectory(logDirectory);
                string path = Path.Combine(logDirectory, $"bririro-{DateTime.Now:yyyy-MM-dd}.log");
                // ReadWrite sharing lets the diagnostic export read the log while it is appended,
                // and flushing after each line keeps the file current.
                await using StreamWriter output = new(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 4096, true));
                await foreach (string line in _entries.Reader.ReadAllAsync())
                {
                    await output.WriteLineAsync(line);
                    await output.FlushAsync();
                }
            }
            catch (Exception ex)
            {
                // A writer that fails completes the channel, so later entries are dropped rather
                // than queued with nothing reading them.
                _entries.Writer.TryComplete(ex);
                System.Diagnostics.Trace.WriteLine(ex);
            }
        });
    }
    public ILogger CreateLogger(string categoryName) => new FileLogger(categoryName, _entries.Writer);
    public void Dispose()
    {
        _entries.Writer.TryComplete();
        // Blocks until every queued entry is written. The writer catches its own failures, so this
        // does not rethrow them.
        _writer.GetAwaiter().GetResult();
    }
    private sealed class FileLogger(string category, ChannelWriter<string> writer) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Debug and Trace entries are discarded, and scopes are not supported.
        /// </summary>
        public bool IsEnabled(LogLevel level) => level >= LogLevel.Information;
        public void Log<TState>(LogLevel level, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(level)) return;
            string text = $"{DateTimeOffset.Now:O} [{level}] {category}: {formatter(state, exception)}{(exception is null ? "" : Environment.NewLine + exception)}";
            // TryWrite on an unbounded channel only fails after Dispose or a failed writer has
            // completed it; later entries are dropped.
            writer.TryWrite(text);
        }
    }
}
