/*
 * Turns a finished probe session and its verdict into a plain-text record and writes it under the
 * user's Documents folder. Build writes fixed sections in a set order: conclusion, next actions,
 * observed facts, audio quality, contract check, technician answers, consent and the full log
 * history. It reads everything from ProbeSession and ProbeVerdictResult. Save creates the folder,
 * names the file from the session start time and writes the text Build returns.
 */
using System.Text;
using HikariDenwaProbe.Diagnosis;
using HikariDenwaProbe.Network;
using HikariDenwaProbe.Wizard;

namespace HikariDenwaProbe;

/// <summary>
/// 切り分けの結果を1枚の記録ファイルに残す。
///
/// <para>受け取った人は画面を見ていないので、<b>どこを実施して、
/// 何が分かったか</b>を本文に書いている。
/// 判定の根拠と「次にやること」を、画面に出ているのと同じ文面で残す。<b>保存するのは
/// 観測した事実と、その事実から言えることだけ</b>で、修理の内容には踏み込まない。</para>
/// </summary>
public static class ProbeReport
{
    public static string Folder =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "回線切り分け記録");

    /// <summary>保存して、そのパスを返す。</summary>
    public static string Save(ProbeSession session, ProbeVerdictResult verdict)
    {
        Directory.CreateDirectory(Folder);
        // The name is precise only to the minute of StartedAt, so saving the same session again,
        // or a session started in the same minute, targets the same path, and WriteAllText
        // replaces the earlier file.
        var path = System.IO.Path.Combine(
            Folder, $"回線切り分け_{session.StartedAt:yyyyMMdd_HHmm}.txt");

        // The UTF-8 byte order mark tells readers the file's encoding, so they do not have to
        // guess it for the Japanese text.
        File.WriteAllText(path, Build(session, verdict), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        return path;
    }

    public static string Build(ProbeSession session, ProbeVerdictResult verdict)
    {
        var sb = new StringBuilder();
        sb.AppendLine("回線切り分け 記録");
        sb.AppendLine("========================================");
        sb.AppendLine($"作業日時: {session.StartedAt:yyyy-MM-dd HH:mm}");
        sb.AppendLine("実施した範囲: 段階1（見張り／電話を止めずに調べる）");
        sb.AppendLine();

        sb.AppendLine("■ 結論");
        sb.AppendLine($"  {verdict.Headline}");
        sb.AppendLine($"  {verdict.Reason}");
        sb.AppendLine();

        sb.AppendLine("■ 次にやること");
        foreach (var action in verdict.NextActions)
        {
            sb.AppendLine($"  ・{action}");
        }
        sb.AppendLine();

        sb.AppendLine("■ 機械が観測した事実");
        sb.AppendLine($"  ケーブル: {DescribeLink(session)}");

        // Registration details print only when a registration was observed; time to register,
        // rejection reason, PBX address and registrar address each get a line only when they have
        // a value.
        var registration = session.Registration;
        if (registration is not null)
        {
            sb.AppendLine($"  電話の登録: {DescribeRegistration(registration)}");
            sb.AppendLine($"  観測時間: {registration.ObservationSpan.TotalSeconds:0.0} 秒");
            sb.AppendLine(
                $"  SIPメッセージ: {registration.SipMessageCount} 件 / " +
                $"REGISTER {registration.RegisterCount} 件 / 応答 {registration.ResponseCount} 件");
            if (registration.TimeToRegister is { } registerTime)
            {
                sb.AppendLine($"  登録完了まで: {registerTime.TotalSeconds:0.0} 秒");
            }
            if (registration.RejectionReason is not null)
            {
                sb.AppendLine($"  拒否理由: {registration.RejectionReason}");
            }
            if (registration.PbxAddress is not null)
            {
                sb.AppendLine($"  主装置: {registration.PbxAddress}");
            }
            if (registration.RegistrarAddress is not null)
            {
                sb.AppendLine($"  網: {registration.RegistrarAddress}");
            }
            // These numbers come from the registration itself, not from the device-read
            // LinePhoneNumbers that the contract check uses.
            sb.AppendLine(registration.PhoneNumbers.Count > 0
                ? "  電話番号: " + string.Join(" / ", registration.PhoneNumbers)
                : "  電話番号: 読み取れませんでした");
        }
        else
        {
            sb.AppendLine("  電話の登録: 観測していません");
        }
        // Calls are listed whether or not registration was seen, each with its start time and the
        // description from WatchStep.
        sb.AppendLine($"  呼: {session.Calls.Count} 本");
        foreach (var call in session.Calls)
        {
            sb.AppendLine(
                $"    {call.StartedAt:HH:mm:ss}  {Wizard.Steps.WatchStep.DescribeCall(call)}");
        }
        sb.AppendLine();

        sb.AppendLine("■ 音の様子（通話の品質）");
        if (session.AudioQuality.Count == 0)
        {
            sb.AppendLine("  通話が観測されていないため、測っていません。");
        }
        else
        {
            foreach (var stream in session.AudioQuality)
            {
                // Payload types 0 and 8 are the static RTP types for G.711 μ-law and A-law; any
                // other type is printed as its number.
                var codec = stream.PayloadType switch
                {
                    0 => "G.711μ",
                    8 => "G.711A",
                    _ => $"種別{stream.PayloadType}",
                };
                // SSRC prints as eight lowercase hex digits; the jitter part is appended only when
                // MeanJitterMs has a value.
                sb.AppendLine(
                    $"  {stream.Endpoint}  SSRC {stream.Ssrc:x8}  {codec}  " +
                    $"{stream.PacketCount}個 / 欠け {stream.LostPackets}個（{stream.LossPercent:0.00}%）" +
                    $" / 最大連続欠け {stream.MaxBurstLoss}個" +
                    $" / 最長の途切れ {stream.MaxGap.TotalMilliseconds:0.0}ms" +
                    (stream.MeanJitterMs is { } jitter ? $" / ジッタ {jitter:0.000}ms" : ""));
            }
            // Takes the largest of every stream's longest gap and longest loss-burst duration; for
            // example, streams with 60/80 ms and 120/40 ms give 120.0 ms. Max would throw on an
            // empty list, which the count check above rules out.
            var worstGapMs = session.AudioQuality
                .Max(q => Math.Max(q.MaxGap.TotalMilliseconds, q.MaxBurstDuration.TotalMilliseconds));
            sb.AppendLine($"  いちばん長い途切れ: {worstGapMs:0.0} ms");
        }
        sb.AppendLine("  ※分かるのは「音が途切れたかどうか」だけです。雑音・エコー・音の大きさは分かりません。");
        sb.AppendLine("  ※見張り中はこのパソコンが通話の経路に入っています。欠けの原因がパソコンか回線かは決められません。");
        sb.AppendLine();

        sb.AppendLine("■ 契約内容との照合");
        var order = session.Order;
        // Order details print only for a non-null, non-empty order; blank case, site or complaint
        // lines are left out, and zero numbers or channels print as none.
        if (order is not null && !order.IsEmpty)
        {
            if (!string.IsNullOrWhiteSpace(order.CaseName))
            {
                sb.AppendLine($"  案件: {order.CaseName}");
            }
            if (!string.IsNullOrWhiteSpace(order.SiteName))
            {
                sb.AppendLine($"  現場: {order.SiteName}");
            }
            sb.AppendLine($"  指示された番号: {(order.Numbers.Count > 0 ? string.Join(" / ", order.Numbers) : "(なし)")}");
            sb.AppendLine($"  指示された同時通話数: {(order.ChannelCount > 0 ? $"{order.ChannelCount} 本" : "(なし)")}");
            if (!string.IsNullOrWhiteSpace(order.Complaint))
            {
                sb.AppendLine($"  お客様の訴え: {order.Complaint}");
            }
        }
        else
        {
            sb.AppendLine("  作業指示: ありません（指示なしで実施）");
        }

        // ContractComparison is recomputed on this read from Order and LinePhoneNumbers. It
        // reports one of three outcomes: not compared with its reason, no mismatch, or each
        // finding with the party to contact.
        var comparison = session.ContractComparison;
        if (!comparison.Compared)
        {
            sb.AppendLine($"  照合結果: していません（{comparison.Reason}）");
        }
        else if (comparison.Findings.Count == 0)
        {
            sb.AppendLine("  照合結果: 食い違いはありませんでした");
        }
        else
        {
            sb.AppendLine($"  照合結果: 食い違い {comparison.Findings.Count} 件");
            foreach (var finding in comparison.Findings)
            {
                sb.AppendLine($"    ・{finding.Headline}（連絡先: {finding.Whom}）");
                sb.AppendLine($"      {finding.Detail}");
            }
        }

        if (Order.OrderReconciliation.DescribeChannelExpectation(session.Order) is { } consequence)
        {
            sb.AppendLine($"  {consequence}");
        }
        sb.AppendLine();

        sb.AppendLine("■ 作業員が答えたこと");
        sb.AppendLine($"  どこかで電話が鳴ったか: {RangAnswerText(session.PhoneRang)}");
        sb.AppendLine($"  発信はつながったか: {Answer(session.OutgoingConnected)}");
        sb.AppendLine();

        sb.AppendLine("■ お客様の了解");
        // The consent time prints only when it was recorded; otherwise the watch method is
        // reported as not carried out.
        sb.AppendLine(session.WatchConsentAt is { } consentAt
            ? $"  {consentAt:yyyy-MM-dd HH:mm} に了解を得て、パソコンを回線の間に挟みました"
            : "  （見張り方式は実施していません）");
        sb.AppendLine();

        sb.AppendLine("■ 経緯");
        // Reads the full locked copy of the log, not the trimmed on-screen list, so entries beyond
        // the 500 shown on screen are still written.
        foreach (var entry in session.Log.Snapshot())
        {
            sb.AppendLine($"  {entry.At:HH:mm:ss}  {entry.Message}");
        }

        sb.AppendLine();
        sb.AppendLine("----------------------------------------");
        sb.AppendLine("この記録は回線切り分けツールが自動で作成したものです。");
        return sb.ToString();
    }

    /// <summary>
    /// Null means the question was never checked; true and false map to yes and no.
    /// </summary>
    private static string Answer(bool? value) =>
        value is null ? "確かめていません" : value.Value ? "はい" : "いいえ";

    /// <summary>
    /// Any value other than the three listed prints as not checked.
    /// </summary>
    private static string RangAnswerText(RangAnswer value) => value switch
    {
        RangAnswer.Rang        => "はい（どこかで鳴った）",
        RangAnswer.DidNotRing  => "いいえ（鳴らなかった）",
        RangAnswer.CannotTest  => "この場では試験できませんでした",
        _                      => "確かめていません",
    };

    /// <summary>
    /// A missing link status and any unlisted verdict both print as not checked.
    /// </summary>
    private static string DescribeLink(ProbeSession session) => session.Link?.Verdict switch
    {
        LinkVerdict.BothConnected => "両側つながった",
        LinkVerdict.OnuSideDown   => "ONU側がつながらない",
        LinkVerdict.PbxSideDown   => "主装置側がつながらない",
        LinkVerdict.BothDown      => "両側ともつながらない",
        _                         => "確かめていません",
    };

    /// <summary>
    /// Unlisted verdicts print as insufficient evidence, noting that the registration moment may
    /// not have been seen.
    /// </summary>
    private static string DescribeRegistration(RegistrationObservation registration) => registration.Verdict switch
    {
        RegistrationVerdict.Registered  => "成立した（回線は正常と確定）",
        RegistrationVerdict.NotObserved => "SIPが1つも流れていない（沈黙）",
        RegistrationVerdict.NoResponse  => "REGISTERの再送だけで応答が無い",
        RegistrationVerdict.Rejected    => "網が拒否した",
        RegistrationVerdict.InProgress  => "認証の途中",
        _                               => "判定材料が足りない（登録の場面を見ていない可能性）",
    };
}
