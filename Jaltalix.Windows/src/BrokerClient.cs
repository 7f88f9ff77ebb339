/*
 * Launches an elevated copy of the current executable in broker mode and talks to it over a named
 * pipe that carries one JSON message per line. StartRequest creates the pipe, starts the process
 * with the pipe token and this process's id, waits for it to connect, sends the first request, and
 * leaves ReadEvents running to raise Event for each incoming line. Send serializes later writes,
 * and DisposeAsync asks the broker to disconnect, releases the pipe and waits for the process so a
 * new start is possible.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Jaltalix.Core;

namespace Jaltalix.Windows;

/// <summary>Owns one elevated broker process and relays its events.</summary>
internal sealed class BrokerClient : IAsyncDisposable
{
    /// <summary>
    /// Lets only one Send write at a time, so JSON lines from concurrent callers never interleave
    /// on the pipe.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private NamedPipeServerStream? pipe;
    private StreamWriter? writer;
    private Process? process;

    public event Action<BrokerEvent>? Event;

    public bool Started => pipe?.IsConnected == true;

    public Task Start(Profile profile, Preferences preferences) => StartRequest(new BrokerRequest("connect", profile, preferences));

    public Task Recover() => StartRequest(new BrokerRequest("recover"));

    public Task Probe(string command = "probe") => StartRequest(new BrokerRequest(command));

    private async Task StartRequest(BrokerRequest request)
    {
        // The pipe field also marks a start in progress and is cleared only by DisposeAsync, so a
        // second start fails until the earlier session is disposed.
        if (pipe != null) throw new InvalidOperationException("Подключение уже запускается.");
        // The random token makes the pipe name unique for each start, and it is passed to the
        // child so the child can find the pipe.
        var token = Guid.NewGuid().ToString("N");
        pipe = SecurePipe.Create("jaltalix-desktop-" + token);
        try
        {
            // Shell execution with the runas verb asks Windows for elevation, so a declined prompt
            // surfaces as an exception from Process.Start and goes through the catch below.
            var info = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            info.ArgumentList.Add("--broker");
            info.ArgumentList.Add(token);
            info.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            process = Process.Start(info) ?? throw new InvalidOperationException("Не удалось запустить подключение.");
            // Both waits share one 45-second token, so whichever of connect or child exit comes
            // first wins. On timeout both are cancelled, so WhenAny still returns.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            var connection = pipe.WaitForConnectionAsync(timeout.Token);
            var exit = process.WaitForExitAsync(timeout.Token);
            await Task.WhenAny(connection, exit);
            // A cancelled connection wait and an early exit both land here, and the message tells
            // them apart by whether the child has exited.
            if (!connection.IsCompletedSuccessfully)
                throw new InvalidOperationException(process.HasExited ? "Компонент подключения завершился до запуска (код " + process.ExitCode + ")." : "Компонент подключения не ответил. Повторите запуск ТИХО.");
            await connection;
            SecurePipe.VerifyClient(pipe, process.Id);
            // No byte-order mark is written, and AutoFlush pushes each line out at once, so the
            // broker sees a request as soon as Send returns.
            writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
            await Send(request);
            // Reading runs unobserved in the background and reports its failures through Event
            // instead of throwing.
            _ = ReadEvents();
        }
        catch { await DisposeAsync(); throw; }
    }

    /// <summary>
    /// Raises one event per received line until the pipe closes. A read error, an oversized line or
    /// bad JSON each raise a single error event, and every exit path ends with a stopped event.
    /// </summary>
    private async Task ReadEvents()
    {
        try
        {
            using var reader = new StreamReader(pipe!, Encoding.UTF8, false, 4096, leaveOpen: true);
            while (await WireMessages.ReadLine(reader) is { } line) Event?.Invoke(Json.Read<BrokerEvent>(line));
        }
        catch (Exception)
        {
            Event?.Invoke(new BrokerEvent("error", "Связь с подключением потеряна. Нажмите «Отключить»."));
        }
        finally
        {
            Event?.Invoke(new BrokerEvent("stopped", ""));
        }
    }

    public async Task Send(BrokerRequest value)
    {
        await gate.WaitAsync();
        try
        {
            // Before start or after disposal the writer is null, and the request is silently
            // dropped.
            if (writer != null) await writer.WriteLineAsync(Json.Write(value));
        }
        finally
        {
            gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // The disconnect request is best effort: an IOException from a broken pipe is ignored
            // so cleanup continues.
            if (writer != null)
                await Send(new BrokerRequest("disconnect"));
        }
        catch (IOException) { }
        try { writer?.Dispose(); }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        pipe?.Dispose();
        // Clearing the fields makes Started false and lets StartRequest run again.
        pipe = null;
        writer = null;
        if (process != null)
        {
            // The broker gets up to 35 seconds to exit. On timeout only the Process handle is
            // released, and the child keeps running.
            try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(35)); }
            catch (TimeoutException) { }
            process.Dispose();
            process = null;
        }
    }
}

internal static class WireMessages
{
    /// <summary>
    /// Reads one character at a time so a line is capped at 64000 characters before it is fully
    /// buffered. Carriage returns are dropped and a newline ends the line, so a, b, CR, LF yields
    /// "ab". End of stream returns null and discards any unterminated tail.
    /// </summary>
    public static async Task<string?> ReadLine(StreamReader reader)
    {
        var result = new StringBuilder();
        var one = new char[1];
        while (await reader.ReadAsync(one.AsMemory()) != 0)
        {
            if (one[0] == '\n') return result.ToString();
            if (one[0] != '\r') result.Append(one[0]);
            if (result.Length > 64000) throw new FormatException("Сообщение слишком большое.");
        }
        return null;
    }
}
