/*
 * Puts the computer between the two wired adapters, watches the traffic that passes, and later
 * tears it all down. StartAsync starts the link monitor, builds the bridge through
 * BridgeController with the restore journal, and then opens a live capture on the ONU-side
 * adapter. StartFromCaptureAsync instead replays a saved file through the same observers, with no
 * bridge. OnPacket hands every packet to the health counter, the registration observer and the
 * call observer. Their events write log lines, and the screen polls Refresh to copy their results
 * into the shared ProbeSession. Link notices stay muted from the start of the rebuild until six
 * seconds after it, and Stop unhooks and disposes everything.
 */
using PacketDotNet;
using HikariDenwa.Core.Cleanup;
using HikariDenwa.Core.Network;
using HikariDenwaProbe.Capture;
using HikariDenwaProbe.Diagnosis;
using HikariDenwaProbe.Network;

namespace HikariDenwaProbe.Wizard;

/// <summary>
/// 主装置を見ている間だけ動かす、3つの観測器の束。
/// </summary>
public sealed class ProbeWatch : IDisposable
{
    private readonly ProbeSession _session;
    private readonly RestoreJournal _journal;

    /// <summary>
    /// The observers stay null until a start method runs, and RestartObservation replaces the
    /// registration and call observers.
    /// </summary>
    private LinkMonitor? _linkMonitor;
    private IPacketSource? _capture;
    private RegistrationObserver? _registration;
    private CallObserver? _calls;
    private CaptureHealthMonitor? _health;
    /// <summary>
    /// Volatile because the delayed task writes it on a thread-pool thread, while link events and
    /// Refresh read it.
    /// </summary>
    private volatile bool _suppressLinkNoise;
    /// <summary>
    /// Makes sure the registration is logged only once per observation cycle; RestartObservation
    /// clears it.
    /// </summary>
    private bool _loggedRegistered;

    public ProbeWatch(ProbeSession session, RestoreJournal journal)
    {
        _session = session;
        _journal = journal;
    }

    /// <summary>
    /// Tracks only the capture, so the link monitor can run while this is still false.
    /// </summary>
    public bool IsRunning => _capture is not null;
    public string? LastError { get; private set; }

    /// <summary>
    /// 回線の間に入るつなぐ設定を作り、回線の様子を見始める。
    /// </summary>
    public async Task<bool> StartAsync()
    {
        // A second call returns true without building a second bridge.
        if (IsRunning)
            return true;
        LastError = null;

        if (_session.OnuSideAdapter is null || _session.PbxSideAdapter is null)
        {
            LastError = "使える有線LANアダプタが2つ必要です。USB-LANアダプタを2本挿してください。";
            return false;
        }

        // Starts the link monitor before the rebuild so that a status exists to compare against;
        // it does nothing if the monitor is already running.
        StartLinkMonitor();

        // 配線を作り替えると、作り替える側も反対側も一瞬変わる。そのたびに通知を鳴らさない。
        _suppressLinkNoise = true;
        _session.Log.Add("つなぐ設定を作っています（数秒、回線が途切れます）");
        try
        {
            // If this fails or throws, the method exits early, but the finally block still
            // schedules the unmute, and the link monitor keeps running.
            var bridge = await new BridgeController(_journal).CreateAsync(_session.OnuSideAdapter, _session.PbxSideAdapter);
            if (!bridge.Success)
            {
                LastError = bridge.Message;
                _session.Log.Add($"つなぐ設定を作れませんでした：{bridge.Message}");
                return false;
            }
            _session.BridgeId = bridge.BridgeId;
            _session.Log.Add("つなぐ設定を作りました（パソコンを回線の間に挟みました）");
            if (bridge.Note is not null)
                _session.Log.Add($"つなぐ設定：{bridge.Note}");
        }
        finally
        {
            // 作り直しが落ち着いてから、回線の状態を読み直す。
            _ = Task.Delay(TimeSpan.FromSeconds(6)).ContinueWith(_ =>
            {
                // Runs six seconds later on the thread pool, whether the bridge was built or not.
                _suppressLinkNoise = false;
                // The rebuild dropped both links, so the status read now counts as a change even
                // when it matches the one from before the rebuild.
                _session.Link = null;
                SyncLink();
            });
        }

        // The observers are created only after the bridge exists.
        _registration = new RegistrationObserver();
        _registration.Registered += OnRegistered;

        // The PBX address is not known yet; Refresh passes it in once the registration observation
        // has found it.
        _calls = new CallObserver(null);
        _calls.Ringing += OnRinging;

        // Watches the same ONU-side adapter that the capture opens.
        _health = new CaptureHealthMonitor(_session.OnuSideAdapter);

        try
        {
            var source = new LivePacketSource(_session.OnuSideAdapter.Id, _session.OnuSideAdapter.Name);
            source.PacketReceived += OnPacket;
            source.Start();
            // Assigned only after Start returns, so if Start throws, _capture stays null and
            // IsRunning stays false.
            _capture = source;
        }
        catch (Exception ex)
        {
            LastError = $"回線の様子を見る準備に失敗しました。{ex.Message}";
            _session.Log.Add(LastError);
            return false;
        }

        _session.Watching = true;
        _session.Log.Add("回線の様子を見始めました");
        return true;
    }

