using HikariDenwaProbe.Diagnosis;

namespace HikariDenwaProbe.Order;

/// <summary>
/// 御用聞きに見せる判定。
/// </summary>
public sealed record OrderFinding(string Headline, string Detail, string Whom);
