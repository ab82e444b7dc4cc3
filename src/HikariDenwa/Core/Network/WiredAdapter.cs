using System.Net;

namespace HikariDenwa.Core.Network;

/// <summary>
/// 有線LANアダプタ1つ。
/// </summary>
/// <param name="Id">
/// The OS's interface id (NetworkInterface.Id): on Windows the GUID that Npcap's device name
/// contains, on Linux the interface name.
/// </param>
/// <param name="ExclusionReason">この作業に使えない理由。使えるときは null。</param>
/// <param name="Address">アダプタが持っている IPv4 アドレス。無ければ null。</param>
public sealed record WiredAdapter(
    string Id,
    string Name,
    string Description,
    bool IsUsable,
    bool IsLinkUp,
    string? ExclusionReason,
    IPAddress? Address = null);
