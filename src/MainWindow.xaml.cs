/*
 * Hosts a step-by-step wizard that swaps one step control at a time into StepContent. One
 * ProbeSession is shared by every step, and one ProbeWatch by the watch and call test steps. Steps
 * are chained through their Completed and Aborted events: order leads to prepare, prepare with
 * consent leads to watch, then call test, then result, and a finished line check returns to
 * prepare. A pending journal means the PC's network settings are still in their working state.
 * Start-up therefore offers a restore, while abort, the line check button and closing first stop
 * the work, ask the user to unplug the cable and then restore through NetworkRestorer. A 500 ms
 * timer redraws the status bar from session state.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using HikariDenwa.Core.Cleanup;
using HikariDenwa.Core.Theme;
using HikariDenwaProbe.Diagnosis;
using HikariDenwaProbe.Network;
using HikariDenwaProbe.Wizard;
using HikariDenwaProbe.Wizard.Steps;

namespace HikariDenwaProbe
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// HasPending on this journal is treated everywhere as meaning the PC's network settings
        /// still need restoring; NetworkRestorer works from the same journal.
        /// </summary>
        private readonly RestoreJournal _journal = RestoreJournal.Open("HikariDenwaProbe");
        private readonly ProbeSession _session = new ProbeSession();
        /// <summary>
        /// Assigned in the constructor because a field initializer cannot refer to the instance
        /// fields _session and _journal.
        /// </summary>
        private readonly ProbeWatch _watch;
        private readonly DispatcherTimer _statusTimer;
        /// <summary>
        /// The step currently shown, or null after DetachCurrent until the next ShowStep.
        /// </summary>
        private WizardStep _current;

        public MainWindow()
        {
            InitializeComponent();

            // Runs before the first layout, so it only moves the window when Width and Height are
            // set; with automatic sizing ActualWidth is still 0 and the call returns early.
            WindowPlacement.CenterOnWorkArea(this);

            _watch = new ProbeWatch(_session, _journal);

            LogList.ItemsSource = _session.Log.Entries;
            // OnLogAdded checks the thread itself, so entries may be added from any thread.
            _session.Log.Added += OnLogAdded;

            _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            // DispatcherTimer ticks on the UI thread, so RefreshStatusBar can touch controls
            // directly; the timer runs from OnLoaded until OnClosing stops it.
            _statusTimer.Tick += (_, _) => RefreshStatusBar();

            Loaded += OnLoaded;
            Closing += OnClosing;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            _session.Log.Add(_session.StartedAt, "回線切り分けツールを起動しました");
            _statusTimer.Start();

            // A replay run goes straight to the watch step and skips both the pending-restore
            // offer and the order step.
            string replayCapture = ParseReplayPath();
            if (replayCapture != null)
            {
                _session.ReplayCapturePath = replayCapture;
                Title = "回線切り分けツール（キャプチャ再生）";
                ShowWatchStep();
                return;
            }

            // Leftover settings are offered for restore before any new work begins; the order step
            // follows whether or not the user accepts.
            if (_journal.HasPending)
            {
                await OfferRestoreAsync();
            }

            ShowOrderStep();
        }

        private void ShowOrderStep()
        {
            var step = new OrderStep(_session);
            step.Completed += ShowPrepareStep;
            // The async lambda lets the event start AbortAndRestoreAsync without waiting for it.
            step.Aborted += async () => await AbortAndRestoreAsync();
            ShowStep(step);
        }

        private static string ParseReplayPath()
        {
            string[] args = Environment.GetCommandLineArgs();
            // Index 0 is the executable path, and the loop stops one short so "--replay" always
            // has a following value: app --replay x returns "x", a trailing --replay is ignored,
            // and the first match wins.
            for (int i = 1; i < args.Length - 1; i++)
            {
                if (args[i] == "--replay")
                {
                    return args[i + 1];
                }
            }
            return null;
        }

        private async Task OfferRestoreAsync()
        {
            _session.Log.Add("前回の作業用のネットワーク設定が残っています");
            // Each pending journal action becomes one bullet line in the dialog text.
            string description = string.Join(Environment.NewLine, _journal.Pending.Select(a => "・" + a.Description));

            MessageBoxResult answer = MessageBox.Show(
                this,
                "前回の作業が途中で終わっています。" + Environment.NewLine +
                "パソコンのネットワーク設定が、作業用のまま残っています。" + Environment.NewLine +
                Environment.NewLine +
                description + Environment.NewLine +
                Environment.NewLine +
                "★ケーブルを抜いてから「はい」を押してください。" + Environment.NewLine +
                "　挿したまま戻すと、主装置が使うはずのアドレスをパソコンが取ってしまいます。" + Environment.NewLine +
                Environment.NewLine +
                "元に戻しますか。",
                "前回の作業が中断されています",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Answering No leaves the journal pending, so the later abort and close paths still
            // ask again.
            if (answer != MessageBoxResult.Yes)
            {
                _session.Log.Add("元に戻すのを見送りました（設定は残ったままです）");
                return;
            }

            await RestoreAsync();
        }

        private void ShowPrepareStep()
        {
            var step = new PrepareStep(_session);
            step.WatchModeSelected += OnWatchModeSelected;
            step.SwapModeSelected += OnSwapModeSelected;
            ShowStep(step);
        }

        private void OnWatchModeSelected()
        {
            // Cancel is the default button, so pressing Enter does not give consent.
            MessageBoxResult answer = MessageBox.Show(
                this,
                "お客様の電話を一時的に止める可能性があります。" + Environment.NewLine +
                Environment.NewLine +
                "やること" + Environment.NewLine +
                "・お客様の回線の途中に、このパソコンを割り込ませます" + Environment.NewLine +
                "・パソコンが止まる、蓋を閉じる、USBが抜けると電話も止まります" + Environment.NewLine +
                "・機器によっては割り込み自体を拒否され、電話が止まることがあります" + Environment.NewLine +
                Environment.NewLine +
                "危険度 高" + Environment.NewLine +
                Environment.NewLine +
                "始める前に" + Environment.NewLine +
                "・お客様の了解を得てください" + Environment.NewLine +
                "・ACアダプタをつないでください" + Environment.NewLine +
                Environment.NewLine +
                "お客様の了解を得ましたか。",
                "電話を止めずに調べます（お客様の了解が必要です）",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning,
                MessageBoxResult.Cancel);

            if (answer != MessageBoxResult.OK)
            {
                _session.Log.Add("電話を止めずに調べる手順を取りやめました（了解が得られていません）");
                return;
            }

            // The consent time is stored on the session and reused as the log entry's timestamp,
            // so both show the same moment.
            _session.WatchConsentAt = DateTime.Now;
            _session.Log.Add(_session.WatchConsentAt.Value, "お客様の了解を得て、電話を止めずに調べる手順を始めます");
            ShowWatchStep();
        }

        private void OnSwapModeSelected()
        {
            _session.Log.Add("電話を止めて調べる手順が選ばれました（この版では未対応）");
            // Nothing changes here; the user stays on the prepare step.
            MessageBox.Show(
                this,
                "電話を止めて調べる手順（ケーブルを挿し替える方式）は、この版ではまだ使えません。" + Environment.NewLine +
                Environment.NewLine +
                "ここまでの記録を保存して、詳しい人に渡してください。",
                "この版では未対応です",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void ShowWatchStep()
        {
            var step = new WatchStep(_session, _watch);
            // Watch mode then runs call test and result, all sharing the one _watch instance.
            step.Completed += ShowCallTestStep;
            step.Aborted += async () => await AbortAndRestoreAsync();
            ShowStep(step);
        }

        private void ShowCallTestStep()
        {
            var step = new CallTestStep(_session, _watch);
            step.Completed += ShowResultStep;
            step.Aborted += async () => await AbortAndRestoreAsync();
            ShowStep(step);
        }

        private void ShowLineCheckStep()
        {
            var step = new LineCheckStep(_session);
            // A finished line check returns to the prepare step.
            step.Completed += ShowPrepareStep;
            step.Aborted += async () => await AbortAndRestoreAsync();
            ShowStep(step);
        }

        private async void OnLineCheckClicked(object sender, RoutedEventArgs e)
        {
            // 回線を調べる手順へ進む前に、まず元の配線へ戻す。
            if (_watch.IsRunning || _journal.HasPending)
            {
                // Cancel is the default, so nothing is undone without an explicit OK.
                MessageBoxResult answer = MessageBox.Show(
                    this,
                    "いま回線の間にパソコンが入っています。" + Environment.NewLine +
                    "回線を調べるには、いったん元の配線に戻す必要があります。" + Environment.NewLine +
                    Environment.NewLine +
                    "元に戻してから、回線を調べる手順へ進みますか。",
                    "先に元の配線へ戻します",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning,
                    MessageBoxResult.Cancel);

                if (answer != MessageBoxResult.OK)
                {
                    return;
                }

                // When it goes through, AbortAndRestoreAsync ends by showing the prepare step,
                // which ShowLineCheckStep below then replaces.
                await AbortAndRestoreAsync();
                // A declined abort or unplug leaves the PC in the line, so the line check waits.
                if (_watch.IsRunning || _journal.HasPending)
                {
                    return;
                }
            }

            ShowLineCheckStep();
        }

        private void ShowResultStep()
        {
            var step = new ResultStep(_session);
            // Finishing the result step unwinds the work exactly as aborting it does.
            step.Completed += async () => await AbortAndRestoreAsync();
            step.Aborted += async () => await AbortAndRestoreAsync();
            ShowStep(step);
        }

        private void ShowStep(WizardStep step)
        {
            // The previous step is unsubscribed and gets OnLeave before the new one is shown, so
            // only one step drives the side buttons.
            DetachCurrent();

            _current = step;
            StepTitle.Text = step.Title;
            StepSubtitle.Text = step.Subtitle;
            StepContent.Content = step;

            WorkingNoticeBanner.Visibility = step.ShowsWorkingNotice ? Visibility.Visible : Visibility.Collapsed;

            // Subscribing before OnEnter means side-action changes raised while the step enters
            // still reach the buttons.
            step.SideActionsChanged += RefreshSideActions;
            RefreshSideActions();
            step.OnEnter();
        }

        private void DetachCurrent()
        {
            if (_current == null)
            {
                return;
            }

            _current.SideActionsChanged -= RefreshSideActions;
            _current.OnLeave();
            _current = null;
        }

        /// <summary>
        /// Rebuilds the whole bar from session state on every tick, so steps need not report
        /// changes to it. A null Link falls to the default arm and shows the Idle "—" label.
        /// </summary>
        private void RefreshStatusBar()
        {
            (string linkLabel, StatusState linkState) = _session.Link?.Verdict switch
            {
                LinkVerdict.BothConnected => ("配線 ✓ 両側", StatusState.Ok),
                LinkVerdict.OnuSideDown => ("配線 ✕ ONU側", StatusState.Error),
                LinkVerdict.PbxSideDown => ("配線 ✕ 主装置側", StatusState.Error),
                LinkVerdict.BothDown => ("配線 … 未接続", StatusState.Warn),
                _ => ("配線 —", StatusState.Idle),
            };
            SetBarItem(BarLinkLamp, BarLinkText, linkState, linkLabel);

            // A non-null BridgeId shows as Warn; RestoreAsync clears it only when every action was
            // restored.
            bool bridgeOn = _session.BridgeId != null;
            SetBarItem(BarBridgeLamp, BarBridgeText, bridgeOn ? StatusState.Warn : StatusState.Idle, bridgeOn ? "つなぐ設定 有" : "つなぐ設定 無");
            SetBarItem(BarWatchLamp, BarWatchText, _session.Watching ? StatusState.Ok : StatusState.Idle, _session.Watching ? "見張り 稼働" : "見張り 停止");

            // The verdict is re-evaluated from fresh evidence on each tick; when the conclusion is
            // none of the four listed, LineConfirmedHealthy chooses between "回線OK" and "—".
            ProbeConclusion conclusion = ProbeVerdict.Evaluate(_session.ToEvidence()).Conclusion;
            (string verdictLabel, StatusState verdictState) = conclusion switch
            {
                ProbeConclusion.LineBad => ("判定 回線", StatusState.Error),
                ProbeConclusion.TerminalBad => ("判定 端末", StatusState.Error),
                ProbeConclusion.BothNormal => ("判定 正常", StatusState.Ok),
                ProbeConclusion.Inconclusive => ("判定 不明", StatusState.Warn),
                _ => _session.LineConfirmedHealthy
                    ? ("判定 回線OK", StatusState.Ok)
                    : ("判定 —", StatusState.Idle),
            };
            SetBarItem(BarVerdictLamp, BarVerdictText, verdictState, verdictLabel);

            // The format rounds, so 100 seconds (1.67 minutes) shows as 2.
            ElapsedText.Text = $"開始から {(DateTime.Now - _session.StartedAt).TotalMinutes:0} 分";
        }

        private static void SetBarItem(Ellipse lamp, TextBlock text, StatusState state, string label)
        {
            // Lamp and label receive the same State, so both follow one status.
            StatusProps.SetState(lamp, state);
            StatusProps.SetState(text, state);
            text.Text = label;
        }

        private void RefreshSideActions()
        {
            // ShowIf also disables, so a hidden button cannot be invoked; with no current step
            // every optional button is hidden and the default labels apply.
            ShowIf(ManualStartButton, _current?.CanStartManually ?? false);
            ShowIf(RetryButton, _current?.CanRetry ?? false);
            RetryButton.Content = _current?.RetryLabel ?? "やり直す";
            // The line check button is hidden only while the line check step itself is shown.
            ShowIf(LineCheckButton, _current is not LineCheckStep);
            AbortButton.Content = _current?.AbortLabel ?? "中断して元に戻す";

            string primary = _current?.PrimaryActionLabel;
            PrimaryButton.Content = primary ?? string.Empty;
            // A null label hides the primary button; CanAdvance alone decides whether it is
            // enabled.
            PrimaryButton.Visibility = primary == null ? Visibility.Collapsed : Visibility.Visible;
            PrimaryButton.IsEnabled = _current?.CanAdvance ?? false;
        }

        private void OnPrimaryClicked(object sender, RoutedEventArgs e)
        {
            _current?.Advance();
        }

        private static void ShowIf(Button button, bool visible)
        {
            button.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            button.IsEnabled = visible;
        }

        private void OnManualStartClicked(object sender, RoutedEventArgs e)
        {
            _session.Log.Add("手動で始めました");
            _current?.StartManually();
        }

        private void OnRetryClicked(object sender, RoutedEventArgs e)
        {
            _session.Log.Add("やり直しました");
            _current?.Retry();
        }

        private async void OnAbortClicked(object sender, RoutedEventArgs e)
        {
            await AbortAndRestoreAsync();
        }

        private void OnLogAdded(ProbeLogEntry entry)
        {
            // Off the UI thread the call re-posts itself to the dispatcher and runs again there,
            // so Push and ScrollIntoView only ever run on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnLogAdded(entry)));
                return;
            }

            _session.Log.Push(entry);
            LogList.ScrollIntoView(entry);
        }

        private async Task AbortAndRestoreAsync()
        {
            // With no current step the comparison is null == false, which is false, so the abort
            // proceeds; only an explicit false from the step stops it.
            if (_current?.ConfirmAbort() == false)
            {
                return;
            }

            // The step is left and the watch stopped before the restore prompt, so neither is
            // running while the dialog waits.
            DetachCurrent();

            _watch.Stop();

            if (_journal.HasPending)
            {
                MessageBoxResult answer = MessageBox.Show(
                    this,
                    "ケーブルを抜いて、元の配線に戻してください。" + Environment.NewLine +
                    Environment.NewLine +
                    "★先にケーブルを抜くこと。" + Environment.NewLine +
                    "　挿したまま設定を戻すと、主装置が使うはずのアドレスをパソコンが取ってしまい、" + Environment.NewLine +
                    "　お客様の電話が使えなくなります。" + Environment.NewLine +
                    Environment.NewLine +
                    "ケーブルを抜きましたか。",
                    "元に戻します",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning,
                    MessageBoxResult.Cancel);

                // Declining keeps the journal pending and BridgeId set, and returns to the prepare
                // step.
                if (answer != MessageBoxResult.OK)
                {
                    _session.Log.Add("元に戻すのを取りやめました（設定は残ったままです）");
                    ShowPrepareStep();
                    return;
                }

                await RestoreAsync();
            }

            // Reached when nothing was pending or after a restore attempt, whether it succeeded or
            // not.
            ShowPrepareStep();
        }

        private async Task RestoreAsync()
        {
            // Every outcome message is both written to the log and shown in the dialog below.
            var restorer = new NetworkRestorer(_journal);
            NetworkRestorer.Outcome outcome = await restorer.RestoreAllAsync();

            foreach (string message in outcome.Messages)
            {
                _session.Log.Add(message);
            }

            // After a partial failure BridgeId stays set, so the status bar keeps showing the
            // setting as present.
            if (outcome.AllRestored)
            {
                _session.BridgeId = null;
            }

            MessageBox.Show(
                this,
                string.Join(Environment.NewLine, outcome.Messages) + Environment.NewLine +
                Environment.NewLine +
                (outcome.AllRestored
                    ? "パソコンのネットワーク設定は元に戻りました。"
                    : "元に戻せなかったものがあります。ネットワークの設定を確認できる人に相談してください。"),
                outcome.AllRestored ? "元に戻しました" : "元に戻せませんでした",
                MessageBoxButton.OK,
                outcome.AllRestored ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Work is stopped before asking. If the close is cancelled below, the timer restarts and
            // the prepare step is shown again, as when an abort is declined.
            DetachCurrent();
            _watch.Stop();
            _statusTimer.Stop();

            // With nothing pending the window closes without a prompt.
            if (!_journal.HasPending)
            {
                return;
            }

            MessageBoxResult answer = MessageBox.Show(
                this,
                "パソコンのネットワーク設定が、作業用のまま残っています。" + Environment.NewLine +
                "元に戻してから終了しますか。" + Environment.NewLine +
                Environment.NewLine +
                "★先にケーブルを抜いてください。" + Environment.NewLine +
                Environment.NewLine +
                "「いいえ」を選ぶと設定が残ったままになります（次回起動時にまた確認します）。",
                "終了する前に",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning);

            // Cancel is the only answer that keeps the window open; No closes and leaves the
            // settings pending.
            if (answer == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
                _statusTimer.Start();
                ShowPrepareStep();
                return;
            }

            if (answer == MessageBoxResult.Yes)
            {
                var restorer = new NetworkRestorer(_journal);
                // The restore is awaited synchronously because the close goes ahead as soon as
                // this handler returns.
                NetworkRestorer.Outcome outcome = restorer.RestoreAllAsync().GetAwaiter().GetResult();
                // On a partial failure the messages are shown, but the window still closes.
                if (!outcome.AllRestored)
                {
                    MessageBox.Show(
                        this,
                        string.Join(Environment.NewLine, outcome.Messages),
                        "元に戻せませんでした",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
        }
    }
}
