/*
 * Collects what one probe run gathers from start to finish. Settable properties receive link,
 * registration, call, audio and answer data, while computed properties derive views on each read.
 * LinePhoneNumbers uses the numbers read from the device when at least one exists, and otherwise
 * those seen in registration. ContractComparison checks that list against the work order each time
 * it is read. ToEvidence packs the judgement inputs into one ProbeEvidence and treats the capture
 * as seeing the wire unless a capture health check reported NotSeeingWire, including when no check
 * ran.
 */
using HikariDenwa.Core.Network;
using HikariDenwaProbe.Diagnosis;
using HikariDenwaProbe.LineInfo;
using HikariDenwaProbe.Network;
using HikariDenwaProbe.Order;

namespace HikariDenwaProbe.Wizard;

/// <summary>
/// 切り分けを1回はじめてから終えるまでの、集めた材料。
///
/// <para>ウィザードのステップはこれを読んで画面を出し、作業員の答えをここへ書く。</para>
/// </summary>
public sealed class ProbeSession
{
    /// <summary>
    /// One log instance lives for the whole session; the report reads its full snapshot rather than
    /// the on-screen entries.
    /// </summary>
    public ProbeLog Log { get; } = new();

    /// <summary>切り分けを始めた時刻。</summary>
    public DateTime StartedAt { get; } = DateTime.Now;

    /// <summary>捉えた作業指示書。<see langword="null"/> は指示書を使わなかったという意味。</summary>
    public WorkOrder? Order { get; set; }

    /// <summary>
    /// 作業指示書と、この現場で電話が使う番号が食い違っていないか。
    /// </summary>
    public OrderComparison ContractComparison
        => OrderReconciliation.Compare(Order, LinePhoneNumbers);

    /// <summary>ONU 側／主装置側につないだアダプタ。</summary>
    public WiredAdapter? OnuSideAdapter { get; set; }
    public WiredAdapter? PbxSideAdapter { get; set; }

    /// <summary>パソコン内に作った橋の名前。</summary>
    public string? BridgeId { get; set; }

    /// <summary>見張り方式を実施しているか。</summary>
    public bool Watching { get; set; }

    /// <summary>橋が組み上がった時刻。ここから一定時間は「状態検査中」と判定しない。</summary>
    public DateTime? BothLinkedAt { get; set; }

    /// <summary>橋が組み上がった直後で、リンク状態の判定をまだ信用できない間か。</summary>
    public bool IsBridgeSettling
        => BridgeId is not null && BothLinkedAt is { } at && DateTime.Now - at < BridgeSettlingTime;

    /// <summary>橋が組み上がってから、リンクの揺れで判定を出さない時間。</summary>
    public static readonly TimeSpan BridgeSettlingTime = TimeSpan.FromSeconds(45);

    /// <summary>
    /// 橋が組み上がった直後で判定を差し控えている残り秒。落ち着いていれば 0。
    /// </summary>
    public int BridgeSettlingSecondsLeft
    {
        // Settling applies only while a bridge id exists, BothLinkedAt is set and less than 45 s
        // have passed since then; in every other case the answer is 0.
        get
        {
            if (!IsBridgeSettling || BothLinkedAt is not { } at)
            {
                return 0;
            }
            // Rounds the remaining time up, so 44.2 s elapsed leaves 0.8 s, shown as 1. Math.Max
            // keeps the result from going negative if the 45 s run out between the settling check
            // and this read.
            return Math.Max(0, (int)Math.Ceiling((BridgeSettlingTime - (DateTime.Now - at)).TotalSeconds));
        }
    }

    /// <summary>
    /// 見張り方式が、観測器として本当に線の上を見ているかを確かめた結果。
    /// </summary>
    public CaptureHealthResult? CaptureHealth { get; set; }

    /// <summary>機器から読み取った自分の電話番号。</summary>
    public LineInfoResult? LineInfo { get; set; }

    /// <summary>
    /// 試験モードで流し込んだ取り込みファイルへのパス。
    /// </summary>
    public string? ReplayCapturePath { get; set; }

    /// <summary>
    /// お客様の了解を得て、見張り方式を実施した日時。
    /// </summary>
    public DateTime? WatchConsentAt { get; set; }

    /// <summary>ケーブルの段（ONU側／主装置側につながっているか）。</summary>
    public LinkStatus? Link { get; set; }

    /// <summary>パケットを見て読み取った、電話の登録の様子。</summary>
    public RegistrationObservation? Registration { get; set; }

    /// <summary>電話を鳴らしてもらった結果。</summary>
    public RangAnswer PhoneRang { get; set; }

    /// <summary>電話から発信してもらった結果。<see langword="null"/> は試していない。</summary>
    public bool? OutgoingConnected { get; set; }

    /// <summary>作業員の電話の番号。</summary>
    public string? TechnicianPhoneNumber { get; set; }

    /// <summary>見張り中に観測した、<b>作業員の電話が起こした着信</b>。</summary>
    public ObservedCall? IncomingTestCall { get; set; }

    /// <summary>見張り中に観測した、<b>作業員の電話からの発信</b>。</summary>
    public ObservedCall? OutgoingTestCall { get; set; }

    /// <summary>見張った間に観測した呼のすべて。</summary>
    public IReadOnlyList<ObservedCall> Calls { get; set; } = Array.Empty<ObservedCall>();

    /// <summary>
    /// この現場で電話が使う番号（まず機器から読んだ番号、読めない時は登録から拾った番号）。
    /// </summary>
    public IReadOnlyList<string> LinePhoneNumbers
        => LineInfo?.Snapshot?.AllNumbers is [_, ..] numbers
            ? numbers
            : Registration?.PhoneNumbers ?? Array.Empty<string>();

    /// <summary>
    /// Without an observed registration, the line is never treated as confirmed healthy.
    /// </summary>
    public bool LineConfirmedHealthy => Registration?.LineConfirmedHealthy ?? false;

    /// <summary>観測した通話が、どんな音の状態だったか。</summary>
    public IReadOnlyList<RtpStreamQuality> AudioQuality { get; set; }
        = Array.Empty<RtpStreamQuality>();

    /// <summary>判定材料を 1 つにまとめる。</summary>
    public ProbeEvidence ToEvidence() => new(
        Link,
        Registration,
        IncomingTestCall,
        PhoneRang,
        OutgoingTestCall,
        OutgoingConnected,
        CaptureSeesWire: CaptureHealth is null || CaptureHealth.State != CaptureHealthState.NotSeeingWire);
}
