/*
 * Tests adapter listing, the choice of ONU and PBX sides, link monitoring and capture health.
 * Adapter builds a WiredAdapter whose id and names are all the given string, with an optional
 * address, and CleanupTests uses it too. The monitor tests need an interface named lo, and the
 * listing test needs at least one Ethernet interface.
 */
using System.Net;
using System.Net.NetworkInformation;
using HikariDenwa.Core.Network;
using HikariDenwaProbe.Network;
using Xunit;

namespace HikariDenwaProbe.Tests;

public class NetworkTests
{
    internal static WiredAdapter Adapter(string id, string? address = null) =>
        new(id, id, id, true, true, null, address is null ? null : IPAddress.Parse(address));

    [Fact]
    public void EnumerateWiredListsTheEthernetInterfacesButNotLoopback()
    {
        var listed = NetworkAdapters.EnumerateWired().Select(a => a.Id).ToList();
        var ethernet = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet).Select(n => n.Id);
        var loopback = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback).Select(n => n.Id);

        // Fails on a machine with no Ethernet interface rather than passing on an empty list.
        Assert.NotEmpty(ethernet);
        Assert.All(ethernet, id => Assert.Contains(id, listed));
        Assert.All(loopback, id => Assert.DoesNotContain(id, listed));
    }

    [Fact]
    public void TheAdapterWithAnAddressFromTheLineIsTheOnuSide()
    {
        // 169.254 is link-local, so eth2's 192.168 address marks it as the side facing the line.
        // The decision is confident even though eth2 comes second.
        var pbx = Adapter("eth1", "169.254.10.20");
        var onu = Adapter("eth2", "192.168.1.10");

        var decision = AdapterRoles.Decide([pbx, onu]);

        Assert.NotNull(decision);
        Assert.True(decision.Confident);
        Assert.Equal(onu, decision.OnuSide);
        Assert.Equal(pbx, decision.PbxSide);
    }

    [Fact]
    public void WithoutOneAddressTheOrderIsKeptAndTheDecisionIsUnsure()
    {
        var first = Adapter("eth1");
        var second = Adapter("eth2", "169.254.1.1");
        // With only one adapter addressed, the given order is kept: first is the ONU side, second
        // the PBX side, and the decision is marked unsure.
        var unsure = AdapterRoles.Decide([first, second]);
        Assert.NotNull(unsure);
        Assert.False(unsure.Confident);
        Assert.Equal((first, second), (unsure.OnuSide, unsure.PbxSide));

        // Two routable addresses are also unsure, with a reason different from the missing-address
        // case.
        var both = AdapterRoles.Decide([Adapter("eth1", "192.168.1.10"), Adapter("eth2", "192.168.2.10")]);
        Assert.False(both!.Confident);
        Assert.NotEqual(unsure.Reason, both.Reason);

        // A single adapter gives no decision at all.
        Assert.Null(AdapterRoles.Decide([first]));
    }

    [Fact]
    public void LinkMonitorReadsBothSides()
    {
        // An adapter that doesn't exist on either side gives AdapterMissing.
        using var missing = new LinkMonitor(Adapter("no-such-adapter-1"), Adapter("lo"));
        Assert.Equal(LinkVerdict.AdapterMissing, missing.Current.Verdict);

        // Loopback is up, so using it for both sides reads as both connected.
        using var loopback = new LinkMonitor(Adapter("lo"), Adapter("lo"));
        Assert.Equal(LinkVerdict.BothConnected, loopback.Current.Verdict);
    }

    [Fact]
    public void CaptureHealthIsUnknownAtFirstAndHealthyOnceAPacketIsCounted()
    {
        // Before any packet is counted, the state is Unknown rather than unhealthy.
        var monitor = new CaptureHealthMonitor(Adapter("lo"));
        Assert.Equal(CaptureHealthState.Unknown, monitor.Check().State);
        monitor.CountCaptured();
        Assert.Equal(CaptureHealthState.Healthy, monitor.Check().State);
    }
}
