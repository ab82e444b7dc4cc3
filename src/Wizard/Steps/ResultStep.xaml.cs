/*
 * Final wizard step that shows what a probe session found and saves it as a record. On entry it
 * turns the session's evidence into a verdict, colours the verdict box, and fills the funnel,
 * contract comparison, confirmed-items and next-action lists, then logs the headline. The primary
 * action saves a report and keeps its path. That path decides whether aborting needs confirmation
 * and whether the folder can be opened.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using HikariDenwa.Core.Theme;
using HikariDenwaProbe.Diagnosis;
using HikariDenwaProbe.Order;

namespace HikariDenwaProbe.Wizard.Steps;

/// <summary>結果。3 層の証拠と「発注どおりの回線か」を、用語を置き換えずに並べる。</summary>
public partial class ResultStep : WizardStep
{
    private readonly ProbeSession _session;
    /// <summary>
    /// Null until a save succeeds. While null, aborting asks first and the open-folder handler does
    /// nothing.
    /// </summary>
    private string? _savedPath;

    public ResultStep(ProbeSession session)
    {
        _session = session;
        InitializeComponent();
    }

    public override string Title => "手順 3/3 — 結果";
    public override string Subtitle => "分かったことと、分からなかったことです";
    public override string AbortLabel => "終わって元に戻す";
    public override string PrimaryActionLabel => "記録を保存";
    public override bool CanAdvance => true;

    /// <summary>
    /// The primary action saves instead of moving on. Because CanAdvance is always true, each press
    /// saves again and replaces the stored path.
    /// </summary>
    public override void Advance() => Save();

    public override bool ConfirmAbort()
    {
        // After a successful save, aborting goes ahead without a prompt.
        if (_savedPath is not null) return true;
        // No is the default button, so only an explicit Yes lets the user leave without saving.
        var answer = MessageBox.Show(
            Window.GetWindow(this)!,
            "記録をまだ保存していません。" + Environment.NewLine +
            "答えが出ていなくても、ここまでの記録は次に調べる人の材料になります。" + Environment.NewLine + Environment.NewLine +
            "保存せずに終わりますか。",
            "記録を保存していません",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        return answer == MessageBoxResult.Yes;
    }

    public override void OnEnter()
    {
        var evidence = _session.ToEvidence();
        var verdict = ProbeVerdict.Evaluate(evidence);

        VerdictHeadline.Text = verdict.Headline;
        VerdictReason.Text = verdict.Reason;
        // BothNormal maps to Ok, a line or terminal fault to Error, and Inconclusive to Warn. Any
        // other conclusion falls back to Idle.
        StatusProps.SetState(VerdictBox,
            verdict.Conclusion switch
            {
                ProbeConclusion.BothNormal => StatusState.Ok,
                ProbeConclusion.LineBad or ProbeConclusion.TerminalBad => StatusState.Error,
                ProbeConclusion.Inconclusive => StatusState.Warn,
                _ => StatusState.Idle,
            });

        // どこで止まっているかを、上から順に並べる
        var funnel = ProbeFunnel.Build(_session.LineInfo, evidence, _session.AudioQuality);
        // Each funnel stage becomes one display row, with its FunnelState turned into a
        // StatusState by ToStatus.
        FunnelList.ItemsSource = funnel
            .Select(s => new FunnelRow(s.Name, ToStatus(s.State), s.Summary, s.Detail))
            .ToList();

        ShowContractComparison();

        ConfirmedList.ItemsSource = BuildConfirmedList();
        NextActionList.ItemsSource = verdict.NextActions.Select(a => "・" + a).ToList();

        _session.Log.Add($"結果：{verdict.Headline}");
    }

    /// <summary>
    /// 発注どおりかを示す。一致したか食い違ったかだけを言う。誰の責任かは判定しない。
    /// </summary>
    private void ShowContractComparison()
    {
        var comparison = _session.ContractComparison;

        // With no comparison, the reason is shown and the findings list is cleared, so rows from
        // an earlier visit do not linger.
        if (!comparison.Compared)
        {
            ContractSummary.Text = "照合していません（" + comparison.Reason + "）";
            ContractFindings.ItemsSource = null;
            return;
        }

        // May be null; then the summary has no second line. With two findings the summary reads
        // "食い違いが 2 件あります。", followed by the expectation on a new line.
        var expectation = OrderReconciliation.DescribeChannelExpectation(_session.Order);

        if (comparison.Findings.Count == 0)
        {
            ContractSummary.Text =
                "指示された番号と、この回線の番号は一致しました。" +
                (expectation is null ? "" : "\n" + expectation);
            ContractFindings.ItemsSource = null;
            return;
        }

        ContractSummary.Text = $"食い違いが {comparison.Findings.Count} 件あります。" +
                               (expectation is null ? "" : "\n" + expectation);
        ContractFindings.ItemsSource = comparison.Findings;
    }

    /// <summary>
    /// Any funnel state other than Ok or Bad shows as Idle.
    /// </summary>
    private static StatusState ToStatus(FunnelState state) => state switch
    {
        FunnelState.Ok => StatusState.Ok,
        FunnelState.Bad => StatusState.Error,
        _ => StatusState.Idle,
    };

    /// <summary>
    /// 確かめられたことだけを並べる。<c>❓</c> は「確かめられなかった」を意味し、
    /// 悪いことを確かめたという意味にはならない。
    /// </summary>
    private List<string> BuildConfirmedList()
    {
        var items = new List<string>();

        // A null Link counts as unconfirmed, the same as any verdict other than BothConnected.
        items.Add(_session.Link?.Verdict == Network.LinkVerdict.BothConnected
            ? "✓ ケーブル　両側つながりました"
            : "❓ ケーブル　両側の接続を確かめられていません");

        items.Add(_session.LineConfirmedHealthy
            ? "✓ 電話の登録　成立しました（回線は正常です）"
            : "❓ 電話の登録　成立を確かめられていません");

        items.Add(_session.LinePhoneNumbers.Count > 0
            ? "✓ 電話番号　" + string.Join(" / ", _session.LinePhoneNumbers.Select(WatchStep.FormatNumber))
            : "❓ 電話番号　読み取れませんでした");

        // Only DidNotRing gives ✕. CannotTest and an unanswered question both give ❓.
        items.Add(_session.PhoneRang switch
        {
            RangAnswer.Rang => "✓ 着信　電話が鳴りました",
            RangAnswer.DidNotRing => "✕ 着信　電話が鳴りませんでした",
            RangAnswer.CannotTest => "❓ 着信　この場では試験できませんでした",
            _ => "❓ 着信　電話をかけて確かめていません",
        });

        // Three cases: true and false are the caller's answers, and null means the outgoing call
        // was not tried.
        items.Add(_session.OutgoingConnected switch
        {
            true => "✓ 発信　つながりました",
            false => "✕ 発信　つながりませんでした",
            _ => "❓ 発信　電話をかけてもらえていません",
        });

        // 同時に使える数は、この道具では数えられない
        items.Add("❓ 同時に使える数　電話を止めずに調べる方法では数えられません");

        // The list always holds six lines, in a fixed order.
        return items;
    }

    private void Save()
    {
        try
        {
            // The verdict is recomputed from the session's current evidence rather than taken from
            // what OnEnter displayed.
            var verdict = ProbeVerdict.Evaluate(_session.ToEvidence());
            _savedPath = ProbeReport.Save(_session, verdict);
            SavedPath.Text = "保存しました：" + _savedPath;
            SavedPath.Visibility = Visibility.Visible;
            OpenFolderButton.IsEnabled = true;
            _session.Log.Add($"記録を保存しました（{_savedPath}）");
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this)!,
                "記録を保存できませんでした。" + Environment.NewLine + ex.Message,
                "保存できませんでした", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        if (_savedPath is null) return;
        // Explorer's /select switch opens the containing folder with the file highlighted. The
        // path is quoted so spaces do not split the argument.
        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + _savedPath + "\"")
        {
            UseShellExecute = true,
        });
    }
}
