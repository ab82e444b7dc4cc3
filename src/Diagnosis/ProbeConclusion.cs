namespace HikariDenwaProbe.Diagnosis;

/// <summary>
/// 回線側は受話側の結果から確定する。発信側の結果は単独では何も確定できない。
/// </summary>
public enum ProbeConclusion
{
    /// <summary>確定しない。</summary>
    Undetermined,

    /// <summary>
    /// 回線側に異常。機器を疑わない。これを誤ると、故障でない端末等を交換して時間を浪費する。
    /// </summary>
    LineBad,

    /// <summary>端末側に異常。</summary>
    TerminalBad,

    /// <summary>回線側も端末側も正常。</summary>
    BothNormal,

    /// <summary>
    /// A separate value from Undetermined, with no side named.
    /// </summary>
    Inconclusive,
}
