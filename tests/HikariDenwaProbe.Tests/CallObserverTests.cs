/*
 * Drives CallObserver with hand-built SIP and RTP packets at fixed times and checks the calls and
 * channel usage it reports. Each test makes a fresh observer, feeds messages in order through
 * Observe, then reads GetCalls or GetChannelUsage. The PBX address, given to the constructor or to
 * SetPbxAddress, decides whether a call is incoming or outgoing.
 */
using HikariDenwaProbe.Diagnosis;
using Xunit;
using static HikariDenwaProbe.Tests.Packets;

namespace HikariDenwaProbe.Tests;

public class CallObserverTests
{
    private static readonly DateTime T0 = new(2026, 5, 1, 10, 0, 0);

    [Fact]
    public void AnsweredCallWithAudioBothWaysFollowsThePbxAddress()
    {
        // With no PBX address the direction stays Unknown until SetPbxAddress is called further
        // down.
        var observer = new CallObserver(null);
        var rang = new List<ObservedCall>();
        observer.Ringing += rang.Add;

        observer.Observe(T0, Sip(Net, Pbx, Invite("c-1", "0399998888", "0311112222", Caller, 30000)));
        observer.Observe(T0.AddSeconds(1), Sip(Pbx, Net, InviteReply("c-1", "180 Ringing")));
        observer.Observe(T0.AddSeconds(3), Sip(Pbx, Net, InviteReply("c-1", "200 OK", Pbx, 20000)));
        // Five RTP packets each way, 20 ms apart, with distinct SSRCs. Their ports match the SDP:
        // 20000 from the 200 OK for audio to the PBX, and 30000 from the INVITE for audio to the
        // caller.
        for (ushort seq = 1; seq <= 5; seq++)
        {
            observer.Observe(T0.AddSeconds(4).AddMilliseconds(seq * 20), Rtp(Caller, Pbx, 20000, seq, ssrc: 1));
            observer.Observe(T0.AddSeconds(4).AddMilliseconds(seq * 20), Rtp(Pbx, Caller, 30000, seq, ssrc: 2));
        }
        observer.Observe(T0.AddSeconds(9), Sip(Net, Pbx, Bye("c-1")));

        var call = Assert.Single(observer.GetCalls());
        Assert.Single(rang);
        Assert.True(call.SawRinging);
        Assert.True(call.SawAnswer);
        Assert.True(call.RtpBothWays);
        Assert.Equal(T0.AddSeconds(9), call.EndedAt);
        Assert.Equal("0399998888", call.FromNumber);
        Assert.Equal(CallDirection.Unknown, call.Direction);

        // The INVITE went from Net to Pbx, so naming Pbx as the PBX makes the call incoming and
        // naming Net makes it outgoing. The direction is worked out again for calls already seen.
        observer.SetPbxAddress(Pbx);
        Assert.Equal(CallDirection.Incoming, Assert.Single(observer.GetCalls()).Direction);
        observer.SetPbxAddress(Net);
        Assert.Equal(CallDirection.Outgoing, Assert.Single(observer.GetCalls()).Direction);
    }

    [Fact]
    public void BusyHereIsAChannelLimitAndEndsTheCall()
    {
        var observer = new CallObserver(Pbx);
        observer.Observe(T0, Sip(Net, Pbx, Invite("c-1", "0399998888", "0311112222", Caller, 30000)));
        observer.Observe(T0.AddSeconds(1), Sip(Pbx, Net, InviteReply("c-1", "486 Busy Here")));

        var call = Assert.Single(observer.GetCalls());
        Assert.True(call.IsChannelLimit);
        Assert.Equal("486 Busy Here", call.FinalStatusText);
        // A call refused with 486 no longer holds a channel, yet the usage keeps the fact that a
        // limit was hit.
        Assert.False(call.IsHoldingChannel);
        Assert.True(observer.GetChannelUsage().SawChannelLimit);
    }

    [Fact]
    public void ChannelUsageCountsHoldingAndTalkingAndKeepsThePeak()
    {
        var observer = new CallObserver(Pbx);
        observer.Observe(T0, Sip(Net, Pbx, Invite("c-1", "0399998888", "0311112222", Caller, 30000)));
        observer.Observe(T0.AddSeconds(1), Sip(Pbx, Net, InviteReply("c-1", "200 OK", Pbx, 20000)));
        observer.Observe(T0.AddSeconds(2), Sip(Net, Pbx, Invite("c-2", "0399997777", "0311112222", Caller, 30002)));
        observer.Observe(T0.AddSeconds(3), Sip(Pbx, Net, InviteReply("c-2", "180 Ringing")));

        // c-1 is answered and c-2 only ringing, giving two held, one talking, a peak of two and no
        // limit seen.
        Assert.Equal(new ChannelUsage(2, 1, 2, false), observer.GetChannelUsage());

        observer.Observe(T0.AddSeconds(4), Sip(Net, Pbx, Bye("c-1")));
        // After the BYE for c-1, one channel is held and none is talking, while the peak stays at
        // two.
        Assert.Equal(new ChannelUsage(1, 0, 2, false), observer.GetChannelUsage());
    }
}
