namespace HikariDenwaProbe.Network;

/// <summary>
/// ケーブルの段を1回読んだ結果。同じ判定どうしは等しいので、変わったときだけ知らせられる。
/// </summary>
public sealed record LinkStatus(LinkVerdict Verdict);