    /// <summary>
    /// 保存済みキャプチャを再生して、観測器に通す（配線なしで使える）。
    /// 再生が終われば終わる。
    /// </summary>
    public async Task<bool> StartFromCaptureAsync(string path)
    {
        // A replay starts no link monitor and no health monitor, so Refresh leaves CaptureHealth
        // null and SyncLink does nothing.
        if (IsRunning)
            return true;
        LastError = null;

        _registration = new RegistrationObserver();
        _registration.Registered += OnRegistered;
        _calls = new CallObserver(null);
        _calls.Ringing += OnRinging;

        var source = new FilePacketSource(path);
        source.PacketReceived += OnPacket;
        // Set before playback, so IsRunning is true during the replay and any further start call
        // returns true at once.
        _capture = source;
        _session.Watching = true;
        _session.Log.Add($"保存済みキャプチャを再生します（{Path.GetFileName(path)}）");

        try
        {
            // Task.Run moves the blocking playback off the caller's thread, and the await finishes
            // when the file has been played. On success _capture stays set, so IsRunning stays
            // true until Stop.
            await Task.Run(source.Start);
        }
        catch (Exception ex)
        {
            LastError = $"キャプチャを再生できませんでした。{ex.Message}";
            _session.Log.Add(LastError);
            _session.Watching = false;
            _capture = null;
            return false;
        }
        _session.Watching = false;
        _session.Log.Add("キャプチャの再生が終わりました");
        return true;
    }

    /// <summary>
    /// Each part is checked before it is released, so calling this twice is harmless. The observers
    /// are unhooked but kept, so Refresh can still return the last observation after Stop.
    /// </summary>
    public void Stop()
    {
        if (_linkMonitor is not null)
        {
            _linkMonitor.Changed -= OnLinkChanged;
            _linkMonitor.Dispose();
            _linkMonitor = null;
        }
        if (_capture is not null)
        {
            _capture.Dispose();
            _capture = null;
            _session.Log.Add("回線の様子を見るのをやめました");
        }
        if (_registration is not null) _registration.Registered -= OnRegistered;
        if (_calls is not null) _calls.Ringing -= OnRinging;
        _session.Watching = false;
    }

    public void Dispose() => Stop();

    /// <summary>
    /// 回線の監視だけを始める（観測は始めない）。
    /// </summary>
    public void StartLinkMonitor()
    {
        // Needs both adapters, and does nothing if a monitor already exists.
        if (_linkMonitor is not null || _session.OnuSideAdapter is null || _session.PbxSideAdapter is null)
            return;
        _linkMonitor = new LinkMonitor(_session.OnuSideAdapter, _session.PbxSideAdapter);
        _linkMonitor.Changed += OnLinkChanged;
        _linkMonitor.Start();
        // Seeds the session with the current status, so the first SyncLink has a value to compare
        // against.
        _session.Link = _linkMonitor.Current;
    }

    /// <summary>
    /// 画面から呼ぶ。観測結果をセッションに写す。まだ観測していなければ null。
    /// </summary>
    public RegistrationObservation? Refresh()
    {
        // The link status is read again first, so the screen's polling also catches link changes
        // that raised no event.
        SyncLink();

        if (_registration is null) return null;

        var observation = _registration.GetObservation();
        _session.Registration = observation;

        // Passes the PBX address to the call observer on every poll once registration has revealed
        // it.
        if (observation.PbxAddress is not null)
            _calls?.SetPbxAddress(observation.PbxAddress);

        _session.CaptureHealth = _health?.Check();
        // Before any observation starts, the ?? [] fallbacks give empty lists rather than null.
        _session.Calls = _calls?.GetCalls() ?? [];
        _session.AudioQuality = _calls?.GetAudioQuality() ?? [];
        return observation;
    }

