using System.Net;
using System.Text;

namespace Jaltalix.Core;

/// <summary>
/// The few parts of DNS messages (RFC 1035) that the selective DNS server reads and writes.
/// </summary>
public static class DnsPacket
{
    /// <summary>
    /// The first question: its name in lower case without the trailing dot, its type, and the
    /// offset just past it.
    /// </summary>
    public static (string Name, int Type, int End) Question(byte[] message)
    {
        if (message.Length < 12 || Number(message, 4) == 0) throw new FormatException("DNS");
        var (name, offset) = Name(message, 12);
        if (offset + 4 > message.Length) throw new FormatException("DNS");
        return (name, Number(message, offset), offset + 4);
    }

    /// <summary>
    /// A reply with no records: server failure when failure is set, else no error and no data.
    /// </summary>
    public static byte[] Empty(byte[] query, bool failure)
    {
        var end = Question(query).End;
        var reply = new byte[end];
        Array.Copy(query, reply, end);
        // Response bit with the query's opcode and recursion-desired bit; recursion available.
        reply[2] = (byte)(0x80 | query[2] & 0x79);
        reply[3] = (byte)(0x80 | (failure ? 2 : 0));
        reply[4] = 0; reply[5] = 1;
        Array.Clear(reply, 6, 6);
        return reply;
    }

    public static bool IsResponse(byte[] query, byte[] answer)
    {
        if (answer.Length < 12 || answer[0] != query[0] || answer[1] != query[1] || (answer[2] & 0x80) == 0) return false;
        try
        {
            var (asked, type, end) = Question(query);
            var (answered, answeredType, answeredEnd) = Question(answer);
            // The class stands in the two bytes before the end of each question.
            return asked == answered && type == answeredType && Number(query, end - 2) == Number(answer, answeredEnd - 2);
        }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// The public IPv4 addresses of the A records (class IN) that answer the query's name,
    /// directly or through CNAME records. Private and loopback addresses are never routed.
    /// </summary>
    public static IReadOnlyList<string> Answers(byte[] query, byte[] answer)
    {
        var offset = 12;
        for (var index = Number(answer, 4); index > 0; index--) offset = Name(answer, offset).End + 4;
        var records = new List<(string Owner, int Type, string Data)>();
        for (var index = Number(answer, 6); index > 0; index--)
        {
            var (owner, at) = Name(answer, offset);
            if (at + 10 > answer.Length) throw new FormatException("DNS");
            int type = Number(answer, at), length = Number(answer, at + 8), data = at + 10;
            offset = data + length;
            if (offset > answer.Length) throw new FormatException("DNS");
            if (Number(answer, at + 2) != 1) continue;
            if (type == 1 && length == 4)
            {
                var address = new IPAddress(answer.AsSpan(data, 4));
                if (Validation.IsPublicV4(address)) records.Add((owner, type, address.ToString()));
            }
            else if (type == 5) records.Add((owner, type, Name(answer, data).Name));
        }
        // The names that stand for the query: its own and every CNAME target reached from it.
        var names = new HashSet<string> { Question(query).Name };
        // Each pass adds the targets of the CNAMEs whose owners are known; it ends when none is new.
        for (var grown = true; grown;) grown = records.Where(x => x.Type == 5 && names.Contains(x.Owner)).Select(x => x.Data).ToArray().Count(names.Add) > 0;
        return records.Where(x => x.Type == 1 && names.Contains(x.Owner)).Select(x => x.Data).Distinct().ToArray();
    }

    private static int Number(byte[] message, int offset) =>
        offset + 2 <= message.Length ? message[offset] << 8 | message[offset + 1] : throw new FormatException("DNS");

    /// <summary>
    /// Reads a name at offset, following compression pointers; returns the offset past the name
    /// where it stands (after its first pointer, if any).
    /// </summary>
    private static (string Name, int End) Name(byte[] message, int offset)
    {
        var labels = new List<string>();
        int end = -1, limit = offset, length = 0;
        while (true)
        {
            if (offset >= message.Length) throw new FormatException("DNS");
            int size = message[offset];
            if (size == 0) break;
            if ((size & 0xC0) == 0xC0)
            {
                var target = Number(message, offset) & 0x3FFF;
                // Each pointer must lead before the previous one's target, so a chain of pointers
                // always ends.
                if (target >= limit) throw new FormatException("DNS");
                if (end < 0) end = offset + 2;
                offset = limit = target;
                continue;
            }
            length += size + 1;
            if (size > 63 || length > 255 || offset + 1 + size > message.Length) throw new FormatException("DNS");
            labels.Add(Encoding.ASCII.GetString(message, offset + 1, size).ToLowerInvariant());
            offset += size + 1;
        }
        return (string.Join('.', labels), end < 0 ? offset + 1 : end);
    }
}
