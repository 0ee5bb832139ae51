namespace AlnoTo.Barcode;

/// <summary>
/// Settings only; CheckDigits is stored as set, with no range check here.
/// </summary>
public sealed class Code11Options
{
    /// <summary>Number of check characters; defaults to 2.</summary>
    public int CheckDigits { get; set; } = 2;
}
