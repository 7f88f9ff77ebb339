using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Jaltalix.Core;

namespace Jaltalix.Windows;

/// <summary>
/// The elevated side of a connection. BrokerClient starts this executable as "--broker TOKEN
/// OWNER_PID"; it owns the WireGuard tunnel service, the selective DNS and the game tracker for
/// that one window, and undoes them all when the window disconnects or goes away.
/// </summary>
internal static class Broker
{
    /// <summary>
    /// One fixed tunnel name: the service, its file and the network interface all carry it.
    /// </summary>
    private const string Tunnel = "JaltalixDesktop";
    private static string TunnelFile => Path.Combine(Path.GetTempPath(), Tunnel + ".conf");

    public static async Task<int> Run(string token, int owner)
    {
        using var pipe = new NamedPipeClientStream(".", "jaltalix-desktop-" + token, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification, HandleInheritability.None);
        await pipe.ConnectAsync(10_000);
        // Nothing is read before the other end is known to be the window that started us.
        SecurePipe.VerifyServer(pipe, owner);
        await Serve(pipe);
        return 0;
    }

    /// <summary>
    /// Runs a program hidden and returns its standard output; a non-zero exit throws.
    /// </summary>
    public static async Task<string> Exec(string file, string[] arguments)
    {
        var info = new ProcessStartInfo(file) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ?? throw new InvalidOperationException("Не удалось запустить " + Path.GetFileName(file) + ".");
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return process.ExitCode == 0 ? output : throw new InvalidOperationException($"{Path.GetFileName(file)} завершился с ошибкой (код {process.ExitCode}).");
    }

