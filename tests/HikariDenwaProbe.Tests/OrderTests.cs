/*
 * Tests WorkOrder saving and loading as JSON, and OrderReconciliation, which compares an order's
 * numbers and channel count with what was read from the line. Load returns null on a broken or
 * missing file, with a sentence ending in 。. Compare reports Compared false with a reason when
 * there is nothing to compare, and otherwise gives one finding per mismatched number.
 */
using HikariDenwaProbe.Order;
using Xunit;

namespace HikariDenwaProbe.Tests;

public class WorkOrderTests
{
    /// <summary>
    /// A fresh name per call, so saves never collide and an unsaved name is a file that doesn't
    /// exist.
    /// </summary>
    private static string TempFile() => Path.Combine(Path.GetTempPath(), $"order-{Guid.NewGuid():N}.json");

    [Fact]
    public void ASavedOrderLoadsBackWithEveryField()
    {
        var path = TempFile();
        new WorkOrder
        {
            CaseName = "株式会社サンプル",
            SiteName = "本社3階",
            Complaint = "外線が鳴らない",
            Numbers = ["03-1111-2222", "0311113333"],
            ChannelCount = 4,
        }.Save(path);

        var loaded = WorkOrder.Load(path, out var error);

        Assert.Null(error);
        Assert.NotNull(loaded);
        Assert.Equal("株式会社サンプル", loaded.CaseName);
        Assert.Equal("本社3階", loaded.SiteName);
        Assert.Equal("外線が鳴らない", loaded.Complaint);
        Assert.Equal(["03-1111-2222", "0311113333"], loaded.Numbers);
        Assert.Equal(4, loaded.ChannelCount);
        // The Japanese text appears in the file as written, not escaped.
        Assert.Contains("株式会社サンプル", File.ReadAllText(path));
    }

    [Fact]
    public void ABrokenOrMissingFileGivesNullAndASentence()
    {
        var broken = TempFile();
        // Cut-off JSON, so parsing fails on a file that does exist.
        File.WriteAllText(broken, "{ \"CaseName\": ");
        Assert.Null(WorkOrder.Load(broken, out var brokenError));
        Assert.EndsWith("。", brokenError);

        Assert.Null(WorkOrder.Load(TempFile(), out var missingError));
        Assert.EndsWith("。", missingError);
        // The broken file and the missing file give different sentences.
        Assert.NotEqual(brokenError, missingError);
    }
}

public class OrderReconciliationTests
{
    /// <summary>
    /// The ordered numbers are hyphenated while the read numbers are plain digits, so matching has
    /// to see past the form.
    /// </summary>
    private static readonly WorkOrder Order = new() { Numbers = ["03-1111-2222", "03-1111-3333"], ChannelCount = 3 };

    [Fact]
    public void EachReasonForNotComparingIsItsOwn()
    {
        var noOrder = OrderReconciliation.Compare(null, ["0311112222"]);
        var emptyOrder = OrderReconciliation.Compare(new WorkOrder(), ["0311112222"]);
        var noNumbers = OrderReconciliation.Compare(new WorkOrder { CaseName = "A" }, ["0311112222"]);
        var nothingRead = OrderReconciliation.Compare(Order, []);

        Assert.All([noOrder, emptyOrder, noNumbers, nothingRead], c => Assert.False(c.Compared));
        // A null order and an order with nothing filled in give the same reason.
        Assert.Equal(noOrder.Reason, emptyOrder.Reason);
        // No order, an order without numbers, and nothing read give three distinct reasons.
        Assert.Equal(3, new[] { noOrder.Reason, noNumbers.Reason, nothingRead.Reason }.Distinct().Count());
    }

    [Fact]
    public void NumbersInOtherFormsMatch()
    {
        // +81 and 81 followed by the number without its leading 0 both match the domestic 03
        // numbers.
        var comparison = OrderReconciliation.Compare(Order, ["+81311112222", "81311113333"]);
        Assert.True(comparison.Compared);
        Assert.Empty(comparison.Findings);
    }

    [Fact]
    public void EachDifferenceGivesOneFindingNamingTheNumber()
    {
        // 03-1111-3333 is ordered but not read, and 0311114444 is read but not ordered. Each
        // finding names its number in the form it was given, and the two are addressed to
        // different parties.
        var comparison = OrderReconciliation.Compare(Order, ["0311112222", "0311114444"]);
        Assert.Equal(2, comparison.Findings.Count);
        Assert.Contains("03-1111-3333", comparison.Findings[0].Headline);
        Assert.Contains("0311114444", comparison.Findings[1].Headline);
        Assert.NotEqual(comparison.Findings[0].Whom, comparison.Findings[1].Whom);
    }

    [Fact]
    public void TheChannelExpectationNeedsACount()
    {
        Assert.Null(OrderReconciliation.DescribeChannelExpectation(null));
        Assert.Null(OrderReconciliation.DescribeChannelExpectation(new WorkOrder { CaseName = "A" }));
        var sentence = OrderReconciliation.DescribeChannelExpectation(Order);
        // With a count of 3, the sentence names 3 本 and the next one up, 4 本目.
        Assert.Contains("3 本", sentence);
        Assert.Contains("4 本目", sentence);
    }
}
