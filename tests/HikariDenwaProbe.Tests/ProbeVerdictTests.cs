/*
 * Tests ProbeVerdict.Evaluate, which turns gathered evidence into one conclusion with a reason,
 * and ProbeFunnel.Build, which grades four stages in order. The verdict cases show the precedence.
 * Link state decides before any SIP. Silence blames the PBX only when the capture sees the wire. A
 * channel limit comes before the ringing check. Anything not tried leaves the result Undetermined.
 * The funnel cases show a failing stage blocking the later stages that depend on it.
 */
using HikariDenwaProbe.Diagnosis;
using HikariDenwaProbe.LineInfo;
using HikariDenwaProbe.Network;
using Xunit;

namespace HikariDenwaProbe.Tests;

public class ProbeVerdictTests
{
    /// <summary>
    /// A registration with the given verdict and every other field zero, empty or null.
    /// </summary>
    internal static RegistrationObservation Registration(RegistrationVerdict verdict) =>
        new(verdict, 0, 0, 0, null, [], null, null, null, null, null, null, null);

    /// <summary>
    /// status becomes the final status code and streams fills three stream counts alike. The call
    /// is always incoming, between the same two numbers.
    /// </summary>
    internal static ObservedCall Call(bool rang, bool answered, int? status = null, int streams = 0) =>
        new("c-1", CallDirection.Incoming, "0399998888", "0311112222", DateTime.Now,
            rang, answered, status, "", streams, streams, streams, null, false);

    /// <summary>
    /// Unset evidence stays null, ringing defaults to Unanswered, and the capture is taken to see
    /// the wire.
    /// </summary>
    private static ProbeEvidence Evidence(
        LinkVerdict? link = null,
        RegistrationVerdict? registration = null,
        ObservedCall? incoming = null,
        RangAnswer rang = RangAnswer.Unanswered,
        bool? outgoing = null,
        bool seesWire = true,
        ObservedCall? outgoingCall = null) =>
        new(link is { } l ? new LinkStatus(l) : null,
            registration is { } r ? Registration(r) : null,
            incoming, rang, outgoingCall, outgoing, seesWire);

    private static ProbeConclusion Conclude(ProbeEvidence evidence) => ProbeVerdict.Evaluate(evidence).Conclusion;

    [Fact]
    public void ADownLinkDecidesBeforeAnySip()
    {
        // An ONU-side link down blames the line even with registration, ringing and calling all
        // fine. A PBX-side link down blames the terminal.
        Assert.Equal(ProbeConclusion.LineBad,
            Conclude(Evidence(LinkVerdict.OnuSideDown, RegistrationVerdict.Registered, rang: RangAnswer.Rang, outgoing: true)));
        Assert.Equal(ProbeConclusion.TerminalBad,
            Conclude(Evidence(LinkVerdict.PbxSideDown, RegistrationVerdict.Registered)));
    }

    [Fact]
    public void SilenceIsThePbxOnlyWhenTheCaptureSeesTheWire()
    {
        // With no REGISTER seen, the PBX is blamed only if the capture could have seen one.
        // Otherwise nothing is concluded.
        Assert.Equal(ProbeConclusion.Inconclusive,
            Conclude(Evidence(registration: RegistrationVerdict.NotObserved, seesWire: false)));
        Assert.Equal(ProbeConclusion.TerminalBad,
            Conclude(Evidence(registration: RegistrationVerdict.NotObserved)));
        Assert.Equal(ProbeConclusion.LineBad,
            Conclude(Evidence(registration: RegistrationVerdict.Rejected)));
    }

    [Fact]
    public void DidNotRingWithNoCallIsTheLine()
    {
        Assert.Equal(ProbeConclusion.LineBad,
            Conclude(Evidence(registration: RegistrationVerdict.Registered, rang: RangAnswer.DidNotRing)));
    }

    [Fact]
    public void AChannelLimitComesBeforeTheRingingCheck()
    {
        // 486 is a channel limit and gives Inconclusive. 480 on a call that never rang is put on
        // the terminal.
        Assert.Equal(ProbeConclusion.Inconclusive,
            Conclude(Evidence(registration: RegistrationVerdict.Registered, incoming: Call(false, false, 486))));
        Assert.Equal(ProbeConclusion.TerminalBad,
            Conclude(Evidence(registration: RegistrationVerdict.Registered, incoming: Call(false, false, 480))));
    }

    [Fact]
    public void EverythingFineIsBothNormal()
    {
        Assert.Equal(ProbeConclusion.BothNormal,
            Conclude(Evidence(LinkVerdict.BothConnected, RegistrationVerdict.Registered,
                Call(true, true, 200, streams: 2), RangAnswer.Rang, outgoing: true,
                outgoingCall: Call(true, true, 200, streams: 2))));
    }

    [Fact]
    public void WhatWasNotTriedIsListedAsUndetermined()
    {
        // Only registration is known, so incoming and outgoing are listed as untried and
        // registration is not.
        var result = ProbeVerdict.Evaluate(Evidence(registration: RegistrationVerdict.Registered));
        Assert.Equal(ProbeConclusion.Undetermined, result.Conclusion);
        Assert.Contains("着信（電話をかけて確かめていません）", result.Reason);
        Assert.Contains("発信", result.Reason);
        Assert.DoesNotContain("電話の登録", result.Reason);
    }
}

public class ProbeFunnelTests
{
    private static FunnelState[] States(LineInfoResult? lineInfo, ProbeEvidence evidence) =>
        ProbeFunnel.Build(lineInfo, evidence).Select(s => s.State).ToArray();

    [Fact]
    public void ABadLineBlocksEveryStageAfterIt()
    {
        // A line-info request with no answer makes the first stage Bad and blocks the other three,
        // even though ringing was seen.
        var noAnswer = new LineInfoResult(LineInfoOutcome.NoResponse, "", null, null);
        var evidence = new ProbeEvidence(null, null, null, RangAnswer.Rang, null, true);
        Assert.Equal([FunnelState.Bad, FunnelState.Blocked, FunnelState.Blocked, FunnelState.Blocked],
            States(noAnswer, evidence));
    }

    [Fact]
    public void ABadNumberBlocksOnlyTheTerminal()
    {
        // Registered but did not ring: the second stage is Bad, the third stays Unknown and the
        // terminal stage is Blocked.
        var evidence = new ProbeEvidence(null, ProbeVerdictTests.Registration(RegistrationVerdict.Registered),
            null, RangAnswer.DidNotRing, null, null);
        Assert.Equal([FunnelState.Ok, FunnelState.Bad, FunnelState.Unknown, FunnelState.Blocked],
            States(null, evidence));
    }

    [Fact]
    public void AllFineLeavesTheTerminalToLookAt()
    {
        // With line info read and a call that rang and was answered with audio, only the terminal
        // stage is left Unknown. The first stage's detail shows the number hyphenated.
        var snapshot = new LineInfoSnapshot("0311112222", [], null, null, [], null);
        var lineInfo = new LineInfoResult(LineInfoOutcome.Success, "", null, snapshot);
        var evidence = new ProbeEvidence(null, null, ProbeVerdictTests.Call(true, true, 200, streams: 2),
            RangAnswer.Rang, null, true);
        var stages = ProbeFunnel.Build(lineInfo, evidence);
        Assert.Equal([FunnelState.Ok, FunnelState.Ok, FunnelState.Ok, FunnelState.Unknown], stages.Select(s => s.State));
        Assert.Equal("03-1111-2222", stages[0].Detail);
        Assert.StartsWith("まだ調べていません　ここまで正常", stages[3].Summary);
    }
}
