/*
 * Step 2 of 3: the technician places one incoming and one outgoing test call. While the step is
 * shown, a timer polls ProbeWatch every 500 ms and picks the first incoming and first outgoing
 * call observed since the step was created. Each call's result is shown next to the technician's
 * answers, which are stored on the session. While the bridge is settling, the answer buttons are
 * disabled. Retry clears only the answers and leaves observation running.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using HikariDenwa.Core.Theme;
using HikariDenwaProbe.Diagnosis;

namespace HikariDenwaProbe.Wizard.Steps;

/// <summary>
/// 手順 2/3：かかってくる1本と、こちらからかける1本で、電話が通じるか確かめる。
/// 観測した呼と、作業員の回答（鳴った・つながった）を並べて出す。
/// </summary>
public partial class CallTestStep : WizardStep
{
    private readonly ProbeSession _session;
    private readonly ProbeWatch _watch;
    private readonly DispatcherTimer _timer;

    public CallTestStep(ProbeSession session, ProbeWatch watch)
    {
        _session = session;
        _watch = watch;
        InitializeComponent();

        // DispatcherTimer ticks on the UI thread, so Refresh can update controls directly; it
        // starts in OnEnter and stops in OnLeave.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _timer.Tick += (_, _) => Refresh();
    }

    public override string Title => "手順 2/3 — 電話をかけて確かめます";
    public override string Subtitle => "かける・かけてもらうを1本ずつ。所要1〜2分です";
    public override bool ShowsWorkingNotice => true;
    public override bool CanRetry => true;
    public override string? PrimaryActionLabel => "結果を見る";
    public override bool CanAdvance => true;

    /// <summary>
    /// A field initializer runs at construction, not in OnEnter, so calls observed after the step
    /// is created but before it is entered still count.
    /// </summary>
    private readonly DateTime _since = DateTime.Now;

    public override void OnEnter()
    {
        // Only the first number read from the line is offered as the incoming target.
        IncomingTarget.Text = _session.LinePhoneNumbers.Count > 0
            ? WatchStep.FormatNumber(_session.LinePhoneNumbers[0])
            : "——";
        IncomingTargetNote.Text = _session.LinePhoneNumbers.Count > 0
            ? "回線から読み取った番号です（入力は要りません）"
            : "回線から番号を読み取れませんでした。お客様に番号を聞いてかけてください。";

        TechnicianNumberBox.Text = _session.TechnicianPhoneNumber ?? string.Empty;
        UpdateOutgoingTarget();

        _session.Log.Add("電話をかけて確かめる手順に入りました");
        _timer.Start();
        Refresh();
    }

    public override void OnLeave() => _timer.Stop();

    /// <summary>
    /// 作業員の答えだけを取り消して、もう一度試せるようにする。観測はそのまま続く。
    /// </summary>
    public override void Retry()
    {
        // Clears the two answers but not the observed calls, because those come from ProbeWatch on
        // the next Refresh.
        _session.PhoneRang = RangAnswer.Unanswered;
        _session.OutgoingConnected = null;
        RangAnswerText.Text = string.Empty;
        ConnectedAnswer.Text = string.Empty;
        _session.Log.Add("通話試験の答えを取り消しました");
        Refresh();
    }

    private void Refresh()
    {
        // Updates the session from the observers before the calls are read.
        _watch.Refresh();
        UpdateSettling();

        // この手順に入ってから観測した呼
        var calls = _watch.CallsSince(_since);

        // Takes the first call of each direction in the order CallsSince returns them.
        _session.IncomingTestCall = calls.FirstOrDefault(c => c.Direction == CallDirection.Incoming);
        _session.OutgoingTestCall = calls.FirstOrDefault(c => c.Direction == CallDirection.Outgoing);

        // 向きの分からない呼しか見えていないときは、着信の欄に出す。
        var undetermined = calls.FirstOrDefault(c => c.Direction == CallDirection.Unknown);
        // A call with an unknown direction fills the incoming slot only when no call of either
        // direction has been found.
        if (undetermined is not null && _session.IncomingTestCall is null && _session.OutgoingTestCall is null)
            _session.IncomingTestCall = undetermined;

        ShowCall(_session.IncomingTestCall, IncomingObserved, IncomingObservedDetail, "着信");
        ShowCall(_session.OutgoingTestCall, OutgoingObserved, OutgoingObservedDetail, "発信");
    }

    private void UpdateSettling()
    {
        var settling = _session.IsBridgeSettling;
        SettlingNotice.Visibility = settling ? Visibility.Visible : Visibility.Collapsed;
        if (settling)
            SettlingNoticeText.Text =
                $"つないだばかりです。通信が始まるまで、あと {_session.BridgeSettlingSecondsLeft} 秒ほど待ってください。" +
                "いま試しても、つなぐ設定の都合でつながりません（回線や電話機の異常ではありません）。";
        // Answers are disabled during settling, because a test call made then cannot connect.
        RangYes.IsEnabled = RangNo.IsEnabled = RangCannot.IsEnabled = !settling;
        ConnectedYes.IsEnabled = ConnectedNo.IsEnabled = !settling;
    }

    private static void ShowCall(ObservedCall? call, TextBlock headline, TextBlock detail, string label)
    {
        if (call is null)
        {
            StatusProps.SetState(headline, StatusState.Idle);
            headline.Text = $"… まだ{label}を観測していません";
            detail.Visibility = Visibility.Collapsed;
            return;
        }

        // The order of the arms matters. A channel-limit rejection wins over everything else. A
        // call with SawAnswer but not RtpBothWays gives a warning. A call that only reached
        // ringing counts as OK.
        var (text, kind) = call switch
        {
            { IsChannelLimit: true, Direction: CallDirection.Outgoing } => ("⚠ 話し中で断られました（かけた先が話し中か、回線がいっぱいです）", StatusState.Warn),
            { IsChannelLimit: true } => ("⚠ 回線がいっぱいで断られました", StatusState.Warn),
            { SawAnswer: true, RtpBothWays: true } => ("✓ つながって、声が双方向に流れました", StatusState.Ok),
            { SawAnswer: true } => ("⚠ つながりましたが、声が十分に流れていません", StatusState.Warn),
            { ReachedRinging: true } => ("✓ 呼び出しまで届きました", StatusState.Ok),
            _ => ("✕ 呼び出しまで届いていません", StatusState.Error),
        };

        StatusProps.SetState(headline, kind);
        headline.Text = text;
        detail.Text = WatchStep.DescribeCall(call);
        detail.Visibility = Visibility.Visible;
    }

    private void UpdateOutgoingTarget()
    {
        // Shows a placeholder when the number is null, empty or whitespace.
        OutgoingTarget.Text = string.IsNullOrWhiteSpace(_session.TechnicianPhoneNumber)
            ? "（番号を入れてください）"
            : WatchStep.FormatNumber(_session.TechnicianPhoneNumber);
    }

    private void OnTechnicianNumberChanged(object sender, RoutedEventArgs e)
    {
        // Keeps only digits, so "12-34" is stored as "1234". Input with no digits is ignored, so
        // clearing the box keeps the previous number.
        var digits = new string(TechnicianNumberBox.Text.Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
            return;

        _session.TechnicianPhoneNumber = digits;
        _session.Log.Add($"作業用携帯の番号を {digits} にしました");
        UpdateOutgoingTarget();
    }

    private void OnRangYes(object sender, RoutedEventArgs e) => SetRang(RangAnswer.Rang);
    private void OnRangNo(object sender, RoutedEventArgs e) => SetRang(RangAnswer.DidNotRing);
    private void OnRangCannotTest(object sender, RoutedEventArgs e) => SetRang(RangAnswer.CannotTest);   // 確かめていないのだから、鳴っていないとは書かない

    private void SetRang(RangAnswer answer)
    {
        _session.PhoneRang = answer;
        // Unanswered falls to the default arm, which clears the text and writes no log line.
        var (text, kind, word) = answer switch
        {
            RangAnswer.Rang => ("「鳴った」と回答", StatusState.Ok, "鳴った"),
            RangAnswer.DidNotRing => ("「鳴らない」と回答", StatusState.Error, "鳴らない"),
            RangAnswer.CannotTest => ("「試験できない」と回答（確かめていません）", StatusState.Idle, "試験できなかった"),
            _ => (string.Empty, StatusState.Idle, string.Empty),
        };
        RangAnswerText.Text = text;
        StatusProps.SetState(RangAnswerText, kind);
        if (word.Length > 0)
            _session.Log.Add($"作業員の回答：着信は{word}");
    }

    private void OnConnectedYes(object sender, RoutedEventArgs e) => SetConnected(true);
    private void OnConnectedNo(object sender, RoutedEventArgs e) => SetConnected(false);

    private void SetConnected(bool connected)
    {
        // Stores the answer as true or false; only Retry sets it back to null.
        _session.OutgoingConnected = connected;
        ConnectedAnswer.Text = connected ? "「つながった」と回答" : "「つながらない」と回答";
        StatusProps.SetState(ConnectedAnswer, connected ? StatusState.Ok : StatusState.Error);
        _session.Log.Add($"作業員の回答：発信は{(connected ? "つながった" : "つながらない")}");
    }
}
