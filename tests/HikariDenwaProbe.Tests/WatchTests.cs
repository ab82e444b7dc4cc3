/*
 * Tests ProbeWatch, which fills a ProbeSession from a replayed capture file or from a live capture
 * across two adapters. Each test gets a new session and a watch tied to a RestoreJournal opened
 * under the name from CleanupTests.NewAppName. Replay runs StartFromCaptureAsync and then Refresh
 * before reading registration, calls and audio quality from the session. A live watch needs both
 * adapters set, and Stop ends it while keeping its results. Failures report through LastError and
 * leave IsRunning and session.Watching false.
 */
using System.Net.Sockets;
using System.Text;
using HikariDenwa.Core.Cleanup;
using HikariDenwaProbe.Diagnosis;
using HikariDenwaProbe.Network;
using HikariDenwaProbe.Wizard;
using PacketDotNet;
using Xunit;
using static HikariDenwaProbe.Tests.Packets;

namespace HikariDenwaProbe.Tests;

public class WatchTests
{
    private static readonly DateTime T0 = new(2026, 5, 1, 10, 0, 0, DateTimeKind.Local);

    private static (ProbeSession Session, ProbeWatch Watch) NewWatch()
    {
        var session = new ProbeSession();
        return (session, new ProbeWatch(session, RestoreJournal.Open(CleanupTests.NewAppName())));
    }

    [Fact]
    public async Task ReplayJudgesTheRegistrationAndTheCallInTheFile()
    {
        // The first REGISTER is challenged with 401 and the second is accepted with a
        // P-Associated-URI that supplies the line number 0311112222. The INVITE goes from the
        // network side to the PBX, which makes the call incoming, and the 200 OK gives the PBX's
        // media port 20000.
        var packets = new List<(DateTime, Packet)>
        {
            (T0, Sip(Pbx, Net, Register(1))),
            (T0.AddSeconds(1), Sip(Net, Pbx, RegisterReply(1, "401 Unauthorized"))),
            (T0.AddSeconds(2), Sip(Pbx, Net, Register(2))),
            (T0.AddSeconds(3), Sip(Net, Pbx, RegisterReply(2, "200 OK", $"P-Associated-URI: <sip:0311112222@{Net}>\n"))),
            (T0.AddSeconds(10), Sip(Net, Pbx, Invite("c-1", "0399998888", "0311112222", Caller, 30000))),
            (T0.AddSeconds(11), Sip(Pbx, Net, InviteReply("c-1", "180 Ringing"))),
            (T0.AddSeconds(13), Sip(Pbx, Net, InviteReply("c-1", "200 OK", Pbx, 20000))),
        };
        // Ten packets each way, 20 ms apart, with SSRCs 1 and 2, make two audio streams and show
        // RTP in both directions.
        for (ushort seq = 1; seq <= 10; seq++)
        {
            packets.Add((T0.AddSeconds(14).AddMilliseconds(seq * 20), Rtp(Caller, Pbx, 20000, seq, ssrc: 1)));
            packets.Add((T0.AddSeconds(14).AddMilliseconds(seq * 20), Rtp(Pbx, Caller, 30000, seq, ssrc: 2)));
        }
        packets.Add((T0.AddSeconds(20), Sip(Net, Pbx, Bye("c-1"))));
        var (session, watch) = NewWatch();

        // T0 is Local, so times are converted to UTC for the capture file.
        Assert.True(await watch.StartFromCaptureAsync(WriteCapture(packets.Select(p => (p.Item1.ToUniversalTime(), p.Item2)))));
        watch.Refresh();

        Assert.Equal(RegistrationVerdict.Registered, session.Registration?.Verdict);
        Assert.Equal(["0311112222"], session.LinePhoneNumbers);
        var call = Assert.Single(session.Calls);
        Assert.Equal(CallDirection.Incoming, call.Direction);
        Assert.True(call.RtpBothWays);
        Assert.Equal(2, session.AudioQuality.Count);

        // The call test takes the calls seen since it began, and the technician's answer.
        Assert.Empty(watch.CallsSince(T0.AddSeconds(11)));
        // The INVITE at T0+10s comes before 11s, so only a window starting at T0 includes it.
        session.IncomingTestCall = Assert.Single(watch.CallsSince(T0));
        session.PhoneRang = RangAnswer.Rang;
        var verdict = ProbeVerdict.Evaluate(session.ToEvidence());
        // The incoming test call rang, but the outgoing side is untested, so the reason cites 発信
        // (outgoing) and not 着信 (incoming).
        Assert.Equal(ProbeConclusion.Undetermined, verdict.Conclusion);
        Assert.Contains("発信", verdict.Reason);
        Assert.DoesNotContain("着信", verdict.Reason);
    }

