/*
 * Outcome of judging registration signals; NotObserved is the default value because it is the
 * first member.
 */
namespace HikariDenwaProbe.Diagnosis;

public enum RegistrationVerdict
{
    /// <summary>登録関連の信号を観測できなかった。悪いとも良いとも言わない。</summary>
    NotObserved,

    /// <summary>信号はあるが、断定できない。</summary>
    Inconclusive,

    /// <summary>届いたのに返答がない。送る先が誤っている疑いが強い。</summary>
    NoResponse,

    /// <summary>拒否された。明確に悪い状態。</summary>
    Rejected,

    /// <summary>登録できている。</summary>
    Registered,

    /// <summary>試行中。</summary>
    InProgress,
}
