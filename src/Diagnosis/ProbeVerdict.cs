/*
 * Turns a ProbeEvidence into one verdict for the customer record: a conclusion, a headline, a
 * reason and the next actions. Evaluate chains the four stage checks with ??. Each check returns
 * null when its evidence settles nothing, so the first non-null result wins and later stages are
 * never consulted. Summarize always returns a result, so Evaluate never returns null. Every method
 * is static and reads only the evidence passed in, so the result depends on the order of the
 * stages and on nothing else.
 */
using HikariDenwaProbe.Network;

namespace HikariDenwaProbe.Diagnosis;

/// <summary>
/// 判定結果。信頼度は出さず、結論・見出し・根拠・次にやることをそのまま返す。
/// </summary>
public sealed record ProbeVerdictResult(
    ProbeConclusion Conclusion,
    string Headline,
    string Reason,
    IReadOnlyList<string> NextActions);

/// <summary>
/// 顧客の記録に出す結論・見出し・根拠・次にやることを決める。
///
/// 物理リンク → 登録 → 着信 → 発信 の順に調べ、最初に結論が出たものを返す。
/// どれでも決まらなければ、確かめた範囲をまとめて返す。
/// 結論を出せないときに「回線は正常」「主装置が原因」とは書かない。
/// </summary>
public static class ProbeVerdict
{
    public static ProbeVerdictResult Evaluate(ProbeEvidence evidence)
    {
        // The order decides ties between stages. For example, a PbxSideDown link with
        // Registration.Verdict NoResponse gives TerminalBad from the link stage, and the LineBad
        // that registration alone would give is never produced.
        return EvaluateLink(evidence)      // 物理断（最優先）
            ?? EvaluateRegistration(evidence)  // 登録
            ?? EvaluateIncoming(evidence)      // 着信
            ?? EvaluateOutgoing(evidence)      // 発信
            ?? Summarize(evidence);            // まとめ
    }

    /// <summary>
    /// 物理断があれば、SIP の解析より先に物理断として断定する。
    /// </summary>
    private static ProbeVerdictResult? EvaluateLink(ProbeEvidence evidence)
    {
        var link = evidence.Link;
        // An unmeasured link (null) passes the decision on to the registration stage.
        if (link is null) return null;

        // Only the two down verdicts decide anything here. Any other LinkVerdict falls through to
        // the null return at the end.
        switch (link.Verdict)
        {
            case LinkVerdict.OnuSideDown:
                return new(
                    ProbeConclusion.LineBad,
                    "回線が悪いようです",
                    "ONU側のケーブルがつながりません。主装置は関係ありません。",
                    new[]
                    {
                        "ONUの電源が入っているか確かめてください",
                        "ONUの電話用ポートとケーブルを確かめてください",
                        "直らなければNTTへ連絡してください（この記録を添えてください）",
                    });

            case LinkVerdict.PbxSideDown:
                return new(
                    ProbeConclusion.TerminalBad,
                    "主装置が悪いようです",
                    "主装置側のケーブルがつながりません。回線側は関係ありません。",
                    new[]
                    {
                        "主装置の電源が入っているか確かめてください",
                        "主装置のWAN（回線）ポートとケーブルを確かめてください",
                        "直らなければ持ち帰り修理です",
                    });
        }
        return null;
    }

