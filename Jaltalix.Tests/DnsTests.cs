/*
 * Exercises the DNS parsing and the selective DNS server with hand-built packets. Small helpers
 * encode names, queries, records and replies in RFC 1035 layout, and the server test runs a local
 * UDP upstream and a blocking route callback to show the order of routing and answering.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Jaltalix.Core;
using Jaltalix.Windows;

namespace Jaltalix.Tests;

public class DnsTests
{
    /// <summary>
    /// Each label is written as its length byte and ASCII text; a final zero byte ends the name.
    /// </summary>
    private static byte[] Name(string name) => [.. name.Split('.').SelectMany(label => new[] { (byte)label.Length }.Concat(Encoding.ASCII.GetBytes(label))), 0];

    /// <summary>
    /// Header with the id big-endian, the recursion-desired bit and one question; the type takes
    /// only its low byte, and the class is 1 (IN).
    /// </summary>
    internal static byte[] Query(ushort id, string name, int type) => [(byte)(id >> 8), (byte)id, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, .. Name(name), 0, (byte)type, 0, 1];

    /// <summary>
    /// Owner, type, class IN, a TTL of 60 seconds, then the data length and the data.
    /// </summary>
    private static byte[] Record(byte[] owner, int type, byte[] data) => [.. owner, 0, (byte)type, 0, 1, 0, 0, 0, 60, (byte)(data.Length >> 8), (byte)data.Length, .. data];

    private static byte[] A(string address) => IPAddress.Parse(address).GetAddressBytes();

    private static byte[] Reply(byte[] query, params byte[][] records)
    {
        var header = query.ToArray();
        // Sets the response bit, recursion available with code 0, and the answer count's low byte.
        header[2] |= 0x80; header[3] = 0x80; header[7] = (byte)records.Length;
        return [.. header, .. records.SelectMany(x => x)];
    }

    // The name at offset 12, the question's, as a compression pointer.
    private static readonly byte[] Asked = [0xC0, 12];

    [Fact]
    public async Task RuleNamesAreRoutedBeforeTheAnswerAndOthersRefused()
    {
        using var upstream = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var asked = 0;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var packet = await upstream.ReceiveAsync();
                Interlocked.Increment(ref asked);
                var reply = Reply(packet.Buffer, Record(Asked, 1, A("93.184.216.34")), Record(Asked, 1, A("10.0.0.7")));
                await upstream.SendAsync(reply, packet.RemoteEndPoint);
            }
        });
        var routed = new ConcurrentQueue<(string, string)>();
        var asking = new TaskCompletionSource();
        var release = new TaskCompletionSource();
        // The route callback records the address and holds until release completes, which shows
        // whether the server waits for routing before answering.
        await using var dns = new DomainDns([new("site.com", "5")], (ip, exit) => { routed.Enqueue((ip, exit)); asking.TrySetResult(); return release.Task; }, (IPEndPoint)upstream.Client.LocalEndPoint!);
        var listener = dns.StartListener(new(IPAddress.Loopback, 0));
        using var client = new UdpClient(AddressFamily.InterNetwork);
        client.Connect(listener);

        var query = Query(1, "WWW.Site.com", 1);
        await client.SendAsync(query);
        var early = client.ReceiveAsync();
        await asking.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // The reply must still be missing 200 ms after routing started; only the public one of the
        // two upstream addresses is routed.
        await Task.Delay(200);
        Assert.False(early.IsCompleted);
        Assert.Equal([("93.184.216.34", "5")], routed);
        release.SetResult();
        var answer = (await early.WaitAsync(TimeSpan.FromSeconds(5))).Buffer;
        Assert.True(DnsPacket.IsResponse(query, answer));
        Assert.Equal(["93.184.216.34"], DnsPacket.Answers(query, answer));

        await client.SendAsync(Query(2, "other.com", 1));
        var refused = (await client.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer;
        // A name outside the rules gets response code 2 and never reaches upstream.
        Assert.Equal((2, 2), (refused[1], refused[3] & 0x0F));

        await client.SendAsync(Query(3, "site.com", 28));
        var empty = (await client.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer;
        // A non-A query for a rule name gets code 0 with no answers, also without upstream, so
        // upstream is asked once in all.
        Assert.Equal((3, 0, 0), (empty[1], empty[3] & 0x0F, empty[7]));
        Assert.Equal(1, asked);
    }

    [Fact]
    public void AnswersFollowCompressedCnamesAndKeepOnlyPublicAddresses()
    {
        var query = Query(7, "www.site.com", 1);
        // The CNAME's target "cdn.host.net" stands at offset 42; later owners point at it.
        byte[] target = [0xC0, 42];
        var answer = Reply(query,
            Record(Asked, 5, Name("cdn.host.net")),
            Record(target, 1, A("93.184.216.34")),
            Record(target, 1, A("93.184.216.34")),
            Record(target, 1, A("192.168.1.2")),
            Record(Name("elsewhere.net"), 1, A("8.8.4.4")),
            Record(target, 28, new byte[16]));
        // Offset 42: the first record begins after the query's 30 bytes (12 header, 14 name, 4
        // type and class); its 2-byte owner pointer and 10 fixed bytes put the CNAME target at 42.
        Assert.Equal(42, query.Length + 12);
        // The duplicate is kept once, and the private address, the unrelated owner and the non-A
        // record are dropped.
        Assert.Equal(["93.184.216.34"], DnsPacket.Answers(query, answer));
        Assert.Equal(("www.site.com", 1, query.Length), DnsPacket.Question(answer));
    }

    [Fact]
    public void BrokenOrForeignRepliesAreRefused()
    {
        var query = Query(9, "site.com", 1);
        var answer = Reply(query, Record(Asked, 1, A("93.184.216.34")));
        Assert.True(DnsPacket.IsResponse(query, answer));
        // A different id, a different name, the query itself (response bit clear) and a reply cut
        // inside its question are not responses.
        Assert.False(DnsPacket.IsResponse(query, Reply(Query(10, "site.com", 1))));
        Assert.False(DnsPacket.IsResponse(query, Reply(Query(9, "site.org", 1))));
        Assert.False(DnsPacket.IsResponse(query, query));
        Assert.False(DnsPacket.IsResponse(query, answer[..20]));
        Assert.Throws<FormatException>(() => DnsPacket.Answers(query, answer[..^2]));
        Assert.Throws<FormatException>(() => DnsPacket.Question(query[..11]));
        // A name that points at itself would never end.
        Assert.Throws<FormatException>(() => DnsPacket.Question([0, 1, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0xC0, 12, 0, 1, 0, 1]));
        var failure = DnsPacket.Empty(query, true);
        Assert.Equal(query[..2], failure[..2]);
        // 0x81 keeps the query's recursion-desired bit with the response bit; 0x82 is recursion
        // available with code 2; the question stays unchanged.
        Assert.Equal((0x81, 0x82), (failure[2], failure[3]));
        Assert.Equal(query[12..], failure[12..]);
    }
}
