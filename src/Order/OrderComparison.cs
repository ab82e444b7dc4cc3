namespace HikariDenwaProbe.Order;

/// <summary>
/// 作業指示と回線の番号を照らし合わせた結果。Findings が空なら一致。
/// </summary>
/// <param name="Reason">照らし合わせなかった理由（Compared が false のとき）。</param>
public sealed record OrderComparison(bool Compared, string Reason, IReadOnlyList<OrderFinding> Findings);
