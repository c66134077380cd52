/*
 * What Twitch's chat and EventSub links share: one loop on the pool keeps the socket up, Start
 * runs it once, and StopAsync ends it, waits for it and reports the link down.
 */
namespace Lanlevan.Hub.Twitch;

public abstract class TwitchLink : IAsyncDisposable
{
    private readonly Lock _gate = new();
    private CancellationTokenSource? _stop;
    private Task _run = Task.CompletedTask;

    /// <summary>Starts the link; a second call while it runs does nothing.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_stop is not null) return;
            _stop = new CancellationTokenSource();
            var token = _stop.Token;
            _run = Task.Run(() => RunAsync(token));
        }
    }

    /// <summary>Ends the link and waits for the loop to finish.</summary>
    public async Task StopAsync()
    {
        Task run;
        lock (_gate)
        {
            if (_stop is null) return;
            _stop.Cancel();
            _stop.Dispose();
            _stop = null;
            run = _run;
        }
        try { await run; }
        catch (OperationCanceledException) { }
        SetConnected(false);
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    /// <summary>Keeps the link up until the token ends.</summary>
    protected abstract Task RunAsync(CancellationToken ct);

    /// <summary>Records whether the link is up, telling the listeners of a change.</summary>
    protected abstract void SetConnected(bool connected);
}
