/*
 * Tests the restore journal and the code that records and replays its undo commands.
 * RestoreJournal persists entries under an app name. NetworkRestorer runs pending undos newest
 * first and drops each one that succeeds. BridgeController journals an undo before each change.
 * Pointing PATH at an empty folder makes the commands fail, which is how the tests reach the
 * failure paths.
 */
using HikariDenwa.Core.Cleanup;
using HikariDenwa.Core.Network;
using Xunit;

// Some tests change PATH or listen on fixed ports, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HikariDenwaProbe.Tests;

public class CleanupTests
{
    /// <summary>
    /// A random name per test keeps journals from different tests and runs apart.
    /// </summary>
    internal static string NewAppName() => $"HikariDenwaProbe.Tests-{Guid.NewGuid():N}";

    /// <summary>Runs the action with PATH pointing at an empty folder, so the tool can't be found.</summary>
    private static async Task WithoutToolAsync(Func<Task> action)
    {
        // The old PATH is put back in finally, even when the action throws.
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Directory.CreateTempSubdirectory().FullName);
        try
        {
            await action();
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void JournalEntriesSurviveReopening()
    {
        var name = NewAppName();
        var journal = RestoreJournal.Open(name);
        journal.Add("一つ目", "Undo-First");
        journal.Add("二つ目", "Undo-Second");

        // A second Open with the same name must read back the entries written through the first.
        var reopened = RestoreJournal.Open(name);

        Assert.True(reopened.HasPending);
        Assert.Equal(["一つ目", "二つ目"], reopened.Pending.Select(e => e.Description));
        Assert.Equal("Undo-Second", reopened.Pending[1].UndoCommand);
    }

    [Fact]
    public async Task AFailedUndoStaysAndAWorkingOneLeavesTheJournal()
    {
        var journal = RestoreJournal.Open(NewAppName());
        journal.Add("一つ目", "Undo-First");
        journal.Add("二つ目", "Undo-Second");

        NetworkRestorer.Outcome? failed = null;
        // With no tool reachable, the undo fails and both entries stay. The first message names
        // 二つ目 because undos run newest first.
        await WithoutToolAsync(async () => failed = await new NetworkRestorer(journal).RestoreAllAsync());

        Assert.False(failed!.AllRestored);
        Assert.Equal(2, journal.Pending.Count);
        Assert.StartsWith("元に戻せませんでした：二つ目（", failed.Messages[0]);

        // With PATH restored, the same journal is replayed and each undone entry leaves it, newest
        // first.
        var restored = await new NetworkRestorer(journal).RestoreAllAsync();

        Assert.True(restored.AllRestored);
        Assert.False(journal.HasPending);
        Assert.Equal(["元に戻しました：二つ目", "元に戻しました：一つ目"], restored.Messages);
    }

    [Fact]
    public async Task TheBridgeWritesEachUndoBeforeItsChange()
    {
        var log = Path.GetTempFileName();
        // The commands that are run end up in this file, which the asserts read back at the end.
        Environment.SetEnvironmentVariable("STANDIN_LOG", log);
        var journal = RestoreJournal.Open(NewAppName());
        var onu = NetworkTests.Adapter("eth1");
        var pbx = NetworkTests.Adapter("eth2");

        BridgeResult? failed = null;
        // The first change fails without the tool, yet its undo was journaled before the attempt,
        // so one entry is pending.
        await WithoutToolAsync(async () => failed = await new BridgeController(journal).CreateAsync(onu, pbx));
        Assert.False(failed!.Success);
        Assert.Contains("eth1", failed.Message);
        Assert.Single(journal.Pending);

        var made = await new BridgeController(journal).CreateAsync(onu, pbx);
        Environment.SetEnvironmentVariable("STANDIN_LOG", null);

        Assert.True(made.Success);
        Assert.NotNull(made.BridgeId);
        // Four pending entries in all, counting the one left by the failed attempt.
        Assert.Equal(4, journal.Pending.Count);
        var commands = File.ReadAllLines(log);
        Assert.Contains(commands, c => c.Contains("Enable-NetAdapterBinding -Name 'eth2' -ComponentID ms_bridge"));
        Assert.Contains(commands, c => c.Contains("Disable-NetAdapterBinding -ComponentID ms_tcpip"));
    }
}