    /// <summary>
    /// 観測をやり直す。
    /// 配線と回線の監視はそのままにして、登録と通話の観測器を作り直し、これまでの観測結果を捨てる。
    /// 分かっている主装置のアドレスは引き継ぐ。
    /// </summary>
    public void RestartObservation()
    {
        // Works only while a capture exists.
        if (_capture is null) return;

        // StimulusAt is set to now so the new observer measures from the restart, and the new call
        // observer starts with the PBX address already known.
        var registration = new RegistrationObserver { StimulusAt = DateTime.Now };
        var calls = new CallObserver(_session.Registration?.PbxAddress);
        registration.Registered += OnRegistered;
        calls.Ringing += OnRinging;

        // Handlers are moved to the new observers, so the old ones can no longer write to the log.
        if (_registration is not null) _registration.Registered -= OnRegistered;
        if (_calls is not null) _calls.Ringing -= OnRinging;

        // Cleared so that the next registration is logged again.
        _loggedRegistered = false;
        _registration = registration;
        _calls = calls;
        // A new health monitor starts counting from zero, but only when the ONU-side adapter
        // exists.
        if (_session.OnuSideAdapter is not null)
            _health = new CaptureHealthMonitor(_session.OnuSideAdapter);

        _session.Registration = null;
        _session.Calls = [];
        _session.AudioQuality = [];
        _session.CaptureHealth = null;
        _session.Log.Add("観測をやり直します（配線はそのまま。主装置の電源を入れ直すと登録が流れます）");
    }

    /// <summary>
    /// 回線の使用状況。まだ観測していなければ null。
    /// </summary>
    public ChannelUsage? GetChannelUsage() => _calls?.GetChannelUsage();

    /// <summary>ある時刻から後に観測した呼（GetCalls と逆の順）。</summary>
    public IReadOnlyList<ObservedCall> CallsSince(DateTime since) =>
        (_calls?.GetCalls() ?? [])
            .Where(c => c.StartedAt >= since)
            .Reverse()
            .ToList();

    /// <summary>
    /// Called by the packet source for each packet. Null-conditional calls skip any observer that
    /// is not set; during a replay there is no health monitor, so nothing is counted.
    /// </summary>
    private void OnPacket(DateTime at, Packet packet)
    {
        _health?.CountCaptured();
        _registration?.Observe(at, packet);
        _calls?.Observe(at, packet);
    }

    private void OnRegistered(RegistrationObservation observation)
    {
        // Logs only the first registration in each cycle.
        if (_loggedRegistered) return;
        _loggedRegistered = true;

        // Falls back to the current time when the observation has no RegisteredAt. Two numbers A
        // and B appear as "（A / B）", and an empty list adds nothing.
        var at = observation.RegisteredAt ?? DateTime.Now;
        var numbers = observation.PhoneNumbers.Count > 0
            ? $"（{string.Join(" / ", observation.PhoneNumbers)}）"
            : string.Empty;
        _session.Log.Add(at, $"主装置が電話の登録をやり直しました{numbers}");
    }

    private void OnRinging(ObservedCall call)
    {
        // A call with an unknown direction is logged with the generic word, and a missing number
        // shows as "?".
        var what = call.Direction switch
        {
            CallDirection.Incoming => "着信",
            CallDirection.Outgoing => "発信",
            _ => "呼",
        };
        _session.Log.Add(call.StartedAt, $"{what}を観測しました（{call.FromNumber ?? "?"} → {call.ToNumber ?? "?"}）");
    }

    /// <summary>
    /// 回線の状態を読み直し、変わっていれば通知する。
    /// つなぐ設定を作り直している間は何もしない。
    /// </summary>
    private void SyncLink()
    {
        // Does nothing while the rebuild is muted. The delayed task clears _session.Link
        // beforehand, so any non-null status read here counts as a change and gets reported.
        if (_suppressLinkNoise || _linkMonitor is null) return;
        var link = _linkMonitor.Current;
        if (link != _session.Link) OnLinkChanged(link);
    }

    private void OnLinkChanged(LinkStatus status)
    {
        // While muted, the session keeps the status it had before the rebuild.
        if (_suppressLinkNoise) return;
        // The old verdict is captured before it is overwritten. Going from PbxSideDown to
        // BothConnected sets BothLinkedAt, but BothConnected followed by BothConnected does not.
        // After a rebuild, before is null, so BothConnected sets it again.
        var before = _session.Link?.Verdict;
        _session.Link = status;

        // 両側がつながった時刻を記録し、登録の観測の起点にする。
        if (status.Verdict == LinkVerdict.BothConnected && before != LinkVerdict.BothConnected)
        {
            var now = DateTime.Now;
            _session.BothLinkedAt = now;
            if (_registration is not null) _registration.StimulusAt = now;
        }

        // Any verdict other than the four named ones is reported as a missing adapter.
        var message = status.Verdict switch
        {
            LinkVerdict.BothConnected => "ケーブルが両側つながりました",
            LinkVerdict.OnuSideDown => "ONU側のケーブルが外れました",
            LinkVerdict.PbxSideDown => "主装置側のケーブルが外れました",
            LinkVerdict.BothDown => "ケーブルが両側とも外れました",
            _ => "LANアダプタが見つかりません（USB-LANが抜けていませんか）",
        };
        _session.Log.Add(message);
    }
}