    /// <summary>
    /// 登録（REGISTER）の観測結果から判定する。
    /// 見張りが通信を捉えていないときに REGISTER が見えないだけなら、判定できないとする。
    /// </summary>
    private static ProbeVerdictResult? EvaluateRegistration(ProbeEvidence evidence)
    {
        // 見張りが通信を捉えていないのに「主装置が原因」を出させない受け皿
        if (!evidence.CaptureSeesWire && evidence.Registration?.Verdict == RegistrationVerdict.NotObserved)
        {
            // This guard has to run before the switch. Without it, NotObserved would fall into the
            // TerminalBad case below even when capture sees nothing on the wire. With
            // CaptureSeesWire at its default of true, NotObserved still yields TerminalBad.
            return new(
                ProbeConclusion.Inconclusive,
                "判定できませんでした",
                "回線に通信が流れているのに、こちらで読み取れていません。見張りの準備ができていない可能性があります（回線や主装置の異常とは限りません）。",
                new[]
                {
                    "ケーブルを挿し直して、「やり直す」を押してください",
                    "USB-LANアダプタを挿し替えた直後なら、パソコンを再起動すると直ることがあります",
                    "繰り返す場合は、この記録を詳しい人に渡してください",
                });
        }

        ProbeVerdictResult? result = null;
        // A null Registration, or any verdict other than the three cases, leaves result null, so
        // evaluation moves on to the incoming stage.
        switch (evidence.Registration?.Verdict)
        {
            case RegistrationVerdict.NotObserved:
                result = new(
                    ProbeConclusion.TerminalBad,
                    "主装置が悪いようです",
                    "主装置が回線と一切やり取りしていません。回線を認識できていない状態です。",
                    new[]
                    {
                        "主装置の電源を入れ直して、「やり直す」を押してください（すでに登録が済んでいると、待っても流れてきません）",
                        "それでも変わらなければ、主装置のひかり電話サービス種別が「オフィスA／オフィスタイプ」になっているか確かめてください",
                        "主装置のWAN側の設定を確かめてください",
                        "直らなければ持ち帰り修理です",
                    });
                break;

            case RegistrationVerdict.NoResponse:
                result = new(
                    ProbeConclusion.LineBad,
                    "回線が悪いようです",
                    "主装置は電話の登録をしようとしていますが、回線から返事がありません。",
                    new[] { "NTTへ連絡してください（この記録を添えてください）" });
                break;

            case RegistrationVerdict.Rejected:
                result = new(
                    ProbeConclusion.LineBad,
                    "回線が悪いようです",
                    "回線が電話の登録を断っています。契約の状態か電話番号の設定に問題があります。",
                    new[]
                    {
                        "NTTへ連絡し、契約状態と電話番号の設定を確認してもらってください",
                        "この記録に断られた理由が入っています。そのまま伝えてください",
                    });
                break;
        }
        return result;
    }

