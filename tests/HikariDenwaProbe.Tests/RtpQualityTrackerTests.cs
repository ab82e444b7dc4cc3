/*
 * Tests that RtpQualityTracker counts loss across a 16-bit sequence wrap, and that a packet with
 * payload type 200 opens no stream. Both tests pass raw bytes from Header to Observe with a time
 * and endpoint, then read the results from GetStreams.
 */
using HikariDenwaProbe.Diagnosis;
using Xunit;

namespace HikariDenwaProbe.Tests;

public class RtpQualityTrackerTests
{
    private static readonly DateTime T0 = new(2026, 5, 1, 10, 0, 0);

    /// <summary>
    /// Builds a 172-byte packet, a 12-byte header plus 160 bytes of zeros: 0x80 sets version 2 with
    /// no padding, extension or CSRCs, byte 1 is the payload type with the marker clear, bytes 2-3
    /// hold the sequence big-endian, and byte 11 is the SSRC's low byte.
    /// </summary>
    private static byte[] Header(ushort sequence, int payloadType = 0)
    {
        var data = new byte[172];
        data[0] = 0x80;
        data[1] = (byte)payloadType;
        data[2] = (byte)(sequence >> 8);
        data[3] = (byte)sequence;
        data[11] = 7;
        return data;
    }

    [Fact]
    public void CountsLossAndTheLongestBurstAcrossASequenceWrap()
    {
        var tracker = new RtpQualityTracker();
        // Sequences 65534 through 7 span 10 numbers; 0, 1, 4, 5 and 6 are missing, so 5 are lost
        // and the longest run is 4-6, which is 3.
        ushort[] sequences = [65534, 65535, 2, 3, 7];
        for (var i = 0; i < sequences.Length; i++)
        {
            tracker.Observe(T0.AddMilliseconds(i * 20), "192.168.1.2:20000", Header(sequences[i]));
        }

        var stream = Assert.Single(tracker.GetStreams());
        Assert.Equal(5, stream.PacketCount);
        Assert.Equal(10, stream.ExpectedCount);
        Assert.Equal(5, stream.LostPackets);
        Assert.Equal(3, stream.MaxBurstLoss);
    }

    [Fact]
    public void RtcpIsNotTakenAsAudio()
    {
        var tracker = new RtpQualityTracker();
        // Type 200 is the RTCP sender report, which shares the session's ports and must not count
        // as audio.
        tracker.Observe(T0, "192.168.1.2:20001", Header(1, payloadType: 200));
        Assert.Empty(tracker.GetStreams());
    }
}
