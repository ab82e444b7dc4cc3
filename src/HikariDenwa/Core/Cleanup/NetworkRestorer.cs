namespace HikariDenwa.Core.Cleanup;

/// <summary>
/// 控えに残っている変更を、新しいものから順に元に戻す。
/// </summary>
public sealed class NetworkRestorer(RestoreJournal journal)
{
    /// <param name="AllRestored">控えに何も残らなかった。</param>
    /// <param name="Messages">1つずつの結果（画面と記録に出す）。</param>
    public sealed record Outcome(bool AllRestored, IReadOnlyList<string> Messages);

    /// <summary>
    /// An entry that was undone leaves the journal; one that failed stays, so the next start asks
    /// again. Safe to block on, as the window's closing does.
    /// </summary>
    public async Task<Outcome> RestoreAllAsync()
    {
        var messages = new List<string>();
        foreach (var entry in journal.Pending.Reverse())
        {
            var (success, output) = await PowerShellRunner.RunAsync(entry.UndoCommand).ConfigureAwait(false);
            if (success)
            {
                journal.Remove(entry);
                messages.Add($"元に戻しました：{entry.Description}");
            }
            else
            {
                messages.Add($"元に戻せませんでした：{entry.Description}（{output}）");
            }
        }
        return new Outcome(!journal.HasPending, messages);
    }
}
