/*
 * Tests RegistrationObserver by feeding REGISTER exchanges between Pbx and Net one second apart
 * and reading the final observation. A 401 challenge followed by 200 OK counts as registered, with
 * numbers taken from P-Associated-URI. A rejection keeps its status line unless a later success
 * outranks it. Two unanswered REGISTERs mean no response, and SIP without any REGISTER is
 * inconclusive.
 */
using HikariDenwaProbe.Diagnosis;
using Xunit;
using static HikariDenwaProbe.Tests.Packets;

namespace HikariDenwaProbe.Tests;

public class RegistrationObserverTests
{
    private static readonly DateTime T0 = new(2026, 5, 1, 10, 0, 0);

    /// <summary>
    /// Message i is stamped T0 plus i seconds, so the fourth message is at T0+3.
    /// </summary>
    private static RegistrationObservation Watch(params (string From, string To, string Text)[] messages)
    {
        var observer = new RegistrationObserver();
        for (var i = 0; i < messages.Length; i++)
        {
            observer.Observe(T0.AddSeconds(i), Sip(messages[i].From, messages[i].To, messages[i].Text));
        }
        return observer.GetObservation();
    }

    [Fact]
    public void ChallengeThenSuccessIsRegisteredWithNumbersAndAddresses()
    {
        var observation = Watch(
            (Pbx, Net, Register(1)),
            (Net, Pbx, RegisterReply(1, "401 Unauthorized")),
            (Pbx, Net, Register(2)),
            (Net, Pbx, RegisterReply(2, "200 OK",
                $"P-Associated-URI: <sip:0311112222@{Net}>, <sip:0311113333@{Net}>\n")));

        Assert.Equal(RegistrationVerdict.Registered, observation.Verdict);
        // The numbers come from the user parts of the P-Associated-URI entries, in order.
        Assert.Equal(["0311112222", "0311113333"], observation.PhoneNumbers);
        Assert.Equal(Pbx, observation.PbxAddress);
        Assert.Equal(Net, observation.RegistrarAddress);
        // The 200 OK is the fourth message, so the registration time is T0 plus 3 seconds.
        Assert.Equal(T0.AddSeconds(3), observation.RegisteredAt);
    }

    [Fact]
    public void RejectionGivesItsReasonAndALaterSuccessOutranksIt()
    {
        var rejected = Watch((Pbx, Net, Register(1)), (Net, Pbx, RegisterReply(1, "403 Forbidden")));
        Assert.Equal(RegistrationVerdict.Rejected, rejected.Verdict);
        Assert.Equal("403 Forbidden", rejected.RejectionReason);

        var recovered = Watch(
            (Pbx, Net, Register(1)), (Net, Pbx, RegisterReply(1, "403 Forbidden")),
            (Pbx, Net, Register(2)), (Net, Pbx, RegisterReply(2, "200 OK")));
        Assert.Equal(RegistrationVerdict.Registered, recovered.Verdict);
    }

    [Fact]
    public void TwoRegistersWithoutReplyAreNoResponse()
    {
        // The same REGISTER twice with no reply in between counts as no response.
        Assert.Equal(RegistrationVerdict.NoResponse, Watch((Pbx, Net, Register(1)), (Pbx, Net, Register(1))).Verdict);
    }

    [Fact]
    public void SipWithoutRegisterIsInconclusive()
    {
        var options = $"OPTIONS sip:{Net} SIP/2.0\nCall-ID: o-1\nCSeq: 1 OPTIONS\n\n";
        // OPTIONS is SIP traffic but no registration attempt, so nothing can be judged.
        Assert.Equal(RegistrationVerdict.Inconclusive, Watch((Pbx, Net, options)).Verdict);
    }
}
