/*
 * Finds servers on the local network by broadcasting one binary discover request over UDP and
 * collecting every matching reply until a timeout. DiscoverAll builds the request with
 * BuildDiscoverRequest, sends it from an ephemeral port, then calls Receive repeatedly with a
 * shrinking timeout. Each datagram goes through TryParseResponse, which checks the header and
 * sequence number and decodes the TLV body into a DiscoverResponseDto. All multi-byte fields are
 * big-endian, written and read by the helpers at the end. DiscoverFirst is DiscoverAll reduced to
 * its first reply.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>
/// Minimal UDP/TLV Discover-Client (SenderType 0x0005 = DmsClientStarter).
/// Kompatibel mit .NET Framework 4.6.2.
/// </summary>
public static class DmsDiscoverClient
{
    // ======= Konstanten =======
    private const byte MAGIC0 = 0xC3;
    private const byte MAGIC1 = 0x30;
    private const byte VERSION = 0x01;

    /// <summary>
    /// Header sizes: 4 bytes of magic, version and length, 2 bytes each for type, flags, block
    /// length, TLV count and sender type, 4 for the sequence number and 16 for the UUID make 34.
    /// Adding a 1-byte mandant and a 4-byte user id makes 39.
    /// </summary>
    private const int MIN_HDR_LEN_NO_CTX = 34;
    private const int HDR_LEN_WITH_CTX = 39;

    /// <summary>
    /// Replies must have this flag bit set and carry the response message type to be accepted.
    /// </summary>
    private const ushort FLAG_RESPONSE = 0x8000;
    private const ushort FLAG_CTX_PRESENT = 0x0001;

    private const ushort MSG_DISCOVER_REQ = 0x0001;
    private const ushort MSG_DISCOVER_RESP = 0x8001;

    private const ushort SENDER_TYPE_DMSCLIENTSTARTER = 0x0005;

    // TLVs
    private const byte TLV_CLIENT_TS_MS = 0x03;
    /// <summary>
    /// Response TLV tags are read as two bytes; the one request tag is written as a single byte.
    /// </summary>
    private const ushort TLV_SERVER_NAME = 0x0200;
    private const ushort TLV_SERVER_VERSION = 0x0201;
    private const ushort TLV_PORT_HTTP = 0x0210;
    private const ushort TLV_PORT_TLS = 0x0211;
    private const ushort TLV_PORT_UDP = 0x0212;
    private const ushort TLV_PORT_SLP = 0x0213;
    private const ushort TLV_PORT_CLIENT = 0x0214;

    // ======= Öffentliche API =======

    /// <summary>
    /// Sendet ein DISCOVER-Broadcast und sammelt Antworten bis Timeout.
    /// </summary>
    public static List<DiscoverResponseDto> DiscoverAll(int port = 8579, int timeoutMs = 5000, string broadcastAddress = "255.255.255.255")
    {
        // Results keep arrival order, and repeated replies from the same server are all kept.
        var results = new List<DiscoverResponseDto>();

        UdpClient? udp = null;
        try
        {
            udp = new UdpClient();
            udp.EnableBroadcast = true;
            // Port 0 lets the OS choose a local port; replies to the broadcast arrive on it.
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
            udp.Client.ReceiveTimeout = timeoutMs;

            // Milliseconds since the Unix epoch; the low 32 bits become the sequence number, and
            // replies that do not echo it are dropped.
            ulong nowMs = (ulong)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            uint seqNo = (uint)(nowMs & 0xFFFFFFFF);

            byte[] req = BuildDiscoverRequest(seqNo, nowMs);
            var bcast = new IPEndPoint(IPAddress.Parse(broadcastAddress), port);
            udp.Send(req, req.Length, bcast);

            // Each Receive gets the time left before the deadline, so the total wait stays near
            // timeoutMs; e.g. with 5000 ms and a reply after 1200 ms, the next Receive waits about
            // 3800 ms.
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                // restliche Zeit bestimmen
                int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                // This check is needed because a ReceiveTimeout of 0 means wait forever.
                if (remaining <= 0) break;

                udp.Client.ReceiveTimeout = remaining;

                try
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = udp.Receive(ref from);

                    if (TryParseResponse(data, seqNo, out var resp))
                    {
                        resp.Remote = from;
                        results.Add(resp);
                        // wir können hier weitermachen -> viele Antworten sammeln
                    }
                }
                catch (SocketException sex)
                {
                    // A timeout ends collection; other socket errors are skipped, and the loop
                    // tries again until the deadline.
                    if (sex.SocketErrorCode == SocketError.TimedOut)
                        break; // Timeout -> fertig
                    // andere Sockettheemen ignorieren
                }
            }
        }
        finally
        {
            if (udp != null) udp.Close();
        }

        return results;
    }

    /// <summary>
    /// Wie DiscoverAll, aber gibt nur die erste Antwort zurück (oder null).
    /// </summary>
    public static DiscoverResponseDto? DiscoverFirst(int port = 8579, int timeoutMs = 5000, string broadcastAddress = "255.255.255.255")
    {
        // Still waits the whole timeout, because DiscoverAll collects every reply first.
        var all = DiscoverAll(port, timeoutMs, broadcastAddress);
        return all.Count > 0 ? all[0] : null;
    }

    // ======= Paketbau (Request) =======

    private static byte[] BuildDiscoverRequest(uint seqNo, ulong nowMsUtc)
    {
        // TLV: tag (1) + len (2) + Zeitstempel (8)
        int tlvLen = 11;

        // The packet is 34 header bytes plus an 11-byte TLV (1 tag, 2 length, 8 timestamp) = 45
        // bytes, with block_len set to 11 and flags set to 0.
        byte hdrLen = MIN_HDR_LEN_NO_CTX;
        byte[] pkt = new byte[hdrLen + tlvLen];

        int pos = 0;
        // Magic + Version + hdr_len
        pkt[pos++] = MAGIC0;
        pkt[pos++] = MAGIC1;
        pkt[pos++] = VERSION;
        pkt[pos++] = hdrLen;

        // msg_type (2), flags (2)
        WriteUInt16BE(pkt, ref pos, MSG_DISCOVER_REQ);
        WriteUInt16BE(pkt, ref pos, 0);

        // seq_no (4)
        WriteUInt32BE(pkt, ref pos, seqNo);

        // block_len (2), tlv_count (2)
        WriteUInt16BE(pkt, ref pos, (ushort)tlvLen);
        WriteUInt16BE(pkt, ref pos, 0);

        // sender_type (2)
        WriteUInt16BE(pkt, ref pos, SENDER_TYPE_DMSCLIENTSTARTER);

        // sender_uuid (16, alle 0 = anonym)
        for (int i = 0; i < 16; i++) pkt[pos++] = 0x00;

        // TLVs
        pkt[pos++] = TLV_CLIENT_TS_MS;
        WriteUInt16BE(pkt, ref pos, 8);
        WriteUInt64BE(pkt, ref pos, nowMsUtc);
        return pkt;
    }

    // ======= Paket-Parsing (Response) =======

    private static bool TryParseResponse(byte[] data, uint expectedSeq, out DiscoverResponseDto resp)
    {
        // resp is only assigned a parsed value when the method returns true.
        resp = null!;

        if (data == null || data.Length < MIN_HDR_LEN_NO_CTX) return false;

        int pos = 0;

        // Magic
        if (data[pos++] != MAGIC0 || data[pos++] != MAGIC1) return false;

        // Version
        if (data[pos++] != VERSION) return false;

        // HDR-Länge
        byte hdrLen = data[pos++];
        // The header length must lie between 34 and the datagram size, so the fixed fields read
        // below stay in bounds.
        if (hdrLen < MIN_HDR_LEN_NO_CTX || hdrLen > data.Length) return false;

        // msg_type, flags
        ushort msgType = ReadUInt16BE(data, ref pos);
        ushort flags = ReadUInt16BE(data, ref pos);

        // seq_no
        uint seqNo = ReadUInt32BE(data, ref pos);

        // block_len, tlv_count
        ushort blockLen = ReadUInt16BE(data, ref pos);
        ushort tlvCount = ReadUInt16BE(data, ref pos);

        // sender_type
        ushort senderType = ReadUInt16BE(data, ref pos);

        // sender_uuid (16)
        byte[] senderUuid = new byte[16];
        Buffer.BlockCopy(data, pos, senderUuid, 0, 16);
        pos += 16;

        byte? ctxMand = null;
        uint? ctxUser = null;
        // The optional context sits at fixed offsets: byte 34 is the mandant, bytes 35 to 38 the
        // user id. Any further header bytes up to hdrLen are skipped.
        if (hdrLen >= HDR_LEN_WITH_CTX && data.Length >= HDR_LEN_WITH_CTX)
        {
            ctxMand = data[MIN_HDR_LEN_NO_CTX];
            ctxUser = ReadUInt32BE(data, MIN_HDR_LEN_NO_CTX + 1);
        }

        // Grundchecks
        if (msgType != MSG_DISCOVER_RESP) return false;
        if ((flags & FLAG_RESPONSE) == 0) return false;
        if (seqNo != expectedSeq) return false;

        // TLV-Block parsen
        int bodyOffset = hdrLen;
        // The TLV block starts right after hdrLen and must fit in the datagram; e.g. hdrLen 39 and
        // blockLen 10 need at least 49 bytes.
        if (blockLen > (data.Length - hdrLen)) return false;

        int end = hdrLen + blockLen;

        var r = new DiscoverResponseDto
        {
            SenderType = senderType,
            PeerUuid = IsAllZero(senderUuid) ? (Guid?)null : new Guid(senderUuid),
            CtxMandant = ctxMand,
            CtxUserId = ctxUser,
            UnknownTlvs = new Dictionary<ushort, byte[]>()
        };

        // Each TLV is a 2-byte tag, a 2-byte length and the value. A TLV cut off by the block end
        // rejects the whole packet, and a repeated tag keeps its last value.
        while (bodyOffset < end)
        {
            if (bodyOffset + 4 > end) return false;
            ushort tag = ReadUInt16BE(data, ref bodyOffset);
            ushort len = ReadUInt16BE(data, ref bodyOffset);
            if (bodyOffset + len > end) return false;

            byte[] val = new byte[len];
            Buffer.BlockCopy(data, bodyOffset, val, 0, len);
            bodyOffset += len;

            switch (tag)
            {
                case TLV_SERVER_NAME:
                    r.ServerName = Encoding.UTF8.GetString(val);
                    break;
                case TLV_SERVER_VERSION:
                    r.ServerVersion = Encoding.UTF8.GetString(val);
                    break;
                case TLV_PORT_HTTP:
                    // Port values are used only when exactly 2 bytes long, e.g. 0x1F 0x90 gives
                    // 8080; other lengths are dropped, not stored as unknown.
                    if (len == 2) r.PortHttp = ReadUInt16BE(val, 0);
                    break;
                case TLV_PORT_TLS:
                    if (len == 2) r.PortTls = ReadUInt16BE(val, 0);
                    break;
                case TLV_PORT_UDP:
                    if (len == 2) r.PortUdp = ReadUInt16BE(val, 0);
                    break;
                case TLV_PORT_SLP:
                    if (len == 2) r.PortSlp = ReadUInt16BE(val, 0);
                    break;
                case TLV_PORT_CLIENT:
                    if (len == 2) r.PortClient = ReadUInt16BE(val, 0);
                    break;
                default:
                    // Unknown tags keep their raw bytes, so callers can inspect them.
                    r.UnknownTlvs[tag] = val;
                    break;
            }
        }

        resp = r;
        return true;
    }

    /// <summary>
    /// Null or empty input counts as all zero; TryParseResponse then reports no peer UUID.
    /// </summary>
    private static bool IsAllZero(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) return true;
        for (int i = 0; i < bytes.Length; i++)
        {
            if (bytes[i] != 0) return false;
        }
        return true;
    }

    // ======= Helpers für BE-Schreiben/Lesen =======

    private static void WriteUInt16BE(byte[] buf, ref int pos, ushort value)
    {
        // Most significant byte first, e.g. 0x1234 is written as 0x12 then 0x34.
        buf[pos++] = (byte)(value >> 8);
        buf[pos++] = (byte)(value & 0xFF);
    }

    private static void WriteUInt32BE(byte[] buf, ref int pos, uint value)
    {
        buf[pos++] = (byte)(value >> 24);
        buf[pos++] = (byte)(value >> 16);
        buf[pos++] = (byte)(value >> 8);
        buf[pos++] = (byte)(value & 0xFF);
    }

    private static void WriteUInt64BE(byte[] buf, ref int pos, ulong value)
    {
        for (int i = 7; i >= 0; i--)
            buf[pos++] = (byte)((value >> (8 * i)) & 0xFF);
    }

    /// <summary>
    /// These readers do no bounds checks; callers check lengths before calling them.
    /// </summary>
    private static ushort ReadUInt16BE(byte[] buf, ref int pos)
    {
        ushort v = (ushort)((buf[pos] << 8) | buf[pos + 1]);
        pos += 2;
        return v;
    }

    private static ushort ReadUInt16BE(byte[] buf, int offset)
    {
        return (ushort)((buf[offset] << 8) | buf[offset + 1]);
    }

    private static uint ReadUInt32BE(byte[] buf, ref int pos)
    {
        uint v = (uint)((buf[pos] << 24) | (buf[pos + 1] << 16) | (buf[pos + 2] << 8) | buf[pos + 3]);
        pos += 4;
        return v;
    }

    private static uint ReadUInt32BE(byte[] buf, int offset)
    {
        return (uint)((buf[offset] << 24) | (buf[offset + 1] << 16) | (buf[offset + 2] << 8) | buf[offset + 3]);
    }

    private static ulong ReadUInt64BE(byte[] buf, int offset)
    {
        ulong v = 0;
        for (int i = 0; i < 8; i++)
        {
            v = (v << 8) | buf[offset + i];
        }
        return v;
    }
}

// ======= DTO =======

public sealed class DiscoverResponseDto
{
    /// <summary>
    /// DiscoverAll sets Remote after parsing. Port fields stay null when their TLV is missing or
    /// not 2 bytes long.
    /// </summary>
    public IPEndPoint Remote { get; set; }
    public ushort SenderType { get; set; }
    public Guid? PeerUuid { get; set; }
    public byte? CtxMandant { get; set; }
    public uint? CtxUserId { get; set; }

    public string ServerName { get; set; }
    public string ServerVersion { get; set; }
    public int? PortHttp { get; set; }
    public int? PortTls { get; set; }
    public int? PortUdp { get; set; }
    public int? PortSlp { get; set; }
    public int? PortClient { get; set; }

    public Dictionary<ushort, byte[]> UnknownTlvs { get; set; }

    /// <summary>
    /// Null numbers show as empty text in the interpolation; the context part appears only when
    /// either context value is set.
    /// </summary>
    public override string ToString()
    {
        var where = Remote != null ? Remote.ToString() : "?";
        var name = !string.IsNullOrEmpty(ServerName) ? ServerName : "(unknown)";
        var ver = !string.IsNullOrEmpty(ServerVersion) ? ServerVersion : "?";
        var ports = $"HTTP={PortHttp}, TLS={PortTls}, UDP={PortUdp}, SLP={PortSlp}, CLIENT={PortClient}";
        var peer = PeerUuid != null ? PeerUuid.ToString() : "none";
        string ctx = "";
        if (CtxMandant != null || CtxUserId != null)
            ctx = $", ctx M={CtxMandant} U={CtxUserId}";
        var unknown = UnknownTlvs != null && UnknownTlvs.Count > 0 ? $", unknown TLVs={UnknownTlvs.Count}" : "";
        return $"{name} v{ver} @ {where} (SenderType=0x{SenderType:X4}, Peer={peer}, {ports}{ctx}{unknown})";
    }
}
