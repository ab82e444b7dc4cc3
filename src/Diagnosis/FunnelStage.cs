/*
 * Turns a line query result, captured call evidence and RTP quality figures into the four check
 * stages shown in order: line, number, audio, terminal. Each stage after the first takes the
 * states of earlier stages. A Bad line blocks the number and terminal stages, a Blocked number
 * blocks audio, and a Bad number blocks the terminal stage. Summary and detail strings are the
 * text shown to the user.
 */
using HikariDenwaProbe.LineInfo;

namespace HikariDenwaProbe.Diagnosis;

/// <summary>末端チェック画面の1段</summary>
public sealed record FunnelStage(
    string Name,
    FunnelState State,
    string Summary,
    string? Detail);

/// <summary>
/// Stateless builder; every result comes from the arguments of Build.
/// </summary>
public static class ProbeFunnel
{
    /// <summary>
    /// この長さ（ミリ秒）以上の途切れは、耳で分かるものとみなす。
    /// </summary>
    private const int AudibleGapMs = 200;

    /// <summary>
    /// 3つの事実から、末端チェックの4段を作る。
    /// </summary>
    public static IReadOnlyList<FunnelStage> Build(
        LineInfoResult? lineInfo,
        ProbeEvidence evidence,
        IReadOnlyList<RtpStreamQuality>? audioQuality = null)
    {
        // Order matters: the number stage needs the line state, audio needs the number state, and
        // terminal needs both.
        var line = BuildLine(lineInfo, evidence);
        var number = BuildNumber(line.State, evidence);
        // Null quality becomes an empty list, which the gap check reports as two-way audio with
        // only the disclaimer.
        var audio = BuildAudio(number.State, evidence, audioQuality ?? []);
        var terminal = BuildTerminal(line.State, number.State, evidence);

        return [line, number, audio, terminal];
    }

    // ------------------------------------------------------------------
    // 回線
    // ------------------------------------------------------------------

    private static FunnelStage BuildLine(LineInfoResult? lineInfo, ProbeEvidence evidence)
    {
        // 回線への問い合わせの結果があれば、それを使う
        if (lineInfo is { } info)
        {
            // A line query result always takes precedence; registration evidence is used only when
            // lineInfo is null.
            switch (info.Outcome)
            {
                // Success with phone service gives Ok, and the detail is all numbers, each
                // formatted, joined by a full-width slash.
                case LineInfoOutcome.Success when info.Snapshot is { HasPhoneService: true } phone:
                    return new FunnelStage(
                        "回線", FunnelState.Ok,
                        "正常　ひかり電話が開通していて、番号も読み取れました",
                        string.Join(" ／ ", phone.AllNumbers.Select(FormatNumber)));

                // Success without phone service, including a null Snapshot, is Bad.
                case LineInfoOutcome.Success:
                    return new FunnelStage(
                        "回線", FunnelState.Bad,
                        "異常　回線はつながっていますが、ひかり電話が開通していません",
                        null);

                case LineInfoOutcome.NoResponse:
                    return new FunnelStage(
                        "回線", FunnelState.Bad,
                        "異常　回線から応答がありません",
                        null);

                case LineInfoOutcome.Rejected:
                    return new FunnelStage(
                        "回線", FunnelState.Bad,
                        "異常　回線が問い合わせを断りました",
                        null);

                // Any other outcome is Unknown and shows the query's own message.
                default:
                    return new FunnelStage(
                        "回線", FunnelState.Unknown, $"確かめられていません　{info.Message}", null);
            }
        }

        // 問い合わせの結果がなければ、主装置の登録のようすから判断する
        switch (evidence.Registration?.Verdict)
        {
            case RegistrationVerdict.Registered:
                return new FunnelStage(
                    "回線", FunnelState.Ok,
                    "正常　電話の登録ができています",
                    DescribeNumbers(evidence));

            case RegistrationVerdict.NotObserved:
                return new FunnelStage(
                    "回線", FunnelState.Unknown,
                    "確かめられていません　主装置が回線とやり取りしていません（主装置側の可能性）",
                    null);

            // A registration attempt the line does not answer or refuses is Bad.
            case RegistrationVerdict.NoResponse or RegistrationVerdict.Rejected:
                return new FunnelStage(
                    "回線", FunnelState.Bad,
                    "異常　登録しようとしていますが、回線が応じません",
                    null);

            // A missing registration or any other verdict leaves the line Unknown.
            default:
                return new FunnelStage(
                    "回線", FunnelState.Unknown,
                    "確かめられていません　回線を調べると、はっきりします",
                    null);
        }
    }

