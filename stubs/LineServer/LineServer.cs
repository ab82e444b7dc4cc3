// Stand-in for the carrier's line server, which answers the line check's query for the line's
// profile. That server can't be had off the carrier's network; this small one takes its place on
// this machine. It answers each SUBSCRIBE for the event package ua-profile with 200 OK and then a
// NOTIFY carrying the profile file, or with 404 Not Found when that file does not exist.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace HikariDenwaProbe.Stubs;

public sealed class LineServer : IDisposable
{
    private readonly UdpClient _udp;
    private readonly string _profilePath;
    private int _notifyCount;

    public LineServer(IPEndPoint at, string profilePath)
    {
        _udp = new UdpClient(at);
        _profilePath = profilePath;
    }

    /// <summary>Where it listens (port 0 asks the system for a free one).</summary>
    public IPEndPoint EndPoint => (IPEndPoint)_udp.Client.LocalEndPoint!;

    public async Task RunAsync(CancellationToken token)
    {
        while (true)
        {
            var received = await _udp.ReceiveAsync(token);
            var request = Encoding.UTF8.GetString(received.Buffer);
            if (!request.StartsWith("SUBSCRIBE ", StringComparison.OrdinalIgnoreCase)
                || !Header(request, "Event").StartsWith("ua-profile", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!File.Exists(_profilePath))
            {
                await SendAsync(Reply(request, "404 Not Found"), received.RemoteEndPoint, token);
                continue;
            }
            await SendAsync(Reply(request, "200 OK"), received.RemoteEndPoint, token);
            await SendAsync(Notify(request, File.ReadAllText(_profilePath)), received.RemoteEndPoint, token);
        }
    }

    public void Dispose() => _udp.Dispose();

    private async Task SendAsync(string message, IPEndPoint to, CancellationToken token) =>
        await _udp.SendAsync(Encoding.UTF8.GetBytes(message), to, token);

    private static string Reply(string request, string status) =>
        $"SIP/2.0 {status}\r\n" +
        $"Via: {Header(request, "Via")}\r\n" +
        $"From: {Header(request, "From")}\r\n" +
        $"To: {Header(request, "To")};tag=line\r\n" +
        $"Call-ID: {Header(request, "Call-ID")}\r\n" +
        $"CSeq: {Header(request, "CSeq")}\r\n" +
        "Expires: 0\r\n" +
        "Content-Length: 0\r\n\r\n";

    private string Notify(string request, string profile)
    {
        var body = Encoding.UTF8.GetByteCount(profile);
        var contact = Header(request, "Contact").Trim('<', '>');
        return $"NOTIFY {contact} SIP/2.0\r\n" +
               $"Via: SIP/2.0/UDP {EndPoint};branch=z9hG4bKline{++_notifyCount}\r\n" +
               "Max-Forwards: 70\r\n" +
               $"From: {Header(request, "To")};tag=line\r\n" +
               $"To: {Header(request, "From")}\r\n" +
               $"Call-ID: {Header(request, "Call-ID")}\r\n" +
               "CSeq: 1 NOTIFY\r\n" +
               "Event: ua-profile\r\n" +
               "Subscription-State: terminated;reason=timeout\r\n" +
               "Content-Type: text/plain\r\n" +
               $"Content-Length: {body}\r\n\r\n" +
               profile;
    }

    /// <summary>A header's value from the header part, or empty.</summary>
    private static string Header(string message, string name) =>
        message.Split("\r\n").TakeWhile(line => line.Length > 0)
            .FirstOrDefault(line => line.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))?[(name.Length + 1)..].Trim()
        ?? string.Empty;
}
