/*
 * Picks SIP text out of captured packets and reads the few parts needed: the start line, headers
 * with folding and compact names, status code and text, CSeq method, numbers from From or To
 * values, and the SDP audio address. TryExtract is the entry point. Every other method works on
 * the plain text it returns, without building a message object.
 */
using PacketDotNet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace HikariDenwaProbe.Diagnosis;

/// <summary>
/// パケットからSIPメッセージを取り出す。完全な SIP パーサではなく、切り分けに必要な範囲に絞る。
/// </summary>
internal static class SipMessage
{
    private const int SipPort = 5060;

    internal static string? TryExtract(Packet packet)
    {
        var udp = packet.Extract<UdpPacket>();
        if (udp is null) return null;

        // SIPは通常UDP 5060。製品によってはTCPやTLS(5061)も使われるが、
        // ここで拾うのはUDPの5060だけ。
        if (udp.SourcePort != SipPort && udp.DestinationPort != SipPort) return null;

        var payload = udp.PayloadData;
        if (payload is null || payload.Length == 0) return null;

        // UTF-8として読む。バイナリ混じりのパケットでも例外にせず、不正なバイトはU+FFFDに置き換わる。
        var text = Encoding.UTF8.GetString(payload);
        // SIP/2.0 is matched anywhere in the text, which catches both the start of a response and
        // the end of a request line.
        if (!text.Contains("SIP/2.0", StringComparison.Ordinal)) return null;

        return text;
    }

    internal static string GetStartLine(string message)
    {
        // Stops at the first CR or LF; with neither, the whole message is the start line.
        var index = message.IndexOfAny(['\r', '\n']);
        return index < 0 ? message.Trim() : message[..index].Trim();
    }

    /// <summary>
    /// ヘッダを取り出す。折り返し行も読み、省略形も受け付ける。厳密な大文字小文字の一致はしない。
    /// </summary>
    internal static string? GetHeader(string message, string name)
    {
        var found = FindHeader(message, name);
        if (found is not null) return found;

        // The dictionary ignores case, so call-id also finds the compact i.
        return CompactForms.TryGetValue(name, out var compact) ? FindHeader(message, compact) : null;
    }

    private static string? FindHeader(string message, string name)
    {
        var lines = message.Split('\n');
        var prefix = name + ":";
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd('\r');
            if (line.Length == 0) return null; // ヘッダ部の終わり

            // Matches only the name followed directly by a colon, and the first matching header
            // wins.
            if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                var sb = new StringBuilder(line[prefix.Length..].Trim());
                // Continuation lines start with a space or tab and are joined with one space, so a
                // Via split as 'SIP/2.0/UDP a' and '  ;branch=x' reads 'SIP/2.0/UDP a ;branch=x'.
                for (var j = i + 1; j < lines.Length; j++)
                {
                    var next = lines[j].TrimEnd('\r');
                    if (next.Length == 0 || next[0] is not (' ' or '\t')) break;
                    sb.Append(' ').Append(next.Trim());
                }
                return sb.ToString();
            }
        }
        return null;
    }

    /// <summary>
    /// SDPのc=とm=(音声)から、音声を受け取る側の宛先を取り出す。
    /// </summary>
    internal static (string Ip, int Port)? TryGetAudioEndpoint(string message)
    {
        // The body is found only by a CRLF blank line, so a message using bare LF gives null.
        var bodyIndex = message.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (bodyIndex < 0) return null;

        string? connection = null;
        int? port = null;
        // Later lines overwrite earlier ones, so the last IPv4 c= line and the last valid audio
        // port win; c=IN IP6 is not matched.
        foreach (var raw in message[(bodyIndex + 4)..].Split('\n'))
        {
            var line = raw.TrimEnd('\r').Trim();
            if (line.StartsWith("c=IN IP4 ", StringComparison.OrdinalIgnoreCase))
            {
                connection = line["c=IN IP4 ".Length..].Trim();
            }
            else if (line.StartsWith("m=audio ", StringComparison.OrdinalIgnoreCase))
            {
                // For 'm=audio 49170 RTP/AVP 0' the first field gives port 49170; a port of 0 is
                // skipped.
                var parts = line["m=audio ".Length..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 0 && int.TryParse(parts[0], out var p) && p > 0) port = p;
            }
        }
        return (connection is not null && port is { } audio) ? (connection, audio) : null;
    }

    internal static string? GetCallId(string message) => GetHeader(message, "Call-ID");

    /// <summary>
    /// FromやToから、URIのユーザ部(番号)を取り出す。
    /// </summary>
    internal static string? TryGetNumber(string? headerValue)
    {
        if (string.IsNullOrWhiteSpace(headerValue)) return null;

        // For '<sip:0312345678@host>;tag=1' the user part ends at @ and gives 0312345678; a scheme
        // with an empty user part falls through to the next scheme.
        foreach (var scheme in new[] { "sips:", "sip:", "tel:" })
        {
            var index = headerValue.IndexOf(scheme, StringComparison.OrdinalIgnoreCase);
            if (index < 0) continue;

            var rest = headerValue[(index + scheme.Length)..];
            var end = rest.IndexOfAny(['@', '>', ';', ' ', ',', '?']);
            var number = (end < 0 ? rest : rest[..end]).Trim();
            if (!string.IsNullOrWhiteSpace(number)) return number;
        }

        // 番号だけが入っている形では、数字を拾い集める
        var digits = new string(headerValue.Where(char.IsAsciiDigit).ToArray());
        return digits.Length >= 7 ? digits : null;
    }

    /// <summary>
    /// 応答のステータスコード。リクエストならnullを返す。
    /// </summary>
    internal static int? TryGetStatusCode(string message)
    {
        var startLine = GetStartLine(message);
        // Only responses begin with SIP/2.0, while a request has it at the end. So 'SIP/2.0 180
        // Ringing' gives 180 and 'INVITE ... SIP/2.0' gives null.
        if (!startLine.StartsWith("SIP/2.0", StringComparison.OrdinalIgnoreCase)) return null;

        var parts = startLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 && int.TryParse(parts[1], out var code) ? code : null;
    }

    internal static string GetStatusText(string message)
    {
        var startLine = GetStartLine(message);
        var firstSpace = startLine.IndexOf(' ');
        // Returns everything after the first space, so 'SIP/2.0 180 Ringing' gives '180 Ringing'.
        return firstSpace < 0 ? startLine : startLine[(firstSpace + 1)..].Trim();
    }

    /// <summary>
    /// CSeqのメソッド。何へのリクエストか分からないと、180や200 OKが来ていても表示できない。
    /// </summary>
    internal static string? GetCSeqMethod(string message)
    {
        var cseq = GetHeader(message, "CSeq");
        if (cseq is null) return null;

        var parts = cseq.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 ? parts[1].ToUpperInvariant() : null;
    }

    /// <summary>
    /// SIP compact header names, used by GetHeader when the full name is not found.
    /// </summary>
    private static readonly Dictionary<string, string> CompactForms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Call-ID"] = "i",
        ["From"] = "f",
        ["To"] = "t",
        ["Via"] = "v",
        ["Contact"] = "m",
        ["Content-Type"] = "c",
        ["Content-Length"] = "l",
        ["Supported"] = "k",
        ["Subject"] = "s",
    };
}
