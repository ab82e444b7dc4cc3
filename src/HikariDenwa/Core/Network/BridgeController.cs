using HikariDenwa.Core.Cleanup;

namespace HikariDenwa.Core.Network;

/// <summary>つなぐ設定を作った結果。</summary>
/// <param name="Message">作れなかった理由。</param>
/// <param name="BridgeId">作ったつなぐ設定の名前。</param>
/// <param name="Note">記録に残す一言。</param>
public sealed record BridgeResult(bool Success, string Message, string? BridgeId, string? Note);

/// <summary>
/// 2つのアダプタを Windows のネットワーク ブリッジでつなぎ、パソコンを ONU と主装置の間に挟む。
/// パソコン自身はブリッジにアドレスを持たず、回線からは見えない。
/// </summary>
public sealed class BridgeController(RestoreJournal journal)
{
    /// <summary>The bridge's own adapter, which Windows adds when adapters are bound to the MAC bridge.</summary>
    private const string BridgeAdapter = "Get-NetAdapter -InterfaceDescription '*MAC Bridge*'";

    public async Task<BridgeResult> CreateAsync(WiredAdapter onuSide, WiredAdapter pbxSide)
    {
        foreach (var adapter in new[] { onuSide, pbxSide })
        {
            var name = Quote(adapter.Name);
            var joined = await ChangeAsync(
                $"「{adapter.Name}」をつなぐ設定に入れました",
                $"Enable-NetAdapterBinding -Name {name} -ComponentID ms_bridge",
                $"Get-NetAdapter -Name {name} -ErrorAction SilentlyContinue | Disable-NetAdapterBinding -ComponentID ms_bridge");
            if (!joined.Success)
                return Failed($"「{adapter.Name}」をつなぐ設定に入れられませんでした", joined.Output);
        }

        // Without its own address the PC neither takes the address meant for the PBX nor talks on
        // the line; it only passes frames between the two sides.
        var hidden = await ChangeAsync(
            "つなぐ設定からパソコン自身のアドレスを外しました",
            $"$bridge = {BridgeAdapter}; if (-not $bridge) {{ throw 'ネットワーク ブリッジが見つかりません' }}; " +
            "$bridge | Disable-NetAdapterBinding -ComponentID ms_tcpip, ms_tcpip6",
            $"{BridgeAdapter} -ErrorAction SilentlyContinue | Enable-NetAdapterBinding -ComponentID ms_tcpip, ms_tcpip6");
        if (!hidden.Success)
            return Failed("つなぐ設定からパソコン自身のアドレスを外せませんでした", hidden.Output);

        return new BridgeResult(true, "つなぐ設定を作りました。", $"{onuSide.Name} ⇔ {pbxSide.Name}",
            hidden.Output.Length > 0 ? hidden.Output : null);
    }

    /// <summary>
    /// The undo goes into the journal before the change is made, so even a change that stops
    /// half-way can be undone; each undo succeeds when there is nothing left to undo.
    /// </summary>
    private async Task<(bool Success, string Output)> ChangeAsync(string description, string command, string undo)
    {
        journal.Add(description, undo);
        return await PowerShellRunner.RunAsync(command).ConfigureAwait(false);
    }

    private static BridgeResult Failed(string what, string output) =>
        new(false, output.Length > 0 ? $"{what}（{output}）。" : $"{what}。", null, null);

    private static string Quote(string text) => "'" + text.Replace("'", "''") + "'";
}
