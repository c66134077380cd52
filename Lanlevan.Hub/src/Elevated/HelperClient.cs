/*
 * The Hub's side of the admin games helper. StartAsync starts the helper through its scheduled
 * task and connects to its pipe; once connected, the keys, buttons and pointer moves effects send
 * (Core's SendKeys) go to the helper, which sends them elevated, instead of being sent from here.
 * A background read notices the helper ending, and the keys go back to being sent from here.
 * RemoveAsync asks a connected helper to delete its task and end; without one, it deletes the
 * task through a UAC prompt. Changed is raised whenever IsStarting or IsConnected changes.
 */
using System.IO;
using System.IO.Pipes;
using Lanlevan.Core.Effects.Runtime;
using Lanlevan.Core.Logging;

namespace Lanlevan.Hub.Elevated;

/// <summary>The connection to the elevated helper that makes keys reach admin games.</summary>
public sealed class HelperClient(AppLog log) : IDisposable
{
    /// <summary>How long the helper has to start and open its pipe.</summary>
    private static readonly TimeSpan ConnectWait = TimeSpan.FromSeconds(15);

    private readonly Lock _gate = new();
    private NamedPipeClientStream? _pipe;
    private readonly AppLog _log = log;

    /// <summary>Whether a start is under way.</summary>
    public bool IsStarting { get; private set; }

    /// <summary>Whether the helper is connected and sending the keys.</summary>
    public bool IsConnected => _pipe is not null;

    /// <summary><see cref="IsStarting"/> or <see cref="IsConnected"/> changed.</summary>
    public event Action? Changed;

    /// <summary>Starts the helper through its task and connects; does nothing while connected or starting.</summary>
    public async Task StartAsync()
    {
        if (IsConnected || IsStarting) return;
        IsStarting = true;
        Changed?.Invoke();
        try
        {
            if (!await Task.Run(HelperTask.Start))
            {
                _log.Warn("The admin games helper could not be started: its task is missing or Task Scheduler refused.");
                return;
            }
            var pipe = new NamedPipeClientStream(".", HelperProcess.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await pipe.ConnectAsync((int)ConnectWait.TotalMilliseconds);
            }
            catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
            {
                pipe.Dispose();
                _log.Warn("The admin games helper did not answer: " + e.Message);
                return;
            }
            lock (_gate) _pipe = pipe;
            SendKeys.KeyVia = (key, down) => Send(HelperProcess.Key, key, down ? 1 : 0);
            SendKeys.MoveVia = (dx, dy) => Send(HelperProcess.Move, dx, dy);
            _log.Info("The admin games helper is running: keys reach programs that run as administrator.");
            _ = WatchAsync(pipe);
        }
        finally
        {
            IsStarting = false;
            Changed?.Invoke();
        }
    }

    /// <summary>Ends the helper and deletes its task.</summary>
    public async Task RemoveAsync()
    {
        if (IsConnected && Send(HelperProcess.Remove, 0, 0))
        {
            // The helper deletes its task and ends; the watch sees the pipe close.
            for (var i = 0; i < 50 && IsConnected; i++) await Task.Delay(100);
            return;
        }
        if (await Task.Run(HelperTask.Exists) && !await Task.Run(HelperTask.RemoveElevated))
            _log.Warn("The admin games helper's task was left in place: Windows was not allowed to remove it.");
    }

    /// <summary>One message to the helper; false (and the connection dropped) when it is gone.</summary>
    private bool Send(byte kind, int a, int b)
    {
        var message = new byte[HelperProcess.MessageLength];
        message[0] = kind;
        BitConverter.TryWriteBytes(message.AsSpan(1), a);
        BitConverter.TryWriteBytes(message.AsSpan(5), b);
        NamedPipeClientStream? pipe;
        lock (_gate)
        {
            pipe = _pipe;
            if (pipe is null) return false;
            try
            {
                pipe.Write(message);
                return true;
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
        }
        Lost(pipe);
        return false;
    }

    /// <summary>Waits for the pipe to close: the helper never writes, so a read ends only then.</summary>
    private async Task WatchAsync(NamedPipeClientStream pipe)
    {
        try
        {
            var buffer = new byte[1];
            while (await pipe.ReadAsync(buffer) > 0) { }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
        Lost(pipe);
    }

    /// <summary>The helper is gone: keys are sent from here again.</summary>
    private void Lost(NamedPipeClientStream pipe)
    {
        lock (_gate)
        {
            if (_pipe != pipe) return;
            _pipe = null;
        }
        SendKeys.KeyVia = null;
        SendKeys.MoveVia = null;
        pipe.Dispose();
        _log.Info("The admin games helper has stopped.");
        Changed?.Invoke();
    }

    public void Dispose()
    {
        if (_pipe is { } pipe) Lost(pipe);
    }
}
