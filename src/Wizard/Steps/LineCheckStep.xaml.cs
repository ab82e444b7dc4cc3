/*
 * Runs the line check step of the wizard. A one-second DispatcherTimer polls the ONU-side adapter
 * held in the shared ProbeSession, and the first time the cable link comes up it starts the check
 * on its own. RunAsync stops runs from overlapping and sets the _running and _done flags, which
 * the wizard reads through CanStartManually, CanRetry and CanAdvance. The check reads the
 * adapter's IPv4 address and stops early with a warning if there is none or if DHCP is off. It
 * reports no response when the address is self-assigned, and otherwise queries LineInfoClient with
 * a ten-second timeout, storing, logging and displaying the outcome.
 */
using HikariDenwa.Core.Network;
using HikariDenwa.Core.Theme;
using HikariDenwaProbe.LineInfo;
using HikariDenwaProbe.Network;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace HikariDenwaProbe.Wizard.Steps;

/// <summary>
/// 回線を調べる手順。ONUに直接つないで、回線から情報を読み取る。
/// 結果はNTTへ連絡する時に添える記録として残す。
/// </summary>
public partial class LineCheckStep : WizardStep
{
    private readonly ProbeSession _session;
    /// <summary>
    /// Ticks on the UI dispatcher, so PollLink, and any run it starts, touch controls on the UI
    /// thread. It only ticks between OnEnter and OnLeave.
    /// </summary>
    private readonly DispatcherTimer _linkTimer;
    /// <summary>
    /// While this is set, RunAsync returns at once, so the timer, manual start and retry cannot
    /// stack runs on top of each other.
    /// </summary>
    private bool _running;
    /// <summary>
    /// RunAsync's finally block sets this even after an early exit or an exception, so advancing
    /// and retrying become possible after any attempt.
    /// </summary>
    private bool _done;
    /// <summary>
    /// Stays set across OnLeave and OnEnter, so the automatic run happens once per instance of this
    /// step until Retry.
    /// </summary>
    private bool _attempted; // ケーブル接続で自動実行した後に、もう一度走らせないため

    public LineCheckStep(ProbeSession session)
    {
        _session = session;
        InitializeComponent();

        _linkTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _linkTimer.Tick += (_, _) => PollLink();
    }

    public override string Title => "回線を調べます";
    public override string Subtitle => "ONUに直接つないで、この回線がどう動いているかを読み取ります";

    public override bool CanStartManually => !_running;
    public override bool CanRetry => _done && !_running;
    public override string? PrimaryActionLabel => _done ? "次へ" : null;
    public override bool CanAdvance => _done;

    public override void OnEnter()
    {
        _session.Log.Add("回線を調べる手順に入りました");
        _linkTimer.Start();
        // Polls once right away so the lamp shows the current state without waiting a second. If
        // the link is already up, this also starts the run.
        PollLink();
    }

    public override void OnLeave() => _linkTimer.Stop();

    public override async void StartManually() => await RunAsync();

    public override void Retry()
    {
        // RunAsync sets _attempted again before its first await, so the timer does not start a
        // second run while this one is in flight.
        _done = false;
        _attempted = false;
        // Hides the number readout and verdict from the previous run. The status rows are
        // overwritten as the new run reaches them.
        ReadoutBox.Visibility = ResultBox.Visibility = Visibility.Collapsed;
        RaiseSideActionsChanged();
        _ = RunAsync();
    }

    // ----- ケーブルの差し込みを待つ -----------------------------------

    private void PollLink()
    {
        var adapter = _session.OnuSideAdapter;
        // A missing adapter is shown as a warning, not as a line fault, and no run is started.
        if (adapter == null)
        {
            SetRow(LinkLamp, LinkState, LinkStateDetail, StatusState.Warn,
                "⚠ LANアダプタが見つかりません",
                "USB-LANアダプタを挿してください。回線の異常ではありません。");
            return;
        }

        var up = IsLinkUp(adapter);
        SetRow(LinkLamp, LinkState, LinkStateDetail,
            up ? StatusState.Ok : StatusState.Idle,
            up ? "✓ ケーブルがつながりました" : "… ケーブルがつながるのを待っています",
            up ? $"{adapter.Name} を使います。" : "ONUの電話用ポートから来ているケーブルを挿してください。");

        // Auto-runs only on the first link-up. After that, a new run needs Retry or a manual
        // start.
        if (up && !_attempted) _ = RunAsync();
    }

    // ----- 実行 ---------------------------------------------------------

    private async Task RunAsync()
    {
        if (_running) return;
        _running = true;
        // Set before the await so that timer ticks arriving while the query is pending do not
        // start another run.
        _attempted = true;
        // Refreshes the wizard's buttons right away, since CanStartManually now returns false.
        RaiseSideActionsChanged();

        try
        {
            await RunCoreAsync();
        }
        finally
        {
            _running = false;
            // Runs in finally so the step can be retried or left even if RunCoreAsync returns
            // early or throws.
            _done = true;
            RaiseSideActionsChanged();
        }
    }

