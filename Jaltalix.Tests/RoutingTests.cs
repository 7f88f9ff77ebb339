/*
 * Checks which observed connections become destinations and how AsyncBatchPump groups requests
 * into runs. The timed tests use a 40 ms delay and then wait a further 300 ms, so a stray extra
 * run would be counted.
 */
using System.Net;
using Jaltalix.Core;

namespace Jaltalix.Tests;

public class RoutingTests
{
    [Fact]
    public void GameAddressesAreReportedOnceWithTheirExit()
    {
        var names = new Dictionary<int, string?> { [1] = "CS2", [2] = "chrome", [3] = null };
        var lookups = 0;
        // Process names match rule names without regard to case, so "CS2" matches "cs2".
        var targets = new ApplicationTargets([new("cs2", "Counter-Strike 2", ["cs2"], "5")], pid => { lookups++; return names[pid]; });
        var server = IPAddress.Parse("93.184.216.34");
        Assert.Equal(new KeyValuePair<string, string>("93.184.216.34", "5"), targets.Observe(1, server, 0));
        Assert.Null(targets.Observe(1, server, 10));
        Assert.Null(targets.Observe(1, IPAddress.Parse("10.0.0.7"), 20));
        Assert.Null(targets.Observe(1, IPAddress.Parse("2001:db8::1"), 30));
        Assert.Null(targets.Observe(3, IPAddress.Parse("93.184.216.35"), 40));
        Assert.Null(targets.Observe(2, IPAddress.Parse("93.184.216.35"), 50));
        var before = lookups;
        names[2] = "cs2";
        // The miss for pid 2 at 50 is only 10 old, under the 5000 age, so no lookup happens.
        Assert.Null(targets.Observe(2, IPAddress.Parse("93.184.216.35"), 60));
        Assert.Equal(before, lookups);
        // Once aged, the pid is looked up again: it now belongs to the game.
        Assert.NotNull(targets.Observe(2, IPAddress.Parse("93.184.216.35"), 60_000));
        // 60_000 - 50 reaches the age, the pid is looked up again, and the unreported address is
        // returned.
        Assert.Equal(before + 1, lookups);
    }

    [Fact]
    public async Task ABurstOfRequestsMakesOneRun()
    {
        var runs = 0;
        var ran = new TaskCompletionSource();
        using var pump = new AsyncBatchPump(_ => { Interlocked.Increment(ref runs); ran.TrySetResult(); return Task.CompletedTask; }, TimeSpan.FromMilliseconds(40));
        // All ten requests fall within the 40 ms delay and join one run.
        for (var i = 0; i < 10; i++) pump.Request();
        await ran.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await Task.Delay(300);
        Assert.Equal(1, runs);
    }

    [Fact]
    public async Task ARequestDuringARunMakesExactlyOneMore()
    {
        var runs = 0;
        var running = new TaskCompletionSource();
        var release = new TaskCompletionSource();
        var again = new TaskCompletionSource();
        var overlap = 0;
        using var pump = new AsyncBatchPump(async _ =>
        {
            Assert.Equal(1, Interlocked.Increment(ref overlap));
            if (Interlocked.Increment(ref runs) == 1) { running.SetResult(); await release.Task; }
            else again.TrySetResult();
            Interlocked.Decrement(ref overlap);
        }, TimeSpan.FromMilliseconds(40));
        pump.Request();
        await running.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Three requests during the run set one pending flag, so exactly one more run follows,
        // never overlapping the first.
        pump.Request(); pump.Request(); pump.Request();
        release.SetResult();
        await again.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await Task.Delay(300);
        Assert.Equal(2, runs);
        Assert.Equal(0, overlap);
    }

    [Fact]
    public async Task DisposeCancelsTheRunAndStopsTheRest()
    {
        var runs = 0;
        var started = new TaskCompletionSource<CancellationToken>();
        var pump = new AsyncBatchPump(async token => { Interlocked.Increment(ref runs); started.TrySetResult(token); await Task.Delay(Timeout.Infinite, token); }, TimeSpan.FromMilliseconds(40));
        pump.Request();
        var token = await started.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // The pending request is dropped: Dispose cancels the run's token, the loop sees the
        // cancellation after the run and stops, and Request after Dispose does nothing.
        pump.Request();
        pump.Dispose();
        Assert.True(token.IsCancellationRequested);
        pump.Request();
        await Task.Delay(300);
        Assert.Equal(1, runs);
    }
}
