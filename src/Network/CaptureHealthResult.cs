namespace HikariDenwaProbe.Network;

/// <summary>見張りが回線の上を見られているかを確かめた結果。</summary>
public sealed record CaptureHealthResult(CaptureHealthState State);
