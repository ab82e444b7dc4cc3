/*
 * Builds the packets and capture files the tests feed in: SIP texts wrapped in UDP/IPv4/Ethernet
 * frames, and minimal RTP packets. Each frame is serialised and parsed back, so tests get packets
 * as a capture would hand them over. Pbx, Net and Caller are the fixed addresses the SIP texts
 * refer to. WriteCapture stores timed packets in a pcap file for FilePacketSource.
 */
using System.Net;
using System.Net.NetworkInformation;
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;

namespace HikariDenwaProbe.Tests;

/// <summary>Builds the UDP frames, SIP texts and capture files that the tests feed in.</summary>
internal static class Packets
{
    public const string Pbx = "192.168.1.2";
    public const string Net = "10.0.0.1";
    public const string Caller = "10.0.0.9";

    public static Packet Udp(string source, int sourcePort, string destination, int destinationPort, byte[] payload)
    {
        var udp = new UdpPacket((ushort)sourcePort, (ushort)destinationPort) { PayloadData = payload };
        var ip = new IPv4Packet(IPAddress.Parse(source), IPAddress.Parse(destination)) { PayloadPacket = udp };
        // A first byte of 02 marks both MACs as locally administered addresses.
        var ethernet = new EthernetPacket(
            PhysicalAddress.Parse("02-00-00-00-00-01"), PhysicalAddress.Parse("02-00-00-00-00-02"), EthernetType.IPv4)
        { PayloadPacket = ip };
        // Lengths and checksums are filled in after the payloads are attached, inner layer first,
        // so the IP header covers the finished UDP packet.
        udp.UpdateCalculatedValues();
        ip.UpdateCalculatedValues();
        // Parsed back from bytes, as a capture hands packets on.
        return Packet.ParsePacket(LinkLayers.Ethernet, ethernet.Bytes);
    }

    public static Packet Sip(string source, string destination, string text) =>
        Udp(source, 5060, destination, 5060, System.Text.Encoding.UTF8.GetBytes(text.Replace("\n", "\r\n")));

    public static Packet Rtp(string source, string destination, int port, ushort sequence, uint ssrc = 1, int payloadType = 0)
    {
        // 172 bytes: a 12-byte RTP header and 160 zero bytes of payload, one 20 ms frame of 8000
        // Hz audio.
        var header = new byte[172];
        // 0x80 is RTP version 2 with no padding, no extension and no CSRCs.
        header[0] = 0x80;
        // The marker bit is clear, so byte 1 is just the payload type. The default 0 is PCMU.
        header[1] = (byte)payloadType;
        header[2] = (byte)(sequence >> 8);
        header[3] = (byte)sequence;
        // All fields are big-endian. The timestamp steps 160 per packet, so sequence 5 gives 800.
        var timestamp = sequence * 160u;
        header[4] = (byte)(timestamp >> 24); header[5] = (byte)(timestamp >> 16);
        header[6] = (byte)(timestamp >> 8); header[7] = (byte)timestamp;
        header[8] = (byte)(ssrc >> 24); header[9] = (byte)(ssrc >> 16);
        header[10] = (byte)(ssrc >> 8); header[11] = (byte)ssrc;
        // The source port is fixed at 40000. Only the destination port has to match the SDP.
        return Udp(source, 40000, destination, port, header);
    }

    /// <summary>
    /// A raw string drops the newline before its closing quotes, so the two blank lines leave the
    /// text ending in one empty line, which ends the headers.
    /// </summary>
    public static string Register(int cseq) => $"""
        REGISTER sip:{Net} SIP/2.0
        Via: SIP/2.0/UDP {Pbx}:5060;branch=z9hG4bK{cseq}
        From: <sip:0311112222@{Net}>;tag=a
        To: <sip:0311112222@{Net}>
        Call-ID: reg-1@{Pbx}
        CSeq: {cseq} REGISTER
        Content-Length: 0


        """;

    /// <summary>
    /// extra goes just before Content-Length and must carry its own trailing newline, as the
    /// P-Associated-URI header in the registration test does.
    /// </summary>
    public static string RegisterReply(int cseq, string status, string extra = "") => $"""
        SIP/2.0 {status}
        Via: SIP/2.0/UDP {Pbx}:5060;branch=z9hG4bK{cseq}
        From: <sip:0311112222@{Net}>;tag=a
        To: <sip:0311112222@{Net}>;tag=b
        Call-ID: reg-1@{Pbx}
        CSeq: {cseq} REGISTER
        {extra}Content-Length: 0


        """;

    /// <summary>
    /// The SDP body's c= and m= lines give the address and port the caller's audio will arrive on.
    /// </summary>
    public static string Invite(string callId, string from, string to, string audioIp, int audioPort) => $"""
        INVITE sip:{to}@{Pbx} SIP/2.0
        Via: SIP/2.0/UDP {Net}:5060;branch=z9hG4bK1
        From: <sip:{from}@{Net}>;tag=c
        To: <sip:{to}@{Pbx}>
        Call-ID: {callId}
        CSeq: 1 INVITE
        Content-Type: application/sdp

        v=0
        c=IN IP4 {audioIp}
        m=audio {audioPort} RTP/AVP 0

        """;

    /// <summary>
    /// Without an audio address the added newline only ends the headers. With one, an SDP body
    /// follows the blank line.
    /// </summary>
    public static string InviteReply(string callId, string status, string? audioIp = null, int audioPort = 0) => $"""
        SIP/2.0 {status}
        Via: SIP/2.0/UDP {Net}:5060;branch=z9hG4bK1
        From: <sip:0399998888@{Net}>;tag=c
        To: <sip:0311112222@{Pbx}>;tag=d
        Call-ID: {callId}
        CSeq: 1 INVITE

        """ + (audioIp is null ? "\n" : $"""

        v=0
        c=IN IP4 {audioIp}
        m=audio {audioPort} RTP/AVP 0

        """);

    /// <summary>
    /// Carries only a Call-ID and a CSeq. The tests tie it to its call by the Call-ID.
    /// </summary>
    public static string Bye(string callId) => $"""
        BYE sip:0311112222@{Pbx} SIP/2.0
        Call-ID: {callId}
        CSeq: 2 BYE


        """;

    /// <summary>Writes the packets to a pcap file with the given times and returns its path.</summary>
    public static string WriteCapture(IEnumerable<(DateTime At, Packet Packet)> packets)
    {
        // A random name per capture keeps files from different tests apart.
        var path = Path.Combine(Path.GetTempPath(), $"probe-{Guid.NewGuid():N}.pcap");
        using var writer = new CaptureFileWriterDevice(path);
        writer.Open(new DeviceConfiguration { LinkLayerType = LinkLayers.Ethernet });
        foreach (var (at, packet) in packets)
        {
            // Each frame's bytes are stored with its own time, which the capture test expects back
            // in local time.
            writer.Write(new RawCapture(LinkLayers.Ethernet, new PosixTimeval(at), packet.Bytes));
        }
        return path;
    }
}
