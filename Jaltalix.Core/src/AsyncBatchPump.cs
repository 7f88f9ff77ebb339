using System.Diagnostics;

namespace Jaltalix.Core;

/// <summary>
/// Runs one piece of work for a burst of requests: a request starts a run after the delay, the
/// requests made before it starts join it, and a request made during a run gives one more run.
/// Runs never overlap. The work resumes on the caller's synchronisation context.
/// </summary>
public sealed class AsyncBatchPump(Func<CancellationToken, Task> work, TimeSpan delay) : IDisposable
{
    private readonly CancellationTokenSource stop = new();
    private readonly object gate = new();
    // pending: a run is wanted that has not started yet; active: the loop below is alive.
    private bool pending, active;

    public void Request()
    {
        lock (gate)
        {
            if (stop.IsCancellationRequested) return;
            pending = true;
            if (active) return;
            active = true;
        }
        _ = Loop();
    }

    private async Task Loop()
    {
        try
        {
            while (true)
            {
                await Task.Delay(delay, stop.Token);
                lock (gate) pending = false;
                try { await work(stop.Token); }
                catch (Exception failure) { Trace.TraceWarning("Batch failed: {0}", failure.Message); }
                lock (gate)
                    if (!pending || stop.IsCancellationRequested) { active = false; return; }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            lock (gate) active = false;
        }
    }

    public void Dispose() => stop.Cancel();
}
