using HikariDenwa.Core.Network;

namespace HikariDenwaProbe.Network;

/// <summary>
/// ONU 側と主装置側のケーブルを、1秒ごとに読む。判定が変わったときだけ知らせる。
/// </summary>
public sealed class LinkMonitor : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    private readonly WiredAdapter _onuSide;
    private readonly WiredAdapter _pbxSide;
    private readonly Timer _timer;

    public LinkMonitor(WiredAdapter onuSide, WiredAdapter pbxSide)
    {
        _onuSide = onuSide;
        _pbxSide = pbxSide;
        _timer = new Timer(_ => Poll());
        Current = Read();
    }

    public LinkStatus Current { get; private set; }

    /// <summary>Raised on the timer's thread, only when the verdict changes.</summary>
    public event Action<LinkStatus>? Changed;

    public void Start() => _timer.Change(TimeSpan.Zero, Interval);

    public void Dispose() => _timer.Dispose();

    private void Poll()
    {
        // A slow read may let the next tick start before this one ends; the lock keeps them in turn.
        lock (_timer)
        {
            var status = Read();
            if (status == Current) return;
            Current = status;
            Changed?.Invoke(status);
        }
    }

    private LinkStatus Read() => new((LinkProbe.Read(_onuSide), LinkProbe.Read(_pbxSide)) switch
    {
        (null, _) or (_, null) => LinkVerdict.AdapterMissing,
        (true, true) => LinkVerdict.BothConnected,
        (false, true) => LinkVerdict.OnuSideDown,
        (true, false) => LinkVerdict.PbxSideDown,
        _ => LinkVerdict.BothDown,
    });
}
