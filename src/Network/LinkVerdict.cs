namespace HikariDenwaProbe.Network;

/// <summary>
/// The side that is down narrows the fault: fibre or ONU, or LAN and PBX.
/// </summary>
public enum LinkVerdict
{
    BothConnected, // 両方Up
    OnuSideDown,   // ONU側Down・PBX側Up → 光ファイバ/ONU
    PbxSideDown,   // ONU側Up・PBX側Down → LANケーブル/ハブ/PBX機器
    BothDown,      // 両方Down
    AdapterMissing,// 指定番号のアダプタが検出できなかった
}
