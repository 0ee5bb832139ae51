namespace AlnoTo.Rechnung;

/// <summary>
/// Invoice-level discount shown as its own line in the totals. Exactly one of
/// <see cref="Percent"/> / <see cref="Amount"/> is used, depending on <see cref="IsPercent"/>.
/// </summary>
public readonly record struct InvoiceDiscount
{
    /// <summary>
    /// Private, so instances come only from OfPercent or OfAmount. Only default(InvoiceDiscount)
    /// bypasses them, and it has IsPercent false and Amount 0, so it counts as not set.
    /// </summary>
    private InvoiceDiscount(decimal percent, decimal amount, bool isPercent, string? label)
    {
        Percent = percent;
        Amount = amount;
        IsPercent = isPercent;
        Label = label;
    }

    public decimal Percent { get; }
    public decimal Amount { get; }
    public bool IsPercent { get; }
    public string? Label { get; }

    /// <summary>True when a non-zero discount (percentage or amount) is set.</summary>
    public bool IsSet => IsPercent ? Percent != 0m : Amount != 0m;

    /// <summary>Discount as a percentage.</summary>
    public static InvoiceDiscount OfPercent(decimal percent, string? label = null) =>
        new(percent, 0m, isPercent: true, label);

    /// <summary>Discount as an absolute amount.</summary>
    public static InvoiceDiscount OfAmount(decimal amount, string? label = null) =>
        new(0m, amount, isPercent: false, label);
}
