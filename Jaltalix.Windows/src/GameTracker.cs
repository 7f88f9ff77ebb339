/*
 * Watches kernel network events through a real-time ETW session and reports when a tracked
 * application's process connects or sends to an address. Start opens a uniquely named session and
 * forwards TCP connect, TCP send and UDP send events to ApplicationTargets with the process id,
 * destination and current tick count. It runs the event pump on a background task, and Dispose
 * stops the session, which ends that task.
 */
using System.Net;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;
using Jaltalix.Core;

namespace Jaltalix.Windows;

internal sealed class GameTracker : IDisposable
{
    private readonly ApplicationTargets targets;
    private readonly Action<string, string> found;
    private TraceEventSession? session;
    private Task? reading;

    // Completes when the ETW session stops.
    internal Task Completion => reading ?? Task.CompletedTask;

    public GameTracker(IReadOnlyList<ApplicationRule> games, Action<string, string> found)
    {
        // ProcessName is handed over as the lookup from process id to name.
        targets = new ApplicationTargets(games, ProcessName);
        this.found = found;
    }

    public void Start()
    {
        session = new TraceEventSession("JALTALIX-Desktop-" + Guid.NewGuid().ToString("N"), TraceEventSessionOptions.Create) { StopOnDispose = true };
        session.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP);
        var source = session.Source;
        source.Kernel.TcpIpConnect += e => Observe(e.ProcessID, e.daddr);
        source.Kernel.TcpIpSend += e => Observe(e.ProcessID, e.daddr);
        source.Kernel.UdpIpSend += e => Observe(e.ProcessID, e.daddr);
        // source.Process blocks until the session stops, so it runs on a thread-pool task, and the
        // handlers, including found, run on that task.
        reading = Task.Run(source.Process);
    }

    private void Observe(int pid, IPAddress address)
    {
        if (targets.Observe(pid, address, Environment.TickCount64) is { } result)
            found(result.Key, result.Value);
    }

    private static string? ProcessName(int pid)
    {
        // Returns null when the process has exited or cannot be opened, instead of failing the
        // event handler.
        try { using var process = System.Diagnostics.Process.GetProcessById(pid); return process.ProcessName; }
        catch (ArgumentException) { return null; }
        catch (System.ComponentModel.Win32Exception) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    public void Dispose()
    {
        session?.Dispose();
        session = null;
        // Waits up to three seconds for the pump to finish and ignores its errors.
        try { reading?.Wait(3_000); } catch (AggregateException) { }
    }
}
