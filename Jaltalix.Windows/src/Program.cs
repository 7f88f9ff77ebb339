/*
 * Chooses one of three modes from the command-line arguments: a broker mode that runs Broker.Run
 * with a name and an owner process id, diagnostic modes that write a JSON result file, or the
 * single-instance desktop window. Probe sends a command through BrokerClient and waits for its
 * events. A "probed" event counts as success, while an "error" event or an early stop becomes an
 * exception tagged with the stage it reached.
 */
using Jaltalix.Core;

namespace Jaltalix.Windows;

static class Program
{
  static async Task Probe(string command)
  {
    BrokerClient client = new();
    try
    {
      // RunContinuationsAsynchronously keeps the awaiting code from running inline on the thread
      // that raises the event.
      var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
      client.Event += e =>
      {
        // The TrySet calls let only the first outcome count, and "stopped" fails the probe only if
        // nothing has settled it yet.
        if (e.Kind == "probed") done.TrySetResult();
        else if (e.Kind == "error") done.TrySetException(new InvalidOperationException(e.Message));
        else if (e.Kind == "stopped" && !done.Task.IsCompleted) done.TrySetException(new InvalidOperationException("Компонент завершился до проверки."));
      };
      var stage = "start";
      // The stage stays "start" if sending the command throws and is "reply" while waiting. A
      // 15-second timeout therefore reports stage "reply", and Main's catch reads this Data entry.
      try { await client.Probe(command); stage = "reply"; await done.Task.WaitAsync(TimeSpan.FromSeconds(15)); } catch (Exception exception) { exception.Data["probe_stage"] = stage; throw; }
    }
    finally { await client.DisposeAsync(); }
  }

  [STAThread]
  public static int Main(string[] args)
  {
    // Broker mode needs exactly three arguments with a numeric third one. Anything else falls
    // through to the checks below.
    if (args.Length == 3 && args[0] == "--broker" && int.TryParse(args[2], out var owner)) return Broker.Run(args[1], owner).GetAwaiter().GetResult();
    if (args.Length == 2 && (args[0] == "--probe-broker" || args[0] == "--probe-engine" || args[0] == "--probe-components" || args[0] == "--pipe-self-test"))
    {
      try
      {
        if (args[0] == "--pipe-self-test") SecurePipe.SelfTest().GetAwaiter().GetResult();
        else Probe(args[0] == "--probe-broker" ? "probe" : args[0][2..]).GetAwaiter().GetResult();
        File.WriteAllText(args[1], Json.Write(new { ok = true, locked = false, direct = args[0] == "--probe-engine" }));
        return 0;
      }
      catch (Exception exception)
      {
        // Only InvalidOperationException messages reach the file, and other exceptions get fixed
        // text. The stage is null when no probe stage was recorded, as with the pipe self-test.
        File.WriteAllText(args[1], Json.Write(new { ok = false, locked = false, error = exception.GetType().Name, hr = exception.HResult, stage = exception.Data["probe_stage"], message = exception is InvalidOperationException ? exception.Message : "Component test failed" }));
        return 1;
      }
    }
    // The mutex is requested already owned, so first is false when another process holds it. The
    // using releases it when Main returns.
    using var instance = new Mutex(true, @"Local\JaltalixDesktopUi", out var first);
    if (!first) { System.Windows.MessageBox.Show("ТИХО уже запущено. Откройте значок рядом с часами.", "ТИХО"); return 0; }
    var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose };
    // Marking the exception handled keeps the application running after the message is shown.
    app.DispatcherUnhandledException += (s, e) => { System.Windows.MessageBox.Show("Не удалось выполнить действие. Перезапустите приложение; настройки сохранены.", "ТИХО"); e.Handled = true; };
    app.Run(new MainWindow(args));
    return 0;
  }
}