    private async Task RunCoreAsync()
    {
        var adapter = _session.OnuSideAdapter;
        // Returns without output because PollLink already shows the missing-adapter row. The
        // finally in RunAsync still marks the step done.
        if (adapter == null) return;

        // 1) アダプタのアドレス
        var ip = FindIPv4(adapter);

        // No address at all means the PC side is not ready. This is worded as a warning, not as a
        // line fault.
        if (ip == null)
        {
            SetRow(AddressLamp, AddressState, AddressStateDetail, StatusState.Warn,
                "⚠ アドレスがありません",
                "アダプタがIP自動取得になっているか確かめてください。");
            ShowResult(StatusState.Warn,
                "パソコン側の準備ができていません",
                "回線の異常とは限りません。パソコンのネットワーク設定をIP自動取得に戻してから、もう一度お試しください。");
            return;
        }

        // 2) IP自動取得が有効か。
        //    無効なまま「応答なし」として報告すると、問題のない回線を障害として申告することになるため、
        //    有効な場合だけ回線へ問い合わせる。
        if (!IsDhcpEnabled(adapter))
        {
            SetRow(AddressLamp, AddressState, AddressStateDetail, StatusState.Warn,
                "⚠ このパソコンがアドレスを要求していません",
                "アダプタがIP自動取得になっていません。回線には一度も問い合わせていません。");
            ShowResult(StatusState.Warn,
                "パソコン側の準備ができていません",
                "回線の異常ではありません。パソコンのネットワーク設定が「IP自動取得」になっていないため、回線に問い合わせができていません。\nNIC管理ツールで「IP自動取得へ戻す」を行ってから、もう一度お試しください。");
            _session.Log.Add($"IP自動取得が無効です（{adapter.Name}）。回線へ問い合わせていません");
            return;
        }

        // DHCP要求が失敗すると Windows は自前で 169.254.x.x（自動プライベートIP）を付ける。
        // これは「回線に到達できなかった」時にしか出ないので、回線への到達性の証拠として使える。
        if (IsSelfAssigned(ip))
        {
            SetRow(AddressLamp, AddressState, AddressStateDetail, StatusState.Error,
                "✕ 回線からアドレスをもらえていません",
                $"パソコンが仮のアドレス（{ip}）を自分で付けています。問い合わせても誰も答えていません。");
            ShowResult(StatusState.Error,
                "✕ 回線から応答がありません",
                "ケーブルはつながっていますが、回線が応答しません。\n" +
                "・ケーブルがONUの電話用ポートに挿さっているか確かめてください\n" +
                "・ONUの電源が入っているか確かめてください\n" +
                "・直らなければ、この記録を添えてNTTへ連絡してください");
            _session.Log.Add($"回線からアドレスをもらえていません（仮のアドレス {ip}）");
            return;
        }

        // Reached only when DHCP is on and the address is not self-assigned, so it is taken as an
        // address handed out by the line.
        SetRow(AddressLamp, AddressState, AddressStateDetail, StatusState.Ok,
            "✓ アドレスをもらいました", $"{ip} を受け取っています。");

        // 3) 問い合わせ
        SetRow(InfoLamp, InfoState, InfoStateDetail, StatusState.Idle,
            "… 回線の情報を読み取っています", "しばらくお待ちください。");
        _session.Log.Add($"回線へ問い合わせます（{adapter.Name} / {ip}）");

        // Sends the client's progress messages into the same session log as this step's own
        // entries.
        var result = await LineInfoClient.FetchAsync(ip,
            message => _session.Log.Add(message),
            TimeSpan.FromSeconds(10));

        // Stored on the shared session whatever the outcome, so other holders of the session can
        // read it.
        _session.LineInfo = result;
        _session.Log.Add($"回線の問い合わせ結果：{result.Message}");

        ApplyResult(result);
        // Updates the buttons as soon as the verdict is shown. The finally in RunAsync sets the
        // same state again.
        _done = true;
        RaiseSideActionsChanged();
    }

