using System.Net;

namespace Jaltalix.Core;

/// <summary>
/// Turns the connections that the tracker sees into destinations: the public IPv4 addresses that
/// a chosen application's process reaches, each reported once with its rule's exit.
/// </summary>
public sealed class ApplicationTargets
{
    /// <summary>
    /// How long a looked-up process name is trusted; after that the pid may belong to another
    /// program, so it is looked up again.
    /// </summary>
    private const long NameAge = 5_000;
    private readonly Dictionary<string, string> exits = new(StringComparer.OrdinalIgnoreCase);
    private readonly Func<int, string?> processName;
    private readonly Dictionary<int, (string? Name, long At)> names = [];
    private readonly HashSet<string> reported = [];

    public ApplicationTargets(IReadOnlyList<ApplicationRule> games, Func<int, string?> processName)
    {
        // The first rule that lists a process decides its exit.
        foreach (var game in games)
            foreach (var process in game.Processes) exits.TryAdd(process, game.Exit);
        this.processName = processName;
    }

    public KeyValuePair<string, string>? Observe(int pid, IPAddress address, long now)
    {
        if (!Validation.IsPublicV4(address)) return null;
        // A miss is kept too, so a busy process that is not a game costs one lookup per age.
        if (!names.TryGetValue(pid, out var known) || now - known.At >= NameAge)
            names[pid] = known = (processName(pid), now);
        if (known.Name is null || !exits.TryGetValue(known.Name, out var exit)) return null;
        var text = address.ToString();
        return reported.Add(text) ? new(text, exit) : null;
    }
}
