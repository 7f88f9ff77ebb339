/*
 * Tests the elevated broker's helpers and two user-facing services. Exec is run with POSIX
 * programs, and Serve is driven over a loopback TCP connection to check line-by-line requests and
 * events.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Jaltalix.Core;
using Jaltalix.Windows;

namespace Jaltalix.Tests;

public class WindowsTests
{
    [Fact]
    public async Task ExecReturnsOutputAndThrowsOnFailure()
    {
        Assert.Equal("hello world\n", await Broker.Exec("/bin/echo", ["hello", "world"]));
        // A non-zero exit code, here 3, is raised as InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Broker.Exec("/bin/sh", ["-c", "exit 3"]));
    }

    [Fact]
    public async Task BrokerAnswersAProbeAndEndsOnAGarbledLine()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new TcpClient();
        await client.ConnectAsync((IPEndPoint)listener.LocalEndpoint);
        using var server = await listener.AcceptTcpClientAsync();
        var serving = Broker.Serve(server.GetStream());
        var writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
        var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
        await writer.WriteLineAsync(Json.Write(new BrokerRequest("probe")));
        var line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("probed", Json.Read<BrokerEvent>(line!).Kind);
        Assert.False(serving.IsCompleted);
        // An incomplete JSON line fails to parse, which ends Serve.
        await writer.WriteLineAsync("{\"command\":");
        await serving.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task RedeemRefusesAMalformedKeyBeforeThePortal()
    {
        using var api = new Api();
        // A key too short for the key format is refused with its user-facing message.
        var refused = await Assert.ThrowsAsync<FormatException>(() => api.Redeem("jaltalix1.short"));
        Assert.Equal("Вставьте ключ ТИХО из личного кабинета.", refused.Message);
    }

    [Fact]
    public void DiagnosticLogKeepsStagesAndDropsFreeText()
    {
        // A fresh stage name makes only this test's lines match in the shared log file.
        var stage = "test_" + Guid.NewGuid().ToString("N");
        DiagnosticLog.Record(stage, 3, 40);
        DiagnosticLog.Record("free text " + stage);
        var lines = File.ReadAllLines(Path.Combine(DiagnosticLog.Folder, "diagnostics.log")).Where(x => x.Contains(stage)).ToArray();
        // Only the staged record is written; the free-text record adds no line.
        var entry = Assert.Single(lines);
        Assert.Contains("\"version\":\"0.1.7\"", entry);
        Assert.Contains("\"count\":3,\"ms\":40", entry);
    }
}
