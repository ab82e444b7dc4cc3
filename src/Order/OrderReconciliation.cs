namespace HikariDenwaProbe.Order;

/// <summary>
/// 作業指示と、この回線で電話が使う番号を照らし合わせる。
/// 食い違っていることだけを言い、どちらが悪いかは決めない。
/// </summary>
public static class OrderReconciliation
{
    public static OrderComparison Compare(WorkOrder? order, IReadOnlyList<string> lineNumbers)
    {
        if (order is null || order.IsEmpty) return NotCompared("作業指示がありません");
        if (order.Numbers.Count == 0) return NotCompared("作業指示に電話番号がありません");
        if (lineNumbers.Count == 0) return NotCompared("回線の番号をまだ読み取れていません");

        // Numbers match by their digits alone, so 03-1111-2222 and 0311112222 are the same.
        var ordered = order.Numbers.Where(n => Digits(n).Length > 0).ToList();
        var onLine = lineNumbers.Where(n => LineDigits(n).Length > 0).ToList();
        var orderedDigits = ordered.Select(Digits).ToHashSet();
        var lineDigits = onLine.Select(LineDigits).ToHashSet();

        var findings = new List<OrderFinding>();
        foreach (var number in ordered.Where(n => !lineDigits.Contains(Digits(n))).DistinctBy(Digits))
        {
            findings.Add(new OrderFinding(
                $"{number} がこの回線にありません",
                "作業指示にある番号ですが、この回線には入っていません。この番号にかけた電話は、ここには届きません。",
                "回線を手配した窓口（契約している番号を確かめてもらう）"));
        }
        foreach (var number in onLine.Where(n => !orderedDigits.Contains(LineDigits(n))).DistinctBy(LineDigits))
        {
            findings.Add(new OrderFinding(
                $"{number} が作業指示にありません",
                "この回線に入っている番号ですが、作業指示にはありません。番号の追加や変更が、指示書に入っていない可能性があります。",
                "作業指示を出した担当者（指示書の番号を確かめてもらう）"));
        }
        return new OrderComparison(true, string.Empty, findings);
    }

    /// <summary>
    /// 指示された同時通話数が、お客様にとって何を意味するか。数が指示されていなければ null。
    /// </summary>
    public static string? DescribeChannelExpectation(WorkOrder? order) =>
        order is { ChannelCount: > 0 and var channels }
            ? $"同時通話は {channels} 本の契約です。{channels} 本が使われている間は、{channels + 1} 本目の電話（かける・かかってくる）が話し中になります。"
            : null;

    private static OrderComparison NotCompared(string reason) => new(false, reason, []);

    private static string Digits(string number) => new(number.Where(char.IsAsciiDigit).ToArray());

    /// <summary>
    /// A number read from the line may come in international form: +81 3 … reads as 03 ….
    /// </summary>
    private static string LineDigits(string number) =>
        Digits(number) is var digits && digits.StartsWith("81", StringComparison.Ordinal) ? "0" + digits[2..] : digits;
}