    private void ApplyResult(LineInfoResult result)
    {
        // Filled for every outcome, with a placeholder when the client gives no detail.
        DetailText.Text = result.Detail ?? "(詳細はありません)";

        switch (result.Outcome)
        {
            case LineInfoOutcome.Success:
                var snapshot = result.Snapshot;
                // A success with no snapshot, or without phone service, is reported as service not
                // provisioned rather than as a healthy line.
                if (snapshot != null && snapshot.HasPhoneService)
                {
                    SetRow(InfoLamp, InfoState, InfoStateDetail, StatusState.Ok,
                        "✓ 回線の情報を読み取りました", null);
                    ShowNumbers(snapshot);
                    ShowResult(StatusState.Ok, "✓ 回線は正常です",
                        "ひかり電話が開通していて、電話番号も読み取れました。\n回線側に問題はありません。主装置のほうを疑ってください。");
                }
                else
                {
                    SetRow(InfoLamp, InfoState, InfoStateDetail, StatusState.Error,
                        "✕ 電話番号が入っていません", "回線はつながっていますが、ひかり電話の情報がありません。");
                    ShowResult(StatusState.Error, "✕ ひかり電話が開通していないようです",
                        "回線そのものはつながっていますが、電話番号などの情報が回線から降りてきません。\n開通の手続きが済んでいない可能性があります。この記録を添えてNTTへ連絡してください。");
                }
                break;

            case LineInfoOutcome.NoResponse:
                SetRow(InfoLamp, InfoState, InfoStateDetail, StatusState.Error,
                    "✕ 回線から返事がありません", "問い合わせに応答がありません。");
                ShowResult(StatusState.Error, "✕ 回線に問題がありそうです",
                    "ONUに問い合わせても返事がありません。\n" +
                    "・ONUの電源が入っているか確かめてください\n" +
                    "・ケーブルが電話用のポートに挿さっているか確かめてください\n" +
                    "・直らなければ、この記録を添えてNTTへ連絡してください");
                break;

            case LineInfoOutcome.Rejected:
                SetRow(InfoLamp, InfoState, InfoStateDetail, StatusState.Error,
                    "✕ 回線が問い合わせを断りました", null);
                ShowResult(StatusState.Error, "✕ 回線に問題がありそうです",
                    "回線が問い合わせを受け付けませんでした。契約の状態をNTTに確認してもらってください。");
                break;

            case LineInfoOutcome.NotReady:
                SetRow(InfoLamp, InfoState, InfoStateDetail, StatusState.Warn,
                    "⚠ 問い合わせできませんでした", result.Message);
                // The client's message is shown in the row detail and also appended to the verdict
                // text.
                ShowResult(StatusState.Warn, "パソコン側の準備ができていません",
                    "回線の異常とは限りません。" + result.Message);
                break;

            // Catches any outcome not handled above and asks the user to retry.
            default:
                SetRow(InfoLamp, InfoState, InfoStateDetail, StatusState.Warn,
                    "⚠ 読み取りに失敗しました", result.Message);
                ShowResult(StatusState.Warn, "判定できませんでした",
                    "もう一度お試しください。繰り返す場合は、この記録を詳しい人に渡してください。");
                break;
        }
    }

    // ----- 表示 ---------------------------------------------------------

    private void ShowNumbers(LineInfoSnapshot snapshot)
    {
        var list = new List<string>();
        // Shows the contracted number first, then each additional number in order. ReadoutBox is
        // shown even when the list is empty.
        if (snapshot.ContractedNumber != null) list.Add($"電話番号　　{Format(snapshot.ContractedNumber)}");
        foreach (var n in snapshot.AdditionalNumbers) list.Add($"追加番号　　{Format(n)}");
        NumberList.ItemsSource = list;
        ReadoutBox.Visibility = Visibility.Visible;
    }

    private void ShowResult(StatusState state, string headline, string detail)
    {
        StatusProps.SetState(ResultBox, state);
        ResultHeadline.Text = headline;
        ResultDetail.Text = detail;
        ResultBox.Visibility = Visibility.Visible;
    }

    private static string Format(string number) =>
        number.Length == 10 ? $"{number[..2]}-{number.Substring(2, 4)}-{number[6..]}" : number;

    private static bool IsLinkUp(WiredAdapter adapter) => LinkProbe.IsUp(adapter);

    private static bool IsDhcpEnabled(WiredAdapter adapter)
    {
        try
        {
            // Null from a missing adapter or missing IPv4 properties falls through to true.
            return LinkProbe.Find(adapter)?.GetIPProperties().GetIPv4Properties()?.IsDhcpEnabled
                   // 確認できない時は「無効」と断定せず、問い合わせを行う
                   ?? true;
        }
        catch (Exception)
        {
            // A failure to read the properties also counts as enabled, so the line is still
            // queried.
            return true;
        }
    }

    private static bool IsSelfAssigned(IPAddress address) => AdapterRoles.IsSelfAssigned(address);

    private static IPAddress? FindIPv4(WiredAdapter adapter)
    {
        var nic = LinkProbe.Find(adapter);
        // Returns the first non-loopback IPv4 unicast address, or null when the adapter is not
        // found. A 169.254.x.x address can be returned here, which is why RunCoreAsync checks
        // IsSelfAssigned afterwards.
        return nic?.GetIPProperties().UnicastAddresses
                   .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                                        && !IPAddress.IsLoopback(a.Address))?.Address;
    }

    private static void SetRow(Ellipse lamp, TextBlock headline, TextBlock detail,
                               StatusState state, string headlineText, string? detailText)
    {
        StatusProps.SetState(lamp, state);
        StatusProps.SetState(headline, state);
        headline.Text = headlineText;
        detail.Text = detailText ?? string.Empty;
        // Collapses the detail line when there is no text, so the row takes a single line.
        detail.Visibility = string.IsNullOrEmpty(detailText) ? Visibility.Collapsed : Visibility.Visible;
    }
}