    [Fact]
    public async Task ReplayOfAMissingFileFailsWithItsError()
    {
        var (session, watch) = NewWatch();
        // A path that does not exist returns false and leaves the watch stopped with the error
        // text kept.
        Assert.False(await watch.StartFromCaptureAsync(Path.Combine(Path.GetTempPath(), "no-such-capture.pcap")));
        Assert.StartsWith("キャプチャを再生できませんでした。", watch.LastError);
        Assert.False(watch.IsRunning);
        Assert.False(session.Watching);
    }

    [Fact]
    public async Task LiveWatchOnLoopbackSeesARegistration()
    {
        var (session, watch) = NewWatch();
        // Both sides use the loopback adapter, so StartAsync can build a bridge and see both links
        // up.
        session.OnuSideAdapter = NetworkTests.Adapter("lo");
        session.PbxSideAdapter = NetworkTests.Adapter("lo");

        Assert.True(await watch.StartAsync(), watch.LastError);
        Assert.NotNull(session.BridgeId);
        Assert.Equal(LinkVerdict.BothConnected, session.Link?.Verdict);

        using (var udp = new UdpClient())
        {
            foreach (var text in new[] { Register(1), RegisterReply(1, "200 OK") })
            {
                // The builders use "\n", and SIP requires CRLF line ends. The packets go to the
                // standard SIP port 5060.
                var bytes = Encoding.UTF8.GetBytes(text.Replace("\n", "\r\n"));
                udp.Send(bytes, bytes.Length, "127.0.0.1", 5060);
            }
        }

        // One 10-second deadline covers both polling loops, which call Refresh every 100 ms until
        // the registration is judged.
        var deadline = DateTime.Now.AddSeconds(10);
        while (watch.Refresh()?.Verdict != RegistrationVerdict.Registered && DateTime.Now < deadline)
        {
            await Task.Delay(100);
        }

        // Both links were up before the bridge; the settling window still starts once it is built.
        while (session.BothLinkedAt is null && DateTime.Now < deadline)
        {
            await Task.Delay(100);
        }
        // BothLinkedAt is only set once the bridge exists, and the bridge is still inside its
        // settling window here.
        Assert.True(session.IsBridgeSettling);
        // Stop ends the capture, but the registration and Healthy capture state stay on the
        // session.
        watch.Stop();

        Assert.Equal(RegistrationVerdict.Registered, session.Registration?.Verdict);
        Assert.Equal(CaptureHealthState.Healthy, session.CaptureHealth?.State);
        Assert.False(watch.IsRunning);
        Assert.False(session.Watching);
    }

    [Fact]
    public async Task LiveWatchNeedsTwoAdapters()
    {
        var (session, watch) = NewWatch();
        session.OnuSideAdapter = NetworkTests.Adapter("lo");

        // With only the ONU side set, the start fails, the error says two are needed (2つ必要), and
        // no bridge is created.
        Assert.False(await watch.StartAsync());
        Assert.Contains("2つ必要", watch.LastError);
        Assert.Null(session.BridgeId);
    }
}
