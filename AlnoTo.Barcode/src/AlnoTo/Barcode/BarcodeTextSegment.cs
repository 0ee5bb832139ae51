namespace AlnoTo.Barcode;

/// <summary>
/// A horizontal segment of human-readable barcode text anchored by its center module.
/// </summary>
public readonly record struct BarcodeTextSegment(string Text, double CenterModule);
