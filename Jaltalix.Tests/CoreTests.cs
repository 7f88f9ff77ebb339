/*
 * Checks the core library through its public results: snake_case JSON, domain and settings
 * validation, the app key format, parsing and building tunnel text, CIDR subtraction, and the
 * upgrade and refresh of service presets and games. Refusals are expected as FormatException, and
 * the shared tunnel text is the valid base that the broken-tunnel cases change one fragment at a
 * time.
 */
using System.Text.Json;
using Jaltalix.Core;

namespace Jaltalix.Tests;

public class CoreTests
{
    /// <summary>
    /// Base64 text of 32 bytes, filled into both the private and the public key of the tunnel text
    /// below.
    /// </summary>
    internal static readonly string Key = Convert.ToBase64String(new byte[32]);
    /// <summary>
    /// ParseRefusesABrokenTunnel replaces exact fragments of this text, so changing its spacing or
    /// order can make a replacement find nothing and leave a valid text that the test then expects
    /// to be refused.
    /// </summary>
    internal static readonly string Tunnel = $"[Interface]\nPrivateKey = {Key}\nAddress = 10.10.8.5/32\nDNS = 10.10.8.1\nMTU = 1420\n\n[Peer]\nPublicKey = {Key}\nAllowedIPs = 0.0.0.0/0\nEndpoint = gate.example.com:51820\nPersistentKeepalive = 25\n";

    [Fact]
    public void PortalProfileReadsFromSnakeCase()
    {
        // The equality shows each snake_case key landing in its positional property, and writing
        // keeps the snake_case key.
        var profile = Json.Read<Profile>("""{"name":"Ноутбук","device_id":"0f8fad5b-d9cb-469f-a165-70867728950e","config":"c","desktop_token":"t"}""");
        Assert.Equal(new Profile("Ноутбук", "0f8fad5b-d9cb-469f-a165-70867728950e", "c", "t"), profile);
        Assert.Contains("\"desktop_token\":\"t\"", Json.Write(profile));
    }

    [Fact]
    public void JsonLiteralNullIsAFormatError() => Assert.Throws<FormatException>(() => Json.Read<Preferences>("null"));

    /// <summary>
    /// Expected normal forms: lower case, scheme and path dropped, a leading wildcard label and
    /// trailing dot removed, and non-ASCII names in their IDNA ASCII form.
    /// </summary>
    [Theory]
    [InlineData("YouTube.com", "youtube.com")]
    [InlineData("https://WWW.Example.ORG/path?q=1", "www.example.org")]
    [InlineData("*.discord.gg.", "discord.gg")]
    [InlineData("пример.рф", "xn--e1afmkfd.xn--p1ai")]
    public void DomainNormalForms(string raw, string expected) => Assert.Equal(expected, Validation.Domain(raw));

    /// <summary>
    /// Refused: single-label and .local names, an IP literal, an empty label, a label starting with
    /// a hyphen, a URL with user info, and a top-level label containing a digit.
    /// </summary>
    [Theory]
    [InlineData("localhost")]
    [InlineData("printer.local")]
    [InlineData("1.2.3.4")]
    [InlineData("a..b.com")]
    [InlineData("-bad.com")]
    [InlineData("http://user@site.com/")]
    [InlineData("site.c0m")]
    public void DomainRefusals(string raw) => Assert.Throws<FormatException>(() => Validation.Domain(raw));

    [Fact]
    public void SettingsRefusals()
    {
        // Each line breaks one rule: an unknown mode, exit "0", 33 domains, a domain the validator
        // refuses, two domains differing only in case, a process given as a path, and a game with
        // no processes.
        Assert.Throws<FormatException>(() => Validation.Settings(new Preferences { Mode = "all" }));
        Assert.Throws<FormatException>(() => Validation.Settings(new Preferences { DefaultExit = "0" }));
        Assert.Throws<FormatException>(() => Validation.Settings(new Preferences { Domains = [.. Enumerable.Range(0, 33).Select(i => new DomainRule($"s{i}.com"))] }));
        Assert.Throws<FormatException>(() => Validation.Settings(new Preferences { Domains = [new("api.service.example")] }));
        Assert.Throws<FormatException>(() => Validation.Settings(new Preferences { Domains = [new("site.com"), new("SITE.com")] }));
        Assert.Throws<FormatException>(() => Validation.Settings(new Preferences { Games = [new("g", "G", [@"C:\g.exe"])] }));
        Assert.Throws<FormatException>(() => Validation.Settings(new Preferences { Games = [new("g", "G", [])] }));
        // Passes without throwing: "vpn" mode, exit "007", a per-domain exit and a bare process
        // name.
        Validation.Settings(new Preferences { Mode = "vpn", DefaultExit = "007", Domains = [new("site.com", "5")], Games = [new("g", "G", ["game"])] });
    }

