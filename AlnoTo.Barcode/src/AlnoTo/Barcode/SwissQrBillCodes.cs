namespace AlnoTo.Barcode;

/// <summary>
/// The address type codes of the Swiss QR-bill payload.
/// </summary>
internal static class SwissQrBillAddressType
{
    /// <summary>Structured address: street, building number, postal code and town in fields of their own.</summary>
    public const string Structured = "S";

    /// <summary>Combined address: two address lines.</summary>
    public const string Combined = "K";
}

/// <summary>
/// The currency codes a Swiss QR-bill accepts.
/// </summary>
public static class SwissQrBillCurrency
{
    /// <summary>Swiss franc.</summary>
    public const string Chf = "CHF";
}
