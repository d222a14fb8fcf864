using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.Logging;

namespace RalmeRex.Host.Logging;

/// <summary>
/// Minimal file sink: one UTF-8 file per day, a background writer thread, 14-day
/// retention.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider, IDisposable
{
    private readonly string _directory;
    /// <summary>
    /// Bounded at 10,000 lines; Enqueue uses TryAdd, so once the writer falls that far behind, new
    /// lines are dropped rather than blocking the logging caller.
    /// </summary>
    private readonly BlockingCollection<string> _queue = new(boundedCapacity: 10_000);
    private readonly Thread _writer;

    public FileLoggerProvider(string directory)
    {
        _directory = directory;
        Directory.CreateDirectory(directory);
        // Pruning runs only at construction, so a long-running process keeps files older than 14
        // days until the next start.
        Prune();

        _writer = new Thread(WriteLoop) { IsBackground = true, Name = "Divergence log writer" };
        _writer.Start();
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, ShortName(categoryName));

    /// <summary>Current log file.</summary>
    public string CurrentFile => Path.Combine(_directory, $"divergence-{DateTime.Now:yyyyMMdd}.log");

    /// <summary>Fires for every line written.</summary>
    public event Action<string>? Written;

    internal void Enqueue(string line) => _queue.TryAdd(line);

    private void WriteLoop()
    {
        foreach (var line in _queue.GetConsumingEnumerable())
        {
            try
            {
                // The file name is recomputed per line, so the first line after midnight starts
                // the next day's file without any rollover step.
                File.AppendAllText(CurrentFile, line, Encoding.UTF8);
            }
            catch (IOException)
            {
                // Transient lock. Drop this line rather than fail.
            }

            // Subscriber exceptions are swallowed so a faulty listener cannot end the writer loop
            // and stall logging.
            try { Written?.Invoke(line); } catch { }
        }
    }

    private void Prune()
    {
        foreach (var file in Directory.EnumerateFiles(_directory, "divergence-*.log"))
        {
            // Age is judged by last write time, not the date in the file name.
            if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-14))
            {
                try { File.Delete(file); } catch (IOException) { }
            }
        }
    }

    private static string ShortName(string category)
    {
        var i = category.LastIndexOf('.');
        return i < 0 ? category : category[(i + 1)..];
    }

    public void Dispose()
    {
        _queue.CompleteAdding();
        // Waits at most two seconds for the queue to drain; lines still queued after that are
        // lost, and the background thread does not keep the process alive. The queue is disposed
        // only once the writer has finished with it.
        if (_writer.Join(TimeSpan.FromSeconds(2)))
            _queue.Dispose();
    }

    private sealed class FileLogger(FileLoggerProvider owner, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Debug and Trace are never written; the "DBG" fallback below therefore only applies to
        /// values outside the named levels.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            var level = logLevel switch
            {
                LogLevel.Information => "INF",
                LogLevel.Warning => "WRN",
                LogLevel.Error => "ERR",
                LogLevel.Critical => "CRT",
                _ => "DBG",
            };

            var message = formatter(state, exception);
            var sb = new StringBuilder();
            // Invariant culture keeps timestamps identical across user locales; an entry such as
            // "2025-01-31 14:05:09.123 INF Startup: ..." uses the last segment of the category
            // name.
            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture))
              .Append(' ').Append(level).Append(' ').Append(category).Append(": ")
              .Append(message).AppendLine();
            if (exception is not null)
            {
                sb.AppendLine(exception.ToString());
            }

            owner.Enqueue(sb.ToString());
        }
    }
}
