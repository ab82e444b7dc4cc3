using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using HikariDenwaProbe.Diagnosis;

namespace HikariDenwaProbe.LineInfo;

/// <summary>
/// 回線に、この回線の設定（電話番号など）を問い合わせる。
/// SIP の SUBSCRIBE（イベント ua-profile）を UDP で1回送り、NOTIFY で届いた設定を読む。
/// </summary>
public static class LineInfoClient
{
    /// <summary>
    /// The setting ("address:port") that points the query at a server. Without it the default
    /// gateway of the adapter that holds the local address is asked, on the SIP port.
    /// </summary>
    public const string ServerSetting = "HIKARIDENWAPROBE_LINE_SERVER";

    private const int SipPort = 5060;

    public static async Task<LineInfoResult> FetchAsync(IPAddress localAddress, Action<string> log, TimeSpan timeout)
    {
        var detail = new StringBuilder();
        var (server, problem) = FindServer(localAddress);
        if (server is null)
        {
            return Result(LineInfoOutcome.NotReady, problem!, detail);
        }

        using var socket = new Socket(localAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            socket.Bind(new IPEndPoint(localAddress, 0));
        }
        catch (SocketException ex)
        {
            return Result(LineInfoOutcome.NotReady,
                $"このパソコンは {localAddress} から送れません（{ex.Message}）。アダプタのアドレスを確かめてください。", detail);
        }

        using var deadline = new CancellationTokenSource(timeout);
        var accepted = false;
        try
        {
            // Connected, so that the network refusing the datagram (ICMP port unreachable) comes
            // back as an error instead of silence.
            await socket.ConnectAsync(server, deadline.Token);
            var subscribe = BuildSubscribe((IPEndPoint)socket.LocalEndPoint!, server);
            await SendAsync(socket, subscribe, detail, deadline.Token);
            log($"回線へ問い合わせを送りました（{socket.LocalEndPoint} → {server}）");

            var buffer = new byte[65535];
            while (true)
            {
                var length = await socket.ReceiveAsync(buffer, SocketFlags.None, deadline.Token);
                var text = Encoding.UTF8.GetString(buffer, 0, length);
                detail.AppendLine($"← {server}").AppendLine(text.TrimEnd()).AppendLine();

                if (SipMessage.TryGetStatusCode(text) is { } status)
                {
                    // Only the answer to this SUBSCRIBE counts; a provisional one is waited past.
                    if (SipMessage.GetCSeqMethod(text) != "SUBSCRIBE" || status < 200) continue;
                    log($"回線から返事がありました（{SipMessage.GetStatusText(text)}）");
                    if (status >= 300)
                    {
                        return Result(LineInfoOutcome.Rejected,
                            $"回線が問い合わせを断りました（{SipMessage.GetStatusText(text)}）。", detail);
                    }
                    accepted = true;
                    continue;
                }

                if (!SipMessage.GetStartLine(text).StartsWith("NOTIFY ", StringComparison.OrdinalIgnoreCase))
                {
                    return Result(LineInfoOutcome.Failed, "回線からの返事を読めませんでした。", detail);
                }

                await SendAsync(socket, BuildOk(text), detail, deadline.Token);
                log("回線から設定が届きました");
                var snapshot = ReadProfile(text, localAddress);
                return Result(LineInfoOutcome.Success,
                    snapshot.HasPhoneService
                        ? $"回線の情報を読み取りました（電話番号 {snapshot.AllNumbers.Count} 件）。"
                        : "回線の情報を読み取りましたが、電話番号が入っていません。",
                    detail, snapshot);
            }
        }
        catch (OperationCanceledException)
        {
            log($"{timeout.TotalSeconds:0}秒待ちましたが、回線から設定が届きませんでした");
            return Result(LineInfoOutcome.NoResponse, accepted
                ? "回線は問い合わせを受け付けましたが、設定が届きませんでした。"
                : "回線から返事がありませんでした。", detail);
        }
        catch (SocketException ex) when (ex.SocketErrorCode is SocketError.ConnectionRefused or SocketError.ConnectionReset)
        {
            log("回線が問い合わせを受け取りませんでした");
            return Result(LineInfoOutcome.NoResponse, "回線が問い合わせを受け取りませんでした（答える相手がいません）。", detail);
        }
        catch (SocketException ex)
        {
            return Result(LineInfoOutcome.Failed, $"問い合わせの途中で失敗しました（{ex.Message}）。", detail);
        }
    }

