/*
 * Captures packets from a network adapter chosen by id. Start finds the device, attaches the
 * arrival handler and begins capture, and each arrival is parsed and raised as PacketReceived.
 * Stop ends capture and raises Completed. The _stopped flag makes Stop act only once per Start,
 * and Dispose runs Stop before detaching the handler and releasing the device.
 */
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;
using System;
using System.Linq;

namespace HikariDenwaProbe.Capture;

/// <summary>
/// アダプタからライブで捕捉する。ドライバとしてNpcapを使う。
/// </summary>
public sealed class LivePacketSource : IPacketSource
{
    private readonly string _adapterId;
    private readonly string _adapterName;
    private LibPcapLiveDevice? _device;
    private bool _stopped;

    public LivePacketSource(string adapterId, string adapterName)
    {
        _adapterId = adapterId;
        _adapterName = adapterName;
    }

    public event Action<DateTime, Packet>? PacketReceived;
    public event Action? Completed;

    public string Description => "アダプタ: " + _adapterName;

    /// <summary>
    /// ドライバが入っているか。未導入の機(判定用PC・開発機など)でSharpPcapの初回アクセスが落ちることがあるため、
    /// 導入状況を知る場面では捕捉の失敗を外に漏らさない。
    /// </summary>
    public static bool IsCaptureAvailable()
    {
        try
        {
            // Reading Count forces the device list to be built, which is where a missing driver
            // shows up as an exception.
            _ = CaptureDeviceList.Instance.Count;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Start()
    {
        // Matches by a case-insensitive substring of the device name and takes the first hit.
        var device = CaptureDeviceList.Instance
            .OfType<LibPcapLiveDevice>()
            .FirstOrDefault(d => d.Name.Contains(_adapterId, StringComparison.OrdinalIgnoreCase));

        _device = device ?? throw new InvalidOperationException(
            $"アダプタ「{_adapterName}」を捕捉用に開けませんでした。Npcapが導入されているか確認してください。");

        // The handler is attached before StartCapture so that no arrival is raised without it.
        _device.OnPacketArrival += OnPacketArrival;
        // Promiscuous mode also receives frames not addressed to this adapter; 1000 is the read
        // timeout in milliseconds.
        _device.Open(DeviceModes.Promiscuous, 1000);
        _device.StartCapture();
        _stopped = false;
    }

    public void Stop()
    {
        // Dispose after Stop does not stop again, so Completed is raised once.
        if (_device is null || _stopped) return;
        _stopped = true;
        try
        {
            if (_device.Started) _device.StopCapture();
            _device.Close();
        }
        catch (Exception)
        {
            // 切断済みの場合がある。診断は続ける。
        }
        Completed?.Invoke();
    }

    public void Dispose()
    {
        Stop();
        if (_device is not null)
        {
            _device.OnPacketArrival -= OnPacketArrival;
            _device.Dispose();
            _device = null;
        }
    }

    private void OnPacketArrival(object sender, PacketCapture e)
    {
        var raw = e.GetPacket();
        Packet packet;
        try
        {
            packet = Packet.ParsePacket(raw.LinkLayerType, raw.Data);
        }
        catch (Exception)
        {
            return;
        }
        PacketReceived?.Invoke(raw.Timeval.Date.ToLocalTime(), packet);
    }
}
