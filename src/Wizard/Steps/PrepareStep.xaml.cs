/*
 * Polls the wired network adapters every two seconds while this wizard step is shown and lists the
 * usable and excluded ones with status lamps. It decides which adapter is the ONU side and which
 * is the PBX side, and stores both on the shared ProbeSession. The choice is automatic until the
 * user swaps the two or picks them by hand, and after that refreshes stop overriding it. The mode
 * buttons only raise events for subscribers, and a small record at the end hides a funnel row's
 * detail line when the detail is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using HikariDenwa.Core.Network;
using HikariDenwa.Core.Theme;
using HikariDenwaProbe.Network;

namespace HikariDenwaProbe.Wizard.Steps;

public partial class PrepareStep : WizardStep
{
    private readonly ProbeSession _session;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Guards against overlapping refreshes: a tick that arrives while an enumeration is still
    /// awaited is dropped.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Set by a manual pick or swap and never cleared here, so later automatic Decide results stop
    /// overwriting the session adapters and RoleText.
    /// </summary>
    private bool _rolesPicked;

    /// <summary>
    /// True while this code sets picker sources or selections itself, so OnPickChanged ignores
    /// those changes.
    /// </summary>
    private bool _suspendPick;

    public PrepareStep(ProbeSession session)
    {
        _session = session;
        InitializeComponent();
        // DispatcherTimer ticks on the UI thread, so Refresh can touch controls directly.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += (_, _) => Refresh();
    }

    public override string Title => "回線切り分けツール";
    public override string Subtitle => "悪いのは回線か、端末かを調べます";

    /// <summary>平常時モードを選んだ（次の工程へ）。</summary>
    public event Action? WatchModeSelected;

    /// <summary>入れ替えモードを選んだ（次の工程へ）。</summary>
    public event Action? SwapModeSelected;

    public override void OnEnter()
    {
        // Refreshing immediately fills the list without waiting for the first two-second tick.
        Refresh();
        _timer.Start();
    }

    public override void OnLeave() => _timer.Stop();

    private async void Refresh()
    {
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            await RefreshCoreAsync();
        }
        finally
        {
            _refreshing = false;
        }
    }

    private async Task RefreshCoreAsync()
    {
        // Enumeration runs on the thread pool, and the await resumes on the dispatcher so the rest
        // updates controls safely.
        var adapters = await Task.Run(NetworkAdapters.EnumerateWired);
        var usable = adapters.Where(a => a.IsUsable).ToList();

        var items = new List<AdapterListItem>();
        items.AddRange(usable.Select(a => new AdapterListItem(
            a.IsLinkUp ? StatusState.Ok : StatusState.Unknown,
            "✓ " + a.Name,
            a.IsLinkUp ? a.Description + "　ケーブルつながっています" : a.Description)));

        var excluded = adapters.Where(a => !a.IsUsable).ToList();
        // Excluded adapters are listed one by one with their reason only when nothing is usable.
        // Otherwise they collapse into one row, e.g. three excluded gives "✕ 使えない線が3つあります".
        if (usable.Count == 0)
        {
            items.AddRange(excluded.Select(a => new AdapterListItem(
                StatusState.Idle, "✕ " + a.Name, a.ExclusionReason ?? "この作業には使えません")));
        }
        else if (excluded.Count > 0)
        {
            items.Add(new AdapterListItem(StatusState.Idle,
                $"✕ 使えない線が{excluded.Count}つあります",
                string.Join("、", excluded.Select(a => a.Name)) + "（無線LANや、社内LANに使われている線）"));
        }

        AdapterList.ItemsSource = items;

        var (summary, state) = usable.Count switch
        {
            0 => ("⚠ 使える有線LANアダプタが見つかりません", StatusState.Warn),
            1 => ("✓ 有線LANアダプタが1つ見つかりました", StatusState.Ok),
            _ => ($"✓ 有線LANアダプタが{usable.Count}つ見つかりました", StatusState.Ok),
        };

        ShowIf(InsertPrompt, usable.Count == 0);
        DetectionSummary.Text = summary;
        StatusProps.SetState(DetectionSummary, state);
        StatusProps.SetState(DetectionLamp, state);

        // Two or more usable adapters show the mode choice, exactly one shows the single-adapter
        // panel, and zero shows only the insert prompt.
        ChoicePanel.Visibility = usable.Count >= 2 ? Visibility.Visible : Visibility.Collapsed;
        SingleAdapterPanel.Visibility = usable.Count == 1 ? Visibility.Visible : Visibility.Collapsed;

        if (usable.Count >= 2)
        {
            // When Decide returns null, nothing below runs and RolePanel keeps whatever visibility
            // it already had.
            var roles = AdapterRoles.Decide(usable);
            if (roles is not null)
            {
                // Automatic roles are reapplied on every tick until the user makes a choice.
                if (!_rolesPicked)
                {
                    _session.OnuSideAdapter = roles.OnuSide;
                    _session.PbxSideAdapter = roles.PbxSide;
                    RoleText.Text = roles.Reason;
                    StatusProps.SetState(RoleText, roles.Confident ? StatusState.Ok : StatusState.Unknown);
                }

                RolePanel.Visibility = Visibility.Visible;
                // Pickers appear only when Decide is unsure and there are more than two adapters.
                // With exactly two, the swap button covers the only other assignment. For example,
                // three adapters with Confident false give picking true and hide the swap button.
                var picking = !roles.Confident && usable.Count > 2;
                ShowIf(SwapRolesButton, !picking);
                ShowIf(PickPanel, picking);
                if (picking)
                {
                    FillPickers(usable);
                }
            }
        }
        else if (usable.Count == 1)
        {
            // This runs every tick regardless of _rolesPicked, so a single adapter always becomes
            // the ONU side and the PBX side is cleared.
            _session.OnuSideAdapter = usable[0];
            _session.PbxSideAdapter = null; // 従来方式
            RolePanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            RolePanel.Visibility = Visibility.Collapsed;
        }
    }

    private void FillPickers(IReadOnlyList<WiredAdapter> usable)
    {
        _suspendPick = true;
        try
        {
            // The lists are reassigned only when the Id sequence changes, so a tick does not reset
            // the combo boxes while the user has them open.
            if (OnuPick.ItemsSource is not IReadOnlyList<WiredAdapter> previous ||
                !previous.Select(a => a.Id).SequenceEqual(usable.Select(a => a.Id)))
            {
                OnuPick.ItemsSource = usable;
                PbxPick.ItemsSource = usable;
            }
            // Items are matched by Id rather than by reference. If the session adapter is absent,
            // FirstOrDefault yields null and clears the selection.
            OnuPick.SelectedItem = usable.FirstOrDefault(a => a.Id == _session.OnuSideAdapter?.Id);
            PbxPick.SelectedItem = usable.FirstOrDefault(a => a.Id == _session.PbxSideAdapter?.Id);
        }
        finally
        {
            _suspendPick = false;
        }
    }

    private void OnPickChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suspendPick || OnuPick.ItemsSource is not IReadOnlyList<WiredAdapter> usable)
        {
            return;
        }

        var onu = OnuPick.SelectedItem as WiredAdapter;
        var pbx = PbxPick.SelectedItem as WiredAdapter;

        // 同じ線は選べない — いじった側を先に動かして、もう一方をその隣に回す
        if (onu is not null && pbx is not null && onu.Id == pbx.Id)
        {
            // If the user sets ONU to B while PBX is already B, PBX moves to the first usable
            // adapter that is not B.
            var other = usable.FirstOrDefault(a => a.Id != onu.Id);
            _suspendPick = true;
            try
            {
                if (sender == OnuPick)
                {
                    PbxPick.SelectedItem = other;
                    pbx = other;
                }
                else
                {
                    OnuPick.SelectedItem = other;
                    onu = other;
                }
            }
            finally
            {
                _suspendPick = false;
            }
        }

        // A half-made selection records nothing in the session.
        if (onu is null || pbx is null)
        {
            return;
        }

        // Marks the choice as manual so later refreshes keep it.
        _rolesPicked = true;
        _session.OnuSideAdapter = onu;
        _session.PbxSideAdapter = pbx;
        RoleText.Text = $"ONU側に {onu.Name}、主装置側に {pbx.Name} を使います（手で選びました）。";
        StatusProps.SetState(RoleText, StatusState.Ok);
        _session.Log.Add("使う線を選びました：ONU側 " + onu.Name + " / 主装置側 " + pbx.Name);
    }

    private static void ShowIf(UIElement element, bool visible) =>
        element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    private void OnSwapRoles(object sender, RoutedEventArgs e)
    {
        // どちらが「やり取りしている側」かを、実物を見て判定できなかった時のための逃げ道。
        if (_session.OnuSideAdapter is null || _session.PbxSideAdapter is null)
        {
            return;
        }
        (_session.OnuSideAdapter, _session.PbxSideAdapter) = (_session.PbxSideAdapter, _session.OnuSideAdapter);
        _rolesPicked = true;
        RoleText.Text = _session.OnuSideAdapter.Name + " をONU側にしました（手で入れ替え）。";
        StatusProps.SetState(RoleText, StatusState.Ok);
        _session.Log.Add("ONU側を " + _session.OnuSideAdapter.Name + " に入れ替えました");
    }

    private void OnWatchSelected(object sender, RoutedEventArgs e) => WatchModeSelected?.Invoke();

    private void OnSwapSelected(object sender, RoutedEventArgs e) => SwapModeSelected?.Invoke();
}

/// <summary>図解レベル漏斗の1段。</summary>
public sealed record FunnelRow(string Name, StatusState State, string Summary, string Detail)
{
    /// <summary>Detailが空なら1行で出す</summary>
    public Visibility DetailVisibility => string.IsNullOrEmpty(Detail) ? Visibility.Collapsed : Visibility.Visible;
}