    /// <summary>
    /// Combines the person's answer about ringing (PhoneRang) with the captured call
    /// (IncomingCall). The checks run in this order so that each later check can rely on the
    /// earlier ones having failed.
    /// </summary>
    private static ProbeVerdictResult? EvaluateIncoming(ProbeEvidence evidence)
    {
        // かかってきていない・試験できなかったなら判定しない
        if ((evidence.PhoneRang is RangAnswer.Unanswered or RangAnswer.CannotTest)
            && evidence.IncomingCall is null)
            return null;

        var call = evidence.IncomingCall;
        if (call is null)
        {
            // 電話は鳴ったがこちらでは観測できなかった（取りこぼし）
            if (evidence.PhoneRang == RangAnswer.Rang)
            {
                return new(
                    ProbeConclusion.Inconclusive,
                    "判定できませんでした",
                    "電話は鳴ったのに、こちらでは呼び出しを観測できませんでした。電話が鳴ったのなら呼び出しは届いています。見張りが正しくできていない可能性があります。",
                    new[]
                    {
                        "ケーブルが正しく挿さっているか確かめて、「やり直す」を押してください",
                        "繰り返す場合は、この記録を詳しい人に渡してください",
                    });
            }

            return new(
                ProbeConclusion.LineBad,
                "回線が悪いようです",
                "かけた電話が、回線から主装置まで届いていません。",
                new[]
                {
                    "かけた番号が合っているか確かめてください",
                    "合っていればNTTへ連絡してください（この記録を添えてください）",
                });
        }

        // This must come before the ringing check. A refused call also shows neither ringing nor
        // an answer, and the check at the next step would wrongly report it as TerminalBad.
        if (call.IsChannelLimit)
        {
            return new(
                ProbeConclusion.Inconclusive,
                "判定できませんでした",
                "回線がいっぱいで断られました。同時に使える数の上限に達しています。",
                new[]
                {
                    "ほかに通話中の電話がないか確かめて、もう一度試してください",
                    "通話が無いのに断られる場合は、契約している同時通話数と主装置の設定が合っていない可能性があります",
                });
        }

        if (!call.ReachedRinging && !call.SawAnswer)
        {
            return new(
                ProbeConclusion.TerminalBad,
                "主装置が悪いようです",
                "呼び出しが主装置まで届いていますが、主装置が応じていません。",
                new[]
                {
                    "主装置の電話番号の設定と着信グループを確かめてください",
                    "直らなければ持ち帰り修理です",
                });
        }

        // Reaching this point means the call rang or was answered at the PBX. A DidNotRing answer
        // therefore points past the PBX, to the extension side.
        if (evidence.PhoneRang == RangAnswer.DidNotRing)
        {
            return new(
                ProbeConclusion.TerminalBad,
                "主装置より先（内線側）が悪いようです",
                "主装置は回線に対して正しく応じています。呼び出しは主装置まで来ているのに、電話機が鳴りませんでした。",
                new[]
                {
                    "内線の配線を確かめてください",
                    "電話機そのものを確かめてください",
                    "主装置の内線側の設定を確かめてください",
                });
        }

        // The stream count splits the two cases. With 0 streams, no voice flowed at all, which
        // gives TerminalBad. With 1 or more streams but not both directions, the result is one-way
        // audio, and the side losing it cannot be told apart while inline.
        if (call.SawAnswer && !call.RtpBothWays)
        {
            if (call.RtpStreamCount == 0)
            {
                return new(
                    ProbeConclusion.TerminalBad,
                    "主装置が悪いようです",
                    "電話はつながりましたが、声が流れていません。",
                    new[]
                    {
                        "主装置の音声まわりの設定を確かめてください",
                        "直らなければ持ち帰り修理です",
                    });
            }

            // 音声が片方向（元の配線に戻して確かめてもらう）
            return new(
                ProbeConclusion.Inconclusive,
                "判定できませんでした",
                "電話はつながりましたが、声が片方向にしか流れていません。いまこのパソコンが回線の間に入っているため、どちら側で消えているかを決められません。",
                new[]
                {
                    "「中断して元に戻す」を押し、元の配線に戻してから、同じ通話をもう一度お試しください",
                    "元の配線でも同じなら、この記録を添えて詳しい人に渡してください",
                });
        }

        // Reached when the call looked normal, or when PhoneRang is Unanswered or CannotTest with
        // a captured call that rang or was answered.
        return null;
    }

    private static ProbeVerdictResult? EvaluateOutgoing(ProbeEvidence evidence)
    {
        // Both values null means the outgoing test was not done, so the stage is skipped.
        if (evidence.OutgoingConnected is null && evidence.OutgoingCall is null)
            return null;

        var call = evidence.OutgoingCall;
        if (call is null)
        {
            // 電話は通じたが発信が見えない
            if (evidence.OutgoingConnected == true)
            {
                return new(
                    ProbeConclusion.Inconclusive,
                    "判定できませんでした",
                    "電話はつながったのに、こちらでは発信を観測できませんでした。見張りが正しくできていない可能性があります。",
                    new[]
                    {
                        "ケーブルが正しく挿さっているか確かめて、「やり直す」を押してください",
                        "繰り返す場合は、この記録を詳しい人に渡してください",
                    });
            }

            return new(
                ProbeConclusion.TerminalBad,
                "主装置より先（内線側）が悪いようです",
                "電話機からかけた呼が、主装置から回線へ出ていません。",
                new[]
                {
                    "本当に電話機から発信したか、お客様に確かめてください",
                    "確かにかけたのであれば、電話機・内線の配線・発信できる設定かを確かめてください",
                });
        }

        // As on the incoming side, this must precede the ringing check. On an outgoing call the
        // same refusal also comes from a called party that is busy.
        if (call.IsChannelLimit)
        {
            return new(
                ProbeConclusion.Inconclusive,
                "判定できませんでした",
                "話し中で断られました。かけた先が話し中か、回線の同時に使える数の上限に達しています。",
                new[]
                {
                    "かけた先が話し中でないか、ほかに通話中の電話がないか確かめて、もう一度試してください",
                    "かけた先が空いていて通話も無いのに断られる場合は、契約している同時通話数と主装置の設定が合っていない可能性があります",
                });
        }

        // This is the same pattern as on the incoming side, but the verdict is reversed. Here it
        // is the line that failed to respond, so the result is LineBad rather than TerminalBad.
        if (!call.ReachedRinging && !call.SawAnswer)
        {
            return new(
                ProbeConclusion.LineBad,
                "回線が悪いようです",
                "主装置は回線へ発信していますが、回線から応じてもらえません。",
                new[] { "NTTへ連絡してください（この記録を添えてください）" });
        }

        return null;
    }

