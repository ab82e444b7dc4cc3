/*
 * Tracks per-stream RTP quality from UDP payloads. Observe parses the fixed RTP header, keys each
 * stream by endpoint and SSRC, and feeds every packet into that stream's StreamState. StreamState
 * keeps counts, loss bursts, gaps, sequence wraps and G.711 jitter. GetStreams turns each state
 * into an RtpStreamQuality, most packets first. Both lock the same dictionary, so they may be
 * called from different threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HikariDenwaProbe.Diagnosis;

public sealed class RtpQualityTracker
{
    private readonly Dictionary<(string Endpoint, uint Ssrc), StreamState> _streams = [];

    public void Observe(DateTime at, string endpoint, byte[] payload)
    {
        var parsed = ParseRtpHeader(payload);
        if (parsed is not var (sequence, timestamp, ssrc, payloadType)) return;

        var key = (endpoint, ssrc);
        lock (_streams)
        {
            // The payload type is fixed by the first packet of a stream; later packets with
            // another type still update it under that first type.
            if (!_streams.TryGetValue(key, out var stream))
            {
                stream = new StreamState
                {
                    FirstSequence = sequence,
                    HighestSequence = sequence,
                    FirstAt = at,
                    PayloadType = payloadType,
                };
                _streams[key] = stream;
            }
            stream.Update(at, sequence, timestamp);
        }
    }

    public IReadOnlyList<RtpStreamQuality> GetStreams()
    {
        lock (_streams)
        {
            return _streams
                .Select(kv => kv.Value.ToQuality(kv.Key.Endpoint, kv.Key.Ssrc))
                .OrderByDescending(q => q.PacketCount)
                .ToList();
        }
    }

    /// <summary>
    /// RTPヘッダを取り出す。SIPやRTCPは拾わない。SIPは多くの製品で既定がUDP 5060のため、
    /// ポート番号で見分けを付けると事足りるように見えるが、思い込みを減らすために弾く。
    /// </summary>
    private static (ushort Sequence, uint Timestamp, uint Ssrc, int PayloadType)? ParseRtpHeader(byte[]? payload)
    {
        if (payload is null || payload.Length < 12) return null;

        var version = payload[0] >> 6;
        if (version != 2) return null;

        // Taking the low seven bits drops the marker bit, so an RTCP sender report's type byte 200
        // gives 72 here.
        var payloadType = payload[1] & 0x7F;
        // 72〜76 はRTCP(SR/RR/SDES/BYE/APP)の専用値。RTCPもRTPの12バイト以上という下限検査を通り抜けるため、ここで弾く。
        if (payloadType is >= RtcpPayloadTypeMin and <= RtcpPayloadTypeMax) return null;

        // Fields are read big-endian at fixed offsets, so CSRC lists and header extensions after
        // byte 11 are not looked at.
        var sequence = (ushort)((payload[2] << 8) | payload[3]);
        var timestamp = (uint)payload[4] << 24 | (uint)payload[5] << 16 | (uint)payload[6] << 8 | payload[7];
        var ssrc = (uint)payload[8] << 24 | (uint)payload[9] << 16 | (uint)payload[10] << 8 | payload[11];
        return (sequence, timestamp, ssrc, payloadType);
    }

    private sealed class StreamState
    {
        public ushort FirstSequence { get; init; }
        public ushort HighestSequence { get; set; }
        public DateTime FirstAt { get; init; }
        public DateTime LastAt => _lastAt;

        public int PayloadType { get; init; }
        public int Cycles { get; private set; }
        public int Received { get; private set; }
        public int MaxBurstLoss { get; private set; }
        public TimeSpan MaxGap { get; private set; }

        private DateTime _lastAt;
        private ushort _lastSequence;
        private uint _lastTimestamp;
        private bool _hasPrevious;
        private double _jitter;

        public void Update(DateTime at, ushort sequence, uint timestamp)
        {
            Received++;

            if (_hasPrevious)
            {
                var gap = at - _lastAt;
                if (gap > MaxGap) MaxGap = gap;

                // This is the difference in arrival order, wrapped to 16 bits. For example, 100
                // then 104 gives 4, which counts three lost packets as one burst. A duplicate
                // gives 0 and a packet that went backwards gives 32768 or more, and both are
                // skipped.
                var delta = (ushort)(sequence - _lastSequence);
                if (delta is > 1 and < 32768)
                {
                    var burst = delta - 1;
                    if (burst > MaxBurstLoss) MaxBurstLoss = burst;
                }
                // Counts a wrap of the 16-bit counter against the highest sequence, so a late packet
                // from before the wrap does not count it again. For example, highest 65530 and now
                // 5 differ by 65525, so Cycles goes up.
                if (sequence < HighestSequence && (ushort)(HighestSequence - sequence) >= 32768)
                {
                    Cycles++;
                }

                // RFC 3550のA.8。マーカビットやDTMFで別クロックに切り替わるため、音声のペイロード種別でだけ採る。
                if (PayloadType is 0 or 8) // G.711
                {
                    // The arrival gap in milliseconds is compared with the RTP timestamp gap at
                    // 8000 Hz. A gap of 160 ticks is 20 ms, so an arrival gap of 25 ms gives d = 5
                    // and, starting from zero, jitter becomes 5/16 = 0.3125 ms. The int cast keeps
                    // a backwards timestamp negative.
                    var transit = (at - _lastAt).TotalMilliseconds;
                    var expected = (int)(timestamp - _lastTimestamp) * 1000.0 / G711ClockRate;
                    var d = Math.Abs(transit - expected);
                    _jitter += (d - _jitter) / 16.0;
                }
            }

            // Highest only moves forward in wrapped terms, so a late packet does not pull it back.
            if ((ushort)(sequence - HighestSequence) < 32768)
            {
                HighestSequence = sequence;
            }
            _lastAt = at;
            _lastSequence = sequence;
            _lastTimestamp = timestamp;
            _hasPrevious = true;
        }

        public RtpStreamQuality ToQuality(string endpoint, uint ssrc)
        {
            // For example, first 100, highest 199 and no cycles gives 100 expected. The value
            // passed on is never below Received, so duplicates cannot push it under the count
            // received.
            var expected = Cycles * 65536 + HighestSequence - FirstSequence + 1;
            return new RtpStreamQuality(
                endpoint,
                ssrc,
                Received,
                Math.Max(expected, Received),
                MaxBurstLoss,
                MaxGap,
                LastAt - FirstAt,
                PayloadType is 0 or 8 ? Math.Round(_jitter, 3) : null,
                PayloadType);
        }
    }

    private const int RtcpPayloadTypeMin = 72;
    private const int RtcpPayloadTypeMax = 76;
    private const int G711ClockRate = 8000;
}
