/*
 * Result of fetching line attributes: one success value and four failure reasons, with Success as
 * the default value.
 */
namespace HikariDenwaProbe.LineInfo;

public enum LineInfoOutcome
{
    /// <summary>属性を取得できた</summary>
    Success,

    /// <summary>SUBSCRIBEに応答がなく、属性を取得できなかった</summary>
    NoResponse,

    /// <summary>サーバが拒否(501/403等)し、属性を取得できなかった</summary>
    Rejected,

    /// <summary>保留メロディ設定が未セット等で、取得できなかった</summary>
    NotReady,

    /// <summary>その他の失敗</summary>
    Failed,
}
