using AlnoTo.Barcode;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Platziert einen Barcode auf der aktuellen Seite an fester Position.
/// </summary>
/// <param name="Symbologie">Barcode-Symbologie.</param>
/// <param name="Inhalt">Nutzdaten des Codes.</param>
/// <param name="X">Position links (pt).</param>
/// <param name="Y">Position unten (pt).</param>
public sealed record BarcodeSchritt(BarcodeSymbology Symbologie, string Inhalt, double X, double Y) : AblaufSchritt
{
  /// <summary>
  /// Modulbreite in Punkt. Standard 1.0.
  /// </summary>
  public double Modul { get; init; } = 1.0;

  /// <summary>
  /// Höhe der Striche in Punkt. Standard 40.
  /// </summary>
  public int Balkenhoehe { get; init; } = 40;

  /// <summary>
  /// Ob der kodierte Wert darunter als Klarschrift gedruckt wird.
  /// </summary>
  public bool Klarschrift { get; init; } = true;
}