    /// <summary>Where to ask, or why there is nowhere to ask.</summary>
    private static (IPEndPoint? Server, string? Problem) FindServer(IPAddress localAddress)
    {
        if (Environment.GetEnvironmentVariable(ServerSetting) is { Length: > 0 } setting)
        {
            return IPEndPoint.TryParse(setting, out var configured) && configured.Port > 0
                ? (configured, null)
                : (null, $"設定 {ServerSetting} の「{setting}」が「アドレス:ポート」の形になっていません。");
        }

        var gateway = NetworkInterface.GetAllNetworkInterfaces()
            .Select(n => n.GetIPProperties())
            .Where(p => p.UnicastAddresses.Any(a => a.Address.Equals(localAddress)))
            .SelectMany(p => p.GatewayAddresses)
            .Select(g => g.Address)
            .FirstOrDefault(a => a.AddressFamily == localAddress.AddressFamily);
        return gateway is null
            ? (null, "このパソコンのアダプタに既定のゲートウェイがありません。アダプタをIP自動取得にして、ONUからアドレスをもらい直してください。")
            : (new IPEndPoint(gateway, SipPort), null);
    }

    private static async Task SendAsync(Socket socket, string message, StringBuilder detail, CancellationToken token)
    {
        await socket.SendAsync(Encoding.UTF8.GetBytes(message), SocketFlags.None, token);
        detail.AppendLine($"→ {socket.RemoteEndPoint}").AppendLine(message.TrimEnd()).AppendLine();
    }

    /// <summary>
    /// A one-time fetch: Expires 0 asks for the profile once, in a single NOTIFY, with no
    /// subscription left behind.
    /// </summary>
    private static string BuildSubscribe(IPEndPoint local, IPEndPoint server)
    {
        var id = Guid.NewGuid().ToString("N");
        return $"SUBSCRIBE sip:{server} SIP/2.0\r\n" +
               $"Via: SIP/2.0/UDP {local};branch=z9hG4bK{id[..16]}\r\n" +
               "Max-Forwards: 70\r\n" +
               $"From: <sip:{local}>;tag={id[16..24]}\r\n" +
               $"To: <sip:{server}>\r\n" +
               $"Call-ID: {id}@{local.Address}\r\n" +
               "CSeq: 1 SUBSCRIBE\r\n" +
               $"Contact: <sip:{local}>\r\n" +
               "Event: ua-profile;profile-type=device\r\n" +
               "Accept: text/plain\r\n" +
               "Expires: 0\r\n" +
               "Content-Length: 0\r\n\r\n";
    }

    private static string BuildOk(string notify) =>
        "SIP/2.0 200 OK\r\n" +
        string.Concat(new[] { "Via", "From", "To", "Call-ID", "CSeq" }
            .Select(name => $"{name}: {SipMessage.GetHeader(notify, name)}\r\n")) +
        "Content-Length: 0\r\n\r\n";

    /// <summary>
    /// The profile is one "name: value" a line; numbers and servers may come on several lines.
    /// </summary>
    private static LineInfoSnapshot ReadProfile(string notify, IPAddress localAddress)
    {
        var bodyIndex = notify.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var body = bodyIndex < 0 ? string.Empty : notify[(bodyIndex + 4)..];

        string? number = null, domain = null, url = null;
        var additional = new List<string>();
        var servers = new List<string>();
        foreach (var line in body.Split('\n'))
        {
            var colon = line.IndexOf(':');
            var value = colon > 0 ? line[(colon + 1)..].Trim() : string.Empty;
            if (value.Length == 0) continue;
            switch (line[..colon].Trim().ToLowerInvariant())
            {
                case "number": number = value; break;
                case "additional-number": additional.Add(value); break;
                case "sip-domain": domain = value; break;
                case "sip-server": servers.Add(value); break;
                case "hgw-url": url = value; break;
            }
        }
        return new LineInfoSnapshot(number, additional, domain, url, servers, localAddress.ToString());
    }

    private static LineInfoResult Result(
        LineInfoOutcome outcome, string message, StringBuilder detail, LineInfoSnapshot? snapshot = null) =>
        new(outcome, message, detail.Length > 0 ? detail.ToString().TrimEnd() : null, snapshot);
}
