using AlnoTo.Barcode;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Barcode-Schritt: Symbologie, Inhalt und Position sind Pflicht.
/// </summary>
public sealed record BarcodeSchritt : AblaufSchritt
{
    /// <summary>
    /// Only the four required values go through the constructor; Modul, Balkenhoehe and Klarschrift
    /// keep their defaults unless set by initializer.
    /// </summary>
    public BarcodeSchritt(BarcodeSymbology Symbologie, string Inhalt, double X, double Y)
    {
        this.Symbologie = Symbologie;
        this.Inhalt = Inhalt;
        this.X = X;
        this.Y = Y;
    }
    /// <summary>Pflicht.</summary>
    public BarcodeSymbology Symbologie { get; init; }

    /// <summary>Pflicht.</summary>
    public string Inhalt { get; init; }

    /// <summary>X (Pflicht).</summary>
    public double X { get; init; }

    /// <summary>Y (Pflicht).</summary>
    public double Y { get; init; }

    /// <summary>Modulbreite (Default 1,0).</summary>
    public double Modul { get; init; } = 1.0;

    /// <summary>Balkenhöhe (Default 40).</summary>
    public int Balkenhoehe { get; init; } = 40;

    /// <summary>Klarschrift unter dem Code (Default true).</summary>
    public bool Klarschrift { get; init; } = true;

    /// <summary>
    /// Yields only the four required values, so positional patterns match on symbology, content and
    /// position alone.
    /// </summary>
    public void Deconstruct(out BarcodeSymbology Symbologie, out string Inhalt, out double X, out double Y)
    {
        Symbologie = this.Symbologie;
        Inhalt = this.Inhalt;
        X = this.X;
        Y = this.Y;
    }
}
