/*
 * One running copy per app name. Claim takes a named mutex in the user's session; the first
 * process keeps it and listens on a named pipe of the same name, and a later start, finding the
 * mutex taken, writes its arguments down the pipe (one per line) and gets null back, so it can
 * quit. The holder hears each such start through its callback, on a pool thread.
 */
using System.IO;
using System.IO.Pipes;

namespace Lanlevan.Core.Interop;

/// <summary>The claim on being the one running copy; disposing it lets another copy start.</summary>
public sealed class SingleInstance : IDisposable
{
    /// <summary>How long a second start tries to reach the first before giving up quietly.</summary>
    private const int ReachMs = 3000;

    private readonly Mutex _mutex;
    private readonly string _pipe;
    private readonly Action<IReadOnlyList<string>> _onForwarded;
    private readonly CancellationTokenSource _stop = new();

    private SingleInstance(Mutex mutex, string pipe, Action<IReadOnlyList<string>> onForwarded)
    {
        _mutex = mutex;
        _pipe = pipe;
        _onForwarded = onForwarded;
        _ = ListenAsync();
    }

    /// <summary>The claim, or null when a copy already runs; that copy is told to come forward.</summary>
    public static SingleInstance? Claim(string name, Action onSecondStart) =>
        Claim(name, [], _ => onSecondStart());

    /// <summary>
    /// The claim, or null when a copy already runs; that copy then gets <paramref name="forwarded"/>
    /// through its <paramref name="onForwarded"/>.
    /// </summary>
    public static SingleInstance? Claim(string name, IReadOnlyList<string> forwarded, Action<IReadOnlyList<string>> onForwarded)
    {
        var mutex = new Mutex(true, @"Local\Lanlevan.Instance." + name, out var created);
        var pipe = "Lanlevan.Instance." + name + "." + Environment.UserName;
        if (created) return new SingleInstance(mutex, pipe, onForwarded);

        mutex.Dispose();
        try
        {
            using var client = new NamedPipeClientStream(".", pipe, PipeDirection.Out);
            client.Connect(ReachMs);
            using var writer = new StreamWriter(client);
            foreach (var argument in forwarded) writer.WriteLine(argument);
        }
        catch (Exception)
        {
            // The running copy is busy or closing; this start ends all the same.
        }
        return null;
    }

    /// <summary>Takes one later start at a time, until disposed.</summary>
    private async Task ListenAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(_pipe, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await server.WaitForConnectionAsync(_stop.Token);
                using var reader = new StreamReader(server);
                var lines = new List<string>();
                while (await reader.ReadLineAsync(_stop.Token) is { } line) lines.Add(line);
                _onForwarded(lines);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception)
            {
                // A start that hung up halfway; wait for the next one.
            }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
        _mutex.Dispose();
    }
}
