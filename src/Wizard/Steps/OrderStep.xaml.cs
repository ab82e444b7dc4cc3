/*
 * Collects an optional work order, either typed in or loaded from a JSON file, and stores it on
 * the shared ProbeSession when the user advances. Build turns the text boxes into a WorkOrder and
 * Fill does the reverse, so loading, saving and advancing all go through the same conversion.
 * Advance always completes the step; an order that reports IsEmpty is stored as null and logged as
 * no instructions. Both file dialogs open in a folder under Documents, which is created when
 * needed.
 */
using HikariDenwa.Core.Theme;
using HikariDenwaProbe.Order;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace HikariDenwaProbe.Wizard.Steps;

/// <summary>
/// 作業指示の入口。作業指示書（JSON）を読み込むか、手で入力する。
/// 無くても回線を切り分けてよい。
/// </summary>
public partial class OrderStep : WizardStep
{
    private readonly ProbeSession _session;

    public OrderStep(ProbeSession session)
    {
        _session = session;
        InitializeComponent();

        // Refills the boxes from an order already on the session, so earlier input reappears when
        // the step is built again.
        if (_session.Order is { } existing) Fill(existing);
    }

    public override string Title => "今日やってくること";
    public override string Subtitle => "作業指示書の内容を入れてください（入れなくても調べられます）";

    public override string? PrimaryActionLabel => "次へ";
    public override bool CanAdvance => true;
    public override string AbortLabel => "終わる";

    public override void Advance()
    {
        _session.Order = Build();
        // A non-empty order is kept and summarised in the log. The channel count and case name
        // appear only when set.
        if (_session.Order is { IsEmpty: false } order)
            _session.Log.Add($"作業指示：番号 {order.Numbers.Count} 件" +
                             (order.ChannelCount > 0 ? $" / 同時通話 {order.ChannelCount} 本" : "") +
                             (string.IsNullOrWhiteSpace(order.CaseName) ? "" : $" / 案件 {order.CaseName}"));
        else
        {
            _session.Order = null;
            _session.Log.Add("作業指示：ありません（指示なしで実施）");
        }

        RaiseCompleted();
    }

    private WorkOrder Build()
    {
        // Splits on CR, LF, ASCII comma and the Japanese comma, trims each piece and drops blank
        // ones. For example, "0311112222、 0322223333" gives two numbers.
        var numbers = NumbersBox.Text
            .Split(new[] { '\r', '\n', ',', '、' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(n => n.Trim()).Where(n => n.Length > 0).ToList();

        // Empty or non-numeric text leaves channels at 0, which the log and Fill treat as not set.
        _ = int.TryParse(ChannelBox.Text.Trim(), out var channels);

        return new WorkOrder
        {
            CaseName = CaseBox.Text.Trim(),
            SiteName = SiteBox.Text.Trim(),
            Numbers = numbers,
            ChannelCount = channels,
            Complaint = ComplaintBox.Text.Trim()
        };
    }

    private void Fill(WorkOrder order)
    {
        CaseBox.Text = order.CaseName;
        SiteBox.Text = order.SiteName;
        NumbersBox.Text = string.Join(Environment.NewLine, order.Numbers);
        // A count of 0 is shown as an empty box, matching how Build reads an empty box.
        ChannelBox.Text = order.ChannelCount > 0 ? order.ChannelCount.ToString() : string.Empty;
        ComplaintBox.Text = order.Complaint;
    }

    private void OnLoad(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "作業指示ファイルを選ぶ",
            Filter = "作業指示 (*.json)|*.json|すべてのファイル (*.*)|*.*",
            InitialDirectory = DefaultFolder()
        };
        if (dialog.ShowDialog() != true) return;

        // Returns null on failure and gives a message through error. That message is placed
        // directly before the closing sentence of the notice.
        var loaded = WorkOrder.Load(dialog.FileName, out var error);
        if (loaded == null)
        {
            Notice(StatusState.Warn, $"作業指示のファイルを読めませんでした（{Path.GetFileName(dialog.FileName)}）。{error}指示なしで進むこともできます。");
            _session.Log.Add($"作業指示：読み取り失敗（{Path.GetFileName(dialog.FileName)}）");
            return;
        }

        // Fill only updates the boxes. The session order is replaced when the user advances.
        Fill(loaded);
        Notice(StatusState.Ok, $"{Path.GetFileName(dialog.FileName)} を読み込みました。");
        _session.Log.Add($"作業指示：{Path.GetFileName(dialog.FileName)} を読み込みました");
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Saves whatever is currently in the boxes, without storing it on the session.
        var order = Build();
        var dialog = new SaveFileDialog
        {
            Title = "作業指示を保存する",
            Filter = "作業指示 (*.json)|*.json",
            FileName = string.IsNullOrWhiteSpace(order.CaseName) ? "作業指示.json" : $"作業指示_{order.CaseName}.json",
            InitialDirectory = DefaultFolder()
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            order.Save(dialog.FileName);
            Notice(StatusState.Ok, $"{Path.GetFileName(dialog.FileName)} に保存しました。");
        }
        catch (Exception ex)
        {
            // Only the exception's type name is shown to the user.
            Notice(StatusState.Warn, $"保存できませんでした（{ex.GetType().Name}）。");
        }
    }

    private static string DefaultFolder()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "回線切り分け指示");
        // Does nothing if the folder already exists, so every dialog call can safely ensure it is
        // there.
        Directory.CreateDirectory(dir);
        return dir;
    }

    private void Notice(StatusState state, string text)
    {
        StatusProps.SetState(NoticeBox, state);
        NoticeText.Text = text;
        NoticeBox.Visibility = Visibility.Visible;
    }
}
