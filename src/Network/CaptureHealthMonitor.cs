using HikariDenwa.Core.Network;

namespace HikariDenwaProbe.Network;

/// <summary>
/// 取り込みが本当に線の上を見ているかを確かめる。OS はパケットを受けているのに取り込みに
/// 何も来ないなら、見張りは線を見ていない。
/// </summary>
public sealed class CaptureHealthMonitor
{
    /// <summary>How long an empty capture is not judged yet.</summary>
    private static readonly TimeSpan Grace = TimeSpan.FromSeconds(10);

    private readonly WiredAdapter _adapter;
    private readonly DateTime _startedAt = DateTime.Now;
    private readonly long? _bytesAtStart;
    private long _captured;

    public CaptureHealthMonitor(WiredAdapter onuSide)
    {
        _adapter = onuSide;
        _bytesAtStart = ReceivedBytes();
    }

    /// <summary>Called for every captured packet, on the capture thread.</summary>
    public void CountCaptured() => Interlocked.Increment(ref _captured);

    public CaptureHealthResult Check()
    {
        if (Interlocked.Read(ref _captured) > 0) return new(CaptureHealthState.Healthy);
        if (DateTime.Now - _startedAt < Grace) return new(CaptureHealthState.Unknown);

        // The OS's own counter grew while the capture counted nothing: traffic it cannot see.
        return ReceivedBytes() > _bytesAtStart
            ? new(CaptureHealthState.NotSeeingWire)
            : new(CaptureHealthState.WireIsQuiet);
    }

    /// <summary>Bytes the OS has received on the adapter, or null when it is gone.</summary>
    private long? ReceivedBytes() => LinkProbe.Find(_adapter)?.GetIPStatistics().BytesReceived;
}
