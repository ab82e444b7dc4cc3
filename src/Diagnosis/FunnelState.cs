/*
 * State of one stage in a chain of checks, judged Ok, Bad, Unknown or Blocked by an earlier stage.
 */
namespace HikariDenwaProbe.Diagnosis;

public enum FunnelState
{
    /// <summary>届いて、行くべきところへ送れている。</summary>
    Ok,
    /// <summary>そこで止まっている。</summary>
    Bad,
    /// <summary>判断できなかった。おそらくそこには行っている、という言い方をしない。</summary>
    Unknown,
    /// <summary>前の段で止まっているため、ここは問題にしていない。</summary>
    Blocked,
}
