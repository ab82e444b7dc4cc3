namespace HikariDenwaProbe.Diagnosis;

/// <summary>
/// Snapshot of how many channels are in use, per the
/// latest signaling the probe has seen.
/// </summary>
public sealed record ChannelUsage(
    int ChannelsInUse,
    int TalkingCount,
    int HighWaterMark,
    bool SawChannelLimit)
{
    /// <summary>
    /// False for zero; only TalkingCount counts, not ChannelsInUse.
    /// </summary>
    public bool HasTalkingCall => TalkingCount > 0;
}
