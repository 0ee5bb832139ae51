namespace AlnoTo.Layout.Kdoc;

/// <summary>Optional per-page line-number rendering settings owned by the document model.</summary>
public sealed class KdocLineNumbering
{
    /// <summary>First number on the first page.</summary>
    public int Start { get; set; } = 1;

    /// <summary>Number every N lines (1 = every line, 5 = every fifth).</summary>
    public int Interval { get; set; } = 1;

    /// <summary>Restart the count at each page.</summary>
    public bool RestartEachPage { get; set; }

    /// <summary>Gap between the numbers and the text body, in points.</summary>
    public double Gutter { get; set; } = 8;

    /// <summary>Number style (optional).</summary>
    public TextStyle? Style { get; set; }
}
