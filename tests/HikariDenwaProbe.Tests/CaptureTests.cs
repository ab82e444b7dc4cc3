/*
 * Checks that FilePacketSource replays a pcap file, raising PacketReceived with each packet's
 * stored time converted to local time and then Completed, and that a missing file throws naming
 * its path.
 */
using HikariDenwaProbe.Capture;
using Xunit;

namespace HikariDenwaProbe.Tests;

public class FilePacketSourceTests
{
    [Fact]
    public void ReadsEveryPacketAtItsFileTimeThenCompletes()
    {
        var first = new DateTime(2026, 5, 1, 1, 0, 0, DateTimeKind.Utc);
        var path = Packets.WriteCapture(
        [
            (first, Packets.Sip(Packets.Pbx, Packets.Net, Packets.Register(1))),
            (first.AddSeconds(2), Packets.Sip(Packets.Net, Packets.Pbx, Packets.RegisterReply(1, "200 OK"))),
        ]);
        var seen = new List<DateTime>();
        var completed = false;

        // By the time the using block has disposed the source, both events must have fired,
        // because the asserts below run after it.
        using (var source = new FilePacketSource(path))
        {
            source.PacketReceived += (at, _) => seen.Add(at);
            source.Completed += () => completed = true;
            source.Start();
        }

        // Times were written in UTC and come back as local times.
        Assert.Equal([first.ToLocalTime(), first.AddSeconds(2).ToLocalTime()], seen);
        Assert.True(completed);
    }

    [Fact]
    public void MissingFileThrowsNamingThePath()
    {
        var path = Path.Combine(Path.GetTempPath(), $"missing-{Guid.NewGuid():N}.pcap");
        var error = Assert.Throws<FileNotFoundException>(() => new FilePacketSource(path).Start());
        Assert.Equal(path, error.FileName);
    }
}
