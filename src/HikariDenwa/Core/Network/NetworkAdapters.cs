using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace HikariDenwa.Core.Network;

/// <summary>
/// このパソコンの LAN アダプタを、作業に使えるものと使えないものに分けて並べる。
/// </summary>
public static class NetworkAdapters
{
    /// <summary>Words in an adapter's description that mark it as a hypervisor's, a VPN's or a TAP.</summary>
    private static readonly string[] VirtualMarks = ["virtual", "hyper-v", "vethernet", "vmware", "vpn", "tap-"];

    /// <summary>
    /// Every adapter but loopback and tunnels, in the OS's order. Usable ones are physical wired
    /// Ethernet; the others carry the reason they can't be used.
    /// </summary>
    public static IReadOnlyList<WiredAdapter> EnumerateWired()
    {
        var domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .Select(n => ToAdapter(n, domain))
            .ToList();
    }

    private static WiredAdapter ToAdapter(NetworkInterface nic, string domain)
    {
        var properties = nic.GetIPProperties();
        var reason = nic.NetworkInterfaceType switch
        {
            NetworkInterfaceType.Wireless80211 => "無線LANです。この作業には有線LANを使います",
            _ when VirtualMarks.Any(m => nic.Description.Contains(m, StringComparison.OrdinalIgnoreCase)) =>
                "仮想のアダプタです（VPNや仮想化ソフトのもの）",
            // The adapter whose DNS suffix is the PC's own domain carries the office network.
            _ when domain.Length > 0 && string.Equals(properties.DnsSuffix, domain, StringComparison.OrdinalIgnoreCase) =>
                "社内LANに使われている線です",
            NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet
                or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx => null,
            _ => "有線LANのアダプタではありません",
        };
        var address = properties.UnicastAddresses
            .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address;

        return new WiredAdapter(
            nic.Id, nic.Name, nic.Description, reason is null,
            nic.OperationalStatus == OperationalStatus.Up, reason, address);
    }
}
