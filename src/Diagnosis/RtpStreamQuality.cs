namespace HikariDenwaProbe.Diagnosis;

/// <summary>
/// Quality of one RTP stream seen in a capture, judged from packet loss and jitter
/// measured on the wire rather than reported by the phone.
/// </summary>
public sealed record RtpStreamQuality(
    string Endpoint,
    uint Ssrc,
    int PacketCount,
    int ExpectedCount,
    int MaxBurstLoss,
    TimeSpan MaxGap,
    TimeSpan Span,
    double? MeanJitterMs,
    int PayloadType)
{
    /// <summary>Packets missing from the stream.</summary>
    public int LostPackets => Math.Max(0, ExpectedCount - PacketCount);

    /// <summary>Percentage of packets the stream lost.</summary>
    public double LossPercent => ExpectedCount <= 0 ? 0 : LostPackets * 100.0 / ExpectedCount;

    /// <summary>Worst unbroken loss run, in audio time at 20 ms per packet (G.711's default).</summary>
    public TimeSpan MaxBurstDuration => TimeSpan.FromMilliseconds(MaxBurstLoss * 20);
}
