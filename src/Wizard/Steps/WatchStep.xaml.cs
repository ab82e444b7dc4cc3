/*
 * Runs the wizard's first step, which watches the line without placing calls and shows what it
 * sees. On entry it starts the link monitor, shows the current link state, starts a 500 ms refresh
 * timer and begins observing, either from the session's replay capture or live. Each tick reads a
 * fresh observation from the watch and rewrites the link, registration, phone number, call usage,
 * result and detail panels. A final registration verdict, success or failure, enables advancing.
 * Retry restarts the watch and clears the shown results. The `_starting` flag stops starts from
 * overlapping, and side-action state is raised again whenever it or `_canAdvance` changes.
 */
using HikariDenwa.Core.Theme;
using HikariDenwaProbe.Diagnosis;
using HikariDenwaProbe.Network;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Linq;

namespace HikariDenwaProbe.Wizard.Steps;

/// <summary>
/// 手順 1/3: 網の形を読み取る。電話をかけない受け身だけの観測。
///
/// ここから電話をかけるのは手順 2/3。
/// </summary>
public partial class WatchStep : WizardStep
{
    private readonly ProbeSession _session;
    private readonly ProbeWatch _watch;
    private readonly DispatcherTimer _refreshTimer;
    /// <summary>
    /// True only while StartAsync awaits the watch. Together with `_watch.IsRunning` it blocks a
    /// second start and hides the manual start action.
    /// </summary>
    private bool _starting;
    /// <summary>
    /// Set true once a final verdict is seen, and set false only by Retry, so later ticks cannot
    /// take the permission away.
    /// </summary>
    private bool _canAdvance;

    public WatchStep(ProbeSession session, ProbeWatch watch)
    {
        _session = session;
        _watch = watch;
        InitializeComponent();

        // DispatcherTimer ticks on the UI thread, so RefreshObservation can write to controls
        // directly.
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _refreshTimer.Tick += (_, _) => RefreshObservation();
    }

    public override string Title => "手順 1/3 — 電話を止めずに調べます";

    public override string Subtitle => "パソコンを回線の間に挟んで、流れているものを見ます";

    public override bool ShowsWorkingNotice => true;

    public override string? PrimaryActionLabel => "次へ";

    public override bool CanAdvance => _canAdvance;

    /// <summary>
    /// Same condition that StartAsync checks, so the manual action is offered only when a start
    /// would actually run.
    /// </summary>
    public override bool CanStartManually => !_watch.IsRunning && !_starting;

    public override bool CanRetry => _watch.IsRunning;

    public override string RetryLabel => "もう一度待つ";

    public override async void OnEnter()
    {
        // The link monitor and timer start before the awaited start, so the link row keeps
        // updating even if starting fails.
        _watch.StartLinkMonitor();
        UpdateLink(_session.Link);
        _refreshTimer.Start();

        await StartAsync();
    }

    public override void OnLeave()
    {
        // Stops only the screen refresh. Nothing here stops the watch or its link monitor.
        _refreshTimer.Stop();
    }

    public override async void StartManually()
    {
        await StartAsync();
    }

    public override void Retry()
    {
        // The watch restarts first. The reset below then clears stale output until the next tick
        // refills it.
        _watch.RestartObservation();

        // 終わった結果の見た目を戻す。出ていた番号や結果を、やり直す前のものとは
        // 読み違えないように。
        NumberList.ItemsSource = null;
        ResultBox.Visibility = Visibility.Collapsed;
        // Assigned directly rather than through SetCanAdvance; the raise on the next line still
        // announces the change.
        _canAdvance = false;
        RaiseSideActionsChanged();

        // Resets the row to the same idle headline that RefreshObservation uses for undecided
        // verdicts.
        SetStatusRow(RegisterLamp, RegisterState, RegisterStateDetail, StatusState.Idle,
            "… 電話の登録を待っています", "主装置の電源を入れ直すと、登録をやり直します。");

        StatusProps.SetState(NumberLamp, StatusState.Idle);
        StatusProps.SetState(NumberState, StatusState.Idle);
        NumberState.Text = "… 電話番号の読み取り";
    }

