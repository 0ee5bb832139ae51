namespace AlnoTo.Imaging;
/// <summary>Ergebnis der CDEF-Richtungssuche fuer einen 8x8-Block: Richtung und Varianz.</summary>
public readonly record struct Av1CdefRichtung(int Richtung, long Varianz);
