/*
 * Normalizes and checks user-entered keys, domains, exit identifiers and whole Preferences,
 * throwing FormatException with a user-facing message on the first problem. Domain turns URLs,
 * wildcards and internationalized names into lowercase ASCII hostnames, which Settings reuses for
 * per-rule checks and duplicate detection. IsPublicV4 tests addresses against a table of
 * non-public IPv4 blocks.
 */
using System.Globalization;
using System.Net;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Jaltalix.Core;

public static partial class Validation
{
    [GeneratedRegex("^jaltalix1\\.[A-Za-z0-9_-]{43}$")]
    private static partial Regex KeyPattern();

    /// <summary>
    /// One DNS label: 1 to 63 lowercase letters, digits or hyphens, not starting or ending with a
    /// hyphen.
    /// </summary>
    [GeneratedRegex("^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$")]
    private static partial Regex LabelPattern();

    public static string AppKey(string raw)
    {
        var value = raw.Trim();
        if (!KeyPattern().IsMatch(value)) throw new FormatException("Вставьте ключ ТИХО из личного кабинета.");
        return value;
    }

    public static string Domain(string raw)
    {
        var value = raw.Trim();
        if (value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.UserInfo.Length > 0) throw new FormatException("Проверьте адрес сайта.");
            value = uri.Host;
        }
        value = value.TrimEnd('.');
        if (value.StartsWith("*.", StringComparison.Ordinal)) value = value[2..];
        try { value = new IdnMapping().GetAscii(value).ToLowerInvariant(); }
        catch (ArgumentException) { throw new FormatException("Проверьте доменное имя."); }
        if (value.Length > 253 || !value.Contains('.') || IPAddress.TryParse(value, out _) || value.Split('.').Any(x => !LabelPattern().IsMatch(x))) throw new FormatException("Введите домен, например example.com.");
        var top = value.Split('.')[^1];
        if (!Regex.IsMatch(top, "^(?:[a-z]{2,63}|xn--[a-z0-9-]{2,59})$") || ((ReadOnlySpan<string>)["local","localhost","invalid","test","example","onion"]).Contains(top)) throw new FormatException("Введите обычный публичный домен.");
        return value;
    }

    private static readonly Cidr[] Private = new[]
        {"0.0.0.0/8","10.0.0.0/8","100.64.0.0/10","127.0.0.0/8","169.254.0.0/16","172.16.0.0/12","192.0.0.0/24","192.0.2.0/24","192.168.0.0/16","198.18.0.0/15","198.51.100.0/24","203.0.113.0/24","224.0.0.0/3"}
        .Select(Cidr.Parse).ToArray();

    public static bool IsPublicV4(IPAddress ip)
    {
        if (ip.AddressFamily != AddressFamily.InterNetwork) return false;
        var value = Cidr.Number(ip);
        return !Private.Any(x => x.Contains(value));
    }

    /// <summary>
    /// int.TryParse accepts surrounding whitespace, so " 042" is returned in canonical form as
    /// "42".
    /// </summary>
    public static string Exit(string value) => value == "auto" ? value : int.TryParse(value, out var n) && n is >= 1 and <= 1_000_000_000 ? n.ToString(CultureInfo.InvariantCulture) : throw new FormatException("Выберите доступный сервер.");

    public static void Settings(Preferences p)
    {
        if (p.Mode is not ("vpn" or "games") || p.Domains.Count > 32 || p.Games.Count > 20 || p.ExcludedDomains.Count > 32) throw new FormatException("Слишком много правил.");
        Exit(p.DefaultExit);
        foreach (var rule in p.Domains)
        {
            // The normalized value is used only for checking; the rule in p.Domains keeps its
            // original text.
            var domain = Domain(rule.Domain);
            if (domain == "service.example" || domain.EndsWith(".service.example", StringComparison.Ordinal)) throw new FormatException("Служебный домен ТИХО добавлять не нужно.");
            Exit(rule.Exit);
        }
        if (p.Domains.Select(x => Domain(x.Domain)).Distinct().Count() != p.Domains.Count) throw new FormatException("Этот домен уже добавлен.");
        foreach (var game in p.Games)
        {
            Exit(game.Exit);
            if (game.Id.Length is < 1 or > 80 || game.Processes.Length is < 1 or > 12) throw new FormatException("Проверьте игру.");
            foreach (var process in game.Processes) if (process.Length is < 1 or > 120 || process.IndexOfAny(['\\','/',':', '\r', '\n']) >= 0) throw new FormatException("Проверьте файл игры.");
        }
        // Excluded domains get only the format check, without the service-domain, exit or
        // duplicate rules.
        foreach (var item in p.ExcludedDomains) Domain(item);
    }
}
