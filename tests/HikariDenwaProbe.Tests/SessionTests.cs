/*
 * Tests ProbeLog and ProbeSession: the log keeps its full history while the on-screen list is
 * capped, and a capture that sees no wire stops the verdict from blaming a device. The contract
 * check compares the work order's numbers with LinePhoneNumbers. That property comes from
 * registration until line info is set, and from line info after that.
 */
using HikariDenwaProbe.Diagnosis;
using HikariDenwaProbe.LineInfo;
using HikariDenwaProbe.Network;
using HikariDenwaProbe.Order;
using HikariDenwaProbe.Wizard;
using Xunit;

namespace HikariDenwaProbe.Tests;

public class SessionTests
{
    [Fact]
    public void TheLogKeepsEveryEntryWhileTheScreenShowsTheLatest()
    {
        var log = new ProbeLog();
        var added = new List<ProbeLogEntry>();
        // Every entry raised by Added is pushed back, so Entries gets 501 pushes, keeps the last
        // 500 and drops entry 0, while Snapshot still returns all 501.
        log.Added += added.Add;

        for (var i = 0; i < 501; i++)
        {
            log.Add($"行 {i}");
        }
        foreach (var entry in added)
        {
            log.Push(entry);
        }

        Assert.Equal(501, log.Snapshot().Count);
        Assert.Equal(500, log.Entries.Count);
        Assert.Equal("行 1", log.Entries[0].Message);
    }

    [Fact]
    public void ABlindCaptureKeepsTheVerdictFromBlamingThePbx()
    {
        var session = new ProbeSession { Registration = ProbeVerdictTests.Registration(RegistrationVerdict.NotObserved) };
        // With no registration seen and no capture health recorded, Evaluate gives TerminalBad.
        Assert.Equal(ProbeConclusion.TerminalBad, ProbeVerdict.Evaluate(session.ToEvidence()).Conclusion);

        // The same missing registration becomes Inconclusive once the capture is known to see no
        // wire traffic.
        session.CaptureHealth = new CaptureHealthResult(CaptureHealthState.NotSeeingWire);
        Assert.Equal(ProbeConclusion.Inconclusive, ProbeVerdict.Evaluate(session.ToEvidence()).Conclusion);
    }

    [Fact]
    public void TheContractIsComparedWithTheNumbersReadFromTheLineFirst()
    {
        var session = new ProbeSession
        {
            Order = new WorkOrder { Numbers = ["03-1111-2222"] },
            Registration = ProbeVerdictTests.Registration(RegistrationVerdict.Registered) with { PhoneNumbers = ["0311119999"] },
        };
        // With no line info, the registered 0311119999 is compared with the order's 03-1111-2222,
        // and they differ, so one finding names it.
        Assert.Single(session.ContractComparison.Findings, f => f.Headline.Contains("0311119999"));

        // Line-info numbers replace the registered ones, and 0311112222 matches the hyphenated
        // order number, so no findings are left.
        session.LineInfo = new LineInfoResult(LineInfoOutcome.Success, "", null,
            new LineInfoSnapshot("0311112222", [], null, null, [], null));
        Assert.Equal(["0311112222"], session.LinePhoneNumbers);
        Assert.Empty(session.ContractComparison.Findings);
    }
}