    /// <summary>
    /// One request a line in, one event a line out, until disconnect, the end of the stream or a
    /// line that doesn't parse; then everything that was set up is undone.
    /// </summary>
    internal static async Task Serve(Stream stream)
    {
        await using var session = new Session(stream);
        using var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, leaveOpen: true);
        var running = true;
        while (running && await Next(reader) is { } request) running = await session.Handle(request);
    }

    private static async Task<BrokerRequest?> Next(StreamReader reader)
    {
        try { return await WireMessages.ReadLine(reader) is { } line ? Json.Read<BrokerRequest>(line) : null; }
        catch (Exception failure) when (failure is JsonException or FormatException or IOException) { return null; }
    }

    private static string WireGuard(string program)
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard", program);
        return File.Exists(path) ? path : throw new InvalidOperationException("Не найден официальный WireGuard для Windows. Установите его и повторите.");
    }

    /// <summary>
    /// As the window shows errors: its own texts as they are, anything else as a plain sentence.
    /// </summary>
    private static string Describe(Exception e) => e is InvalidOperationException or FormatException
        ? e.Message
        : "Не удалось настроить подключение. Перезапустите ТИХО и повторите.";

    private static Task<string> Uninstall() => Exec(WireGuard("wireguard.exe"), ["/uninstalltunnelservice", Tunnel]);

    private static async Task Check(string component, Func<Task> probe)
    {
        try { await probe(); }
        catch (Exception failure) { throw new InvalidOperationException($"Проверка не прошла: {component} ({failure.GetType().Name}).", failure); }
    }

    private sealed class Session(Stream stream) : IAsyncDisposable
    {
        private readonly StreamWriter writer = new(stream, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
        // Requests, stats, DNS and the tracker all write, so lines are written one at a time.
        private readonly SemaphoreSlim writeGate = new(1, 1);
        private readonly CancellationTokenSource stop = new();
        private readonly object gate = new();
        private readonly HashSet<Cidr> routed = [];
        private readonly Dictionary<Cidr, TaskCompletionSource> waiting = [];
        private string? mode, file;
        private WireConfig? config;
        private bool installed;
        private DomainDns? dns;
        private GameTracker? tracker;
        private Task? stats;

        public async Task<bool> Handle(BrokerRequest request)
        {
            try
            {
                switch (request.Command)
                {
                    case "probe": break;
                    case "probe-engine": await Exec(WireGuard("wg.exe"), ["--version"]); break;
                    case "probe-components":
                        await Check("DNS-сервер на 127.0.0.1:53", async () => { await using var probe = new DomainDns([], Route); probe.StartListener(new(IPAddress.Loopback, 53)); });
                        await Check("правила DNS Windows (NRPT)", () => DomainDns.PowerShell("$ErrorActionPreference='Stop'; Get-DnsClientNrptRule | Out-Null"));
                        await Check("отслеживание игр (ETW)", () => { using var probe = new GameTracker([], Found); probe.Start(); return Task.CompletedTask; });
                        break;
                    case "connect": await Connect(request.Profile!, request.Preferences!); return true;
                    case "route_batch": await AddRoutes(request.Addresses ?? []); return true;
                    case "recover": await Recover(); return false;
                    // disconnect, and anything this side doesn't know, ends the session.
                    default: return false;
                }
                await Send(new BrokerEvent("probed"));
                return true;
            }
            catch (Exception failure)
            {
                await Send(new BrokerEvent("error", Describe(failure)));
                // A failed connect or recover ends the session; a failed probe or batch doesn't.
                return request.Command is not ("connect" or "recover");
            }
        }

        private async Task Connect(Profile profile, Preferences preferences)
        {
            Validation.Settings(preferences);
            mode = preferences.Mode;
            config = WireConfig.Parse(profile.Config).ForDesktop(preferences.SmallPackets);
            var exclusions = new List<Cidr>();
            // Excluded sites keep the normal connection in "vpn" mode; their names are resolved
            // before the tunnel takes the traffic over.
            if (mode == "vpn")
                foreach (var domain in preferences.ExcludedDomains)
                    foreach (var address in await Dns.GetHostAddressesAsync(Validation.Domain(domain), AddressFamily.InterNetwork))
                        exclusions.Add(new Cidr(Cidr.Number(address), 32));
            Cidr[] destinations;
            lock (gate) destinations = [.. routed];
            file = TunnelFile;
            await File.WriteAllTextAsync(file, config.Build(mode, destinations, exclusions));
            await Exec(WireGuard("wireguard.exe"), ["/installtunnelservice", file]);
            installed = true;
            dns = new DomainDns(preferences.Domains, Route, null, (stage, count, milliseconds) => _ = Send(new BrokerEvent("diagnostic", Stage: stage, Count: count, Milliseconds: milliseconds)));
            await dns.Start();
            var games = ServicePresets.Applications(preferences);
            if (games.Count > 0)
            {
                tracker = new GameTracker(games, Found);
                tracker.Start();
            }
            await Send(new BrokerEvent("connected"));
            stats = Stats(stop.Token);
        }

        /// <summary>
        /// DomainDns's route: completes once the window's route_batch brings the address.
        /// </summary>
        private async Task Route(string address, string exit)
        {
            var key = Cidr.Parse(address);
            TaskCompletionSource? wait;
            lock (gate)
            {
                if (routed.Contains(key)) return;
                if (!waiting.TryGetValue(key, out wait)) waiting[key] = wait = new(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            await Send(new BrokerEvent("destination", Address: address, Exit: exit));
            await wait.Task;
        }

        private void Found(string address, string exit) => _ = Send(new BrokerEvent("destination", Address: address, Exit: exit));

        private async Task AddRoutes(string[] addresses)
        {
            var added = new List<Cidr>();
            Cidr[] allowed;
            lock (gate)
            {
                foreach (var address in addresses.Select(Cidr.Parse)) if (routed.Add(address)) added.Add(address);
                allowed = [.. routed];
            }
            // In "vpn" mode everything already goes through the tunnel; in "games" mode the peer
            // and the routing table learn each new address.
            if (mode == "games" && config != null && added.Count > 0)
            {
                await Exec(WireGuard("wg.exe"), ["set", Tunnel, "peer", config.PublicKey, "allowed-ips", string.Join(",", allowed.Prepend(Cidr.Parse(config.Dns)))]);
                var netsh = Path.Combine(Environment.SystemDirectory, "netsh.exe");
                foreach (var address in added) await Exec(netsh, ["interface", "ipv4", "add", "route", address.ToString(), Tunnel, "store=active"]);
            }
            lock (gate)
                foreach (var address in added)
                    if (waiting.Remove(address, out var wait)) wait.TrySetResult();
        }

        private async Task Stats(CancellationToken cancellation)
        {
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(2000, cancellation);
                    long received = 0, sent = 0, handshake = 0;
                    // "wg show" prints a peer a line: KEY<TAB>RECEIVED<TAB>SENT, and KEY<TAB>SECONDS.
                    foreach (var line in Lines(await Exec(WireGuard("wg.exe"), ["show", Tunnel, "transfer"])))
                    {
                        received += long.Parse(line[1]);
                        sent += long.Parse(line[2]);
                    }
                    foreach (var line in Lines(await Exec(WireGuard("wg.exe"), ["show", Tunnel, "latest-handshakes"])))
                        handshake = Math.Max(handshake, long.Parse(line[1]));
                    int count;
                    lock (gate) count = routed.Count;
                    await Send(new BrokerEvent("stats", Received: received, Sent: sent, Handshake: handshake, Routes: count));
                }
                catch (OperationCanceledException) { return; }
                // The tunnel service may be starting or restarting; the next tick asks again.
                catch (Exception failure) when (failure is InvalidOperationException or FormatException) { await Send(new BrokerEvent("diagnostic", Stage: "stats_failed")); }
            }
        }

        private static IEnumerable<string[]> Lines(string output) =>
            output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(line => line.Split('\t'));

        /// <summary>
        /// Removes what an earlier run may have left: the tunnel service and the DNS policy.
        /// </summary>
        private async Task Recover()
        {
            string tunnel;
            try
            {
                await Uninstall();
                tunnel = "Туннель ТИХО удалён.";
            }
            catch (InvalidOperationException) { tunnel = "Туннель ТИХО не найден."; }
            File.Delete(TunnelFile);
            await DomainDns.Recover();
            await Send(new BrokerEvent("recovered", tunnel + " Правила DNS ТИХО сняты, обычное подключение восстановлено."));
        }

        private async Task Send(BrokerEvent value)
        {
            await writeGate.WaitAsync();
            try { await writer.WriteLineAsync(Json.Write(value)); }
            // The window is gone: stop the stats; the read loop sees the end and undoes the rest.
            catch (Exception failure) when (failure is IOException or ObjectDisposedException) { stop.Cancel(); }
            finally { writeGate.Release(); }
        }

        /// <summary>
        /// Undoes in the reverse order of Connect: tracker, DNS, then the tunnel and its file.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            stop.Cancel();
            if (stats != null) await stats;
            try
            {
                tracker?.Dispose();
                if (dns != null) await dns.DisposeAsync();
            }
            finally
            {
                lock (gate)
                    foreach (var wait in waiting.Values) wait.TrySetCanceled();
                try
                {
                    if (installed) await Uninstall();
                }
                finally
                {
                    if (file != null) File.Delete(file);
                }
            }
        }
    }
}
