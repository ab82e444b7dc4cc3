/*
 * Common contract for live and file sources: subscribe to PacketReceived and Completed, then call
 * Start; Stop and Dispose end the source.
 */
using PacketDotNet;
using System;

namespace HikariDenwaProbe.Capture;

/// <summary>
/// パケットを流す元。ライブ(アダプタ)と保存済み(pcap)で差し替えられるようにしておく。
/// </summary>
public interface IPacketSource : IDisposable
{
    /// <summary>パケットの時刻は取り込み時刻(ライブは受信時刻、ファイルは記録時刻)。</summary>
    event Action<DateTime, Packet>? PacketReceived;

    event Action? Completed;

    string Description { get; }

    void Start();

    void Stop();
}
