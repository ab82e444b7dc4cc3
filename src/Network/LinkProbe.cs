using System.Net.NetworkInformation;
using HikariDenwa.Core.Network;

namespace HikariDenwaProbe.Network;

/// <summary>
/// アダプタのケーブルがいまつながっているかを、OS に聞く。
/// </summary>
public static class LinkProbe
{
    public static bool IsUp(WiredAdapter adapter) => Read(adapter) is true;

    /// <summary>Null when the adapter is no longer there, for example a USB-LAN pulled out.</summary>
    internal static bool? Read(WiredAdapter adapter) =>
        Find(adapter) is { } nic ? nic.OperationalStatus == OperationalStatus.Up : null;

    /// <summary>The OS's interface behind the adapter, matched by Id, or null when it is gone.</summary>
    internal static NetworkInterface? Find(WiredAdapter adapter) =>
        NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => string.Equals(n.Id, adapter.Id, StringComparison.OrdinalIgnoreCase));
}
