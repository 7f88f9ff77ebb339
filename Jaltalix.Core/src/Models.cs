/*
 * Plain data shapes shared across the program: game and exit-node entries, per-domain and
 * per-application routing rules, a device profile, user preferences, and a request to the broker
 * that pairs a command with whichever optional payload it needs.
 */
namespace Jaltalix.Core;

public record Game(string Id, string Name, string Category, string[] Processes, string? SteamId = null);
public record ExitNode(int Id, string Name, bool Healthy, double LatencyMs);
/// <summary>
/// Exit defaults to "auto", matching the default of Preferences.DefaultExit.
/// </summary>
public record DomainRule(string Domain, string Exit = "auto");
/// <summary>
/// One device's access as the portal hands it out when an app key is redeemed; kept in the Vault.
/// </summary>
public record Profile(string Name, string DeviceId, string Config, string DesktopToken);
public record ApplicationRule(string Id, string Name, string[] Processes, string Exit = "auto", string? Executable = null);

/// <summary>
/// Every property starts with a default, so a new instance has empty lists and "games" mode rather
/// than nulls.
/// </summary>
public sealed class Preferences
{
    public string Mode { get; set; } = "games";
    public string DefaultExit { get; set; } = "auto";
    public List<DomainRule> Domains { get; set; } = new();
    public List<ApplicationRule> Games { get; set; } = new();
    public List<string> ExcludedDomains { get; set; } = new();
    public bool MinimizeToTray { get; set; } = true;
    public int ServicePresetsVersion { get; set; }
    public bool SmallPackets { get; set; }
}

/// <summary>
/// Only Command is required; every other field defaults to null.
/// </summary>
public record BrokerRequest(string Command, Profile? Profile = null, Preferences? Preferences = null,
                            string? Address = null, string? Exit = null, string[]? Addresses = null);
