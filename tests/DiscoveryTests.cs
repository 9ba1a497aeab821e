/*
 * Tests a UDP discovery client and its console program against two Python responders, and against
 * a hand-made UdpClient server that sends crafted replies. The xUnit fixture Responders starts
 * both stubs on one port before the class runs and kills them afterwards. Tests reach the stubs by
 * broadcasting on the loopback network, and tests that expect silence aim at a port from FreePort.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// Two stand-in DMS servers answering on one port of this machine.
/// </summary>
public sealed class Responders : IDisposable
{
    public const string UuidA = "0a1b2c3d-4e5f-6071-8293-a4b5c6d7e8f9";
    public const string UuidB = "11111111-2222-3333-4444-555555555555";
    public readonly int Port = DiscoveryTests.FreePort();
    private readonly List<Process> processes = new List<Process>();

    public Responders()
    {
        // Only Server-A gets --context, so it reports CtxMandant 7 and CtxUserId 4711 while
        // Server-B leaves both null.
        Start("--name", "Server-A", "--version", "1.2.3", "--ports", "1", "2", "3", "4", "5", "--uuid", UuidA, "--context", "7", "4711");
        Start("--name", "Server-B", "--version", "2.0", "--ports", "11", "12", "13", "14", "15", "--uuid", UuidB);
    }

    private void Start(params string[] args)
    {
        Process process = ProcessRunner.Start("python3", null,
            new[] { Path.Combine(ProcessRunner.Stubs, "dms-discover-responder.py"), Port.ToString() }.Concat(args).ToArray());
        processes.Add(process);
        // Blocks until the stub prints its first line, so no test broadcasts before it listens.
        process.StandardOutput.ReadLine(); // it is listening once it says so
    }

    public void Dispose()
    {
        processes.ForEach(p => p.Kill());
    }
}

public class DiscoveryTests : IClassFixture<Responders>
{
    /// <summary>
    /// Broadcast address of the 127/8 loopback network; the answers come back from 127.0.0.1.
    /// </summary>
    private const string Loopback = "127.255.255.255";
    private readonly Responders responders;

    public DiscoveryTests(Responders responders)
    {
        this.responders = responders;
    }

    /// <summary>
    /// Binding port 0 lets the OS pick an unused port, which is released again and returned.
    /// </summary>
    public static int FreePort()
    {
        using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        }
    }

    /// <summary>
    /// Run closes stdin, so the program's closing key prompt returns at once.
    /// </summary>
    private static string Discover(params string[] args)
    {
        return ProcessRunner.Run("mono", null, new[] { Path.Combine(ProcessRunner.OutputDir, "DmsDiscover.exe") }.Concat(args).ToArray());
    }

    [Fact]
    public void Program_lists_the_servers_that_answer_its_broadcast()
    {
        string output = Discover(responders.Port.ToString(), "1000", Loopback);

        Assert.Contains("Gefundene Server:", output);
        Assert.Contains(" - Server-A v1.2.3 @ 127.0.0.1:" + responders.Port, output);
        Assert.Contains(" - Server-B v2.0 @ 127.0.0.1:" + responders.Port, output);
        Assert.Contains("Beliebige Taste zum Beenden", output);
    }

    [Fact]
    public void Program_reports_no_server_and_errors()
    {
        Assert.Contains("Keine Server gefunden.", Discover(FreePort().ToString(), "300", Loopback));
        // An unusable address is expected to surface as an error, not as an empty result.
        Assert.Contains("Fehler beim Discover: ", Discover(responders.Port.ToString(), "300", "abc"));
    }

    [Fact]
    public void DiscoverAll_returns_each_responder_with_its_fields()
    {
        List<DiscoverResponseDto> all = DmsDiscoverClient.DiscoverAll(responders.Port, 1000, Loopback);

        Assert.Equal(2, all.Count);
        DiscoverResponseDto a = Assert.Single(all, r => r.ServerName == "Server-A");
        Assert.Equal("1.2.3", a.ServerVersion);
        Assert.Equal(new int?[] { 1, 2, 3, 4, 5 }, new[] { a.PortHttp, a.PortTls, a.PortUdp, a.PortSlp, a.PortClient });
        Assert.Equal(new Guid(Responders.UuidA), a.PeerUuid);
        Assert.Equal((byte)7, a.CtxMandant);
        Assert.Equal(4711u, a.CtxUserId);
        Assert.Equal(IPAddress.Loopback, a.Remote.Address);
        DiscoverResponseDto b = Assert.Single(all, r => r.ServerName == "Server-B");
        Assert.Equal("2.0", b.ServerVersion);
        Assert.Equal(new int?[] { 11, 12, 13, 14, 15 }, new[] { b.PortHttp, b.PortTls, b.PortUdp, b.PortSlp, b.PortClient });
        Assert.Equal(new Guid(Responders.UuidB), b.PeerUuid);
        Assert.Null(b.CtxMandant);
        Assert.Null(b.CtxUserId);
    }

    [Fact]
    public void DiscoverFirst_returns_the_first_answer_or_null()
    {
        DiscoverResponseDto first = DmsDiscoverClient.DiscoverFirst(responders.Port, 1000, Loopback);
        // Either responder may answer first, so only membership is checked.
        Assert.Contains(first.ServerName, new[] { "Server-A", "Server-B" });

        Assert.Null(DmsDiscoverClient.DiscoverFirst(FreePort(), 300, Loopback));
    }

    /// <summary>
    /// Tag as two big-endian bytes, length as two bytes with high byte 0, then the value;
    /// Tlv(0x0211, 1, 187) gives 02 11 00 02 01 BB.
    /// </summary>
    private static byte[] Tlv(ushort tag, params byte[] value)
    {
        return new byte[] { (byte)(tag >> 8), (byte)tag, 0, (byte)value.Length }.Concat(value).ToArray();
    }

    /// <summary>
    /// Header starting with magic0, the echoed seqNo, body length and TLV count as two-byte fields,
    /// sixteen zero bytes, then the body; the count is tlvs.Length, so a raw byte array passed as a
    /// TLV makes count and body disagree.
    /// </summary>
    private static byte[] Reply(byte[] seqNo, byte magic0, params byte[][] tlvs)
    {
        byte[] body = tlvs.SelectMany(t => t).ToArray();
        byte[] header = { magic0, 0x30, 0x01, 34, 0x80, 0x01, 0x80, 0x00 };
        header = header.Concat(seqNo).Concat(new byte[] { 0, (byte)body.Length, 0, (byte)tlvs.Length, 0, 1 }).ToArray();
        return header.Concat(new byte[16]).Concat(body).ToArray();
    }

    [Fact]
    public async Task DiscoverAll_drops_foreign_replies_and_keeps_unknown_tlvs()
    {
        using (var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            server.Client.ReceiveTimeout = 5000;
            int port = ((IPEndPoint)server.Client.LocalEndPoint).Port;
            Task<List<DiscoverResponseDto>> discovery = Task.Run(() => DmsDiscoverClient.DiscoverAll(port, 1500, "127.0.0.1"));

            var client = new IPEndPoint(IPAddress.Any, 0);
            // Bytes 8 to 11 of the request hold the sequence number the replies must echo.
            byte[] seqNo = server.Receive(ref client).Skip(8).Take(4).ToArray();
            // The byte cast wraps 255 to 0, so the last byte still differs.
            byte[] otherSeqNo = seqNo.Take(3).Concat(new[] { (byte)(seqNo[3] + 1) }).ToArray();
            // Only the fourth reply should be kept: the others carry a different sequence number,
            // first byte 0x00 instead of 0xC3, or a byte beyond the declared TLVs.
            foreach (byte[] reply in new[]
            {
                Reply(otherSeqNo, 0xC3, Tlv(0x0200, Encoding.UTF8.GetBytes("andere seq_no"))),
                Reply(seqNo, 0x00, Tlv(0x0200, Encoding.UTF8.GetBytes("falsche Magic"))),
                Reply(seqNo, 0xC3, Tlv(0x0200, Encoding.UTF8.GetBytes("ein Byte zu viel")), new byte[] { 2 }),
                Reply(seqNo, 0xC3, Tlv(0x0200, Encoding.UTF8.GetBytes("gültig")), Tlv(0x0300, 1, 2), Tlv(0x0210, 0, 80, 0), Tlv(0x0211, 1, 187)),
            })
            {
                server.Send(reply, reply.Length, client);
            }

            DiscoverResponseDto r = Assert.Single(await discovery);
            Assert.Equal("gültig", r.ServerName);
            Assert.Equal(new byte[] { 1, 2 }, r.UnknownTlvs[0x0300]);
            Assert.Null(r.PortHttp);
            // The two value bytes 1, 187 read big-endian give 1 * 256 + 187 = 443; the three-byte
            // value before them is expected to yield no port.
            Assert.Equal(443, r.PortTls);
            Assert.Null(r.PeerUuid);
        }
    }
}
