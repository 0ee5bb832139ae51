namespace AlnoTo.Barcode;

/// <summary>
/// Module-space rectangle. Coordinates and sizes are in modules.
/// </summary>
public readonly record struct BarcodeRectangle(int X, int Y, int Width, int Height);
