/*
 * Health of a capture, telling apart no packets with the link up from no packets during busy
 * hours.
 */
namespace HikariDenwaProbe.Network;

public enum CaptureHealthState
{
    /// <summary>まだ判断できない(ほぼ直前に取り込みを始めた)。</summary>
    Unknown,
    Healthy,

    /// <summary>回線に電気は来ている(リンクアップ)のに、パケットがひとつも届かない。</summary>
    NotSeeingWire,

    /// <summary>これからトラフィックが流れる通信帯に入っている(昼間)のに、パケットがひとつも届かない。回線は来ているのに静か。</summary>
    WireIsQuiet,
}
