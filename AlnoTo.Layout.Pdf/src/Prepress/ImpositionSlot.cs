namespace AlnoTo.Layout.Pdf.Prepress;

/// <summary>
/// Platzierung einer Quellseite: Seitenzahl, Bogenseite, Spalte und Zeile der Platzierung,
/// Drehung um 180°.
/// </summary>
public sealed record ImpositionSlot(int SourcePage, SheetSide Side, int Column, int Row, bool Rotated180);