    /// <summary>
    /// 観測を始める。受け身だけの観測で、回線へ送り出す通信はない。
    /// </summary>
    private async Task StartAsync()
    {
        // Both OnEnter and StartManually call this, so a running or half-started watch makes the
        // call a no-op.
        if (_starting || _watch.IsRunning)
        {
            return;
        }

        // Raised before the await, so the start action is disabled while starting is in progress.
        _starting = true;
        RaiseSideActionsChanged();

        try
        {
            // A replay capture path in the session switches the source from the live line to that
            // file.
            var started = _session.ReplayCapturePath is { } capture
                ? await _watch.StartFromCaptureAsync(capture)
                : await _watch.StartAsync();

            if (!started)
            {
                // Falls back to a generic message when the watch gives no LastError. The finally
                // block still clears the flag.
                ShowError(_watch.LastError ?? "始められませんでした。");
                return;
            }

            // Hides an error left over from an earlier failed attempt.
            ErrorText.Visibility = Visibility.Collapsed;
        }
        finally
        {
            _starting = false;
            RaiseSideActionsChanged();
        }
    }

    private static void SetStatusRow(
        System.Windows.Shapes.Ellipse lamp,
        TextBlock headline,
        TextBlock detail,
        StatusState state,
        string headlineText,
        string? detailText)
    {
        StatusProps.SetState(lamp, state);
        StatusProps.SetState(headline, state);

        headline.Text = headlineText;
        detail.Text = detailText ?? string.Empty;
        // A null or empty detail hides its text block instead of leaving an empty line.
        detail.Visibility = string.IsNullOrEmpty(detailText) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// 網の見え方。どちら側のケーブルかで、壊れている場所が違う。
    /// </summary>
    private void UpdateLink(LinkStatus? status)
    {
        // A null status, or any verdict not listed, falls to the adapter-missing default. The
        // settling case comes first so a fresh bridge shows a warning with the remaining time,
        // e.g. 12 seconds left gives "あと 12 秒ほど".
        var (headline, detail, state) = status?.Verdict switch
        {
            LinkVerdict.BothConnected when _session.IsBridgeSettling => (
                "… つなぎました。通信が始まるのを待っています",
                "つなぐ設定の性質上、通り始めるまで少しかかります" +
                $"（あと {_session.BridgeSettlingSecondsLeft} 秒ほど）。" +
                "この間につながらなくても異常ではありません。",
                StatusState.Warn),

            LinkVerdict.BothConnected => (
                "✓ ケーブルがつながりました",
                "両側つながっています。",
                StatusState.Ok),

            LinkVerdict.OnuSideDown => (
                "✕ ONU側のケーブルがつながっていません",
                "回線側の問題です。ONUの電源とポート、ケーブルを確かめてください。",
                StatusState.Error),

            LinkVerdict.PbxSideDown => (
                "✕ 主装置側のケーブルがつながっていません",
                "主装置側の問題です。主装置の電源とWANポート、ケーブルを確かめてください。",
                StatusState.Error),

            LinkVerdict.BothDown => (
                "⚠ どちらのケーブルもつながっていません",
                "2本のケーブルを挿してください。",
                StatusState.Warn),

            _ => (
                "⚠ LANアダプタが見つかりません",
                "USB-LANアダプタが抜けていませんか。回線の異常ではありません。",
                StatusState.Warn),
        };

        SetStatusRow(LinkLamp, LinkState, LinkStateDetail, state, headline, detail);
    }

    /// <summary>
    /// 観測状態を画面へ写す。
    /// </summary>
    private void RefreshObservation()
    {
        var observation = _watch.Refresh();
        // The link row is updated before the null check, so it keeps changing while no observation
        // exists yet.
        UpdateLink(_session.Link);

        if (observation is null)
        {
            return;
        }

        // For Registered, elapsed time is rounded with "0": 14.6 s shows as 15. A missing
        // TimeToRegister gives a null detail, which hides the row's detail. Undecided verdicts
        // fall to the waiting text.
        var (headline, detail, state) = observation.Verdict switch
        {
            RegistrationVerdict.Registered => (
                "✓ 主装置が電話の登録をやり直しました",
                observation.TimeToRegister is { } elapsed
                    ? $"{elapsed.TotalSeconds:0}秒で終わりました。"
                    : null,
                StatusState.Ok),

            RegistrationVerdict.NotObserved => (
                "✕ 主装置が電話の登録をしていません",
                "回線とやり取りしていません。\n" +
                "すでに登録が済んでいる場合も、こう見えます。主装置の電源を入れ直して、" +
                "下の「もう一度待つ」を押してください。\n" +
                "それでも変わらなければ、主装置側の設定を確かめてください。",
                StatusState.Error),

            RegistrationVerdict.NoResponse => (
                "✕ 回線から返事がありません",
                "主装置は登録しようとしていますが、回線から応答がありません。",
                StatusState.Error),

            RegistrationVerdict.Rejected => (
                "✕ 回線が登録を断っています",
                "契約の状態か電話番号の設定を、NTTに確認してもらう必要があります。",
                StatusState.Error),

            _ => (
                "… 電話の登録を待っています",
                WaitingDetail(observation),
                StatusState.Idle),
        };

        SetStatusRow(RegisterLamp, RegisterState, RegisterStateDetail, state, headline, detail);

        // With no numbers the row is left as it was. Only Retry clears a list already shown.
        if (observation.PhoneNumbers.Count > 0)
        {
            StatusProps.SetState(NumberLamp, StatusState.Ok);
            StatusProps.SetState(NumberState, StatusState.Ok);
            NumberState.Text = "✓ 電話番号を読み取りました";
            NumberList.ItemsSource = observation.PhoneNumbers.Select(FormatNumber).ToList();
        }

        UpdateCallStatus();
        UpdateResultBox(observation);
        UpdateDetail(observation);
    }

    private static string? WaitingDetail(RegistrationObservation observation)
    {
        // Picks the text by elapsed time: under 30 s, then under 90 s, then 90 s and over. For
        // example, 45.2 s falls in the middle band and shows "45".
        var seconds = observation.ObservationSpan.TotalSeconds;
        if (seconds < 30)
        {
            return $"{seconds:0}秒経ちました。ふつうは十数秒で終わります。";
        }

        if (seconds < 90)
        {
            return $"{seconds:0}秒経ちました。主装置が設定をやり直している場合は2分ほどかかることがあります。";
        }

        // 取り込み始めより前に登録を済ませていると、何も流れて来ない。
        return $"{seconds:0}秒経ちました。主装置がすでに登録を済ませていると、待っても流れてきません。" +
               "\n主装置の電源を入れ直すと、登録をやり直します。そのあと下の「やり直す」を押してください。";
    }

    /// <summary>
    /// 回線を使っている本数。通話中なら注意を出す。
    /// </summary>
    private void UpdateCallStatus()
    {
        var usage = _watch.GetChannelUsage();
        if (usage is null)
        {
            // Without usage data the call panel keeps its previous content.
            return;
        }

        // Busy depends on a talking call, not on channels in use. Channels held without a talking
        // call leave the lamp idle.
        var busy = usage.HasTalkingCall;

        CallStatusText.Text = usage.ChannelsInUse == 0
            ? "通話はありません"
            : $"いま {usage.ChannelsInUse} 回線を使っています（通話中 {usage.TalkingCount} 件）";

        StatusProps.SetState(CallLamp, busy ? StatusState.Ok : StatusState.Idle);
        StatusProps.SetState(CallStatusText, busy ? StatusState.Ok : StatusState.Idle);
        StatusProps.SetState(CallStatusBox, busy ? StatusState.Accent : StatusState.Idle);
        CallWarning.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;

        // 通話の終わったあとに見える記録は、「いま」ではなく「これまで」の話
        var notes = new List<string>();
        if (usage.HighWaterMark > 0)
        {
            notes.Add($"これまでに同時に使えた最大: {usage.HighWaterMark} 回線");
        }

        if (usage.SawChannelLimit)
        {
            // An outgoing call to a busy number is refused the same way, so both causes are named.
            notes.Add("話し中か、回線がいっぱいで断られた呼があります（続くときは契約数と主装置の設定を確認してください）");
        }

        // Notes go one per line, and the block is hidden when there are none.
        ChannelNote.Text = string.Join(Environment.NewLine, notes);
        ChannelNote.Visibility = notes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateResultBox(RegistrationObservation observation)
    {
        // Only the Registered verdict and the three failure verdicts change the box. Any other
        // verdict leaves both the box and `_canAdvance` as they were.
        if (observation.Verdict == RegistrationVerdict.Registered)
        {
            ResultBox.Visibility = Visibility.Visible;
            StatusProps.SetState(ResultBox, StatusState.Ok);
            ResultHeadline.Text = "✓ ここまでは回線が正常です";
            ResultDetail.Text =
                "電話の登録ができているので、回線・契約・主装置のつなぎ方に問題はありません。\n" +
                "次に、実際に電話をかけて確かめます。";

            SetCanAdvance(true);
        }
        else if (observation.Verdict is RegistrationVerdict.NotObserved or RegistrationVerdict.NoResponse or RegistrationVerdict.Rejected)
        {
            ResultBox.Visibility = Visibility.Visible;
            StatusProps.SetState(ResultBox, StatusState.Error);
            // NotObserved gets its own headline. NoResponse and Rejected share one.
            ResultHeadline.Text = observation.Verdict == RegistrationVerdict.NotObserved
                ? "✕ 主装置が回線とやり取りしていません"
                : "✕ 回線に問題がありそうです";
            ResultDetail.Text = "電話をかけて確かめれば、もう少し詳しく分かります。";

            // 登録に失敗していても「次へ」で手順 2 へ進める。
            SetCanAdvance(true);
        }
    }

    private void SetCanAdvance(bool value)
    {
        // The timer calls this every 500 ms with the same value, so the event is raised only on an
        // actual change.
        if (_canAdvance == value)
        {
            return;
        }

        _canAdvance = value;
        RaiseSideActionsChanged();
    }

    private void UpdateDetail(RegistrationObservation observation)
    {
        // The whole detail text is rebuilt on every tick from the current observation and the
        // session's calls.
        var text = new StringBuilder();
        text.AppendLine($"観測時間: {observation.ObservationSpan.TotalSeconds:0.0} 秒");
        text.AppendLine($"SIPメッセージ: {observation.SipMessageCount} 件");
        text.AppendLine($"REGISTER: {observation.RegisterCount} 件 / 応答 {observation.ResponseCount} 件");

        if (observation.TimeToRegister is { } ttr)
        {
            text.AppendLine($"登録完了まで: {ttr.TotalSeconds:0.0} 秒");
        }

        if (observation.RegisterRoundTrip is { } rtt)
        {
            text.AppendLine($"SIP往復: {rtt.TotalSeconds:0.000} 秒");
        }

        if (observation.RejectionReason is { } reason)
        {
            text.AppendLine($"拒否理由: {reason}");
        }

        if (observation.PbxAddress is { } addr)
        {
            text.AppendLine($"主装置: {addr}");
        }
        if (observation.RegistrarAddress is { } host)
        {
            text.AppendLine($"網: {host}");
        }

        foreach (var number in observation.PhoneNumbers)
        {
            text.AppendLine($"電話番号: {number}");
        }

        // 見えた呼は最後の10本だけ並べる。
        var calls = _session.Calls;
        // The count covers every call in the session, even though only the last ten are listed
        // below.
        text.AppendLine($"呼: {calls.Count} 本");
        foreach (var call in calls.TakeLast(10))
        {
            text.AppendLine("  " + DescribeCall(call));
        }

        // TrimEnd drops the newline left by the final AppendLine.
        DetailText.Text = text.ToString().TrimEnd();
    }

    internal static string DescribeCall(ObservedCall call)
    {
        var direction = call.Direction switch
        {
            CallDirection.Incoming => "着信",
            CallDirection.Outgoing => "発信",
            _ => "向き不明",
        };

        // An answer outranks ringing, and anything that did neither shows as not reached.
        var phase = call.SawAnswer ? "応答" : call.ReachedRinging ? "呼び出しのみ" : "未到達";

        // Two-way audio outranks one-way. With neither, it shows as none.
        var audio = call.RtpBothWays ? "双方向" : call.RtpOneWayOnly ? "片方向" : "なし";

        // The final status code is appended only when the call has one.
        var status = call.FinalStatus is { } code ? $" / {code}" : string.Empty;

        // Missing numbers print as "?", e.g. "着信 ? → 0312345678 / 応答 / 音声双方向 / 200".
        return $"{direction} {call.FromNumber ?? "?"} → {call.ToNumber ?? "?"} / {phase} / 音声{audio}{status}";
    }

    internal static string FormatNumber(string number)
    {
        // Only strings of exactly 10 characters are split 2-4-4, e.g. "0312345678" becomes
        // "03-1234-5678". Any other length is returned unchanged.
        if (number.Length != 10)
        {
            return number;
        }

        return $"{number[..2]}-{number[2..6]}-{number[6..]}";
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        // Stays visible until a later successful start hides it.
        ErrorText.Visibility = Visibility.Visible;
    }
}