    /// <summary>
    /// どの段でも異常が決まらなかったとき、確かめた範囲をまとめる。
    /// </summary>
    private static ProbeVerdictResult Summarize(ProbeEvidence evidence)
    {
        // A null Registration counts as not confirmed.
        bool registrationOk = evidence.Registration?.LineConfirmedHealthy ?? false;
        bool incomingOk = evidence.PhoneRang == RangAnswer.Rang;
        bool outgoingOk = evidence.OutgoingConnected == true;

        // BothNormal is given only when all three stages were positively confirmed, not merely
        // when no fault was found.
        if (registrationOk && incomingOk && outgoingOk)
        {
            return new(
                ProbeConclusion.BothNormal,
                "回線も主装置も正常です",
                "電話の登録・着信・発信のすべてが成立しました。電話を止めずにここまで確かめられました。",
                new[]
                {
                    "電話機そのもの、内線の配線、使い方を確かめてください",
                    "症状が出るときの条件を聞き取ってください（時間帯・特定の相手・同時に使ったとき）",
                });
        }

        var unconfirmed = new List<string>();
        if (!registrationOk)
            unconfirmed.Add("電話の登録（まだ確かめられていません）");

        // DidNotRing needs no entry here because EvaluateIncoming always returns a verdict for it,
        // so it never reaches Summarize.
        if (evidence.PhoneRang == RangAnswer.Unanswered)
            unconfirmed.Add("着信（電話をかけて確かめていません）");
        else if (evidence.PhoneRang == RangAnswer.CannotTest)
            unconfirmed.Add("着信（この場では試験できませんでした）");

        // Only null is listed. A false value with a captured call that rang reaches here and
        // counts as neither confirmed nor untested.
        if (evidence.OutgoingConnected is null)
            unconfirmed.Add("発信（電話をかけてもらえていません）");

        // The list can be empty even though not everything was confirmed. For example,
        // registration is healthy, PhoneRang is Rang, and OutgoingConnected is false with a
        // ringing captured call: nothing is untested, yet the outcome is not BothNormal, so the
        // result is Inconclusive.
        if (unconfirmed.Count == 0)
        {
            return new(
                ProbeConclusion.Inconclusive,
                "判定できませんでした",
                "確かめた範囲では、はっきりした異常が見つかりませんでした。",
                new[]
                {
                    "電話を止めて詳しく調べる必要があります",
                    "この記録を保存して、詳しい人に渡してください",
                });
        }

        // The unconfirmed items are joined with "、". For example, an unconfirmed registration plus
        // an Unanswered PhoneRang gives a reason with those two items.
        return new(
            ProbeConclusion.Undetermined,
            "まだ分かりません",
            "確かめられていないことが残っています：" + string.Join("、", unconfirmed),
            new[]
            {
                "電話をかけて確かめると、もう少し分かります",
                "これ以上は電話を止めないと分かりません",
            });
    }
}
