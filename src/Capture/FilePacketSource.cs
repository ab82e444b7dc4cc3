/*
 * Replays a saved pcap file as packet events. Start opens the file and parses each record into a
 * Packet. It raises PacketReceived with the record time for each one, then Completed, all on the
 * calling thread before Start returns. Stop does nothing, and Dispose releases the reader.
 */
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;
using System;
using System.IO;

namespace HikariDenwaProbe.Capture;

/// <summary>
/// 保存済みのpcapを読む。現地で取った記録をあとから調べるのはこの経路。
/// </summary>
public sealed class FilePacketSource : IPacketSource
{
    private readonly string _path;
    private CaptureFileReaderDevice? _device;

    public FilePacketSource(string path)
    {
        _path = path;
    }

    public event Action<DateTime, Packet>? PacketReceived;
    public event Action? Completed;

    public string Description => "保存済みキャプチャ: " + Path.GetFileName(_path);

    public void Start()
    {
        if (!File.Exists(_path))
        {
            throw new FileNotFoundException("キャプチャファイルが見つかりません。", _path);
        }

        // The reader is kept in a field so that Dispose can release it after Start has finished.
        _device = new CaptureFileReaderDevice(_path);
        _device.Open();

        // The loop ends on the first status other than PacketRead, so both end of file and a read
        // error lead to Completed.
        while (_device.GetNextPacket(out var rawCapture) == GetPacketStatus.PacketRead)
        {
            var raw = rawCapture.GetPacket();
            Packet packet;
            try
            {
                packet = Packet.ParsePacket(raw.LinkLayerType, raw.Data);
            }
            catch (Exception)
            {
                // 壊れたパケットは解析対象から外すが、読み込みは止めない。
                // 現地の記録には、途中で止まったファイルも、壊れたヘッダを含むファイルもある。
                continue;
            }

            PacketReceived?.Invoke(raw.Timeval.Date.ToLocalTime(), packet);
        }

        Completed?.Invoke();
    }

    public void Stop()
    {
        // 読み込みは同期でGetNextPacketループを回しており、途中で止める術がない。
    }

    public void Dispose()
    {
        _device?.Dispose();
        _device = null;
    }
}
