namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// The 12 scheme colours of one theme part (<c>a:theme</c>). Defaults are the Office theme;
/// a real template carries its own.
/// </summary>
public sealed record DrawingMlColorScheme(IReadOnlyDictionary<string, string> Colors)
{
    public static DrawingMlColorScheme Office { get; } = new(
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["dk1"] = "000000",
            ["lt1"] = "FFFFFF",
            ["dk2"] = "1F497D",
            ["lt2"] = "EEECE1",
            ["accent1"] = "4F81BD",
            ["accent2"] = "C0504D",
            ["accent3"] = "9BBB59",
            ["accent4"] = "8064A2",
            ["accent5"] = "4BACC6",
            ["accent6"] = "F79646",
            ["hlink"] = "0000FF",
            ["folHlink"] = "800080",
        });

    /// <summary>
    /// Resolves an <c>schemeClr/@val</c>. The mapping aliases (`tx1`, `bg1`, `tx2`, `bg2`)
    /// resolve through to the underlying scheme colour.
    /// </summary>
    public string? Resolve(string role)
    {
        // Alias mapping is case-sensitive, so "TX1" is looked up as is, not as dk1.
        var key = role switch { "tx1" => "dk1", "bg1" => "lt1", "tx2" => "dk2", "bg2" => "lt2", _ => role };
        // The scan matches case-insensitively whatever comparer the supplied dictionary uses. With
        // keys differing only in case, the first enumerated wins.
        foreach (var (k, v) in Colors)
            if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) return v;
        return null;
    }
}
