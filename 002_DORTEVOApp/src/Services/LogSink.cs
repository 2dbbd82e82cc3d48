/*
 * Collects log lines into a bounded in-memory list for the UI and appends them, with the date in
 * front, to a UTF-8 file under the XDG state folder. LogSinkProvider plugs into
 * Microsoft.Extensions.Logging: each logger formats the message, tags it with level and the last
 * part of its category, and hands it to the shared LogSink.Instance. Append writes the file line
 * at once under a lock from any thread, then changes Lines only on the UI thread, posting there
 * when needed. A file that cannot be opened or written is dropped, and logging goes on in memory
 * only.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;

namespace DORTEVO.App.Services;

public sealed class LogSink
{
    /// <summary>
    /// Cap on Lines; DoAppend removes the oldest entries beyond it.
    /// </summary>
    public const int MaxLines = 1000;

    private const long MaxFileBytes = 2 * 1024 * 1024;

    /// <summary>
    /// For example $XDG_STATE_HOME/dortevo/dortevo.log, or ~/.local/state/dortevo/dortevo.log when
    /// the variable is unset or empty.
    /// </summary>
    public static string FilePath { get; } = Path.Combine(StateHome(), "dortevo", "dortevo.log");

    public static LogSink Instance { get; } = new();

    public ObservableCollection<string> Lines { get; } = [];

    private StreamWriter? _file;
    private readonly object _fileLock = new();

    private LogSink()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var existing = new FileInfo(FilePath);
            // A log over 2 MiB (2 * 1024 * 1024 bytes) at startup is moved to dortevo.1.log,
            // replacing any older one. Rotation happens only here, never while writing.
            if (existing.Exists && existing.Length > MaxFileBytes)
                File.Move(FilePath, FilePath.Replace(".log", ".1.log"), overwrite: true);
            // Append mode keeps earlier runs' lines; the share flags let other processes read,
            // write or delete the file while it stays open here.
            var stream = new FileStream(FilePath, FileMode.Append, FileAccess.Write,
                FileShare.ReadWrite | FileShare.Delete);
            // No byte-order mark, since text is appended to an existing file; AutoFlush writes
            // each line through as soon as WriteLine returns.
            _file = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        }
        catch
        {
            // With _file null, WriteFile silently does nothing for the rest of the run.
            _file = null;
        }
    }

    private static string StateHome()
    {
        var state = Environment.GetEnvironmentVariable("XDG_STATE_HOME");
        if (!string.IsNullOrEmpty(state)) return state;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "state");
    }

    public event EventHandler? LineAppended;

    public void Append(string source, string text)
    {
        var now = DateTime.Now.ToString("HH:mm:ss.fff");
        // The on-screen line carries only the time of day, e.g. "14:03:07.412 [INF Foo] started";
        // the file line gets the date in front.
        var line = $"{now} [{source}] {text}";
        WriteFile($"{DateTime.Now:yyyy-MM-dd} {line}");
        if (Dispatcher.UIThread.CheckAccess())
            DoAppend(line);
        else
            Dispatcher.UIThread.Post(() => DoAppend(line));
    }

    private void WriteFile(string line)
    {
        lock (_fileLock)
        {
            try
            {
                _file?.WriteLine(line);
            }
            catch
            {
                // One failed write drops the file for good; later lines reach only the in-memory
                // list.
                _file = null;
            }
        }
    }

    private void DoAppend(string line)
    {
        Lines.Add(line);
        while (Lines.Count > MaxLines) Lines.RemoveAt(0);
        // Raised on the UI thread after each added line, once trimming is done.
        LineAppended?.Invoke(this, EventArgs.Empty);
    }

    public string DumpText()
    {
        var sb = new StringBuilder();
        foreach (var l in Lines) sb.AppendLine(l);
        return sb.ToString();
    }

    public void Clear()
    {
        // Clears only the on-screen list; the log file is left as it is.
        if (Dispatcher.UIThread.CheckAccess()) Lines.Clear();
        else Dispatcher.UIThread.Post(Lines.Clear);
    }
}

public sealed class LogSinkProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new LogSinkLogger(categoryName);

    public void Dispose() { }

    private sealed class LogSinkLogger(string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Trace is the only level below Debug, so Trace messages are dropped.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Debug;

        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? ex,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(level)) return;
            var text = formatter(state, ex);
            // Only the last segment of the category is kept, e.g.
            // "DORTEVO.App.Services.UpdatePrompt" becomes "UpdatePrompt".
            var tag = category.Split('.').Last();
            LogSink.Instance.Append($"{LevelTag(level)} {tag}", text);
            // An exception goes in as a second line with the same tag, holding its full ToString
            // text.
            if (ex != null) LogSink.Instance.Append($"{LevelTag(level)} {tag}", ex.ToString());
        }

        private static string LevelTag(LogLevel l) => l switch
        {
            LogLevel.Trace => "TRC",
            LogLevel.Debug => "DBG",
            LogLevel.Information => "INF",
            LogLevel.Warning => "WRN",
            LogLevel.Error => "ERR",
            LogLevel.Critical => "CRT",
            _ => "???",
        };
    }
}
