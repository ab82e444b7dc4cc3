namespace HikariDenwaProbe.Diagnosis;

/// <summary>
/// A single call reconstructed from signaling.
/// </summary>
public sealed record ObservedCall(
    string CallId,
    CallDirection Direction,
    string FromNumber,
    string ToNumber,
    DateTime StartedAt,
    bool SawRinging,
    bool SawAnswer,
    int? FinalStatus,
    string FinalStatusText,
    int RtpTowardPbx,
    int RtpFromPbx,
    int RtpStreamCount,
    DateTime? EndedAt,
    bool CancelledByCaller)
{
    /// <summary>When the call was answered, for TalkTime.</summary>
    internal DateTime? AnsweredAt { get; init; }

    /// <summary>
    /// Two streams that both flow the same way are one-way audio. While the PBX address, and so the
    /// direction, is unknown, only the streams are counted; zero streams makes both flags false.
    /// </summary>
    public bool RtpBothWays =>
        RtpStreamCount >= 2 && (Direction == CallDirection.Unknown || RtpTowardPbx > 0 && RtpFromPbx > 0);
    public bool RtpOneWayOnly => RtpStreamCount > 0 && !RtpBothWays;

    public bool ReachedRinging => SawRinging;

    /// <summary>
    /// The call was refused with 486 Busy Here.
    /// </summary>
    public bool IsChannelLimit => FinalStatus == 486;

    /// <summary>
    /// A call that is still occupying a communications channel.
    /// </summary>
    public bool IsHoldingChannel =>
        EndedAt is null && (FinalStatus is null || FinalStatus < 300);

    /// <summary>
    /// Ignores FinalStatus, unlike IsHoldingChannel.
    /// </summary>
    public bool IsTalking => SawAnswer && EndedAt is null;

    /// <summary>
    /// Null unless answered, ended and AnsweredAt set, which the constructor never fills. Answered
    /// 10:00:05, ended 10:03:05 gives 3 minutes.
    /// </summary>
    public TimeSpan? TalkTime =>
        SawAnswer && EndedAt is not null && AnsweredAt is not null
            ? EndedAt.Value - AnsweredAt.Value
            : null;
}
