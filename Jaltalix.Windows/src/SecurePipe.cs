/*
 * Creates named pipe servers that only the current Windows user can access, and checks which
 * process sits on the other end of a connection. Create sets a protected ACL with a single allow
 * rule and uses FirstPipeInstance, so creating a name that already exists fails. VerifyClient and
 * VerifyServer compare the peer process id that the kernel reports. VerifyServer also requires the
 * peer to run this same executable under the same user. SelfTest connects both ends inside one
 * process and asserts that every check accepts the real peer and rejects the wrong ones.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Jaltalix.Windows;

static class SecurePipe
{
  [DllImport("kernel32.dll", SetLastError = true)]
  static extern bool GetNamedPipeClientProcessId(SafePipeHandle handle, out uint id);
  [DllImport("kernel32.dll", SetLastError = true)]
  static extern bool GetNamedPipeServerProcessId(SafePipeHandle handle, out uint id);
  [DllImport("advapi32.dll", SetLastError = true)]
  static extern bool OpenProcessToken(nint process, uint access, out SafeAccessTokenHandle token);

  public static NamedPipeServerStream Create(string name)
  {
    using var identity = WindowsIdentity.GetCurrent();
    var user = identity.User ?? throw new InvalidOperationException("Не удалось проверить пользователя Windows.");
    var security = new PipeSecurity();
    // Protecting the ACL and discarding inherited rules leaves the rule added below as the only
    // grant.
    security.SetAccessRuleProtection(true, false);
    security.SetOwner(user);
    security.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.FullControl, AccessControlType.Allow));
    // A maximum of one instance, together with FirstPipeInstance, keeps a second server from
    // sharing or pre-claiming the name.
    return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 4096, 4096, security);
  }

  public static void VerifyClient(NamedPipeServerStream pipe, int expectedPid)
  {
    // A failed lookup and a differing id both throw.
    if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var id) || id != expectedPid) throw new InvalidOperationException("Не удалось проверить процесс подключения. Закройте ТИХО и повторите.");
  }

  public static void VerifyServer(NamedPipeClientStream pipe, int expectedPid)
  {
    if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var id) || id != expectedPid) throw new InvalidOperationException("Не удалось проверить окно ТИХО.");
    using var process = Process.GetProcessById(expectedPid);
    // The peer must run the same executable file as this process, compared without regard to case.
    if (!string.Equals(process.MainModule?.FileName, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Процесс окна ТИХО не соответствует приложению.");
    // This is the token-query access right, enough to read the token's user.
    const uint tokenQuery = 0x0008;
    if (!OpenProcessToken(process.Handle, tokenQuery, out var token)) throw new InvalidOperationException("Не удалось проверить пользователя окна ТИХО.");
    using (token)
    using (var theirs = new WindowsIdentity(token.DangerousGetHandle()))
    using (var ours = WindowsIdentity.GetCurrent())
    {
      // A missing user on either side counts as a mismatch.
      if (theirs.User == null || ours.User == null || !theirs.User.Equals(ours.User)) throw new InvalidOperationException("Откройте ТИХО из учётной записи администратора Windows.");
    }
  }

  public static async Task SelfTest()
  {
    // A fresh GUID name keeps the test from colliding with a running instance's pipe.
    var name = "jaltalix-desktop-test-" + Guid.NewGuid().ToString("N");
    using var server = Create(name);
    // Identification lets the server identify the client but not impersonate it.
    using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification, System.IO.HandleInheritability.None);
    // Both ends must finish connecting, and the client gives up after 3000 ms.
    await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync(3000));
    VerifyClient(server, Environment.ProcessId);
    VerifyServer(client, Environment.ProcessId);
    var rejected = false;
    // The PID plus one is not the connected peer here, so the check must throw.
    try { VerifyClient(server, Environment.ProcessId + 1); }
    catch (InvalidOperationException) { rejected = true; }
    if (!rejected) throw new InvalidOperationException("Unexpected client PID accepted");
    rejected = false;
    try { VerifyServer(client, Environment.ProcessId + 1); }
    catch (InvalidOperationException) { rejected = true; }
    if (!rejected) throw new InvalidOperationException("Unexpected server PID accepted");
    using var identity = WindowsIdentity.GetCurrent();
    var acl = server.GetAccessControl();
    if (!identity.User!.Equals(acl.GetOwner(typeof(SecurityIdentifier)))) throw new InvalidOperationException("Wrong pipe owner");
    // Every allow rule, inherited or explicit, must name the current user.
    foreach (PipeAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier))) if (rule.AccessControlType == AccessControlType.Allow && !rule.IdentityReference.Equals(identity.User)) throw new InvalidOperationException("Unexpected pipe reader");
    rejected = false;
    // FirstPipeInstance makes a second Create with the same name fail, and either exception type
    // counts as rejection.
    try { using var duplicate = Create(name); }
    catch (IOException) { rejected = true; }
    catch (UnauthorizedAccessException) { rejected = true; }
    if (!rejected) throw new InvalidOperationException("Duplicate pipe instance accepted");
  }
}