    [Fact]
    public void AppKeyNeedsPrefixAndFortyThreeCharacters()
    {
        // The prefix plus 43 characters; whitespace around it is trimmed, a 44th character is
        // refused, and so is a different prefix.
        var key = "jaltalix1." + new string('A', 42) + "_";
        Assert.Equal(key, Validation.AppKey("  " + key + "\n"));
        Assert.Throws<FormatException>(() => Validation.AppKey(key + "A"));
        Assert.Throws<FormatException>(() => Validation.AppKey("tihod1." + new string('A', 43)));
    }

    [Fact]
    public void ParseAcceptsATunnelAndDesktopSetsTheMtu()
    {
        var config = WireConfig.Parse(Tunnel);
        Assert.Equal(("10.10.8.5/32", "10.10.8.1", "gate.example.com:51820", 1420), (config.Address, config.Dns, config.Endpoint, config.Mtu));
        // The parsed MTU of 1420 becomes 1340 for the desktop, or 1280 when the flag is set.
        Assert.Equal(1340, config.ForDesktop(false).Mtu);
        Assert.Equal(1280, config.ForDesktop(true).Mtu);
    }

    /// <summary>
    /// Each row breaks the tunnel text once: a repeated section, an unexpected or repeated key, DNS
    /// in the peer section, a changed address or prefix, a different DNS server, port zero, a
    /// private or .local endpoint, MTU 1500, no MTU, or a private key one character short.
    /// </summary>
    [Theory]
    [InlineData("[Peer]\n", "[Peer]\n[Peer]\n")]
    [InlineData("MTU = 1420", "MTU = 1420\nListenPort = 1")]
    [InlineData("MTU = 1420", "MTU = 1420\nMTU = 1420")]
    [InlineData("PersistentKeepalive = 25", "PersistentKeepalive = 25\nDNS = 10.10.8.1")]
    [InlineData("Address = 10.10.8.5/32", "Address = 10.10.16.5/32")]
    [InlineData("Address = 10.10.8.5/32", "Address = 10.10.8.5/24")]
    [InlineData("DNS = 10.10.8.1", "DNS = 1.1.1.1")]
    [InlineData("gate.example.com:51820", "gate.example.com:0")]
    [InlineData("gate.example.com:51820", "192.168.1.1:51820")]
    [InlineData("gate.example.com:51820", "gate.local:51820")]
    [InlineData("MTU = 1420", "MTU = 1500")]
    [InlineData("MTU = 1420\n", "")]
    [InlineData("[Interface]\nPrivateKey = AAAA", "[Interface]\nPrivateKey = AAA")]
    public void ParseRefusesABrokenTunnel(string find, string replace) =>
        Assert.Throws<FormatException>(() => WireConfig.Parse(Tunnel.Replace(find, replace)));

    [Fact]
    public void BuildRoutesChosenAddressesInGamesAndEverythingElseInVpn()
    {
        var config = WireConfig.Parse(Tunnel).ForDesktop(false);
        var games = config.Build("games", [Cidr.Parse("93.184.216.34")], []);
        Assert.Contains("AllowedIPs = 93.184.216.34/32, 10.10.8.1/32\n", games);
        Assert.DoesNotContain("DNS =", games);
        var vpn = config.Build("vpn", [], [Cidr.Parse("128.0.0.0/1")]);
        Assert.Contains("DNS = 10.10.8.1\nMTU = 1340\n", vpn);
        Assert.Contains("AllowedIPs = 0.0.0.0/1, ::/0\n", vpn);
        // An unknown mode is refused, as are exclusions covering the tunnel DNS server (its /32 or
        // /24) or all of IPv4.
        Assert.Throws<FormatException>(() => config.Build("all", [], []));
        foreach (var refused in new[] { "10.10.8.1/32", "10.10.8.0/24", "0.0.0.0/0" })
            Assert.Throws<FormatException>(() => config.Build("vpn", [], [Cidr.Parse(refused)]));
    }

