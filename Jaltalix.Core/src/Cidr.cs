/*
 * Represents IPv4 networks as a masked 32-bit address plus prefix length and subtracts excluded
 * networks from included ones. Parse normalizes text into that form, and Contains tests address
 * and network membership by comparing the top Prefix bits. Except feeds every piece through the
 * recursive Split for each exclusion, and Split halves a network until the hole is cut out.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Jaltalix.Core;

public readonly record struct Cidr(uint Address, int Prefix)
{
    public static uint Number(IPAddress ip)
    {
        var b = ip.GetAddressBytes();
        if (b.Length != 4) throw new FormatException("Нужен IPv4.");
        return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
    }

    public static Cidr Parse(string text)
    {
        var parts = text.Trim().Split('/');
        if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out var ip) || ip.AddressFamily != AddressFamily.InterNetwork || parts[0].Split('.').Length != 4) throw new FormatException("Неверный IPv4.");
        var prefix = parts.Length == 2 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 32;
        if (prefix is < 0 or > 32) throw new FormatException("Неверная маска.");
        var mask = prefix == 0 ? 0u : uint.MaxValue << 32 - prefix;
        return new(Number(ip) & mask, prefix);
    }

    public bool Contains(uint other) => Prefix == 0 || (other >> 32 - Prefix) == (Address >> 32 - Prefix);
    public bool Contains(Cidr other) => Prefix <= other.Prefix && Contains(other.Address);
    public override string ToString() => $"{Address >> 24}.{(Address >> 16) & 255}.{(Address >> 8) & 255}.{Address & 255}/{Prefix}";

    public static IReadOnlyList<Cidr> Except(IEnumerable<Cidr> includes, IEnumerable<Cidr> excludes)
    {
        var pieces = includes.ToList();
        foreach (var hole in excludes)
        {
            pieces = pieces.SelectMany(n => Split(n, hole)).ToList();
            if (pieces.Count > 2048) throw new FormatException("Слишком много исключений.");
        }
        return pieces.Distinct().ToArray();
    }

    private static IEnumerable<Cidr> Split(Cidr net, Cidr hole)
    {
        if (hole.Contains(net)) yield break;
        if (!net.Contains(hole)) { yield return net; yield break; }
        var prefix = net.Prefix + 1;
        foreach (var child in new[] { new Cidr(net.Address, prefix), new Cidr(net.Address | (1u << 32 - prefix), prefix) })
            foreach (var rest in Split(child, hole)) yield return rest;
    }
}
