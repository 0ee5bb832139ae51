namespace AlnoTo.Barcode
{
    /// <summary>Eine Textgruppe mit ihrer Lage in Modulen.</summary>
    /// <param name="Text">Anzuzeigende Zeichen.</param>
    /// <param name="CenterModule">Mittelpunkt der Gruppe in Modulen.</param>
    public readonly record struct BarcodeTextSegment(string Text, double CenterModule);
}