    // ------------------------------------------------------------------
    // 番号
    // ------------------------------------------------------------------

    private static FunnelStage BuildNumber(FunnelState lineState, ProbeEvidence evidence)
    {
        // Only a Bad line blocks this stage; an Unknown line still lets the number be checked.
        if (lineState == FunnelState.Bad)
        {
            return new FunnelStage("番号", FunnelState.Blocked, "まだ見る番ではありません　先に回線の問題を解決してください", null);
        }

        var call = evidence.IncomingCall;
        // 呼び出しが見えていないのに電話が鳴ったなら、見張りができなかったということ
        if (call is null && evidence.PhoneRang == RangAnswer.Rang)
        {
            return new FunnelStage(
                "番号", FunnelState.Unknown,
                "確かめられていません　電話は鳴りましたが、こちらでは呼び出しを観測できませんでした",
                "見張りが正しくできていない可能性があります。");
        }

        // 呼び出しが見えず、電話も鳴らなかったなら、かけた電話が回線から主装置まで届いていなかったということ
        if (call is null && evidence.PhoneRang == RangAnswer.DidNotRing)
        {
            return new FunnelStage(
                "番号", FunnelState.Bad,
                "異常　かけた電話が、回線から主装置まで届いていません",
                null);
        }

        // A call refused because channels were full is Unknown, not Bad, since the number itself
        // was not shown faulty.
        if (call is not null && call.IsChannelLimit)
        {
            return new FunnelStage(
                "番号", FunnelState.Unknown,
                "確かめられていません　回線がいっぱいで断られました",
                null);
        }

        // The INVITE was seen but neither 180/183 nor a 2xx followed.
        if (call is not null && !call.ReachedRinging && !call.SawAnswer)
        {
            return new FunnelStage(
                "番号", FunnelState.Bad,
                "異常　呼び出しは届いていますが、主装置が応じていません",
                null);
        }

        // From here the user's answer decides: a call that reached ringing with PhoneRang
        // DidNotRing is Bad, and no call with no answer given is Unknown.
        return evidence.PhoneRang switch
        {
            RangAnswer.Rang => new FunnelStage("番号", FunnelState.Ok, "正常　電話が鳴りました", null),
            RangAnswer.DidNotRing => new FunnelStage("番号", FunnelState.Bad, "異常　呼び出しは主装置まで届いているのに、電話が鳴りませんでした", null),
            RangAnswer.CannotTest => new FunnelStage("番号", FunnelState.Unknown, "確かめられていません　この場では試験できませんでした", null),
            _ => new FunnelStage("番号", FunnelState.Unknown, "確かめられていません　電話をかけて確かめていません", null),
        };
    }

    // ------------------------------------------------------------------
    // 音の様子
    // ------------------------------------------------------------------

    private static FunnelStage BuildAudio(
        FunnelState numberState,
        ProbeEvidence evidence,
        IReadOnlyList<RtpStreamQuality> quality)
    {
        // Only Blocked stops this stage; a Bad number still goes on to the audio check.
        if (numberState == FunnelState.Blocked)
        {
            return new FunnelStage("音の様子", FunnelState.Blocked, "まだ見る番ではありません", null);
        }

        // 応答まで進んだ通話を集める
        var answered = new[] { evidence.IncomingCall, evidence.OutgoingCall }
            .Where(c => c is not null && c.SawAnswer)
            .Select(c => c!)
            .ToList();

        // With neither call answered there is no audio to judge.
        if (answered.Count == 0)
        {
            return new FunnelStage(
                "音の様子", FunnelState.Unknown,
                "確かめられていません　通話が成立していないため、音は見ていません",
                null);
        }

        const string oneWayCause =
            "いまこのパソコンが回線の間に入っているため、" +
            "どちら側で消えているかを決められません。" +
            "元の配線に戻して、同じ通話をもう一度お試しください。";

        // Every answered call, incoming and outgoing, must have RTP both ways; one failure makes
        // the stage Unknown.
        if (!answered.All(c => c.RtpBothWays))
        {
            return new FunnelStage(
                "音の様子", FunnelState.Unknown,
                "確かめられていません　声が片方向にしか流れていません",
                oneWayCause);
        }

        // Two-way audio on all answered calls leaves only the gap check.
        return DescribeGaps(quality);
    }

