using HikariDenwaProbe.Network;

namespace HikariDenwaProbe.Diagnosis;

/// <summary>
/// プローブが観測した事実の一式。
///
/// 「物理状態」「REGISTER」「着信」「発信」「プローブ取得状態」を
/// 平坦に並べる。
///
/// 未実施の欄は null のままにしている。
/// </summary>
/// <param name="Link">
/// 物理リンクの状態。null は「まだ測っていない」。
/// </param>
/// <param name="CaptureSeesWire">
/// 見張りが回線上の通信を捉えているか。
/// false のとき、REGISTER が見えないことを主装置の異常とはせず、判定できないとする。
/// </param>
public sealed record ProbeEvidence(
    LinkStatus? Link,
    RegistrationObservation? Registration,
    ObservedCall? IncomingCall,
    RangAnswer PhoneRang,
    ObservedCall? OutgoingCall,
    bool? OutgoingConnected,
    bool CaptureSeesWire = true);
