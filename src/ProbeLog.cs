/*
 * Keeps the probe's history in two places. Add stores every entry in a full list guarded by a lock
 * and raises Added, but it never touches Entries. Push feeds the bounded on-screen collection
 * separately. Snapshot returns a copy of the full list for the report.
 */
using System.Collections.ObjectModel;

namespace HikariDenwaProbe;

/// <summary>経緯の1行。</summary>
public sealed record ProbeLogEntry(DateTime At, string Message)
{
    public string Display => $"{At:HH:mm:ss}  {Message}";
}

/// <summary>
/// 切り分けの経緯。記録ファイル用の全件と、画面に出す直近の行を持つ。
/// </summary>
public sealed class ProbeLog
{
    private const int MaxEntries = 500;

    private readonly List<ProbeLogEntry> _all = new();

    public event Action<ProbeLogEntry>? Added;

    /// <summary>画面に出す行（直近 <see cref="MaxEntries"/> 件まで）。</summary>
    public ObservableCollection<ProbeLogEntry> Entries { get; } = new();

    public void Add(DateTime at, string message)
    {
        var entry = new ProbeLogEntry(at, message);
        lock (_all)
        {
            _all.Add(entry);
        }
        Added?.Invoke(entry);
    }

    public void Add(string message) => Add(DateTime.Now, message);

    public void Push(ProbeLogEntry entry)
    {
        Entries.Add(entry);
        // Trims from the front so only the newest 500 stay; for example, the 501st push removes
        // the oldest entry.
        while (Entries.Count > MaxEntries)
        {
            Entries.RemoveAt(0);
        }
    }

    public IReadOnlyList<ProbeLogEntry> Snapshot()
    {
        lock (_all)
        {
            return _all.ToList();
        }
    }
}
