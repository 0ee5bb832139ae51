namespace AlnoTo.Barcode;

/// <summary>
/// Bar states used when drawing postal barcodes.
/// </summary>
public enum PostalBarState
{
    /// <summary>Full-height bar.</summary>
    Full,

    /// <summary>Ascender bar.</summary>
    Ascender,

    /// <summary>Descender bar.</summary>
    Descender,

    /// <summary>Tracker bar.</summary>
    Tracker,
}