    [Fact]
    public void ExceptCutsTheHoleAndKeepsTheRest()
    {
        // Removing a /16 from all of IPv4 leaves one sibling block for each prefix length /1 to
        // /16, hence 16 pieces, each outside address in exactly one.
        var pieces = Cidr.Except([Cidr.Parse("0.0.0.0/0")], [Cidr.Parse("10.20.0.0/16")]);
        Assert.Equal(16, pieces.Count);
        Assert.DoesNotContain(pieces, x => x.Contains(Cidr.Parse("10.20.30.40").Address));
        foreach (var outside in new[] { "10.21.0.1", "9.255.255.255", "200.1.1.1" })
            Assert.Single(pieces, x => x.Contains(Cidr.Parse(outside).Address));
        Assert.Empty(Cidr.Except([Cidr.Parse("10.1.0.0/16")], [Cidr.Parse("10.0.0.0/8")]));
        Assert.Throws<FormatException>(() => Cidr.Parse("10.1/8"));
    }

    /// <summary>
    /// Takes the first four or five preset domains, giving one named domain exit "7" and the others
    /// "auto", then adds filler domains.
    /// </summary>
    private static Preferences Discord(int extra, bool voice)
    {
        var preferences = new Preferences { Domains = [.. ServicePresets.DiscordDomains.Take(voice ? 5 : 4).Select(x => new DomainRule(x, x == "discord.com" ? "7" : "auto"))] };
        preferences.Domains.AddRange(Enumerable.Range(0, extra).Select(i => new DomainRule($"s{i}.com")));
        return preferences;
    }

    [Fact]
    public void UpgradeHasFourResults()
    {
        // Four outcomes: a recorded version is Unchanged; no preset or all five domains are
        // Recorded as version 1; four get the fifth appended with exit "7"; with 4 + 28 = 32
        // domains, the most settings allow, there is no room, so NeedsSpace leaves version and
        // list as they were.
        Assert.Equal(PresetUpgrade.Unchanged, ServicePresets.Upgrade(new Preferences { ServicePresetsVersion = 1 }));
        var none = new Preferences();
        Assert.Equal(PresetUpgrade.Recorded, ServicePresets.Upgrade(none));
        Assert.Equal(1, none.ServicePresetsVersion);
        Assert.Equal(PresetUpgrade.Recorded, ServicePresets.Upgrade(Discord(0, true)));
        var core = Discord(0, false);
        Assert.Equal(PresetUpgrade.DiscordVoiceAdded, ServicePresets.Upgrade(core));
        Assert.Equal(new DomainRule("discord.media", "7"), core.Domains[^1]);
        var full = Discord(28, false);
        Assert.Equal(PresetUpgrade.NeedsSpace, ServicePresets.Upgrade(full));
        Assert.Equal((0, 32), (full.ServicePresetsVersion, full.Domains.Count));
    }

    [Fact]
    public void DiscordIsAnApplicationOnlyWithAllFiveDomains()
    {
        // Four domains make no application; with all five, the service follows the saved games and
        // takes "9", the exit set on the replaced last domain.
        Assert.Empty(ServicePresets.Applications(Discord(0, false)));
        var preferences = Discord(0, true);
        preferences.Domains[^1] = new("discord.media", "9");
        preferences.Games.Add(new("cs2", "Counter-Strike 2", ["cs2"]));
        var applications = ServicePresets.Applications(preferences);
        Assert.Equal(["cs2", "service-discord"], applications.Select(x => x.Id));
        Assert.Equal("9", applications[1].Exit);
        Assert.Contains("Discord", applications[1].Processes);
    }

    [Fact]
    public void ShippedCatalogRefreshesSavedGames()
    {
        var catalog = Json.Read<List<Game>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "games.json")));
        Assert.Contains(catalog, x => x.Id == "lol" && x.Processes.Contains("League of Legends"));
        Assert.All(catalog, x => Validation.Settings(new Preferences { Games = [new(x.Id, x.Name, x.Processes)] }));
        var preferences = new Preferences { Games = [new("lol", "League of Legends", ["League of Legends"], "5"), new("own", "Own", ["own"], "auto", @"C:\own.exe")] };
        // The saved catalog game gets the catalog's processes but keeps exit "5"; a second refresh
        // reports no change, and a saved entry with 12 processes is not refreshed.
        Assert.True(ServicePresets.RefreshGames(preferences, catalog));
        Assert.Equal(catalog.Single(x => x.Id == "lol").Processes.Length, preferences.Games[0].Processes.Length);
        Assert.Equal("5", preferences.Games[0].Exit);
        Assert.False(ServicePresets.RefreshGames(preferences, catalog));
        var crowded = new Preferences { Games = [new("lol", "League of Legends", [.. Enumerable.Range(0, 12).Select(i => "p" + i)])] };
        Assert.False(ServicePresets.RefreshGames(crowded, catalog));
    }
}
