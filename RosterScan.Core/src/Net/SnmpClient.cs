using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RosterScan.Core.Net;

/// <summary>A device's sysDescr.0 and sysName.0.</summary>
public sealed record SnmpInfo(string Description, string Name);

/// <summary>
/// One SNMPv2c GET of sysDescr.0 and sysName.0. The BER is written by hand, and only the few
/// types this request and its answer use.
/// </summary>
public sealed class SnmpClient : ISnmpClient
{
    // 1.3.6.1.2.1.1.1.0 and 1.3.6.1.2.1.1.5.0, already encoded (the first two arcs are one byte).
    private static readonly byte[] SysDescr = [0x2B, 6, 1, 2, 1, 1, 1, 0];
    private static readonly byte[] SysName = [0x2B, 6, 1, 2, 1, 1, 5, 0];
    private static int _lastId = Environment.TickCount & 0xFFFF;

    private readonly int _port;
    private readonly int _timeoutMs;

    public SnmpClient(int port, int timeoutMs)
    {
        _port = port;
        _timeoutMs = timeoutMs;
    }

    public async Task<SnmpInfo?> QueryAsync(IPAddress address, string community, CancellationToken ct)
    {
        var id = Interlocked.Increment(ref _lastId) & 0x7FFFFFFF;
        byte[] Bind(byte[] oid) => Tlv(0x30, [.. Tlv(0x06, oid), 0x05, 0x00]);
        var request = Tlv(0x30, [.. Int(1), .. Tlv(0x04, Encoding.UTF8.GetBytes(community)),
            .. Tlv(0xA0, [.. Int(id), .. Int(0), .. Int(0), .. Tlv(0x30, [.. Bind(SysDescr), .. Bind(SysName)])])]);

        using var udp = new UdpClient(address.AddressFamily);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(_timeoutMs);
        try
        {
            // Connected, so only the device's datagrams arrive and a closed port fails at once.
            udp.Connect(address, _port);
            await udp.SendAsync(request, request.Length).ConfigureAwait(false);
            while (true)
            {
                // A datagram that answers another request is skipped.
                var answer = await udp.ReceiveAsync().WaitAsync(timeout.Token).ConfigureAwait(false);
                var (ours, info) = Read(answer.Buffer, id);
                if (ours) return info;
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
        // A closed port, or an answer cut short or malformed.
        catch (Exception e) when (e is SocketException or IndexOutOfRangeException or ArgumentException) { return null; }
    }

    private static (bool Ours, SnmpInfo? Info) Read(byte[] b, int id)
    {
        var pos = Next(b, 0).Start;
        pos = Next(b, pos).End; // version
        pos = Next(b, pos).End; // community
        var pdu = Next(b, pos);
        if (pdu.Tag != 0xA2) return (false, null);
        var field = Next(b, pdu.Start);
        if (ReadInt(b, field) != id) return (false, null);
        field = Next(b, field.End);
        if (ReadInt(b, field) != 0) return (true, null); // error-status
        var list = Next(b, Next(b, field.End).End);
        var values = new List<string>();
        for (pos = list.Start; pos < list.End; pos = Next(b, pos).End)
        {
            // A varbind is the name, then the value.
            var value = Next(b, Next(b, Next(b, pos).Start).End);
            // noSuchObject, noSuchInstance and endOfMibView come in place of an OCTET STRING.
            if (value.Tag != 0x04) return (true, null);
            values.Add(Encoding.UTF8.GetString(b, value.Start, value.End - value.Start));
        }
        return (true, values.Count == 2 ? new SnmpInfo(values[0], values[1]) : null);
    }

    /// <summary>The TLV at pos: its tag and where its value starts and ends.</summary>
    private static (byte Tag, int Start, int End) Next(byte[] b, int pos)
    {
        var tag = b[pos++];
        int len = b[pos++];
        if (len >= 0x80)
        {
            // Long form: the low bits count the length bytes that follow.
            var n = len & 0x7F;
            len = 0;
            while (n-- > 0) len = len << 8 | b[pos++];
        }
        return (tag, pos, pos + len);
    }

    private static int ReadInt(byte[] b, (byte Tag, int Start, int End) t)
    {
        var v = 0;
        for (var i = t.Start; i < t.End; i++) v = v << 8 | b[i];
        return v;
    }

    private static byte[] Int(int v)
    {
        // Big-endian, shortest form; a leading 0 keeps a high first bit from reading as negative.
        var b = new List<byte>();
        do { b.Insert(0, (byte)v); v >>= 8; } while (v != 0);
        if (b[0] >= 0x80) b.Insert(0, 0);
        return Tlv(0x02, [.. b]);
    }

    private static byte[] Tlv(byte tag, byte[] value)
    {
        var n = value.Length;
        byte[] len = n < 0x80 ? [(byte)n] : n < 0x100 ? [0x81, (byte)n] : [0x82, (byte)(n >> 8), (byte)n];
        return [tag, .. len, .. value];
    }
}