    private static FunnelStage DescribeGaps(IReadOnlyList<RtpStreamQuality> quality)
    {
        // No quality streams gives Ok with the disclaimer alone.
        if (quality.Count == 0)
        {
            return new FunnelStage(
                "音の様子", FunnelState.Ok,
                "声は両方向に流れました",
                GapDisclaimer);
        }

        // いちばん長い途切れ（間隔の空き、または連続した欠け）
        var worstMs = quality.Max(q => Math.Max(q.MaxGap.TotalMilliseconds, q.MaxBurstDuration.TotalMilliseconds));
        // Loss and packet totals are summed over all streams.
        var lost = quality.Sum(q => q.LostPackets);
        var total = quality.Sum(q => q.PacketCount);

        // A worst gap of 240 ms (beside a 150 ms burst) reaches 200 and shows as 0.2 seconds,
        // making the stage Unknown.
        if (worstMs >= AudibleGapMs)
        {
            return new FunnelStage(
                "音の様子", FunnelState.Unknown,
                $"通話中に音が途切れました（いちばん長いもの {worstMs / 1000.0:0.0}秒）",
                "いまこのパソコンが回線の間に入っているため、" +
                "パソコンの影響かどうかはここでは決められません。\n" +
                "「中断して元に戻す」を押し、元の配線に戻してから同じ通話をもう一度お試しください。\n" +
                GapDisclaimer);
        }

        // Below the threshold the stage is Ok; lost packets are reported as minor, otherwise none
        // are reported.
        var detail = lost > 0
            ? $"小さな欠けが {lost} 個ありました（{total} 個中。聞こえるほどではありません）。\n{GapDisclaimer}"
            : $"途切れはありません（{total} 個の音声が欠けなく流れました）。\n{GapDisclaimer}";

        return new FunnelStage(
            "音の様子", FunnelState.Ok,
            "声は両方向に流れました",
            detail);
    }

    /// <summary>
    /// Appended to every audio detail built from the gap check.
    /// </summary>
    private const string GapDisclaimer =
        "※この道具が分かるのは「音が途切れたかどうか」だけです。雑音・エコー・音の大きさは分かりません。";

    // ------------------------------------------------------------------
    // 端末
    // ------------------------------------------------------------------

    private static FunnelStage BuildTerminal(FunnelState lineState, FunnelState numberState, ProbeEvidence evidence)
    {
        // 土台に障害があるなら、端末の話はしない（それっぽい答えを出さない）
        if (lineState == FunnelState.Bad || numberState == FunnelState.Blocked)
        {
            // A Bad line or a Blocked number puts the terminal stage out of turn.
            return new FunnelStage("端末", FunnelState.Blocked, "まだ見る番ではありません　先に回線の問題を解決してください", null);
        }

        // A Bad number also blocks the terminal stage, pointing the user to the number problem.
        if (numberState == FunnelState.Bad)
        {
            return new FunnelStage("端末", FunnelState.Blocked, "まだ見る番ではありません　先に番号の問題を解決してください", null);
        }

        // The terminal is suggested only when line and number are Ok and an outgoing call
        // connected; the audio stage does not take part.
        if (lineState == FunnelState.Ok && numberState == FunnelState.Ok
            && evidence.OutgoingConnected == true)
        {
            return new FunnelStage(
                "端末", FunnelState.Unknown,
                "まだ調べていません　ここまで正常なのに障害が出ているなら、端末を調べる番です",
                "電話機そのもの・内線の配線・使い方を確かめてください。それでも分からなければ、電話を止めて主装置を調べます（この版ではまだ使えません）。");
        }

        // Any other combination, such as an Unknown line, asks for the upper stages first.
        return new FunnelStage("端末", FunnelState.Unknown, "まだ調べていません　先に上の段を確かめてください", null);
    }

    /// <summary>
    /// Returns null when registration gave no numbers, so the stage shows no detail.
    /// </summary>
    private static string? DescribeNumbers(ProbeEvidence evidence)
    {
        var numbers = evidence.Registration?.PhoneNumbers ?? [];
        // A 10-digit number such as 0123456789 becomes 01-2345-6789; other lengths are shown as
        // they are.
        return numbers.Count == 0 ? null : string.Join(" ／ ", numbers.Select(FormatNumber));
    }

    /// <summary>10桁の番号を読みやすい形にする</summary>
    private static string FormatNumber(string number) =>
        number.Length == 10
            ? $"{number[..2]}-{number[2..6]}-{number[6..]}"
            : number;
}
