using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using HikariDenwaProbe.LineInfo;
using HikariDenwaProbe.Stubs;
using Xunit;

namespace HikariDenwaProbe.Tests;

public class LineInfoTests
{
    /// <summary>
    /// Also bounds how long the no-listener test may take.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

    /// <summary>Asks with the setting pointed at the given server, and clears the setting after.</summary>
    private static async Task<LineInfoResult> FetchAsync(IPEndPoint server, IPAddress localAddress, Action<string> log)
    {
        Environment.SetEnvironmentVariable(LineInfoClient.ServerSetting, server.ToString());
        try
        {
            return await LineInfoClient.FetchAsync(localAddress, log, Timeout);
        }
        finally
        {
            // Cleared in finally so one test's server address never leaks into the next.
            Environment.SetEnvironmentVariable(LineInfoClient.ServerSetting, null);
        }
    }

    /// <summary>Asks the stand-in, on a free port of this machine, serving the given profile file.</summary>
    private static async Task<(LineInfoResult Result, List<string> Log)> FetchFromStandInAsync(string profilePath)
    {
        // Port 0 lets the system pick a free port, and server.EndPoint then gives the one it
        // chose.
        using var server = new LineServer(new IPEndPoint(IPAddress.Loopback, 0), profilePath);
        using var stop = new CancellationTokenSource();
        // Not awaited yet, so the server keeps serving while the fetch runs. It is awaited after
        // the cancel.
        var running = server.RunAsync(stop.Token);
        var log = new List<string>();
        try
        {
            return (await FetchAsync(server.EndPoint, IPAddress.Loopback, log.Add), log);
        }
        finally
        {
            stop.Cancel();
            // Cancelling ends RunAsync with an OperationCanceledException, and any other exception
            // from the server fails the test.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
        }
    }

    [Fact]
    public async Task TheLinesProfileIsRead()
    {
        var profile = Path.GetTempFileName();
        // Key: value lines. Repeated keys give lists in file order, as the asserts below expect.
        File.WriteAllText(profile, """
            number: 0311112222
            additional-number: 0311113333
            additional-number: 0311114444
            sip-domain: line.example.jp
            sip-server: sip1.example.jp
            sip-server: sip2.example.jp
            hgw-url: http://hgw.example.jp/
            """);

        var (result, log) = await FetchFromStandInAsync(profile);

        Assert.Equal(LineInfoOutcome.Success, result.Outcome);
        var snapshot = result.Snapshot!;
        Assert.Equal("0311112222", snapshot.ContractedNumber);
        Assert.Equal(["0311113333", "0311114444"], snapshot.AdditionalNumbers);
        Assert.Equal("line.example.jp", snapshot.SipDomain);
        Assert.Equal(["sip1.example.jp", "sip2.example.jp"], snapshot.SipServers);
        Assert.Equal("http://hgw.example.jp/", snapshot.HgwManagementUrl);
        Assert.Equal("127.0.0.1", snapshot.AssignedAddress);
        Assert.Contains("SUBSCRIBE", result.Detail);
        Assert.Contains("NOTIFY", result.Detail);
        Assert.NotEmpty(log);
    }

    [Fact]
    public async Task AMissingProfileIsRejectedNamingTheStatus()
    {
        var (result, _) = await FetchFromStandInAsync(Path.Combine(Path.GetTempPath(), $"no-profile-{Guid.NewGuid():N}"));
        Assert.Equal(LineInfoOutcome.Rejected, result.Outcome);
        Assert.Contains("404", result.Message);
    }

    [Fact]
    public async Task NothingListeningIsNoResponseWithinTheTimeout()
    {
        int port;
        // Binding to port 0 and closing at once yields a port that nothing is left listening on.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        }
        var clock = Stopwatch.StartNew();

        var result = await FetchAsync(new IPEndPoint(IPAddress.Loopback, port), IPAddress.Loopback, _ => { });

        Assert.Equal(LineInfoOutcome.NoResponse, result.Outcome);
        // Allows one second beyond the timeout for setup and scheduling.
        Assert.True(clock.Elapsed < Timeout + TimeSpan.FromSeconds(1));
    }

    [Fact]
    public async Task AnAddressThisMachineLacksIsNotReady()
    {
        // An address from the range kept for documentation, which no interface here holds.
        var result = await FetchAsync(new IPEndPoint(IPAddress.Loopback, 5060), IPAddress.Parse("192.0.2.1"), _ => { });

        // NotReady rather than NoResponse shows that the missing local address decides the
        // outcome, and the message names it.
        Assert.Equal(LineInfoOutcome.NotReady, result.Outcome);
        Assert.Contains("192.0.2.1", result.Message);
    }
}
