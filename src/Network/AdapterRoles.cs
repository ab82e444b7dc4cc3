using System.Net;
using System.Net.Sockets;
using HikariDenwa.Core.Network;

namespace HikariDenwaProbe.Network;

/// <summary>どちらのアダプタを ONU 側、どちらを主装置側にするか。</summary>
/// <param name="Reason">そう決めた理由（画面に出す）。</param>
/// <param name="Confident">実物を見て決められた。false なら作業員が入れ替えるか選ぶ。</param>
public sealed record AdapterRoleDecision(WiredAdapter OnuSide, WiredAdapter PbxSide, string Reason, bool Confident);

/// <summary>
/// ONU 側は、回線からアドレスをもらったアダプタ。主装置はアドレスを配らない。
/// </summary>
public static class AdapterRoles
{
    /// <summary>Null with fewer than two adapters.</summary>
    public static AdapterRoleDecision? Decide(IReadOnlyList<WiredAdapter> usable)
    {
        if (usable.Count < 2) return null;

        var fromLine = usable.Where(HasAddressFromLine).ToList();
        if (fromLine is [var onu])
        {
            var pbx = usable.First(a => a.Id != onu.Id);
            return new AdapterRoleDecision(onu, pbx,
                $"{onu.Name} が回線からアドレスをもらっているので、ONU側にします。{pbx.Name} を主装置側にします。", true);
        }

        // Not sure: the OS's order is kept and the technician swaps or picks.
        var why = fromLine.Count == 0
            ? "回線からアドレスをもらっているアダプタがないため、ONU側を決められませんでした。"
            : "回線からアドレスをもらっているアダプタが2つ以上あるため、ONU側を決められませんでした。";
        return new AdapterRoleDecision(usable[0], usable[1],
            why + $"仮に {usable[0].Name} をONU側、{usable[1].Name} を主装置側にしています。違っていれば直してください。", false);
    }

    /// <summary>
    /// 169.254.x.x, which Windows gives itself when no one answers its request for an address.
    /// </summary>
    public static bool IsSelfAssigned(IPAddress address) => address.GetAddressBytes() is [169, 254, _, _];

    private static bool HasAddressFromLine(WiredAdapter adapter) =>
        adapter.Address is { AddressFamily: AddressFamily.InterNetwork } address && !IsSelfAssigned(address);
}
