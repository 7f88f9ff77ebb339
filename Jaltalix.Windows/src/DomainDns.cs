/*
 * Runs a loopback DNS server for a set of domain rules and points Windows at it with a Name
 * Resolution Policy Table rule added through PowerShell. Start binds UDP and TCP listeners on one
 * port and then installs the policy. Both accept loops hand each query to Answer, which resolves
 * matching names through one upstream server and waits for the route callback to finish for every
 * returned address before replying. A shared semaphore caps concurrent queries, the stop token
 * ends both loops, and DisposeAsync removes the policy before closing the listeners.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Jaltalix.Core;

namespace Jaltalix.Windows;

internal sealed class DomainDns(List<DomainRule> rules, Func<string, string, Task> route, IPEndPoint? upstreamAddress = null, Action<string, int, long>? diagnostic = null) : IAsyncDisposable
{
    private const string Tag = "JALTALIX Desktop temporary DNS";

    /// <summary>
    /// Longest domains come first, so the first suffix match is the most specific rule: with rules
    /// b.test and a.b.test, the name x.a.b.test picks a.b.test.
    /// </summary>
    private readonly List<DomainRule> rules = [.. rules.OrderByDescending(x => x.Domain.Length)];
    private readonly Func<string, string, Task> route = route;
    private readonly IPEndPoint upstreamAddress = upstreamAddress ?? new IPEndPoint(IPAddress.Parse("10.10.8.1"), 53);
    private readonly Action<string, int, long> diagnostic = diagnostic ?? ((_, _, _) => { });
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Caps the queries handled at once across both listeners at 32. Extra UDP packets are dropped
    /// and extra TCP connections are closed instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim limit = new(32);
    private UdpClient? udp;
    private TcpListener? tcp;
    private Task? udpTask, tcpTask, completion;
    private bool applied;

    internal Task Completion => completion ?? Task.CompletedTask;

    public async Task Start()
    {
        // With no rules nothing is bound and no policy is added, so Completion stays already
        // complete.
        if (rules.Count == 0) return;
        try
        {
            StartListener(new(IPAddress.Loopback, 53));
            // Each domain is listed twice, bare and with a leading dot, so both the domain and its
            // subdomains go to the local server. Every entry is single-quoted for the PowerShell
            // array.
            var names = string.Join(",", rules.SelectMany(x => new[] { Validation.Domain(x.Domain), "." + Validation.Domain(x.Domain) }).Select(x => "'" + x + "'"));
            // This is set before the command runs, so a failure partway through still makes
            // DisposeAsync run Recover.
            applied = true;
            // The script stops if a rule with this display name already exists, so a policy left
            // from an earlier run must be removed by Recover first.
            await PowerShell($"$ErrorActionPreference='Stop'; if (Get-DnsClientNrptRule | Where-Object DisplayName -eq '{Tag}') {{ throw 'Stale JALTALIX DNS policy' }}; Add-DnsClientNrptRule -Namespace @({names}) -NameServers '127.0.0.1' -DisplayName '{Tag}' | Out-Null; Clear-DnsClientCache");
        }
        catch
        {
            // Any failure removes the listeners and the policy and is replaced by one user-facing
            // message.
            await DisposeAsync();
            throw new InvalidOperationException("Не удалось включить выборочный DNS. Возможно, порт 53 занят или остались настройки прошлого запуска.");
        }
    }

    internal IPEndPoint StartListener(IPEndPoint endpoint)
    {
        // Only a loopback address is accepted, and only once per instance.
        if (!IPAddress.IsLoopback(endpoint.Address) || udp != null) throw new InvalidOperationException("Invalid DNS listener.");
        udp = new UdpClient(endpoint);
        if (OperatingSystem.IsWindows())
        {
            // On Windows, an ICMP port-unreachable for an earlier reply would otherwise make the
            // next receive throw and end ReadUdp. This control code turns that reporting off.
            const int SIO_UDP_CONNRESET = unchecked((int)0x9800000C);
            udp.Client.IOControl(SIO_UDP_CONNRESET, new byte[4], null);
        }
        var bound = (IPEndPoint)udp.Client.LocalEndPoint!;
        // TCP binds the exact endpoint UDP got, so when port 0 is passed both listeners share the
        // port returned to the caller.
        tcp = new TcpListener(bound);
        tcp.Start(32);
        // Completion finishes as soon as either loop ends. If that loop rethrew, Completion
        // carries its exception.
        completion = Task.WhenAny(udpTask = ReadUdp(), tcpTask = ReadTcp()).Unwrap();
        return bound;
    }

    internal static Task<string> PowerShell(string code)
    {
        var native = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
        // -EncodedCommand takes base64 of UTF-16LE text, so the script and its quoted domain list
        // pass through as one argument.
        return Broker.Exec(native, ["-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(code))]);
    }

    /// <summary>
    /// Times each query, records a timeout or a failure with the elapsed milliseconds, and
    /// rethrows. The listeners turn any exception into an empty reply.
    /// </summary>
    internal async Task<byte[]> Answer(byte[] query)
    {
        var watch = Stopwatch.StartNew();
        try { return await Resolve(query, watch); }
        catch (Exception failure) { diagnostic(failure is OperationCanceledException or TimeoutException ? "dns_timeout" : "dns_failed", 0, watch.ElapsedMilliseconds); throw; }
    }

    private async Task<byte[]> Resolve(byte[] query, Stopwatch watch)
    {
        var (name, type, _) = DnsPacket.Question(query);
        var rule = rules.FirstOrDefault(x => name == x.Domain || name.EndsWith("." + x.Domain, StringComparison.Ordinal));
        // Names outside the rules get DnsPacket.Empty with the flag set. Matching names asking for
        // record types 28, 64 or 65 (AAAA, SVCB, HTTPS) get it with the flag cleared. Neither case
        // reaches the upstream server.
        if (rule == null) return DnsPacket.Empty(query, true);
        if (type == 28 || type == 64 || type == 65) return DnsPacket.Empty(query, false);

        // Each lookup, including any TCP retry and the route installation, gets 8 seconds and also
        // stops when the server shuts down.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stop.Token, timeout.Token);
        using UdpClient upstream = new(AddressFamily.InterNetwork);
        // A fresh socket per query keeps replies for concurrent lookups apart.
        upstream.Connect(upstreamAddress);
        await upstream.SendAsync(query, linked.Token);
        var packet = await upstream.ReceiveAsync(linked.Token);
        var answer = packet.Buffer;
        // Anything shorter than the 12-byte DNS header is rejected before the flags byte is read.
        if (answer.Length < 12) throw new FormatException("DNS");
        // The truncation bit means the UDP answer was cut short, so the same query is repeated
        // over TCP.
        if ((answer[2] & 0x02) != 0)
        {
            using TcpClient connection = new();
            await connection.ConnectAsync(upstreamAddress, linked.Token);
            using var stream = connection.GetStream();
            // TCP DNS messages carry a two-byte big-endian length, so a 300-byte query is sent as
            // 0x01, 0x2C followed by the query.
            var prefix = new byte[] { (byte)(query.Length >> 8), (byte)query.Length };
            await stream.WriteAsync(prefix, linked.Token);
            await stream.WriteAsync(query, linked.Token);
            await stream.ReadExactlyAsync(prefix, linked.Token);
            answer = new byte[(prefix[0] << 8) | prefix[1]];
            await stream.ReadExactlyAsync(answer, linked.Token);
        }
        if (!DnsPacket.IsResponse(query, answer)) throw new FormatException("DNS response mismatch");
        var addresses = DnsPacket.Answers(query, answer);
        diagnostic("dns_upstream", addresses.Count, watch.ElapsedMilliseconds);
        // The answer is held back until routes through the rule's exit exist for every returned
        // address, so the client cannot use an address before its route is in place.
        await Task.WhenAll(addresses.Select(ip => route(ip, rule.Exit))).WaitAsync(linked.Token);
        diagnostic("dns_ready", addresses.Count, watch.ElapsedMilliseconds);
        return answer;
    }

    private async Task ReadUdp()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var packet = await udp!.ReceiveAsync(stop.Token);
                // Wait(0) never blocks. When all 32 slots are taken the packet is dropped, and the
                // client has to retry.
                if (!limit.Wait(0)) continue;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        byte[] response;
                        // Any failure in Answer becomes an empty reply. If building or sending
                        // that reply fails, the query is dropped. Either way the slot is released.
                        try { response = await Answer(packet.Buffer); }
                        catch { response = DnsPacket.Empty(packet.Buffer, true); }
                        await udp.SendAsync(response, packet.RemoteEndPoint, stop.Token);
                    }
                    catch { }
                    finally { limit.Release(); }
                });
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (SocketException) when (stop.IsCancellationRequested) { }
        catch (Exception failure)
        {
            // Only unexpected listener errors are recorded and rethrown, which ends the loop and
            // faults Completion. Cancellation, disposal and socket errors after stop end the loop
            // quietly.
            diagnostic("dns_listener_failed", failure.HResult, 0);
            throw;
        }
    }

    private async Task ReadTcp()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var client = await tcp!.AcceptTcpClientAsync(stop.Token);
                // Over the limit, the connection is closed at once instead of being queued.
                if (!limit.Wait(0)) { client.Dispose(); continue; }
                _ = Task.Run(async () =>
                {
                    using var owned = client;
                    try
                    {
                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                        // Ten seconds covers reading the length-prefixed query, answering it and
                        // writing the reply.
                        timeout.CancelAfter(10_000);
                        var stream = client.GetStream();
                        var prefix = new byte[2];
                        await stream.ReadExactlyAsync(prefix, timeout.Token);
                        // The length prefix sizes the query buffer. A short or closed stream makes
                        // ReadExactlyAsync throw, and the connection is dropped.
                        var query = new byte[(prefix[0] << 8) | prefix[1]];
                        await stream.ReadExactlyAsync(query, timeout.Token);
                        byte[] response;
                        try { response = await Answer(query); }
                        catch { response = DnsPacket.Empty(query, true); }
                        // The reply goes back with the same two-byte big-endian length framing.
                        prefix[0] = (byte)(response.Length >> 8);
                        prefix[1] = (byte)response.Length;
                        await stream.WriteAsync(prefix, timeout.Token);
                        await stream.WriteAsync(response, timeout.Token);
                    }
                    catch { }
                    finally { limit.Release(); }
                });
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (SocketException) when (stop.IsCancellationRequested) { }
        catch (Exception failure)
        {
            diagnostic("dns_listener_failed", failure.HResult, 0);
            throw;
        }
    }

    /// <summary>
    /// Removes every NRPT rule with this display name and flushes the client cache. This also
    /// clears a policy left by a run that ended without disposal.
    /// </summary>
    internal static Task<string> Recover() => PowerShell($"$ErrorActionPreference='Stop'; Get-DnsClientNrptRule | Where-Object DisplayName -eq '{Tag}' | Remove-DnsClientNrptRule -Force; Clear-DnsClientCache");

    public async ValueTask DisposeAsync()
    {
        try
        {
            // The policy is removed first, while the listeners still answer. The finally block
            // then stops both loops even if removal fails.
            if (applied) await Recover();
            applied = false;
        }
        finally
        {
            stop.Cancel();
            udp?.Dispose();
            tcp?.Stop();
        }
        try
        {
            // Waiting here means both accept loops have ended before disposal returns. Their
            // exceptions are ignored.
            if (udpTask != null) await udpTask;
            if (tcpTask != null) await tcpTask;
        }
        catch { }
    }
}
