/*
 * The app's own log: each line goes to a file in the data directory and to a short in-memory tail
 * that a window reads at start, and is announced live through Entry. Writing never throws.
 */
using System.IO;
using Lanlevan.Core.Configuration;

namespace Lanlevan.Core.Logging;

public enum LogLevel
{
    Info,
    Event,
    Warn,
    Error,
}

public sealed record LogEntry(DateTimeOffset At, LogLevel Level, string Message)
{
    public override string ToString() => $"{At:HH:mm:ss} {Level.ToString().ToUpperInvariant(),-5} {Message}";
}

public sealed class AppLog
{
    /// <summary>Past this the file is moved aside to '.old' and a new one begun.</summary>
    private const long MaxBytes = 1 << 20;
    private const int TailLines = 500;

    private readonly Lock _gate = new();
    private readonly LinkedList<LogEntry> _tail = new();

    /// <summary>One file per program, so the Hub and the Companion never write into each other.</summary>
    public string FilePath { get; } = Path.Combine(LanlevanPaths.DataDirectory, "logs",
        Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "app") + ".log");

    public event Action<LogEntry>? Entry;

    public void Info(string message) => Write(LogLevel.Info, message);
    public void Event(string message) => Write(LogLevel.Event, message);
    public void Warn(string message) => Write(LogLevel.Warn, message);

    public void Error(string message, Exception? ex = null) =>
        Write(LogLevel.Error, ex is null ? message : $"{message}: {ex}");

    /// <summary>The lines kept in memory, oldest first, one per line.</summary>
    public string Snapshot()
    {
        using (_gate.EnterScope())
            return string.Join(Environment.NewLine, _tail);
    }

    private void Write(LogLevel level, string message)
    {
        var entry = new LogEntry(DateTimeOffset.Now, level, message);
        using (_gate.EnterScope())
        {
            _tail.AddLast(entry);
            if (_tail.Count > TailLines) _tail.RemoveFirst();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var info = new FileInfo(FilePath);
                if (info.Exists && info.Length > MaxBytes) File.Move(FilePath, FilePath + ".old", overwrite: true);
                File.AppendAllText(FilePath, $"{entry.At:yyyy-MM-dd} {entry}{Environment.NewLine}");
            }
            catch (Exception)
            {
                // A log that cannot be written must not take the app down.
            }
        }
        Entry?.Invoke(entry);
    }
}
